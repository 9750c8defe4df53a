using System;
using System.Linq;
using System.Collections.Generic;
using Prisanix;
using Prisanix.Database;
using Prisanix.Metadata.Fields;

namespace Prisanix.Query
{
	/// <summary>
	/// Содержит информацию о фильтре
	/// </summary>
	[Serializable]
	public class FilterField
	{

		public FilterField()
		{
		}


		/// <summary>
		/// Имя используемого поля 
		/// </summary>
		/// <value>The name of the field.</value>
		public string FieldName { get; set; }

		/// <summary>
		/// Операция фильтрации
		/// </summary>
		/// <value>The operation.</value>
		public WhereOperation Operation { get; set; }

		/// <summary>
		/// Значение поля фильтра
		/// </summary>
		/// <value>The value.</value>
		public Object Value { get; set; }

	}


	/// <summary>
	/// Динамически формирует запрос к нескольким документам, используя для этого механизм объединения запросов
	/// (в документах, общие идентификаторы полей (типичный пример - Автор, СтатусДокумента, ДатаДокумента и т.п)
	/// </summary>
	[Serializable]
	public class DocumentsQueryTemplate : QueryTemplate
	{

		/// <summary>
		/// Base query over the common documents view, ordered by document date; each added document
		/// type is attached to it.
		/// </summary>
		public DocumentsQueryTemplate(KAppContext context)
			: base(context)
		{

			// Прототип запроса
			Criteria =
				new QueryCriteria(context.Metadata.CommonDocuments.ObjectName).
				Select(AppContext.Metadata.CommonDocuments.DocCodeField).
				Select(AppContext.Metadata.CommonDocuments.StatusField).
				Select(AppContext.Metadata.CommonDocuments.DocDateTimeField).
				Select(AppContext.Metadata.CommonDocuments.NumberField).
				Select(AppContext.Metadata.CommonDocuments.AuthorField).
				Select(AppContext.Metadata.CommonDocuments.TypeIdField).
					OrderBy(context.Metadata.CommonDocuments.DocDateTimeField);

		}

		private const string Alias = "AddDoc";
		private readonly List<string> _docNames = new List<string>();
		private readonly List<QueryCriteria> _docQueries = new List<QueryCriteria>();

		public DocumentsQueryTemplate AddDocument(string docName)
		{
			// Duplicates and names not found among document types are ignored silently.
			if (!_docNames.Contains(docName) && AppContext.Metadata.Documents.Any(d => d.ObjectName == docName))
			{
				// сначала добавляем в запрос код документа, чтобы быть уверенными что он есть
				string codeField = AppContext.Metadata.CommonDocuments.DocCodeField;

				// добавляем запрос с указанным именем документа
				_docNames.Add(docName);
				_docQueries.Add(new QueryCriteria(docName).Select(codeField));

				// Если более одного документа выбираем, создаем команду объединения запросов
				if (_docQueries.Count > 1)
					_docQueries[0].Union(_docQueries[_docQueries.Count - 1]);
				else
					// Первый документ объединяем через JOIN
					Criteria.
						Join(QueryCriteria.JoinInfo.JoinType.Inner, _docQueries[0], codeField, codeField, Alias);
			}

			return this;
		}


		/// <summary>
		/// Добавляет стандартное отображаемое поле для документов
		/// </summary>
		/// <param name="fieldName">Имя добавляемого поля</param>
		/// <returns>The select.</returns>
		public new DocumentsQueryTemplate Select(string fieldName)
		{
			// Если общее поле, то просто добавляем
			if (AppContext.Metadata.CommonDocuments.Fields.Any(f => f.LikeIs(fieldName)))
				Criteria.Select(fieldName);
			else
			{

				// Ищем в первом документе это поле
				Field field = null;
				// field ends up as the first match across documents and types the stubs for
				// documents that lack the field or may not read it.
				foreach (var docName in _docNames)
				{
					field = AppContext.Metadata.Documents.First(d => d.ObjectName == docName).Fields.FirstOrDefault(f => f.LikeIs(fieldName));
					if (field != null) break;
				}

				if (_docNames.Count > 0)
					// указанное в первом документе поле прибавляем с префиксом
					Criteria.Select(Alias + "." + fieldName);
				else
					Criteria.SelectStub(fieldName);

				for (var i = 0; i < _docNames.Count; i++)
				{

					var docName = _docNames[i];
					var doc = AppContext.Metadata.Documents.First(d => d.ObjectName == docName);

					// прочие документы могут содержать соотв. поля, но с другими именами
					var anyField = doc.Fields.FirstOrDefault(f => f.LikeIs(fieldName));

					if (anyField != null)
					{
						var user = AppContext.Users.CurrentUser;
						// With no current user, or no role, the field is selected; it is replaced
						// by a stub only when permission is explicitly Denied.
						if (user == null || user.Role?.GetPropertyPermission(doc, anyField.FieldName, false)?.Type !=
						    Users.PropertyPermission.PermissionType.Denied)
						{
							_docQueries[i].Select(fieldName);
							continue;
						}
					}

					// Every unioned query still needs a column in this position, so a typed stub
					// keeps the union aligned.
					_docQueries[i].SelectStub(fieldName, field);
				}

				if (_docNames.Count > 0)
					// указанное в первом документе поле прибавляем с префиксом
					Criteria.Select(Alias + "." + fieldName);
				else
					Criteria.SelectStub(fieldName);
			}

			return this;
		}

		public DocumentsQueryTemplate Where(string fieldName, WhereOperation operation, Object value)
		{
			Field field = AppContext.Metadata.CommonDocuments.Fields.FirstOrDefault(f => f.LikeIs(fieldName));
			if (field != null)
				QueryHelper.AddOperation(Criteria, AppContext, fieldName, operation, value, field);
			else
			{
				for (var i = 0; i < _docNames.Count; i++)
				{
					var docName = _docNames[i];

					// прочие документы могут содержать соотв. поля, но с другими именами
					field = AppContext.Metadata.Documents.First(d => d.ObjectName == docName).Fields.FirstOrDefault(
                        f => f.LikeIs(fieldName));

					if (field != null)
						QueryHelper.AddOperation(_docQueries[i], AppContext, fieldName, operation, value, field);
					else
						_docQueries[i].Where(" 1 = 0");
				}
			}

			return this;
		}

		public int DocumentsCount
		{
			get { return _docNames.Count; }
		}

		public IEnumerable<string> Documents
		{
			get { return _docNames.AsReadOnly(); }
		}


	}



}

/*
 * Creates, loads and saves documents kept in three parts: a common row in the shared documents
 * table, a header row in the table for that document type, and a list of rows for each table part.
 * On load, the type id in the common row chooses the document metadata, and that metadata then
 * gives the header table and the table-part tables. GetDocumentHeader caches clones of common
 * rows, while Save first removes that cache entry and then, under a lock and inside one
 * transaction, updates or inserts the common and header rows and rewrites the changed table parts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.Documents
{
	/// <summary>
	/// Серверная служба работы с документами
	/// </summary>
	class DocumentRepository
	{
		/// <summary>
		/// Allows only one Save at a time on this repository instance.
		/// </summary>
		private readonly object _LockObject = new object();
		private readonly KAppContext _Context;

		/// <summary>
		/// Контекст доступа к приложению
		/// </summary>
		public KAppContext Context
		{
			get { return _Context; }
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		public DocumentRepository(KAppContext context)
		{
			_Context = context;
		}
		
		/// <summary>
		/// Создать объект документа
		/// </summary>
		/// <param name="metadata">Метаданные документов</param>
		public DocumentObject CreateDocument(DocumentMetadata metadata)
		{
			// The row is sized to the field count, and every field writes its default before the
			// fixed values below overwrite some of them.
			KDataRow common = new KDataRow(metadata.CommonMetaData.Fields.Count());
			
			foreach (Field field in metadata.CommonMetaData.Fields)
				field.SetDefault(common);

			// The same Guid goes into the common and header rows, which links them, and it also
			// keys the cache and the table-part rows.
			Guid docCode = Guid.NewGuid();
			common[Context.Metadata.CommonDocuments.DocCodeField.DbFieldName] = docCode;
			common[Context.Metadata.CommonDocuments.NumberField.DbFieldName]  = String.Empty;
			common[Context.Metadata.CommonDocuments.TypeIdField.DbFieldName]  = metadata.TypeId;
			common[Context.Metadata.CommonDocuments.DocDateTimeField.DbFieldName] = DateTime.Now;
			common[Context.Metadata.CommonDocuments.StatusField.DbFieldName] = DocumentStatus.NotSaved;

			// Without a current user the author keeps its field default.
			if (Context.Users.CurrentUser != null)
				common[Context.Metadata.CommonDocuments.AuthorField.DbFieldName] = Context.Users.CurrentUser.Code;

			// Создаём запись заголовка документа
			KDataRow header = new KDataRow(metadata.Fields.Count());

			foreach (Field field in metadata.Fields)
				field.SetDefault(header);

			header[Context.Metadata.CommonDocuments.DocCodeField.DbFieldName] = docCode;

			// Создаём записи табличных частей
			var tables = new List<IList<KDataRow>>();
			// One empty list per table part in metadata order, so tables[i] matches
			// metadata.Tables[i].
			for (int i = 0; i < metadata.Tables.Count; i++)
				tables.Add(new List<KDataRow>());

			// Passes true here and false in GetDocument, which tells a newly created document
			// apart from one loaded from the database.
			return new DocumentObject(metadata.ObjectName, Context.Name, common, header, tables, true);
		}
		
		/// <summary>
		/// Получить документ по его ID
		/// </summary>
		/// <param name="docId">ID документа</param>
		public DocumentObject GetDocument(Guid docId)
		{
			using (new InternScope())
			{
				// Заполняем данные документа из базы
				var tables = new List<IList<KDataRow>>();
				var query = Helper.GenerateSelectSql(Context.Metadata.CommonDocuments.TableName, Context.Metadata.CommonDocuments.DocCodeField.DbFieldName, docId);

				// начинаем транзакцию
				try
				{
					Context.Data.BeginTransaction(IsolationLevel.ReadCommitted);
					KDataRow common = Context.Data.ExecuteToOne(query.Sql, query.Parameters);

					// A missing common row means no such document, so null is returned before any
					// other query runs.
					if (common == null)
						return null;

					string docType = common[Context.Metadata.CommonDocuments.TypeIdField.DbFieldName].ToString();
					var metadata = Context.Metadata.Documents.FirstOrDefault(m => m.TypeId == docType);

					if (metadata == null)
						throw new PrisanixException("Документ \"" + docId + "\" не описан в метаданных!");

					query = Helper.GenerateSelectSql(metadata.TableName, Context.Metadata.CommonDocuments.DocCodeField.DbFieldName, docId);
					KDataRow header = Context.Data.ExecuteToOne(query.Sql, query.Parameters);
					// A missing header row does not stop loading: the error is logged and a header
					// filled with default values is used in its place.
					try
					{
						if (header == null)
							throw new PrisanixException("Таблица \"" + metadata.ObjectName + "\" на сервере не содержит записи с идентификатором \"" + docId + "\"!");
					}
					catch (Exception ex)
					{
						Context.Log.WriteError(ex);
						header = new KDataRow(metadata.Fields.Count());
						foreach (Field field in metadata.Fields)
							field.SetDefault(header);
					}

					// Заполняем данные табличных частей из базы
					foreach (DocumentTableMetadata table in metadata.Tables)
					{
						// One query per table part, selected by its owner field equal to docId and
						// added in metadata order to keep indexes aligned.
						query = Helper.GenerateSelectSql(table.TableName, table.DocTableOwnerField, docId, table.DocTableNumberField);
						IList<KDataRow> rows = Context.Data.ExecuteToList(query.Sql, query.Parameters);
						tables.Add(rows);
					}

					return new DocumentObject(metadata.ObjectName, Context.Name, common, header, tables, false);
				}
				catch
				{
					Context.Data.RollbackTransaction();
					throw;
				}
				finally
				{
					Context.Data.CommitTransaction();
				}
			}
		}

		/// <summary>
		/// Получение заголовка документа по его ID
		/// </summary>
		/// <param name="docId">ID документа</param>
		public DocumentHeaderObject GetDocumentHeader(Guid docId)
		{
			using (new InternScope())
			{
				// Проверяем наличие данной записи в кэше
				var cacheKey = new CacheObjectKey(Context.Metadata.CommonDocuments, docId);
				// The cache holds a clone, and a cache hit is cloned again below, so callers can
				// change the returned row without touching the cached one.
				KDataRow common = Context.Cache.Get(cacheKey) as KDataRow;

				if (common == null)
				{
					// Запись отсутствует в кэше, значить заполняем данные документа из базы
					var query = Helper.GenerateSelectSql(Context.Metadata.CommonDocuments.TableName, Context.Metadata.CommonDocuments.DocCodeField.DbFieldName, docId);
					common = Context.Data.ExecuteToOne(query.Sql, query.Parameters);

					// Кэшируем данные документа
					if (common != null)
						Context.Cache.Add(cacheKey, common.Clone(), TimeSpan.Zero);
				}
				else
					common = common.Clone() as KDataRow;

				if (common == null)
					return null;

				string docType = common[Context.Metadata.CommonDocuments.TypeIdField.DbFieldName].ToString();
				BaseMetadata metadata = Context.Metadata.Documents.FirstOrDefault(m => m.TypeId == docType);

				if (metadata == null)
					throw new PrisanixException("Документ \"" + docId + "\" не описан в метаданных!");

				return new DocumentHeaderObject(metadata.ObjectName, Context.Name, common);
			}
		}

		/// <summary>
		/// Сохранение данных документа
		/// </summary>
		/// <param name="doc">Документ</param>
		public void Save(DocumentObject doc)
		{
			// Удаляем возможно сохранённые в кэше данные документа
			var cacheKey = new CacheObjectKey(Context.Metadata.CommonDocuments, doc.Code);
			// Removing the entry first makes the next GetDocumentHeader read the saved row from
			// the database.
			Context.Cache.Remove(cacheKey);

			KDataRow common = doc.GetRawData();
			KDataRow header = doc.GetAddRawData();
			DatabaseAccessor da = Context.Data;
			
			// Сохранение документа в базе
			lock (_LockObject)
			{
				try
				{
					da.BeginTransaction();

					// Заголовок документа	
					if (common.HaveChanges())
					{
						Helper.SqlQuery query = Helper.GenerateUpdateSql(common, doc.MetaData.CommonMetaData.TableName, doc.MetaData.CommonMetaData.DocCodeField.DbFieldName, doc.Code);
						// Update by document code first, and if no row was affected, for example
						// on a first save, insert instead.
						if (da.Execute(query.Sql, query.Parameters) == 0)
						{
							query = Helper.GenerateInsertSql(common, doc.MetaData.CommonMetaData.TableName);
							da.Execute(query.Sql, query.Parameters);
						}
					}

					// Unchanged header rows are skipped entirely.
					if (header.HaveChanges())
					{
						Helper.SqlQuery query = Helper.GenerateUpdateSql(header, doc.MetaData.TableName, doc.MetaData.CommonMetaData.DocCodeField.DbFieldName, doc.Code);
						if (da.Execute(query.Sql, query.Parameters) == 0)
						{
							query = Helper.GenerateInsertSql(header, doc.MetaData.TableName);
							da.Execute(query.Sql, query.Parameters);
						}
					}

					// Строки документа
					for (int i = 0; i < doc.Tables.Count; i++)
					{
						// if haveChanges for table {i}
						if (doc.Tables[i].HaveChanges())
						{
							// A changed table part is rewritten in full: for an existing document
							// all its rows are deleted and every current row is inserted again,
							// not only the changed ones.
							string table = doc.Tables[i].MetaData.TableName;

							// if this is not new doc, delete related rows
							if (!doc.IsNew)
								da.Execute("DELETE FROM \"" + table + "\" WHERE " + InternedStrings.DOCCODE + " = @docCode", doc.Code);

							if (doc.Tables[i].MetaData.CanUseBulkCopy && da.CanUseBulkCopy)
							{
								// The reader position is saved before the table is closed for bulk
								// insert and restored in finally even if the insert fails.
								int idx = doc.Tables[i].SelectedIndex;
								((IDataReader)doc.Tables[i]).Close();
								try
								{
									((Prisanix.Server.Database.ServerDatabaseAccessor) da).BulkInsert(doc.Tables[i].MetaData.TableName, doc.Tables[i]);
								}
								finally
								{
									doc.Tables[i].SelectedIndex = idx;
								}
							}
							else
							{
								// For fields A and B of table T the builders become INSERT INTO
								// "T"("A","B" ) VALUES(@A,@B) once the trailing commas are
								// removed.
								StringBuilder columnsBuilder = new StringBuilder("INSERT INTO \"" + table + "\"(");
								StringBuilder paramsBuilder = new StringBuilder(") VALUES(");

								foreach (Field field in doc.MetaData.Tables[i].Fields)
								{
									columnsBuilder.AppendFormat("\"{0}\",", field.DbFieldName);
									paramsBuilder.AppendFormat("@{0},", field.DbFieldName);
								}

								columnsBuilder.Remove(columnsBuilder.Length - 1, 1);
								columnsBuilder.Append(" ");
								paramsBuilder.Remove(paramsBuilder.Length - 1, 1);
								paramsBuilder.Append(")");

								string docSql = columnsBuilder.ToString() + paramsBuilder.ToString();
								// One array is reused for every row, with values placed by
								// position in the same field order as the parameters.
								object[] rowValues = new object[doc.MetaData.Tables[i].Fields.Count()];

								for (int j = 0; j < doc.Tables[i].Count; j++)
								{
									KDataRow row = doc.Tables[i].GetRawData(j);

									int c = 0;
									foreach (Field field in doc.MetaData.Tables[i].Fields)
									{
										rowValues[c] = row[field.DbFieldName];
										c++;
									}

									da.Execute(docSql, rowValues);
								}
							}
						}
					}

					// Clears the change flags only after every write has succeeded, so an earlier
					// failure leaves them set for a retry.
					doc.AcceptChanges();
					da.CommitTransaction();
				}
				catch
				{
					// Any failure undoes all writes of this save and passes the exception on.
					da.RollbackTransaction();
					throw;
				}
			}
		}
	}
}

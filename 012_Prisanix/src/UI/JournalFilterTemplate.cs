using System;
using Prisanix.Core;
using Prisanix.Query;
using System.Collections.Generic;

namespace Prisanix.UI
{
	/// <summary>
	/// Поле фильтра журнала документов
	/// </summary>
	[Serializable]
	public class JournalFilterField : ParametrizedObject
	{
		/// <summary>
		/// Имя поля
		/// </summary>
		public string FieldName
		{
			// Field name in the journal data the filter is applied to.
			get { return GetParameter<string>("FieldName"); }
			set { SetParameter(value, "FieldName"); }
		}

		/// <summary>
		/// Операция
		/// </summary>
		public WhereOperation Operation
		{
			// Read through GetParameter as the enum, so an unset operation gives the enum's
			// default value.
			get { return GetParameter<WhereOperation>("Operation"); }
			set { SetParameter(value, "Operation"); }
		}

		/// <summary>
		/// Значение для фильтра
		/// </summary>
		public object Value
		{
			// Stored as object so a filter can hold any field type; the caller must cast it to
			// match FieldName's type.
			get { return GetParameter<object>("Value"); }
			set { SetParameter(value, "Value"); }
		}

	}

	/// <summary>
	/// Документ шаблона журнала документов
	/// </summary>
	[Serializable]
	public class JournalDocument : ParametrizedObject
	{
		/// <summary>
		/// Имя документа
		/// </summary>
		public string Name
		{
			// Name of a document type that a template or journal is limited to.
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}
	}

	/// <summary>
	/// Шаблон фильтра журнала документов
	/// </summary>
	[Serializable]
	public class JournalFilterTemplate : ParametrizedObject
	{
		/// <summary>
		/// Имя шаблона
		/// </summary>
		public string Name
		{
			// Template name; JournalTemplateContainer.LastTemplateName refers to a template by
			// this value.
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}

		/// <summary>
		/// Поля для фильтрации
		/// </summary>
		public IEnumerable<JournalFilterField> Fields
		{
			// All filter fields of a template are child objects, so a template with none yields an
			// empty sequence.
			get { return GetChildren<JournalFilterField>(); }
		}

		/// <summary>
		/// Документы для фильтрации
		/// </summary>
		public IEnumerable<JournalDocument> Documents
		{
			get { return GetChildren<JournalDocument>(); }
		}

	}

	/// <summary>
	/// Многопараметрика для хранения шаблонов фильтра журналов документов в UserParameterStorage
	/// </summary>
	[Serializable]
	public class JournalTemplateContainer : ParametrizedObject
	{
		/// <summary>
		/// Последний выбранный шаблон
		/// </summary>
		public string LastTemplateName
		{
			// Holds a template name, not a reference, so renaming a template leaves this pointing
			// at nothing.
			get { return GetParameter<string>("LastTemplateName"); }
			set { SetParameter(value, "LastTemplateName"); }
		}

		/// <summary>
		/// Шаблоны фильтров
		/// </summary>
		public IEnumerable<JournalFilterTemplate> Templates
		{
			// Templates are the children of the container, which itself is stored as one entry in
			// UserParameterStorage.
			get { return GetChildren<JournalFilterTemplate>(); }
		}
	}
}

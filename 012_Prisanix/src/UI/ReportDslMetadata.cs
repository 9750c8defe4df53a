using System;
using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Описание датасета для построения отчета
	/// </summary>
	[Serializable]
	[ParametrizedAlias("Report")]
	public class ReportDslMetadata: ParametrizedObject
	{
		/// <summary>
		/// Имя шаблона
		/// </summary>
		public string Template
		{
			// Name of the report template used to render the result.
			get { return GetParameter<string>("Template"); }
			set { SetParameter(value, "Template"); }
		}

		/// <summary>
		/// Имя параметра с UID идентификатором (или массивом) для построения отчета, если отчет привязан к выбранным документам
		/// </summary>
		public string Source
		{
			// Holds a parameter name, not the UID itself; the parameter may contain one UID or an
			// array of them.
			get { return GetParameter<string>("Source"); }
			set { SetParameter(value, "Source"); }
		}

		/// <summary>
		/// Режим запроса к БД (режим построения отчета)
		/// </summary>
		public string Mode
		{
			// Free text, so the accepted modes are decided by the code that builds the report.
			get { return GetParameter<string>("Mode"); }
			set { SetParameter(value, "Mode"); }
		}

		/// <summary>
		/// Имя параметра с датой отчета
		/// </summary>
		public string OnDate
		{
			// OnDate, From and To each hold the name of a UI parameter holding a date, not the
			// date.
			get { return GetParameter<string>("OnDate"); }
			set { SetParameter(value, "OnDate"); }
		}

		/// <summary>
		/// Имя параметра с датой начала периода
		/// </summary>
		public string From
		{
			get { return GetParameter<string>("From"); }
			set { SetParameter(value, "From"); }
		}

		/// <summary>
		/// Имя параметра с датой окончания периода
		/// </summary>
		public string To
		{
			get { return GetParameter<string>("To"); }
			set { SetParameter(value, "To"); }
		}

		/// <summary>
		/// Перечень имен полей для суммирования (через запятую)
		/// </summary>
		public string Sums
		{
			// Comma-separated field names, for example "Amount,Vat" sums two fields.
			get { return GetParameter<string>("Sums"); }
			set { SetParameter(value, "Sums"); }
		}

		/// <summary>
		/// Имя секции исполняемой перед выводом основной таблицы
		/// </summary>
		public string HeaderSection
		{
			// Header, table and footer sections are named sections of the template, in output
			// order header, table, footer.
			get { return GetParameter<string>("HeaderSection"); }
			set { SetParameter(value, "HeaderSection"); }
		}

		/// <summary>
		/// Имя секции выводимой в основой таблице отчета
		/// </summary>
		public string TableSection
		{
			get { return GetParameter<string>("TableSection"); }
			set { SetParameter(value, "TableSection"); }
		}

		/// <summary>
		/// Имя секции выводимой снизу от таблицы отчета
		/// </summary>
		public string FooterSection
		{
			get { return GetParameter<string>("FooterSection"); }
			set { SetParameter(value, "FooterSection"); }
		}

        /// <summary>
        /// Формировать объект отчета из групп удовлетворяющих фильтру.
        /// Свойство выставляется для отчетов формющих для каждой группы объект отдельно.
        /// </summary>
        public bool ObjectFromGroup
        {
            // When set, a separate report object is built for each group matching the filter.
            get { return GetParameter<bool>("ObjectFromGroup"); }
            set { SetParameter(value, "ObjectFromGroup"); }
        }

		/// <summary>
		/// Пропускать документ без таблицы при выводе
		/// </summary>
		public bool SkipEmptyDocuments
		{
			// Unset reads as false, so documents with no table rows are printed by default.
			get { return GetParameter<bool>("SkipEmptyDocuments"); }
			set { SetParameter(value, "SkipEmptyDocuments"); }
		}

		/// <summary>
		/// Подвал содержит итоги полученные при выводе основной таблицы
		/// </summary>
		public bool FooterFromTotals
		{
			// When set, footer values are the totals collected while the main table was output.
			get { return GetParameter<bool>("FooterFromTotals"); }
			set { SetParameter(value, "FooterFromTotals"); }
		}
	}
}

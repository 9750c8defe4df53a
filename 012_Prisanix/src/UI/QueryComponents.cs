using System;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Query;

namespace Prisanix.UI
{
    /// <summary>
    /// Компонент запроса Sum
    /// </summary>
    [Serializable]
    [ParametrizedAlias("Sum")]
    public class ReportSumMetadata: ParametrizedObject
    {
        /// <summary>
        /// Поле
        /// </summary>
        public string Field
        {
            // Field to be summed.
            get { return GetParameter<string>("Field"); }
            set { SetParameter(value, "Field"); }
        }
    }

    /// <summary>
    /// Компонент запроса Select
    /// </summary>
    [Serializable]
    [ParametrizedAlias("Select")]
    public class ReportSelectMetadata: ParametrizedObject
    {
        /// <summary>
        /// Поле
        /// </summary>
        public string Field
        {
            // Field to be selected.
            get { return GetParameter<string>("Field"); }
            set { SetParameter(value, "Field"); }
        }
    }

    /// <summary>
    /// Компонент запроса Groups
    /// </summary>
    [Serializable]
    [ParametrizedAlias("Groups")]
    public class ReportGroupsMetadata : ParametrizedObject
    {
        /// <summary>
        /// Имя параметра с списком групп
        /// </summary>
        public string From
        {
            // Holds the name of the parameter with the list of groups.
            get { return GetParameter<string>("From"); }
            set { SetParameter(value, "From"); }
        }

        /// <summary>
        /// Сортировка групп
        /// </summary>
        public string OrderFrom
        {
            // Names how the groups are ordered.
            get { return GetParameter<string>("OrderFrom"); }
            set { SetParameter(value, "OrderFrom"); }
        }
    }    
    
    /// <summary>
    /// Компонент запроса GroupMap
    /// </summary>
    [Serializable]
    [ParametrizedAlias("Map")]
    public class ReportGroupMapMetadata : ParametrizedObject
    {
        /// <summary>
        /// Значение группы
        /// </summary>
        public string Value
        {
            // Group value this map entry matches.
            get { return GetParameter<string>("Value"); }
            set { SetParameter(value, "Value"); }
        }

        /// <summary>
        /// Поле для группировки
        /// </summary>
        public string Field
        {
            get { return GetParameter<string>("Field"); }
            set { SetParameter(value, "Field"); }
        }

        /// <summary>
        /// Иерархичность поля для группировки
        /// </summary>
        public string Hierarchy
        {
            // Hierarchy and Levels are kept as strings; any numeric depth is parsed by the
            // consumer.
            get { return GetParameter<string>("Hierarchy"); }
            set { SetParameter(value, "Hierarchy"); }
        }

        /// <summary>
        /// Глубина группировки
        /// </summary>
        public string Levels
        {
            get { return GetParameter<string>("Levels"); }
            set { SetParameter(value, "Levels"); }
        }
        
        /// <summary>
        /// Вставлять группу отчета перед документами удовлетворяющими группе
        /// </summary>
        public bool InsertBeforeDocuments
        {
            // When set, the group row is placed before the documents that match it; unset reads as
            // false.
            get { return GetParameter<bool>("InsertBeforeDocuments"); }
            set { SetParameter(value, "InsertBeforeDocuments"); }
        }
    }

    /// <summary>
    /// Компонент запроса Filter
    /// </summary>
    [Serializable]
    [ParametrizedAlias("Filter")]
    public class ReportFilterMetadata : ParametrizedObject
    {
		/// <summary>
		/// Имя параметра UI с значениями для фильтрации
		/// </summary>
        public string Param
        {
            // Name of the UI parameter that supplies the filter values.
            get { return GetParameter<string>("Param"); }
            set { SetParameter(value, "Param"); }
        }

        /// <summary>
        /// Поле
        /// </summary>
        public string Field
        {
            // Field to filter on.
            get { return GetParameter<string>("Field"); }
            set { SetParameter(value, "Field"); }
        }

        /// <summary>
        /// Dictionary
        /// </summary>
        public string Dictionary
        {
            // Dictionary used to resolve the filter values.
            get { return GetParameter<string>("Dictionary"); }
            set { SetParameter(value, "Dictionary"); }
        }

        /// <summary>
        /// Раскрывать группы дерева, если в них есть среди детей строки
        /// удовлетворяющие фильтру.
        /// </summary>
        public bool ExpandGroups
        {
            // When set, a tree group is expanded if any of its children match the filter.
            get { return GetParameter<bool>("ExpandGroups"); }
            set { SetParameter(value, "ExpandGroups"); }
        }

    }
    
    /// <summary>
    /// Компонент запроса HeaderParam
    /// </summary>
    [Serializable]
    [ParametrizedAlias("HeaderParam")]
    public class ReportHeaderParamMetadata : ParametrizedObject
    {
        /// <summary>
        /// Имя
        /// </summary>
        public string Name
        {
            // Header parameter name.
            get { return GetParameter<string>("Name"); }
            set { SetParameter(value, "Name"); }
        }

        /// <summary>
        /// Параметр с данными
        /// </summary>
        public string From
        {
            // Parameter holding the data.
            get { return GetParameter<string>("From"); }
            set { SetParameter(value, "From"); }
        }
        
        /// <summary>
        /// Имена: значение параметра в зависимости от числа
        /// </summary>
        public string NamesOf
        {
            // Word forms chosen by count, used to pick the parameter text that agrees with a
            // number.
            get { return GetParameter<string>("NamesOf"); }
            set { SetParameter(value, "NamesOf"); }
        }

        /// <summary>
        /// Dictionary
        /// </summary>
        public string Dictionary
        {
            // Dictionary used to resolve the header value.
            get { return GetParameter<string>("Dictionary"); }
            set { SetParameter(value, "Dictionary"); }
        }
    }
   
    /// <summary>
    /// Компонент запроса Column
    /// </summary>
    [Serializable]
    [ParametrizedAlias("Column")]
    public class ReportColumnMetadata : ParametrizedObject
    {
        /// <summary>
        /// Колонка таблицы отчета
        /// </summary>
        public string Name
        {
            // Column of the report table.
            get { return GetParameter<string>("Name"); }
            set { SetParameter(value, "Name"); }
        }

        /// <summary>
        /// Поле для вычисления
        /// </summary>
        public string Field
        {
            // Field and Expr give the column's value; Expr names a function applied to compute it.
            get { return GetParameter<string>("Field"); }
            set { SetParameter(value, "Field"); }
        }

        /// <summary>
        /// Функция для вычисления
        /// </summary>
        public string Expr
        {
            get { return GetParameter<string>("Expr"); }
            set { SetParameter(value, "Expr"); }
        }
    }
   
    /// <summary>
    /// Компонент запроса Footer
    /// </summary>
    [Serializable]
    [ParametrizedAlias("Footer")]
    public class ReportFooterMetadata : ParametrizedObject
    {
        /// <summary>
        /// Выводить итоги полученные при выводе основной таблицы
        /// </summary>
        public bool FromTotals
        {
            // Same meaning as ReportDslMetadata.FooterFromTotals, expressed as a query component.
            get { return GetParameter<bool>("FromTotals"); }
            set { SetParameter(value, "FromTotals"); }
        }
    }
}

using System;
using System.Collections.Generic;
using Prisanix.Core;
using NiL.JS.Core;
namespace Prisanix.UI
{
	/// <summary>
	/// Describes a table part of a document form; every setting lives in the parameter store under
	/// a key equal to the property name, so renaming a property without its key string breaks
	/// stored metadata.
	/// </summary>
	[Serializable]
	[ParametrizedAlias("DocTablePart")]
	public class DocTablePartMetadata: ControlMetadata
	{
		/// <summary>
		/// Name of the column whose values are treated as the amount of the table part.
		/// </summary>
		public string ColumnForAmount
		{
			get { return GetParameter<string>("ColumnForAmount"); }
			set { SetParameter(value, "ColumnForAmount"); }
		}

		/// <summary>
		/// ƒл¤ колонок скрипта
		/// √ород = CurrentColumnName
		/// </summary>
		public string CurrentColumnName
		{
			get { return GetParameter<string>("CurrentColumnName"); }
			set { SetParameter(value, "CurrentColumnName"); }
		}

		/// <summary>
		/// »м¤ параметра в котором задается массив с выделенными строк
		/// </summary>
		public string SelectedRowsParamName
		{
			get { return GetParameter<string>("SelectedRowsParamName"); }
			set { SetParameter(value, "SelectedRowsParamName"); }
		}

		/// <summary>
		/// »ндекс таблицы дл¤ задани¤ доступа к ней из кода(с нул¤)
		/// </summary>
		public int TableIndex
		{
			// Read as int from the parameter store, so an unset index comes back as 0 and is
			// indistinguishable from the first table.
			get { return GetParameter<int>("TableIndex"); }
			set { SetParameter(value, "TableIndex"); }
		}

		/// <summary>
		/// »м¤ пол¤, значение которого задает цвет фона строки таблицы
		/// </summary>
		public string RowBackgroundColorField
		{
			get { return GetParameter<string>("RowBackgroundColorField"); }
			set { SetParameter(value, "RowBackgroundColorField"); }
		}

		/// <summary>
		/// Columns, toolbar items and sequences are not stored as parameters but taken from child
		/// objects of the matching type, so their order is the order of the children.
		/// </summary>
		public IEnumerable<DocTablePartField> Fields
		{
			get { return GetChildren<DocTablePartField>(); }
		}

		public IEnumerable<ToolItemMetadata> ToolItems
		{
			get { return GetChildren<ToolItemMetadata>(); }
		}

		public IEnumerable<AddSequenceMetadata> Sequences
		{
			get { return GetChildren<AddSequenceMetadata>(); }
		}
	}
}

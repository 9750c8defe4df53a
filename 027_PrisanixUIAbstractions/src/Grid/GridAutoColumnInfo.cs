/*
 * Pairs a field name with the header text shown for an automatically built column; the header
 * defaults to the field name when none is given.
 */
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Localization;

namespace Prisanix.UI.Abstractions.Grid
{
	public sealed class GridAutoColumnInfo
	{
		public GridAutoColumnInfo(string fieldName, string? headerText = null)
		{
			FieldName = fieldName;
			HeaderText = headerText ?? fieldName;
		}

		public string FieldName { get; }

		public string HeaderText { get; }
	}
}

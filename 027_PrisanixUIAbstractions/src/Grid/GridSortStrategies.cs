using System;
using System.Globalization;
using System.Reflection;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata.Fields;

namespace Prisanix.UI.Abstractions.Grid
{
    /// <summary>
    /// Column-aware comparison helpers shared by indexed grid sorting.
    /// </summary>
    public static class GridSortStrategies
    {
        /// <summary>
        /// Compares two raw values by their text.
        /// </summary>
        public static int CompareByString(object? left, object? right, bool asc)
        {
            string leftText = left?.ToString() ?? string.Empty;
            string rightText = right?.ToString() ?? string.Empty;
            // Case-sensitive and culture-aware, so the order can change with the current UI
            // culture.
            int cmp = string.Compare(leftText, rightText, false, CultureInfo.CurrentCulture);
            return asc ? cmp : -cmp;
        }

        /// <summary>
        /// Compares two raw values as decimal.
        /// </summary>
        public static int CompareByDecimal(object? left, object? right, bool asc)
        {
            decimal leftValue = DataConverter.ToDecimal(left);
            decimal rightValue = DataConverter.ToDecimal(right);
            int cmp = decimal.Compare(leftValue, rightValue);
            return asc ? cmp : -cmp;
        }

        /// <summary>
        /// Compares two raw values as DateTime.
        /// </summary>
        public static int CompareByDateTime(object? left, object? right, bool asc)
        {
            DateTime leftValue = DataConverter.ToDateTime(left);
            DateTime rightValue = DataConverter.ToDateTime(right);
            int cmp = DateTime.Compare(leftValue, rightValue);
            return asc ? cmp : -cmp;
        }

        /// <summary>
        /// Compares two list items by the value of a named member/field.
        /// </summary>
        public static int CompareListItems(object? left, object? right, string fieldName, bool asc)
        {
            string Key(object? o)
            {
                // BaseObject values are read through its indexer instead of by reflection.
                if (o is BaseObject bo)
                    return bo[fieldName]?.ToString() ?? string.Empty;
                var pi = o?.GetType().GetProperty(fieldName);
                var value = pi?.GetValue(o, null);
                return value?.ToString() ?? string.Empty;
            }

            return CompareByString(Key(left), Key(right), asc);
        }

        /// <summary>
        /// Compares two dataset rows by column value.
        /// </summary>
        public static int CompareDataRows(KDataRow left, KDataRow right, IGridColumn? column, bool asc)
        {
            // Without a column there is no field to compare by, so the rows are treated as equal.
            if (column == null)
                return 0;
            if (column.PreferNumericSort)
                return CompareByDecimal(left[column.FieldName], right[column.FieldName], asc);
            return CompareByString(left[column.FieldName], right[column.FieldName], asc);
        }

        /// <summary>
        /// Compares two DocTable values using the metadata field and optional column hint.
        /// </summary>
        public static int CompareDocTableValues(Field field, object? left, object? right, IGridColumn? column, bool asc)
        {
            // A PreferNumericSort column hint forces numeric compare even for non-numeric fields.
            if (field is DecimalField || field is IntField || (column is IGridColumn gc && gc.PreferNumericSort))
                return CompareByDecimal(left, right, asc);

            if (field is DateTimeField)
                return CompareByDateTime(left, right, asc);

            // Dictionary and domain values are compared by their display text, not by stored key.
            if (field is DictionaryField || field is DomainField)
            {
                string leftText = field.ConvertToString(left, CultureInfo.CurrentCulture) ?? string.Empty;
                string rightText = field.ConvertToString(right, CultureInfo.CurrentCulture) ?? string.Empty;
                return CompareByString(leftText, rightText, asc);
            }

            return CompareByString(left, right, asc);
        }
    }
}

/*
 * Describes one filterable field: its name, label, type, whether it holds an author, and the
 * domain or dictionary name carried in ObjectName. FilterConditionRow reads these to choose
 * operations and the value editor, and ToString gives the label.
 */
using Prisanix.Metadata.Fields;

namespace Prisanix.UI.Avalonia.Filters
{
    public sealed class FilterFieldItem
    {
        public FilterFieldItem(string fieldName, string displayName, FieldTypeId type, string objectName = null, int scale = 0, bool isAuthor = false)
        {
            FieldName = fieldName;
            DisplayName = displayName;
            Type = type;
            ObjectName = objectName;
            Scale = scale;
            IsAuthor = isAuthor;
        }

        public string FieldName { get; }

        public string DisplayName { get; }

        public FieldTypeId Type { get; }

        public string ObjectName { get; }

        public int Scale { get; }

        public bool IsAuthor { get; }

        public override string ToString() => DisplayName;
    }
}

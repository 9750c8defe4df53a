/*
 * A code and display name for picker lists: a null name becomes empty, and ToString returns the
 * name for display.
 */
namespace Prisanix.UI.Avalonia.Filters
{
    public sealed class FilterLookupItem
    {
        public FilterLookupItem(object code, string name)
        {
            Code = code;
            Name = name ?? string.Empty;
        }

        public object Code { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }
}

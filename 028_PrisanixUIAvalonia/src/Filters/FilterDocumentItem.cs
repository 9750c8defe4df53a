/*
 * Pairs a document's internal name with the label shown for it, and ToString returns that label so
 * list controls display it.
 */
namespace Prisanix.UI.Avalonia.Filters
{
    public sealed class FilterDocumentItem
    {
        public FilterDocumentItem(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }
}

/*
 * Wraps an operation with its localized label, computed once at construction through
 * FilterDialogHelpers, so operation lists show readable text.
 */
using Prisanix.Query;

namespace Prisanix.UI.Avalonia.Filters
{
    public sealed class FilterOperationItem
    {
        public FilterOperationItem(WhereOperation operation)
        {
            Operation = operation;
            Display = FilterDialogHelpers.GetDisplayOperation(operation);
        }

        public WhereOperation Operation { get; }

        public string Display { get; }

        public override string ToString() => Display;
    }
}

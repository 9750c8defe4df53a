/*
 * Pairs print form metadata with a text label; both are required at initialization.
 */
namespace Prisanix.UI.Avalonia.Documents
{
    public sealed class DocumentPrintFormItem
    {
        public required PrintFormMetadata Metadata { get; init; }

        public required string Label { get; init; }
    }
}

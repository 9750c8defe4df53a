/*
 * Two data holders whose properties can only be set when the object is created. The first pairs an
 * AddSequenceMetadata with a label, default and from-Excel flags, and an image or icon. The second
 * pairs it with a placeholder and with dictionary, service and method details.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Prisanix.Core;
using Prisanix.Licensing;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Abstractions;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Documents;

public sealed class DocTableAddSequenceItem
{
    public AddSequenceMetadata Sequence { get; init; }
    public string Label { get; init; }
    public bool IsDefault { get; init; }
    public bool FromExcel { get; init; }
    public Bitmap Image { get; init; }
    /// <summary>
    /// Nullable, so a null value means no icon kind is set.
    /// </summary>
    public MaterialIconKind? IconKind { get; init; }
}

public sealed class DocTableFastSelectorItem
{
    public AddSequenceMetadata Sequence { get; init; }
    public string Placeholder { get; init; }
    public string DictionaryName { get; init; }
    public DictionaryTypeFilter DictionaryType { get; init; }
    public string ServiceName { get; init; }
    public string MethodName { get; init; }
    public DictionaryListField[] ListFields { get; init; }
}

using Avalonia.Controls;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Avalonia mirror of the WinForms <c>KTextColumn</c>. The inline editor is a single-line
/// <see cref="TextBox"/> with explicit centring on the row frame.
/// </summary>
public class AvaloniaTextColumn : AvaloniaGridColumn
{
    public AvaloniaTextColumn()
    {
        // Both constructors default to 4096 characters.
        MaxLength = 4096;
    }

    public AvaloniaTextColumn(string fieldName, string? headerText = null) : base(fieldName, headerText)
    {
        MaxLength = 4096;
    }

    /// <summary>Maximum character count for the in-cell editor (0 leaves it unbounded).</summary>
    public int MaxLength { get; set; }

    public override global::Avalonia.Controls.Control CreateEditor(object? data)
    {
        // The base editor must be a TextBox, or this cast throws.
        var box = (TextBox)base.CreateEditor(data);
        // Zero or negative values become 0, which TextBox treats as no limit.
        box.MaxLength = MaxLength > 0 ? MaxLength : 0;
        // Control default stretches vertically and the handler stacks Bottom (descender clipping); center against the row.
        box.VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
        return box;
    }
}

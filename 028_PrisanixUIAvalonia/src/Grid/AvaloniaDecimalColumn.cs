using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Controls.Calculator;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Decimal column for the Avalonia grid.
/// </summary>
/// <remarks>
/// The data source keeps the raw <c>decimal</c>; rounding happens only at
/// view time. Cell values wrapped in <c>Property</c> or
/// <c>DictionaryObject</c> are coerced to decimals.
///
/// <para>
/// The editor path — when the grid calls <see cref="AvaloniaDecimalColumn.CreateEditor"/>
/// — produces a <see cref="CalculatorControl"/> with the column's
/// <see cref="EffectiveScale"/> baked in, so editing a cell drops a numeric
/// calculator at the cell instead of a plain <see cref="TextBox"/>.
/// </para>
/// </remarks>
public class AvaloniaDecimalColumn : AvaloniaGridColumn
{
    /// <summary>
    /// Number of decimal digits the cell is rounded to on display.
    /// Default 2. Set to 0 for integer columns (e.g. quantity).
    /// </summary>
    public int DecimalScale { get; set; } = 2;

    /// <summary>Lower bound the editor will accept.</summary>
    public decimal Minimum { get; set; } = decimal.MinValue;

    /// <summary>Upper bound the editor will accept.</summary>
    public decimal Maximum { get; set; } = decimal.MaxValue;

    public AvaloniaDecimalColumn()
    {
    }

    public AvaloniaDecimalColumn(string fieldName, string headerText = null)
        : base(fieldName, headerText)
    {
    }

    /// <summary>
    /// Per-grid override for the displayed precision. When non-null, used
    /// instead of <see cref="DecimalScale"/>; the data source continues to
    /// hold the raw value.
    /// </summary>
    public int? ViewDecimalScale { get; set; }

    /// <summary>
    /// Marks the column as a synthetic auto-numbering counter whose stored
    /// value is irrelevant — every cell renders <c>row + 1</c> regardless of
    /// what is in the underlying data source.
    /// </summary>
    public bool IsRowNumber { get; set; }

    /// <summary>
    /// Explicit display format. When set, <see cref="GetFormat"/> returns it
    /// unchanged.
    /// </summary>
    public string Format { get; set; }

    /// <inheritdoc />
    public override bool PreferNumericSort => !IsRowNumber;

    /// <inheritdoc />
    public override int? ExportDecimalScale => IsRowNumber ? null : EffectiveScale;

    /// <summary>
    /// Effective scale after applying the optional <see cref="ViewDecimalScale"/>
    /// override, never below zero.
    /// </summary>
    public int EffectiveScale => global::System.Math.Max(0, ViewDecimalScale ?? DecimalScale);

    /// <inheritdoc />
    public override Control? CreateEditor(object? data)
    {
        // Row-number cells get no editor.
        if (IsRowNumber) return null;

        var scale = EffectiveScale;
        // Null, DBNull or unconvertible data seeds the calculator with zero. The value is then
        // clamped into Minimum..Maximum.
        var current = ConvertToDecimal(data);
        if (current < Minimum) current = Minimum;
        if (current > Maximum) current = Maximum;

        var calculator = new CalculatorControl
        {
            Value = current,
            DecimalScale = scale,
            Increment = scale > 0 ? (decimal)global::System.Math.Pow(10, -scale) : 1m,
            AcceptEnter = true,
            ShowButton = true,
            ShowPlusButton = false,
            ShowMinusButton = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = AvaloniaGridViewTheme.RowHeight - 2,
            FontFamily = AvaloniaGridViewTheme.CellFontFamily,
            FontSize = CellFontSize ?? AvaloniaGridViewTheme.CellFontSize
        };
        calculator.Classes.Add("prisanix-cell-editor");

        var editor = calculator;
        editor.ValueAccepted += OnEditorValueAccepted;
        editor.ValueCanceled += OnEditorValueCanceled;

        // The grid mounts this Border. Tag keeps the calculator reachable for ResolveCalculator,
        // and the host can take focus and hand it on.
        var host = new Border
        {
            Child = editor,
            Background = Brushes.Transparent,
            Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Tag = editor
        };
        host.GotFocus += (_, e) =>
        {
            // Only focus landing on the Border itself is forwarded, so focus moving inside the
            // calculator is left alone.
            if (ReferenceEquals(e.Source, host))
            {
                editor.Focus();
            }
        };
        // Focus is posted at Input priority so it runs after the attach completes rather than
        // inside it.
        host.AttachedToVisualTree += (_, _) =>
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => editor.Focus(), global::Avalonia.Threading.DispatcherPriority.Input);

        // ActiveEditor holds the calculator, not the Border; ResolveCalculator accepts either
        // form.
        ActiveEditor = editor;
        return host;
    }

    /// <inheritdoc />
    public override object? GetEditorValue(Control editor)
    {
        var calculator = ResolveCalculator(editor);
        if (calculator is not null)
        {
            var value = calculator.Value;
            // The calculator is not given the bounds, so the typed value is clamped here. Example
            // at scale 2: 2.345 becomes 2.35 and -2.345 becomes -2.35.
            if (value < Minimum) value = Minimum;
            if (value > Maximum) value = Maximum;
            return global::System.Math.Round(value, EffectiveScale, MidpointRounding.AwayFromZero);
        }

        // The editor is something other than a calculator host.
        return 0m;
    }

    /// <summary>
    /// Picks the <see cref="CalculatorControl"/> out of the editor host. The
    /// commit path may receive either the control itself or the
    /// <see cref="Border"/> wrapper built by <see cref="CreateEditor"/>.
    /// </summary>
    internal static CalculatorControl? ResolveCalculator(Control editor)
    {
        if (editor is CalculatorControl c) return c;
        if (editor is Border border && border.Tag is CalculatorControl tagged) return tagged;
        if (editor is Border { Child: CalculatorControl nested }) return nested;
        return null;
    }

    /// <inheritdoc />
    public override object? GetData(int row, IGridDataSource dataSource)
    {
        // Auto-numbering column: the cell shows the 1-based row index
        // regardless of the stored value.
        if (IsRowNumber) return row + 1;
        return base.GetData(row, dataSource);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Normalizes the stored value, rounds it to <see cref="EffectiveScale"/>
    /// and formats it with <see cref="GetFormat"/>.
    /// </remarks>
    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        if (IsRowNumber) return (row + 1).ToString(CultureInfo.CurrentCulture);
        var value = GetRoundedValue(row, dataSource);
        return value.ToString(GetFormat(), CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Reads the cell value, normalizes <c>Property</c> /
    /// <c>DictionaryObject</c>, falls back to <see cref="GridColumnBase.AltFieldName"/>
    /// when the primary read returns zero, then rounds to
    /// <see cref="EffectiveScale"/>.
    /// </summary>
    public decimal GetRoundedValue(int row, IGridDataSource dataSource)
    {
        var v = ConvertToDecimal(GetData(row, dataSource));
        // A zero is treated like an empty cell. Any zero, whether stored or from a failed
        // conversion, triggers the AltFieldName read.
        if (v == 0m && !string.IsNullOrEmpty(AltFieldName))
        {
            v = ConvertToDecimal(GetDataByField(AltFieldName, row, dataSource));
        }
        return global::System.Math.Round(v, EffectiveScale, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Format string used by <see cref="ConvertDataToString"/>. Defaults to a
    /// thousands-grouped mask with <see cref="EffectiveScale"/> trailing
    /// zeros and a dash for zero values.
    ///
    /// <para>
    /// When <see cref="Format"/> is set, returns its raw value.
    /// </para>
    /// </summary>
    public string GetFormat()
    {
        var explicitFormat = Format;
        if (!string.IsNullOrEmpty(explicitFormat)) return explicitFormat;

        var scale = EffectiveScale;
        // The mask has three sections: positive, negative and zero. Zero renders as a dash, and
        // because the value was rounded first, 0.004 at scale 2 also shows a dash. Scale 2 gives
        // "#,##0.00;-#,##0.00;-", so 1234.5 shows as 1,234.50 with the current culture's
        // separators.
        if (scale <= 0) return "#,##0;-#,##0;-";

        var decimals = new string('0', scale);
        return $"#,##0.{decimals};-#,##0.{decimals};-";
    }

    private void OnEditorValueAccepted(object? sender, global::System.EventArgs e)
    {
        CommitHostEdit(sender as Control);
    }

    private void OnEditorValueCanceled(object? sender, global::System.EventArgs e)
    {
        CancelHostEdit(sender as Control);
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
    }

    private static void CommitHostEdit(Control? editor)
    {
        var source = editor;
        if (source is CalculatorControl)
        {
            // Walk to the Border host that holds the calculator.
            source = (source.GetVisualParent() as Control) ?? source;
        }
        // Outside an AvaloniaGridView the accept does nothing.
        var grid = source?.FindAncestorOfType<AvaloniaGridView>();
        if (grid is null)
        {
            return;
        }
        grid.EndEdit();
    }

    private static void CancelHostEdit(Control? editor)
    {
        var grid = editor?.FindAncestorOfType<DataGrid>();
        try
        {
            grid?.CancelEdit();
        }
        catch
        {
            // Avalonia's DataGrid may throw if no edit is in progress.
        }
    }

    /// <summary>
    /// Null, DBNull and anything unparseable all map to zero.
    /// </summary>
    private static decimal ConvertToDecimal(object? data)
    {
        if (data is null || data is System.DBNull) return 0m;

        // Some rows flow in wrapped in the Property type.
        if (data is Prisanix.Core.Property prop)
        {
            // Only one level of Property is unwrapped. The result then goes through the same
            // checks as direct data, including DictionaryObject.
            data = prop.GetValue();
            if (data is null || data is System.DBNull) return 0m;
        }
        if (data is Prisanix.Objects.DictionaryObject dictObj)
        {
            return (decimal)dictObj.Code;
        }

        if (data is decimal dec) return dec;

        // Strings go through Convert with the current culture, so "1,5" reads as 1.5 only where
        // the comma is the decimal separator.
        if (data is IConvertible conv)
        {
            try
            {
                return global::System.Convert.ToDecimal(conv, CultureInfo.CurrentCulture);
            }
            catch
            {
                // Malformed value — return zero rather than throwing into
                // the renderer.
                return 0m;
            }
        }

        // Reached only for values that are not IConvertible; their ToString is parsed with any
        // number style.
        if (decimal.TryParse(data.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var converted))
        {
            return converted;
        }

        return 0m;
    }
}

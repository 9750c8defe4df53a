/*
 * A checkable label/value row that raises CheckedChanged whenever IsChecked actually changes.
 */
namespace Prisanix.UI.Avalonia.Controls.ReportLines;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class ReportLineItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isChecked;

    public ReportLineItemViewModel(string label, string value, bool isChecked = false)
    {
        // Each text falls back on the other: label "A" with value "" gives Value "A", and a null
        // label takes the value.
        Label = label ?? value ?? string.Empty;
        Value = string.IsNullOrEmpty(value) ? label ?? string.Empty : value;
        // Writing the field directly bypasses the change hook, so construction never raises
        // CheckedChanged.
        _isChecked = isChecked;
    }

    public string Label { get; }
    public string Value { get; }

    public event System.EventHandler? CheckedChanged;

    partial void OnIsCheckedChanged(bool value)
    {
        CheckedChanged?.Invoke(this, System.EventArgs.Empty);
    }
}

/*
 * Avalonia control that keeps its view model in DataContext, so bindings and the typed property
 * share one object.
 */
using Avalonia.Controls;

namespace Prisanix.UI.Avalonia.Controls.ReportLines;

public partial class ReportLinesControl : UserControl
{
    public ReportLinesControl()
    {
        this.InitializeComponent();
    }

    public ReportLinesViewModel? ViewModel
    {
        // Yields null when DataContext is unset or holds another type.
        get => DataContext as ReportLinesViewModel;
        set => DataContext = value;
    }
}

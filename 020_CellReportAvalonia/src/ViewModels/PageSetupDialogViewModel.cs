/*
 * Edits print settings through copies of their values: the constructor reads margins, orientation,
 * copies and scale into observable properties for binding, and ApplyTo writes them back only when
 * it is called, so cancelling leaves the settings untouched. Values are held as double and int for
 * the dialog and narrowed on write.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CellReport.Avalonia.Services;
using CellReport.Core;

namespace CellReport.Avalonia.ViewModels;

public partial class PageSetupDialogViewModel : ObservableObject
{
    public PageSetupDialogViewModel(PrintSettings settings)
    {
        MarginLeft = settings.Margins.Left;
        MarginRight = settings.Margins.Right;
        MarginTop = settings.Margins.Top;
        MarginBottom = settings.Margins.Bottom;
        Landscape = settings.Landscape;
        Copies = settings.Copies;
        Scale = settings.Scale;
    }

    public string Title => ReportLocalization.Get("Report/PageSettings");
    public string MarginsLabel => ReportLocalization.Get("Report/PageSetup/Margins");
    public string LeftLabel => ReportLocalization.Get("Report/PageSetup/Left");
    public string RightLabel => ReportLocalization.Get("Report/PageSetup/Right");
    public string TopLabel => ReportLocalization.Get("Report/PageSetup/Top");
    public string BottomLabel => ReportLocalization.Get("Report/PageSetup/Bottom");
    public string LandscapeLabel => ReportLocalization.Get("Report/PageSetup/Landscape");
    public string CopiesLabel => ReportLocalization.Get("Report/PageSetup/Copies");
    public string ScaleLabel => ReportLocalization.Get("Report/Scale");
    /// <summary>
    /// The OK and Cancel captions reuse the go-to-row dialog's localization keys.
    /// </summary>
    public string OkLabel => ReportLocalization.Get("Report/GoToRow/Ok");
    public string CancelLabel => ReportLocalization.Get("Report/GoToRow/Cancel");

    [ObservableProperty]
    private double _marginLeft;

    [ObservableProperty]
    private double _marginRight;

    [ObservableProperty]
    private double _marginTop;

    [ObservableProperty]
    private double _marginBottom;

    [ObservableProperty]
    private bool _landscape;

    /// <summary>
    /// These defaults are always overwritten by the constructor.
    /// </summary>
    [ObservableProperty]
    private int _copies = 1;

    [ObservableProperty]
    private double _scale = 1.0;

    public void ApplyTo(PrintSettings settings)
    {
        // A new Margins instance replaces the old one, with arguments in the order left, right,
        // top, bottom.
        settings.Margins = new Margins(
            (float)MarginLeft,
            (float)MarginRight,
            (float)MarginTop,
            (float)MarginBottom);
        settings.Landscape = Landscape;
        // In the default unchecked context, Copies above 32767 wraps, so 40000 becomes -25536. The
        // double values lose precision when cast to float.
        settings.Copies = (short)Copies;
        settings.Scale = (float)Scale;
    }
}

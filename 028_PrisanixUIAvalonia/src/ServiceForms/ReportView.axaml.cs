/*
 * Shows a CellReport report as an application tab. ReportView only loads its XAML.
 * ReportViewDocumentViewModel takes its title from the report's document name or the localized
 * #Report text, fits the document, and loads its manager into a PresentControlViewModel.
 */
using System;
using Avalonia.Controls;
using CellReport;
using CellReport.Avalonia;
using CellReport.Avalonia.ViewModels;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.ServiceForms;

public partial class ReportView : UserControl
{
    public ReportView()
    {
        InitializeComponent();
    }
}

/// <summary>Документ CellReport во вкладке приложения.</summary>
public sealed class ReportViewDocumentViewModel : ShellDocumentViewModel
{
    public ReportViewDocumentViewModel(ReportDocument report)
        : base(report?.Manager?.Properties?.DocumentName ?? L.Get("#Report"))
    {
        // With a null report, the base constructor still receives the fallback title before this
        // throws.
        Report = report ?? throw new ArgumentNullException(nameof(report));
        report.FitDocument();

        Presenter = new PresentControlViewModel();
        Presenter.Load(report.Manager);
    }

    public ReportDocument Report { get; }
    public PresentControlViewModel Presenter { get; }
}

/*
 * Backs the dialog that edits one automatic report. Load copies a ReportStartParameters into
 * bindable properties and builds a parameter form for the matching report form. Ok validates the
 * input, assembles a new ReportStartParameters into Result and closes with true, while Cancel
 * clears Result and closes with false. Ok reuses the id, report name and form runtime that Load
 * stored, so Load must run first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Params;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ViewModels;

namespace Prisanix.UI.Avalonia.Options;

public partial class AutoReportEditViewModel : ViewModelBase
{
    private readonly IDialogService _dialogs;
    private string? _id;
    private string? _reportFormName;
    private AvaloniaFormRuntime? _runtime;

    public ReportStartParameters? Result { get; private set; }
    /// <summary>
    /// Receives the current folder and returns the chosen path or null; while unset, browsing does
    /// nothing.
    /// </summary>
    public Func<string, Task<string?>>? PickFolderAsync { get; set; }

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _reportTitle = string.Empty;
    [ObservableProperty] private string _folder = string.Empty;
    [ObservableProperty] private bool _everyMinutes = true;
    [ObservableProperty] private decimal _minutes = 5;
    [ObservableProperty] private bool _beforeClosing;
    [ObservableProperty] private Control? _reportParametersContent;
    [ObservableProperty] private string _validationError = string.Empty;

    public AutoReportEditViewModel(IDialogService dialogs)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    public void Load(ReportStartParameters value)
    {
        if (value is null) { throw new ArgumentNullException(nameof(value)); }

        _id = value.Id;
        _reportFormName = value.ReportName;
        // Matches by exact name; with no match the title falls back to the report name and no
        // parameter editor is built.
        var form = KApp.Context.Metadata.Forms.OfType<ReportFormMetadata>().FirstOrDefault(f => f.Name == _reportFormName);
        var title = L.Text(form?.GetFormTitle()) ?? _reportFormName;
        ReportTitle = title;
        Name = string.IsNullOrEmpty(value.Name) ? title : value.Name;
        Folder = value.Folder ?? string.Empty;
        EveryMinutes = value.Schedule?.EveryMinutes ?? true;
        // A missing schedule or a non-positive value such as 0 or -3 yields 5.
        Minutes = value.Schedule?.Minutes > 0 ? value.Schedule.Minutes : 5;
        BeforeClosing = value.Schedule?.BeforeApplicationClosing ?? false;

        if (form is null)
        {
            ReportParametersContent = null;
            return;
        }
        var context = new FormContext(KApp.Context) { IsAutoReportPreview = true };
        _runtime = new AvaloniaFormRuntime(form, context, _dialogs);
        ReportParametersContent = AvaloniaFormBuilder.Build(_runtime, form);
        // Editors are built first, then the context is filled from the saved parameters, then
        // those values are pushed into the editors, so the form opens showing the stored values.
        if (value.ReportParameters is not null)
        {
            context.FillFromParametrizedObject(value.ReportParameters);
        }
        _runtime.SyncAllEditorsFromContext();
        _runtime.ApplyAllDynamicProperties();
    }

    [RelayCommand]
    private async Task BrowseFolderAsync()
    {
        if (PickFolderAsync is null) { return; }
        var picked = await PickFolderAsync(Folder).ConfigureAwait(true);
        // A null or empty pick keeps the current folder.
        if (!string.IsNullOrEmpty(picked)) { Folder = picked!; }
    }

    [RelayCommand]
    private void Ok()
    {
        // Cleared first so an old message does not linger; only the first failed check is
        // reported, name before folder.
        ValidationError = string.Empty;
        if (string.IsNullOrWhiteSpace(Name))
        {
            ValidationError = L.Get("#OptionsAndService/AutoReport/NeedToSetName");
            return;
        }
        if (string.IsNullOrWhiteSpace(Folder))
        {
            ValidationError = L.Get("#OptionsAndService/AutoReport/NeedToSetFolder");
            return;
        }

        // Editor values go back into the context before serialising; without a form, formParams
        // stays empty.
        _runtime?.SyncAllEditorsToContext();
        var formParams = new ReportParameter();
        _runtime?.FormContext.ToParametrizedObject(formParams);

        // Convert.ToInt32 rounds the decimal to the nearest even integer, so 2.5 becomes 2 and 3.5
        // becomes 4.
        Result = new ReportStartParameters
        {
            Id = _id,
            Name = Name.Trim(),
            ReportName = _reportFormName!,
            Folder = Folder,
            Schedule = new AutoReportScheduleParameters
            {
                EveryMinutes = EveryMinutes,
                Minutes = Convert.ToInt32(Minutes),
                BeforeApplicationClosing = BeforeClosing
            },
            ReportParameters = formParams
        };
        RequestClose(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        RequestClose(false);
    }
}

/*
 * Sets up and drives the lifecycle of a form described by FormMetadata. The constructor builds an
 * AvaloniaFormRuntime over the metadata and wires its close, report and form-opening hooks. It
 * then applies parameters, builds the control tree and starts barcode listening. InitializeAsync
 * runs the Create, BeforeOpen and Load action sets in that order. A close request from the runtime
 * runs the Closing actions, then OnClosed detaches the barcode listener and saves form parameters;
 * the _closing and _paramsSaved flags make that happen only once.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CellReport;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisanix.Core;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.ServiceForms;

public partial class MetadataFormViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly AvaloniaConsoleViewModel? _console;
    private readonly AvaloniaWindowsManager _windows;
    /// <summary>
    /// Set only by OnClosed; once true, RequestClose ignores further requests and
    /// CloseLifecycleCompleted reports true.
    /// </summary>
    private bool _closing;
    private bool _paramsSaved;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _errorText = string.Empty;

    public MetadataFormViewModel(
        FormMetadata formMetadata,
        IDialogService dialogs,
        AvaloniaWindowsManager windows,
        AvaloniaConsoleViewModel? console = null,
        Prisanix.Core.ExecutionContext? initContext = null)
    {
        FormMetadata = formMetadata ?? throw new ArgumentNullException(nameof(formMetadata));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        _console = console;
        InitContext = initContext;
        Title = AvaloniaMetadataLocalizer.FormTitle(formMetadata);

        Runtime = new AvaloniaFormRuntime(formMetadata, new FormContext(KApp.Context, null!), _dialogs, _console)
        {
            WindowsManager = windows,
        };
        Runtime.CloseRequested += (_, _) => RequestClose();
        Runtime.ReportRequested += OnReportRequested;
        Runtime.ShowFormAsync = ShowFormViaBuilderAsync;

        // The steps run in this order: declared parameters, then the optional initial context,
        // then the control tree is built and editors are synced from the resulting context.
        Runtime.ApplyDeclareParams();
        if (initContext != null)
        {
            Runtime.ApplyInitContext(initContext);
        }

        FormContent = AvaloniaFormBuilder.Build(Runtime, formMetadata);
        Runtime.SyncAllEditorsFromContext();
        Runtime.ApplyAllDynamicProperties();
        // Barcode input counts as active unless the host sets IsBarcodeActiveHost and it returns
        // false. The delegate is read on each call, so the host may assign it after construction.
        Runtime.IsBarcodeActive = () => IsBarcodeActiveHost?.Invoke() ?? true;
        Runtime.AttachBarcodeListener();
    }

    public event EventHandler? CloseRequested;

    /// <summary>Возвращает true, если форма может отображаться (Create/BeforeOpen/Load).</summary>
    public async Task<bool> InitializeAsync()
    {
        try
        {
            // Each action set short-circuits: if Create returns false, BeforeOpen and Load never
            // run and the caller is told the form cannot be shown.
            if (!await Runtime.TryDoActionsAsync("Create").ConfigureAwait(true))
            {
                return false;
            }

            if (!await Runtime.TryDoActionsAsync("BeforeOpen").ConfigureAwait(true))
            {
                return false;
            }

            if (!await Runtime.TryDoActionsAsync("Load").ConfigureAwait(true))
            {
                return false;
            }

            // Editors and dynamic properties are refreshed again after the actions, so context
            // changes made by those actions appear in the controls.
            Runtime.SyncAllEditorsFromContext();
            Runtime.ApplyAllDynamicProperties();
            Runtime.ScheduleActivateFirstControl();
            return true;
        }
        catch (Exception ex)
        {
            // The inner exception's message is used when there is one. The text stays in ErrorText
            // as well as being shown in a dialog, and the form is reported as not showable.
            ErrorText = ex.InnerException?.Message ?? ex.Message;
            await _dialogs.ShowErrorAsync(ErrorText).ConfigureAwait(true);
            return false;
        }
    }

    public async Task<bool> TryClosingAsync()
    {
        return await Runtime.TryDoActionsAsync("Closing").ConfigureAwait(true);
    }

    public void OnClosed()
    {
        // Both flags are set together below, so after the first call this always returns early,
        // and the detach and save run once.
        if (_closing && _paramsSaved)
        {
            return;
        }

        _closing = true;
        _paramsSaved = true;
        Runtime.DetachBarcodeListener();
        Runtime.SaveFormParams();
    }

    public bool CloseLifecycleCompleted => _closing;

    /// <summary>
    /// async void because it is attached to the runtime's CloseRequested event. This view model's
    /// own CloseRequested is raised only after OnClosed has finished.
    /// </summary>
    private async void RequestClose()
    {
        if (_closing)
        {
            return;
        }

        // Closing actions are awaited here, and a false result keeps the form open.
        if (!await TryClosingAsync().ConfigureAwait(true))
        {
            return;
        }

        OnClosed();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public Func<bool>? IsBarcodeActiveHost { get; set; }

    public FormMetadata FormMetadata { get; }
    public Prisanix.Core.ExecutionContext? InitContext { get; }
    public AvaloniaFormRuntime Runtime { get; }
    public Control FormContent { get; }

    private void OnReportRequested(object? sender, ReportDocument? report)
    {
        // Null reports are ignored; otherwise the report opens as a separate document through the
        // windows manager.
        if (report == null || _windows == null)
        {
            return;
        }

        var vm = new ReportViewDocumentViewModel(report);
        _windows.Show(vm);
    }

    private async Task ShowFormViaBuilderAsync(string formType, string formName, Prisanix.Core.ExecutionContext? init, bool isModal)
    {
        // An empty, ServiceForm or ReportForm type goes first to the metadata form utilities. Any
        // other type, or a null window from them, falls through to the registered UI builder. If
        // no builder is available, the utilities are called as a last resort. For example,
        // "ServiceForm" with a null result and a registered builder ends in builder.ShowForm.
        if (string.IsNullOrEmpty(formType)
            || string.Equals(formType, "ServiceForm", StringComparison.OrdinalIgnoreCase)
            || string.Equals(formType, "ReportForm", StringComparison.OrdinalIgnoreCase))
        {
            var w = await AvaloniaMetadataFormUtils.ShowFormAsync(
                _windows, _dialogs, formType, formName, init, isModal, _console).ConfigureAwait(true);
            if (w != null)
            {
                return;
            }
        }

        if (UiServices.IsRegistered)
        {
            var builder = UiServices.Current.Builder;
            if (builder != null)
            {
                // This call is not awaited, and the dialog service's Owner is passed as the parent
                // window.
                builder.ShowForm(formType, formName, init, _dialogs.Owner, isModal);
                return;
            }
        }

        await AvaloniaMetadataFormUtils.ShowFormAsync(
            _windows, _dialogs, formType, formName, init, isModal, _console).ConfigureAwait(true);
    }
}

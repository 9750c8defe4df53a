/*
 * Drives a document journal view. It loads rows for a date period by calling a configurable
 * service method on a background thread, exposes them as DataSource with a selected row index, and
 * turns the selection into commands that create, open, copy, delete, select, print or inspect
 * documents. Create, copy and delete permissions are computed once in the constructor from the
 * current user's role. Filter templates are restored from and saved to a repository parameter
 * keyed by user and form, and the current template is sent to the service on every refresh. Group
 * commands walk all loaded rows to change document status; a run can pause at a canceled document
 * and resume there later. Documents can also be exported to, or imported from, a JSON data packet.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.Exchange;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.EventLog;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Filters;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Shell;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Prisanix.UI.Avalonia.Journals;

public partial class JournalControlViewModel : ObservableObject
{
    /// <summary>
    /// Period shared by every journal instance. Whenever UseGlobalDates is true, it is used in
    /// place of the instance's StartDate and EndDate for loading, display and printing. By default
    /// it covers today, from 00:00:00 to 23:59:59.
    /// </summary>
    internal static DateTime GlobalStartDate = DateTime.Today;
    /// <summary>
    /// Subtracting one second from tomorrow's midnight makes the range end at 23:59:59 today, so
    /// the whole current day is included.
    /// </summary>
    internal static DateTime GlobalEndDate = DateTime.Today.AddDays(1).AddSeconds(-1);
    /// <summary>
    /// Static flag that only the Interval command sets, from the period dialog's result. Because it
    /// is static, it changes which dates every open journal reads.
    /// </summary>
    internal static bool UseGlobalDates;

    /// <summary>
    /// Object names of documents the current role may create, limited to this journal's documents
    /// unless the journal is common, and sorted by name. ResolvePermissions fills it once, and
    /// CanCreate, CanCopy and the create picker read it.
    /// </summary>
    private readonly List<string> _docsForCreate = [];
    /// <summary>
    /// Delete counterpart of _docsForCreate. Only CanDeleteCurrent reads it.
    /// </summary>
    private readonly List<string> _docsForDelete = [];
    /// <summary>
    /// Optional injected dialog service. When it is null, ResolveDialogs builds a new one around
    /// the owner window each time it is called.
    /// </summary>
    private readonly IDialogService? _dialogs;
    private readonly AvaloniaConsoleViewModel? _console;
    private readonly FormMetadata? _formMetadata;
    /// <summary>
    /// Backing list for FilterTemplates. Filter and TryLoadTemplates change it in place, and
    /// TrySaveTemplates writes all of it to the repository.
    /// </summary>
    private readonly List<JournalFilterTemplate> _templates = [];
    /// <summary>
    /// Reentrancy guard. While a load runs, RefreshAsync returns at once, so overlapping refresh
    /// requests are dropped, not queued.
    /// </summary>
    private bool _inRefresh;
    /// <summary>
    /// Last loaded result. GetCurrentCode, GetCurrentType, GetGroupCodes and RefreshAsync all move
    /// its Position cursor before reading a field, so each reader sets the position itself first.
    /// </summary>
    private QueryResult? _data;
    /// <summary>
    /// When set, RefreshAsync tries to reselect this code instead of the current row, and clears it
    /// after a successful load.
    /// </summary>
    private Guid? _selectAfterRefresh;

    private JournalFilterTemplate? _currentFilterTemplate;

    /// <summary>
    /// Raised by the CurrentFilterTemplate setter on a real change. Filter, ApplyFilterTemplate,
    /// ClearFilter and TryLoadTemplates also raise it explicitly, so handlers can run more than
    /// once for one operation.
    /// </summary>
    public event EventHandler? FilterTemplatesChanged;

    /// <summary>
    /// Carries both outputs of LoadData back from the background task to RefreshAsync.
    /// </summary>
    private sealed class JournalLoadResult
    {
        public QueryResult? Result { get; init; }
        public DateTime? LastDate { get; init; }
    }

    public ObservableCollection<AvaloniaGridColumn> Columns { get; } = [];

    /// <summary>
    /// Bound grid source. After each successful load it is set to the same QueryResult object as
    /// _data.
    /// </summary>
    [ObservableProperty] private object? _dataSource;

    /// <summary>
    /// Holds -1 when no row is selected. GetCurrentCode returns Guid.Empty for any index outside 0
    /// to Count-1, so every row-dependent command is disabled then.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectDocumentCommand))]
    [NotifyCanExecuteChangedFor(nameof(EnterOnCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowEventLogCommand))]
    private int _selectedIndex = -1;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Select mode. CanSelect needs it to be true, while edit, copy, delete, enter-on, event log,
    /// print and the group operations all need it to be false.
    /// </summary>
    [ObservableProperty] private bool _forSelect;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hideDeleted = true;
    [ObservableProperty] private DateTime _startDate;
    [ObservableProperty] private DateTime _endDate;
    [ObservableProperty] private string _periodText = string.Empty;
    /// <summary>
    /// Set after each load to whether the service returned LastDate, so the view can offer
    /// ApplyLastDateInterval. Interval, ApplyLastDateInterval and a failed load clear it.
    /// </summary>
    [ObservableProperty] private bool _showLastDateSuggestion;
    /// <summary>
    /// LastDate from the most recent load, or null when the service returned none.
    /// ApplyLastDateInterval builds its range from it.
    /// </summary>
    private DateTime? _lastDate;

    public JournalControlViewModel(
        JournalControl metadata,
        FormMetadata? formMetadata = null,
        IDialogService? dialogs = null,
        AvaloniaConsoleViewModel? console = null)
    {
        // Only metadata is required. Commands that need the dialogs, console or form metadata
        // check for them and return quietly when they are absent.
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _formMetadata = formMetadata;
        _dialogs = dialogs;
        _console = console;

        // A new journal starts on today's full day unless the shared global period is active.
        StartDate = UseGlobalDates ? GlobalStartDate : DateTime.Today;
        EndDate = UseGlobalDates ? GlobalEndDate : DateTime.Today.AddDays(1).AddSeconds(-1);
        // Permissions are computed only here, so role or metadata changes after construction are
        // not picked up by this instance.
        ResolvePermissions();

        // Columns are built once from the metadata. RefreshAsync does not rebuild them, and
        // LoadData sends the visible ones to the service.
        foreach (AvaloniaGridColumn column in JournalColumnBuilder.Build(metadata))
        {
            Columns.Add(column);
        }

        UpdatePeriodText();
        // Can set CurrentFilterTemplate from the saved state before any data is loaded, so the
        // first RefreshAsync (from InitializeAsync) already applies the restored filter.
        TryLoadTemplates();
    }

    public JournalControl Metadata { get; }

    public string? StateFormName => _formMetadata?.Name;

    /// <summary>
    /// Create does not depend on the selection, only on the role allowing at least one of the
    /// journal's documents.
    /// </summary>
    public bool CanCreate => _docsForCreate.Count > 0;

    public bool CanEdit => !ForSelect && GetCurrentCode() != Guid.Empty;

    /// <summary>
    /// Copy also needs create permission for the selected row's own document type (see
    /// CanCopyCurrent).
    /// </summary>
    public bool CanCopy => !ForSelect && GetCurrentCode() != Guid.Empty && CanCopyCurrent();

    /// <summary>
    /// Delete also needs delete permission for the row's type, and the user must be an admin or own
    /// the document (see CanDeleteCurrent).
    /// </summary>
    public bool CanDelete => !ForSelect && GetCurrentCode() != Guid.Empty && CanDeleteCurrent();

    public bool CanSelect => ForSelect && GetCurrentCode() != Guid.Empty;

    /// <summary>
    /// Queries AvaloniaDocumentUtils for enter-on targets each time it is evaluated, which happens
    /// on every selection change.
    /// </summary>
    public bool CanEnterOn => !ForSelect && GetCurrentCode() != Guid.Empty && AvaloniaDocumentUtils.GetEnterOnDocuments(GetCurrentCode()).Any();

    public bool CanShowEventLog => !ForSelect && GetCurrentCode() != Guid.Empty;

    public bool ShowBrowseToolbar => !ForSelect;

    /// <summary>
    /// Host callback that receives the chosen code in select mode. SelectDocument ignores its bool
    /// result.
    /// </summary>
    public Func<Guid, bool>? ItemSelected { get; set; }

    public bool HostIsModal { get; set; }

    public AvaloniaWindowsManager? WindowsManager { get; set; }

    /// <summary>
    /// Host document when the journal is embedded in a main-work-area window.
    /// </summary>
    public ShellDocumentViewModel? HostDocument { get; set; }

    /// <summary>
    /// Preferred modal parent window; falls back to <see cref="_dialogs"/>.Owner.
    /// </summary>
    public Window? OwnerWindow { get; set; }

    public Action<string>? SearchInGrid { get; set; }

    public Action? FocusSearchField { get; set; }

    /// <summary>
    /// The ClearFilter command and the filter indicator depend on a template being applied.
    /// </summary>
    public bool CanClearFilter => CurrentFilterTemplate is not null;

    /// <summary>
    /// The setter reacts only to an actual change: it refreshes ClearFilter availability and raises
    /// FilterTemplatesChanged. It neither persists nor reloads; callers run TrySaveTemplates and
    /// RefreshAsync themselves.
    /// </summary>
    public JournalFilterTemplate? CurrentFilterTemplate
    {
        get => _currentFilterTemplate;
        set
        {
            if (SetProperty(ref _currentFilterTemplate, value))
            {
                ClearFilterCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanClearFilter));
                FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public IReadOnlyList<JournalFilterTemplate> FilterTemplates => _templates;

    /// <summary>Report callback: (reportTypeName, extraTemplateData) → ReportDocument.</summary>
    public Func<string, string[], CellReport.ReportDocument?>? CreatePrintReport { get; set; }

    /// <summary>
    /// The constructor loads no rows, so the host must call this once before the grid shows data.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The constructor may already have restored a template, so ClearFilter's availability is
        // re-evaluated before loading.
        ClearFilterCommand.NotifyCanExecuteChanged();
        await RefreshAsync();
    }

    /// <summary>
    /// The Can* properties are computed, not stored, so both command availability and
    /// property-change notifications must be raised by hand whenever the selection moves.
    /// </summary>
    partial void OnSelectedIndexChanged(int value)
    {
        EditCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SelectDocumentCommand.NotifyCanExecuteChanged();
        EnterOnCommand.NotifyCanExecuteChanged();
        ShowEventLogCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanCopy));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(CanEnterOn));
        OnPropertyChanged(nameof(CanShowEventLog));
    }

    /// <summary>
    /// Keeps PeriodText in step with the dates. While UseGlobalDates is on, UpdatePeriodText shows
    /// the global dates, so instance date changes do not alter the text.
    /// </summary>
    partial void OnStartDateChanged(DateTime value)
    {
        UpdatePeriodText();
    }

    partial void OnEndDateChanged(DateTime value)
    {
        UpdatePeriodText();
    }

    [RelayCommand]
    private async Task Refresh()
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Searching is delegated to the view through SearchInGrid. The loaded data is not filtered
    /// here.
    /// </summary>
    [RelayCommand]
    private void Search()
    {
        SearchInGrid?.Invoke(SearchText ?? string.Empty);
    }

    [RelayCommand]
    private void FocusSearch()
    {
        FocusSearchField?.Invoke();
    }

    /// <summary>
    /// With exactly one creatable document, that document is opened directly. With several, a
    /// picker is shown with the selected row's document type preselected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task EnterDoc()
    {
        // Without a dialog service (no injected one and no owner window), nothing happens.
        IDialogService? dialogs = ResolveDialogs();
        if (dialogs is null || _docsForCreate.Count == 0)
        {
            return;
        }

        string? document;
        if (_docsForCreate.Count == 1)
        {
            document = _docsForCreate[0];
        }
        else
        {
            List<CreateDocRow> rows = BuildCreateDocumentRows(out int startIndex);
            int index = await dialogs.SelectFromTableAsync(
                L.Get("#Journal/NewDocument"),
                [new SelectFromTableColumn("DocumentName", L.Get("#Document"), 320)],
                rows.Cast<object?>().ToList(),
                startIndex);
            // The picker returns a negative index on cancel, and the bounds check also guards
            // against any index outside the rows that were built.
            if (index < 0 || index >= rows.Count)
            {
                return;
            }

            document = rows[index].Document;
        }

        // The new document is opened with HostDocument as its parent, as EnterOn and
        // EditCurrentAsync do.
        await AvaloniaDocumentUtils.EnterAsync(document, WindowsManager!, dialogs, _console, null, HostDocument);
    }

    [RelayCommand(CanExecute = nameof(CanEnterOn))]
    private async Task EnterOn()
    {
        // Creates a new document based on the selected one. Each precondition returns quietly.
        var code = GetCurrentCode();
        var dlg = ResolveDialogs();
        if (dlg is null || code == Guid.Empty || WindowsManager is null)
            return;
        await AvaloniaDocumentUtils.EnterOnAsync(code, WindowsManager, dlg, _console, HostDocument);
    }

    [RelayCommand(CanExecute = nameof(CanShowEventLog))]
    private async Task ShowEventLog()
    {
        var code = GetCurrentCode();
        if (code == Guid.Empty || WindowsManager is null)
            return;

        // The header gives the document's type id, and its metadata gives the table name that the
        // event log view needs.
        var header = Prisanix.KApp.Context.Repository.GetDocumentHeader(code);
        if (header is null)
            return;

        var docMetadata = Prisanix.KApp.Context.Metadata.GetDocumentByType(header.TypeId);
        if (docMetadata is null)
            return;

        // An already open event log for the same document code is brought forward instead of
        // opening a second one.
        var instance = WindowsManager.Windows.OfType<EventLogDocumentViewModel>().FirstOrDefault(e => e.ObjectCode == code.ToString());
        if (instance is not null)
        {
            WindowsManager.SwitchTo(instance);
            return;
        }

        WindowsManager.Show(new EventLogDocumentViewModel(ResolveDialogs(), code.ToString(), docMetadata.TableName));
        // The work above is synchronous; this await only completes the async method.
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task Edit()
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the bound properties
        // require.
        await EditCurrentAsync().ConfigureAwait(true);
    }

    /// <summary>Opens the selected document.</summary>
    public async Task EditCurrentAsync()
    {
        // Failures are reported differently: a missing dialog service or document code goes only
        // to the console, while a missing WindowsManager shows an error dialog.
        Guid code = GetCurrentCode();
        IDialogService? dlg = ResolveDialogs();
        if (dlg is null)
        {
            _console?.WriteError("Journal edit: dialogs service is not available.");
            return;
        }

        if (code == Guid.Empty)
        {
            _console?.WriteWarning("Journal edit: current row has no document code.");
            return;
        }

        if (WindowsManager is null)
        {
            await dlg.ShowErrorAsync("Windows manager is not available.").ConfigureAwait(true);
            return;
        }

        await AvaloniaDocumentUtils.OpenAsync(
            code,
            WindowsManager,
            dlg,
            console: _console,
            parentDocument: HostDocument).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task Copy()
    {
        // Copy needs all three of dialogs, a selected code and a WindowsManager, and otherwise
        // does nothing.
        Guid code = GetCurrentCode();
        IDialogService? dlg = ResolveDialogs();
        if (dlg is null || code == Guid.Empty || WindowsManager is null)
        {
            return;
        }

        await AvaloniaDocumentUtils.CopyAsync(code, WindowsManager, dlg);
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task Delete()
    {
        IDialogService? dlg = ResolveDialogs();
        Guid code = GetCurrentCode();
        if (dlg is null || code == Guid.Empty)
        {
            return;
        }

        // The full document is loaded from the repository by code, because the delete helper works
        // on the document object, not on the grid row.
        DocumentObject? doc = KApp.Context.Repository.GetDocument(code);
        if (doc is null)
        {
            return;
        }

        // DeleteAsync asks for confirmation. A non-null result means the document was marked, and
        // only then are the rows reloaded.
        DocumentObject? marked = await AvaloniaDocumentUtils.DeleteAsync(doc, dlg, showAskMessage: true);
        if (marked is not null)
        {
            await RefreshAsync();
        }
    }

    [RelayCommand]
    private async Task Interval()
    {
        Window? owner = ResolveOwner();
        if (owner == null)
        {
            return;
        }

        // When the global period is active, the dialog is seeded with it instead of this
        // instance's dates.
        JournalPeriodViewModel? result = await JournalPeriodWindow.ShowAsync(
            owner,
            UseGlobalDates ? GlobalStartDate : StartDate,
            UseGlobalDates ? GlobalEndDate : EndDate,
            UseGlobalDates);
        if (result is null)
        {
            return;
        }

        // The static flag is updated before SetInterval, so choosing global dates makes
        // SetInterval write the new period to the shared fields as well.
        UseGlobalDates = result.UseGlobalDates;
        // A manually chosen period hides the last-date suggestion until the next load returns a
        // date.
        ShowLastDateSuggestion = false;
        SetInterval(result.Period.StartDateTime, result.Period.EndDateTime);
        await RefreshAsync();
    }

    /// <summary>
    /// Builds a range that ends today at 23:59:59 and starts from the last document date minus an
    /// offset. For example, a last date of the 10th at 14:20 with "Week" gives a start of the 3rd
    /// at 00:00. Any other period string starts at the last date's midnight.
    /// </summary>
    [RelayCommand]
    private async Task ApplyLastDateInterval(string period)
    {
        if (_lastDate == null)
        {
            ShowLastDateSuggestion = false;
            return;
        }

        DateTime from = _lastDate.Value;
        DateTime end = DateTime.Today.AddDays(1).AddSeconds(-1);
        switch (period)
        {
            case "Week":
                SetInterval(from.Date.AddDays(-7), end);
                break;
            case "Month":
                SetInterval(from.Date.AddDays(-30), end);
                break;
            case "Year":
                SetInterval(from.Date.AddYears(-1), end);
                break;
            default:
                SetInterval(from.Date, end);
                break;
        }

        ShowLastDateSuggestion = false;
        // The selection is not kept, so the first row of the new range is selected.
        await RefreshAsync(tryToKeepSelection: false);
    }

    [RelayCommand(CanExecute = nameof(CanClearFilter))]
    private async Task ClearFilter()
    {
        // The setter raises change notifications. TrySaveTemplates then stores an empty
        // last-template name, so no filter is restored next time.
        CurrentFilterTemplate = null;
        TrySaveTemplates();
        FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task Filter()
    {
        Window? owner = ResolveOwner();
        if (owner is null)
        {
            return;
        }

        JournalFilterViewModel? result = await JournalFilterWindow.ShowAsync(owner, Metadata, CurrentFilterTemplate);
        if (result is null)
        {
            return;
        }

        // Deleting removes the current template from the list and clears the filter, so the
        // following refresh loads without a filter.
        if (result.DeleteTemplate)
        {
            if (CurrentFilterTemplate is not null)
            {
                _templates.Remove(CurrentFilterTemplate);
            }
            CurrentFilterTemplate = null;
        }
        else
        {
            // A template whose name matches the current one replaces it in place. A new non-empty
            // name is appended, even if another template already has that name. An unnamed
            // template is applied but never added to the list, so it is not saved.
            JournalFilterTemplate template = result.BuildTemplate();
            if (CurrentFilterTemplate is not null && CurrentFilterTemplate.Name == template.Name && !string.IsNullOrEmpty(template.Name))
            {
                int index = _templates.IndexOf(CurrentFilterTemplate);
                if (index >= 0)
                {
                    _templates[index] = template;
                }
            }
            else if (!string.IsNullOrEmpty(template.Name))
            {
                _templates.Add(template);
            }
            CurrentFilterTemplate = template;
        }

        // The order is persist, notify, then reload, so the view sees the new template list before
        // the data changes.
        TrySaveTemplates();
        FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
        await RefreshAsync();
    }

    /// <summary>
    /// Applies an existing template and records it as the last used one, so it is restored on the
    /// next construction.
    /// </summary>
    [RelayCommand]
    private async Task ApplyFilterTemplate(JournalFilterTemplate? template)
    {
        if (template is null)
        {
            return;
        }

        CurrentFilterTemplate = template;
        TrySaveTemplates();
        FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
        await RefreshAsync();
    }

    [RelayCommand]
    private void ToggleHideDeleted()
    {
        HideDeleted = !HideDeleted;
        // Fire-and-forget reload. RefreshAsync catches and reports its own errors, and it is
        // skipped if a load is already running.
        _ = RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void SelectDocument()
    {
        Guid code = GetCurrentCode();
        if (code == Guid.Empty)
        {
            return;
        }

        // Only the code is passed. Closing or reacting to the choice is left to the host.
        ItemSelected?.Invoke(code);
    }

    /// <summary>
    /// The report itself comes from the host's CreatePrintReport callback. The name falls back from
    /// the journal name to the form name, then to L.Get("#PrintList").
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrintList))]
    private void PrintList()
    {
        if (CreatePrintReport == null || !CanPrintList)
        {
            return;
        }
        DateTime start = UseGlobalDates ? GlobalStartDate : StartDate;
        DateTime end = UseGlobalDates ? GlobalEndDate : EndDate;
        // A single extra data line with both period ends in the current culture's short date
        // format, taken from the global period when it is active.
        string[] extraData = ["Период c " + start.ToShortDateString() + " по " + end.ToShortDateString()];
        string reportTypeName = Metadata.Name ?? _formMetadata?.Name ?? L.Get("#PrintList");
        var report = CreatePrintReport(reportTypeName, extraData);
        if (report is null || WindowsManager is null)
        {
            return;
        }
        WindowsManager.Show(new ReportViewDocumentViewModel(report));
    }

    /// <summary>
    /// The three group commands differ only in the target status. Each starts a new run from row 0
    /// after confirmation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartGroupOp))]
    private async Task GroupReg()
    {
        await ToStatusAsync(DocumentStatus.Registered).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanStartGroupOp))]
    private async Task GroupUnreg()
    {
        await ToStatusAsync(DocumentStatus.Unregistered).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanStartGroupOp))]
    private async Task GroupDelete()
    {
        await ToStatusAsync(DocumentStatus.Deleted).ConfigureAwait(true);
    }

    /// <summary>
    /// Resumes with the same status and the same code snapshot from _lastGroupIndex, retrying the
    /// document that was canceled, without asking again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanContinueGroupOp))]
    private async Task ContinueGroupProcessing()
    {
        await ToStatusAsync(_lastGroupStatus, resume: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Abandons a paused run. The next start reads a fresh code list from the rows and begins at 0.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanContinueGroupOp))]
    private void BreakGroupProcessing()
    {
        InGroupProcessing = false;
        _lastGroupIndex = 0;
        _groupCodes = null;
        StatusText = string.Empty;
    }

    /// <summary>
    /// Exports every loaded row, not just the selected one, together with its attachments, into one
    /// JSON file chosen by the user.
    /// </summary>
    [RelayCommand]
    private async Task GroupSaveDocuments()
    {
        Window? owner = ResolveOwner();
        IDialogService? dialogs = ResolveDialogs();
        if (owner?.StorageProvider is null || dialogs is null)
        {
            return;
        }

        List<Guid> codes = GetGroupCodes();
        if (codes.Count == 0)
        {
            return;
        }

        // The name is built from the form or journal name and this instance's dates. Colons are
        // replaced because file systems can reject them, and a name can hold one.
        var suggestedName = $"{StateFormName ?? Metadata.Name ?? "Journal"} {StartDate:yyyy-MM-dd} - {EndDate:yyyy-MM-dd}.json";
        suggestedName = suggestedName.Replace(':', '_');

        var storage = owner.StorageProvider;
        var file = await storage.SaveFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = L.Get("#Journal/GroupSave"),
            SuggestedFileName = suggestedName,
            FileTypeChoices =
            [
                new global::Avalonia.Platform.Storage.FilePickerFileType("JSON") { Patterns = new[] { "*.json" } }
            ]
        }).ConfigureAwait(true);

        if (file is null)
        {
            return;
        }

        try
        {
            // Each export gets a new packet id.
            DataPacket packet = new(KApp.Context) { Id = Guid.NewGuid() };
            foreach (Guid code in codes)
            {
                DocumentObject? doc = KApp.Context.Repository.GetDocument(code);
                if (doc is not null)
                {
                    // The in-memory document is set to Unregistered before being added, so every
                    // exported document is written as unregistered. This object is not saved back
                    // here.
                    doc.Status = DocumentStatus.Unregistered;
                    packet.AddObject(doc);
                    // Attachments are fetched only for document types that define attachment
                    // metadata.
                    if (doc.MetaData.AttachmentMetadata is not null)
                    {
                        AttachmentObject[] attachments = KApp.Context.Repository.GetAllAttachments(doc.MetaData.ObjectName, code);
                        if (attachments is not null)
                        {
                            foreach (AttachmentObject att in attachments)
                            {
                                packet.AddObject(att);
                            }
                        }
                    }
                }
            }

            // The writer and the stream are disposed before the try block ends, so the text is
            // flushed to the file before the method returns.
            await using (var stream = await file.OpenWriteAsync().ConfigureAwait(true))
            await using (var writer = new StreamWriter(stream))
            {
                await writer.WriteAsync(packet.ToJson()).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading documents or writing the file is reported as a dialog
            // error only.
            await dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Import reads the first chosen file, parses it into a packet, writes its objects on a
    /// background thread, and then reloads the rows.
    /// </summary>
    [RelayCommand]
    private async Task GroupLoadDocuments()
    {
        Window? owner = ResolveOwner();
        IDialogService? dialogs = ResolveDialogs();
        if (owner?.StorageProvider is null || dialogs is null)
        {
            return;
        }

        var storage = owner.StorageProvider;
        var files = await storage.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = L.Get("#Journal/GroupLoad"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new global::Avalonia.Platform.Storage.FilePickerFileType("JSON") { Patterns = new[] { "*.json" } },
                global::Avalonia.Platform.Storage.FilePickerFileTypes.All
            ]
        }).ConfigureAwait(true);

        if (files is null || files.Count == 0)
        {
            return;
        }

        try
        {
            string json;
            await using (var stream = await files[0].OpenReadAsync().ConfigureAwait(true))
            using (var reader = new StreamReader(stream))
            {
                json = await reader.ReadToEndAsync().ConfigureAwait(true);

                DataPacket incomePacket = DataPacket.ParseJson(KApp.Context, json);
                // While set, the group start commands are disabled until the import ends or fails.
                InGroupProcessing = true;
                StatusText = L.Get("#Journal/GroupLoadProgress");

                // A static local function, so it cannot capture view-model state. It runs on a
                // pool thread and touches only the packet and the repository.
                static void action(DataPacket incomePacket)
                {
                    foreach (BaseObject bobj in incomePacket.GetObjects())
                    {
                        // A dictionary item is saved only when it is missing locally or the stored
                        // copy has an older LastUpdate, so a newer local copy is kept. The last
                        // constructor argument is true when the item is new.
                        if (bobj is DictionaryObject dobj)
                        {
                            DictionaryObject? dbtos = KApp.Context.Repository.GetDictionaryItem(dobj.MetaData.ObjectName, dobj.Code);
                            if (dbtos is null || dbtos.LastUpdate < dobj.LastUpdate)
                            {
                                KApp.Context.Repository.SaveChanges(new DictionaryObject(dobj.MetaData.ObjectName, KApp.Context.Name!,
                                    dobj.GetRawData(), dbtos is null));
                            }
                        }

                        // Attachments are saved unconditionally, with no timestamp check.
                        if (bobj is AttachmentObject atobj)
                        {
                            KApp.Context.Repository.SaveChanges(atobj);
                        }

                        // A local document that is registered is first processed to Unregistered.
                        // Then the incoming version is saved over it, with whatever status the
                        // packet carries.
                        if (bobj is DocumentObject dobjj)
                        {
                            DocumentObject? dbtos = KApp.Context.Repository.GetDocument(dobjj.Code);
                            if (dbtos is not null && dbtos.Status == DocumentStatus.Registered)
                            {
                                KApp.Context.Repository.ProcessDocumentTo(dbtos, DocumentStatus.Unregistered);
                            }

                            KApp.Context.Repository.SaveChanges(dobjj);
                        }
                    }
                }

                // Objects are processed in packet order. An exception from the background task is
                // caught below, and objects saved before it stay saved.
                await Task.Run(() => action(incomePacket)).ConfigureAwait(true);
                InGroupProcessing = false;
                StatusText = string.Empty;
                await RefreshAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // The busy flag and status are reset on failure, so the group commands become
            // available again.
            InGroupProcessing = false;
            StatusText = string.Empty;
            await dialogs.ShowErrorAsync(ex.Message).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Sets the instance dates and, when UseGlobalDates is on, the shared period too. It does not
    /// reload; callers run RefreshAsync.
    /// </summary>
    public void SetInterval(DateTime start, DateTime end)
    {
        StartDate = start;
        EndDate = end;
        if (UseGlobalDates)
        {
            GlobalStartDate = start;
            GlobalEndDate = end;
        }
        UpdatePeriodText();
    }

    public async Task RefreshAsync(bool tryToKeepSelection = true)
    {
        // Without an application context, or while another load runs, the call returns without
        // loading or changing the selection.
        if (_inRefresh || KApp.Context is null)
        {
            return;
        }

        _inRefresh = true;
        IsBusy = true;
        StatusText = L.Get("#Avalonia/DictionaryList/Loading");
        try
        {
            // The current code is read before _data is replaced, because after the load the old
            // index may point at a different document.
            Guid? keep = tryToKeepSelection ? GetCurrentCode() : null;
            if (_selectAfterRefresh != null)
            {
                keep = _selectAfterRefresh;
            }
            // LoadData runs on the thread pool and reads the dates, filter, HideDeleted and
            // Columns from this instance there.
            JournalLoadResult? loadResult = await Task.Run(LoadData);
            _data = loadResult.Result;
            DataSource = _data;
            StatusText = string.Empty;
            _lastDate = loadResult.LastDate;
            ShowLastDateSuggestion = loadResult.LastDate.HasValue;

            // Linear scan of the new rows for the kept code, moving the shared cursor. For
            // example, a kept code now at row 5 gives SelectedIndex 5. If it is gone, the first
            // row is selected, or -1 when no rows came back.
            if (keep != null && keep.Value != Guid.Empty && _data is not null)
            {
                string field = KApp.Context.Metadata.CommonDocuments.DocCodeField;
                var keepValue = keep.Value;
                bool found = false;
                for (int i = 0; i < _data.Count; i++)
                {
                    _data.Position = i;
                    if ((Guid)_data[field]! == keepValue)
                    {
                        SelectedIndex = i;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    SelectedIndex = _data.Count > 0 ? 0 : -1;
                }
            }
            else
            {
                SelectedIndex = _data is not null && _data.Count > 0 ? 0 : -1;
            }

            // Cleared only on success, so a pending selection survives a failed load.
            _selectAfterRefresh = null;
            // Print and the group operations depend on the row count, not on the selection, so
            // they are re-evaluated here.
            PrintListCommand.NotifyCanExecuteChanged();
            GroupRegCommand.NotifyCanExecuteChanged();
            GroupUnregCommand.NotifyCanExecuteChanged();
            GroupDeleteCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanPrintList));
            OnPropertyChanged(nameof(CanStartGroupOp));
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred, because service failures may arrive
            // wrapped. The console also receives the full exception text.
            StatusText = string.Empty;
            ShowLastDateSuggestion = false;
            _console?.WriteError(ex.InnerException?.Message ?? ex.Message, ex.ToString());
            IDialogService? dlg = ResolveDialogs();
            if (dlg is not null)
            {
                await dlg.ShowErrorAsync(ex.InnerException?.Message ?? ex.Message);
            }
        }
        finally
        {
            // Always releases the reentrancy guard, even when the load throws, so later refreshes
            // are not blocked.
            IsBusy = false;
            _inRefresh = false;
        }
    }

    /// <summary>
    /// The service name falls back from the journal metadata to the form's default, then to
    /// "System". The method name defaults to "GetJournalData". A missing service throws, and
    /// RefreshAsync reports it.
    /// </summary>
    private JournalLoadResult LoadData()
    {
        string serviceName = Metadata.ServiceName;
        if (string.IsNullOrEmpty(serviceName))
        {
            serviceName = _formMetadata?.DefaultServiceName;
        }
        if (string.IsNullOrEmpty(serviceName))
        {
            serviceName = "System";
        }

        string methodName = string.IsNullOrEmpty(Metadata.MethodName)
            ? "GetJournalData"
            : Metadata.MethodName;

        BaseService? service = KApp.Context.Services.GetService(serviceName)
            ?? throw new PrisanixException($"Service '{serviceName}' not found.");

        MethodContext context = service.CreateContext(methodName);
        // The dates follow the same global-or-instance rule as the display.
        context["StartDate"] = UseGlobalDates ? GlobalStartDate : StartDate;
        context["EndDate"] = UseGlobalDates ? GlobalEndDate : EndDate;
        // The journal definition is passed as the result of Metadata.Clone().
        context["JournalControl"].SetValue(Metadata.Clone());
        // The filter is the template's field entries followed by its document entries. Union also
        // drops entries that compare as equal.
        object[] filterArray = CurrentFilterTemplate is not null
            ? CurrentFilterTemplate.Fields.Select(f => (object)f).Union(CurrentFilterTemplate.Documents.Select(d => (object)d)).ToArray()
            : [];
        context["Filter"].SetValue(filterArray);
        context["HideDeleted"] = HideDeleted;
        // Only visible columns are requested, and the document status column is excluded from the
        // list.
        context["VisibleColumns"].SetValue(Columns
            .Where(c => c.Visible && c is not AvaloniaDocStatusColumn)
            .Select(c => c.FieldName)
            .ToArray());

        // A null response or a canceled call is turned into PrisanixException, which RefreshAsync
        // catches and shows. A cancel reason is used when one is given.
        MethodContext response = service.Invoke(context) ?? throw new PrisanixException(L.Format("#Avalonia/DictionaryList/ServiceFailed", serviceName, methodName));
        if (response.Canceled)
        {
            throw new PrisanixException(response.CancelReason ?? L.Format("#Avalonia/DictionaryList/ServiceFailed", serviceName, methodName));
        }

        DateTime? lastDate = null;
        // LastDate is optional. When it is missing or null, no last-date suggestion is offered.
        if (response.HaveProperty("LastDate"))
        {
            var ldProp = response["LastDate"];
            if (!ldProp.IsNull())
            {
                lastDate = Prisanix.Database.DataConverter.ToDateTime(ldProp.GetValue());
            }
        }

        // A Result that is not a QueryResult becomes null, so RefreshAsync ends with no rows and
        // SelectedIndex -1.
        return new JournalLoadResult
        {
            Result = response["Result"].GetValue() as QueryResult,
            LastDate = lastDate
        };
    }

    /// <summary>
    /// Creation/deletion permissions are evaluated by current user role and documents configured in journal.
    /// </summary>
    private void ResolvePermissions()
    {
        // Clearing first means a repeated call never duplicates entries.
        _docsForCreate.Clear();
        _docsForDelete.Clear();

        // With no context, user or role, both lists stay empty, which disables create, copy and
        // delete.
        if (KApp.Context?.Users?.CurrentUser?.Role is not { } role)
        {
            return;
        }

        // A common journal admits every document the role allows. Otherwise a document must also
        // be listed in the journal's Documents.
        _docsForCreate.AddRange(role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Create)
            .Where(d => Metadata.IsCommon || Metadata.Documents.Any(doc => doc.Name == d))
            .OrderBy(d => d));
        _docsForDelete.AddRange(role.GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Delete)
            .Where(d => Metadata.IsCommon || Metadata.Documents.Any(doc => doc.Name == d))
            .OrderBy(d => d));
    }

    private Guid GetCurrentCode()
    {
        // Returns Guid.Empty for no selection, no data or an out-of-range index. For example,
        // SelectedIndex 3 with 2 rows gives Guid.Empty.
        if (SelectedIndex < 0 || _data is null || SelectedIndex >= _data.Count || KApp.Context?.Metadata?.CommonDocuments is null)
        {
            return Guid.Empty;
        }

        // Moves the shared cursor to the selected row before reading the code field.
        _data.Position = SelectedIndex;
        return (Guid)_data[KApp.Context.Metadata.CommonDocuments.DocCodeField]!;
    }

    private string? GetCurrentType()
    {
        if (SelectedIndex < 0 || _data is null || SelectedIndex >= _data.Count || KApp.Context?.Metadata?.CommonDocuments is null)
        {
            return null;
        }

        // Same cursor handling as GetCurrentCode, but reads the type id as a string.
        _data.Position = SelectedIndex;
        return _data[KApp.Context.Metadata.CommonDocuments.TypeIdField]?.ToString();
    }

    private bool CanCopyCurrent()
    {
        string? typeId = GetCurrentType();
        if (typeId is null)
        {
            return false;
        }

        // Copy is allowed only when the row's type resolves to metadata whose object name is in
        // the creatable list.
        DocumentMetadata? docMetadata = KApp.Context.Metadata.GetDocumentByType(typeId);
        return docMetadata != null && _docsForCreate.Any(d => d == docMetadata.ObjectName);
    }

    private bool CanDeleteCurrent()
    {
        Guid code = GetCurrentCode();
        if (code == Guid.Empty)
        {
            return false;
        }

        // Ownership is checked before permissions: a non-admin cannot delete a document that is
        // not their own, whatever the role allows.
        if (!KApp.Context.Users.CurrentUser.IsAdmin() && !KApp.Context.IsOurDocument(code))
        {
            return false;
        }

        string? typeId = GetCurrentType();
        if (typeId is null)
        {
            return false;
        }

        DocumentMetadata? docMetadata = KApp.Context.Metadata.GetDocumentByType(typeId);
        return docMetadata != null && _docsForDelete.Any(d => d == docMetadata.ObjectName);
    }

    /// <summary>
    /// startIndex counts only the rows actually added, so it matches the picker list. For example,
    /// creatable [A, B, C] where B has no metadata and the selected row is C gives rows A and C,
    /// with startIndex 1.
    /// </summary>
    private List<CreateDocRow> BuildCreateDocumentRows(out int startIndex)
    {
        startIndex = 0;
        var result = new List<CreateDocRow>();
        string selectedType = string.Empty;
        string? currentType = GetCurrentType();
        if (currentType is not null)
        {
            DocumentMetadata? docMetadata = KApp.Context.Metadata.GetDocumentByType(currentType);
            if (docMetadata is not null)
            {
                selectedType = docMetadata.ObjectName;
            }
        }

        int i = 0;
        foreach (string doc in _docsForCreate)
        {
            DocumentMetadata? metaDataItem = KApp.Context.Metadata.Documents.FirstOrDefault(m => m.ObjectName == doc);
            if (metaDataItem is null)
            {
                continue;
            }

            result.Add(new CreateDocRow
            {
                Document = doc,
                DocumentName = L.Text(metaDataItem.LocalName) ?? doc,
            });

            if (doc == selectedType)
            {
                startIndex = i;
            }

            i++;
        }

        return result;
    }

    /// <summary>
    /// Shows the global period while it is active, formatted as two short dates joined by a dash.
    /// </summary>
    private void UpdatePeriodText()
    {
        DateTime start = UseGlobalDates ? GlobalStartDate : StartDate;
        DateTime end = UseGlobalDates ? GlobalEndDate : EndDate;

        PeriodText = $"{start:d} — {end:d}";
    }

    /// <summary>
    /// The injected service wins. The fallback creates a new service around the owner window on
    /// every call, or returns null when there is no owner.
    /// </summary>
    private IDialogService? ResolveDialogs()
    {
        if (_dialogs is not null)
        {
            return _dialogs;
        }

        Window? owner = ResolveOwner();
        return owner is null ? null : new AvaloniaDialogService(owner);
    }

    /// <summary>
    /// State is keyed by "JournalTemplates", the user code and the form name, so nothing is loaded
    /// without form metadata.
    /// </summary>
    private void TryLoadTemplates()
    {
        try
        {
            if (_formMetadata is null || KApp.Context?.Repository is null || KApp.Context.Users?.CurrentUser is null)
            {
                return;
            }

            object? value = KApp.Context.Repository.GetParam(
                "JournalTemplates",
                KApp.Context.Users.CurrentUser.Code!,
                _formMetadata!.Name!);

            if (value is not JournalTemplateContainer templatesContainer)
            {
                return;
            }

            // The list is replaced, and the backing field is assigned directly so the setter's
            // side effects are skipped. The notifications are then raised by hand.
            _templates.Clear();
            _templates.AddRange(templatesContainer.Templates);
            // If the saved last name matches no template, no filter is applied.
            _currentFilterTemplate = _templates.FirstOrDefault(t => t.Name == templatesContainer.LastTemplateName);
            OnPropertyChanged(nameof(CurrentFilterTemplate));
            OnPropertyChanged(nameof(CanClearFilter));
            FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // ignore saved state loading errors
        }
    }

    /// <summary>
    /// Saves under the same key as TryLoadTemplates. An empty template list is stored as null.
    /// </summary>
    private void TrySaveTemplates()
    {
        try
        {
            if (_formMetadata is null || KApp.Context?.Repository is null || KApp.Context.Users?.CurrentUser is null)
            {
                return;
            }

            if (_templates.Count > 0)
            {
                // The current template's name is stored so TryLoadTemplates can re-apply it. A
                // null current template stores a null name.
                var templatesContainer = new JournalTemplateContainer
                {
                    LastTemplateName = CurrentFilterTemplate?.Name
                };
                foreach (JournalFilterTemplate template in _templates)
                {
                    templatesContainer.ChildObjects.Add(template);
                }

                KApp.Context.Repository.SetParam(
                    "JournalTemplates",
                    KApp.Context.Users.CurrentUser.Code!,
                    _formMetadata!.Name!,
                    templatesContainer);
            }
            else
            {
                KApp.Context.Repository.SetParam(
                    "JournalTemplates",
                    KApp.Context.Users.CurrentUser.Code!,
                    _formMetadata!.Name!,
                    null);
            }
        }
        catch
        {
            // ignore saved state saving errors
        }
    }

    private Window? ResolveOwner()
    {
        // An explicit OwnerWindow takes precedence over the dialog service's owner.
        return OwnerWindow ?? _dialogs?.Owner;
    }

    /// <summary>
    /// Row type for the create picker, whose single column binds DocumentName.
    /// </summary>
    private sealed class CreateDocRow
    {
        public string? Document { get; set; }
        public string? DocumentName { get; set; }
    }

    public bool InGroupProcessing
    {
        get;
        // The setter notifies dependents only on a real change: the start and continue
        // availability, and all five group commands.
        private set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(CanStartGroupOp));
                OnPropertyChanged(nameof(CanContinueGroupOp));
                GroupRegCommand.NotifyCanExecuteChanged();
                GroupUnregCommand.NotifyCanExecuteChanged();
                GroupDeleteCommand.NotifyCanExecuteChanged();
                ContinueGroupProcessingCommand.NotifyCanExecuteChanged();
                BreakGroupProcessingCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// A group run can start only in browse mode, with rows loaded and no run active or paused.
    /// </summary>
    public bool CanStartGroupOp => !ForSelect && !InGroupProcessing && GetRowCount() > 0;
    public bool CanContinueGroupOp => InGroupProcessing;

    public bool CanPrintList => !ForSelect && GetRowCount() > 0;

    private int GetRowCount() => _data?.Count ?? 0;

    /// <summary>
    /// Resume state: the position in _groupCodes of the document being processed, the target
    /// status, and the code snapshot. ContinueGroupProcessing reuses all three.
    /// </summary>
    private int _lastGroupIndex;
    private DocumentStatus _lastGroupStatus;
    private List<Guid>? _groupCodes;

    /// <summary>
    /// Reads the code of every loaded row in grid order, moving the shared cursor. It returns an
    /// empty list without data or document metadata.
    /// </summary>
    private List<Guid> GetGroupCodes()
    {
        List<Guid> codes = [];
        if (_data is null || KApp.Context?.Metadata?.CommonDocuments is null)
        {
            return codes;
        }
        var field = KApp.Context.Metadata.CommonDocuments.DocCodeField;
        for (int i = 0; i < _data.Count; i++)
        {
            _data.Position = i;
            codes.Add((Guid)_data[field]!);
        }
        return codes;
    }

    /// <summary>
    /// A fresh call confirms, snapshots the codes and processes from 0. With resume set, it skips
    /// confirmation and continues from the saved index with the saved snapshot.
    /// </summary>
    private async Task ToStatusAsync(DocumentStatus status, bool resume = false)
    {
        IDialogService? dlg = ResolveDialogs();
        if (dlg is null)
        {
            return;
        }

        if (!resume)
        {
            string statusName = status switch
            {
                DocumentStatus.Deleted => L.Get("#Document/Status/Deleted"),
                DocumentStatus.Registered => L.Get("#Document/Status/Registered"),
                DocumentStatus.Unregistered => L.Get("#Document/Status/Unregistered"),
                _ => L.Get("#Document/Status/Unknown"),
            };
            string warning = string.Format(L.Get("#Journal/GroupProcessingWarning"), statusName);
            if (!await dlg.ConfirmAsync(warning, L.Get("#Warning")).ConfigureAwait(true))
            {
                return;
            }
            // A new run discards any paused state.
            _lastGroupIndex = 0;
            _groupCodes = null;
        }

        InGroupProcessing = true;
        _lastGroupStatus = status;
        // On resume the existing snapshot is kept, so rows loaded since then are not considered.
        _groupCodes ??= GetGroupCodes();
        string progressMessage = L.Get("#Journal/GroupProcessingInProgress");

        // Capture state for closure
        List<Guid> codes = _groupCodes;
        // Local copies for the background lambda, taken on the UI thread before it starts.
        int startIndex = _lastGroupIndex;

        // Run the heavy processing on a background thread to keep UI responsive
        string? cancelReason = null;
        IEnumerable<Console.ConsoleMessage>? cancelMessages = null;
        bool completed = false;

        try
        {
        await Task.Run(() =>
        {
            for (int i = startIndex; i < codes.Count; i++)
            {
                // Written before processing, so after a cancel it points at the canceled document,
                // which a resume then retries.
                _lastGroupIndex = i;
                Guid code = codes[i];
                DocumentObject doc = KApp.Context.Repository.GetDocument(code);

                // Update progress every 10 items (or every item for small lists) with throttled UI updates
                if (codes.Count <= 100 || i % 10 == 0)
                {
                    // StatusText is bound to the UI, so progress updates are posted to the UI
                    // thread instead of being set from the pool thread.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        StatusText = $"{progressMessage} ({i + 1}/{codes.Count})";
                    });
                }

                // Processing stops at the first document whose status change is canceled. Its
                // reason and console messages are kept for reporting on the UI thread.
                Prisanix.Events.EventResult r = KApp.Context.Repository.ProcessDocumentTo(doc, status);
                if (r.Canceled)
                {
                    cancelReason = r.CancelReason;
                    cancelMessages = r.Console.GetMessages().ToList();
                    return;
                }
            }

            // All done
            completed = true;
            // A completed run clears its resume state, so Continue has nothing left to resume.
            _lastGroupIndex = 0;
            _groupCodes = null;
        }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // An exception ends the run and shows a dialog. InGroupProcessing is set to false,
            // which disables Continue.
            InGroupProcessing = false;
            StatusText = string.Empty;
            await dlg.ShowErrorAsync(ex.Message).ConfigureAwait(true);
            return;
        }

        if (completed)
        {
            InGroupProcessing = false;
            StatusText = string.Empty;
            // After a full run the rows are reloaded to show the new statuses, and
            // InGroupProcessing is false again.
            await RefreshAsync().ConfigureAwait(true);
        }
        else
        {
            // After a cancel, the run stays active and selects the row at the index where it
            // stopped. That index is a position in the snapshot taken from _data in grid order.
            SelectedIndex = _lastGroupIndex;
            StatusText = cancelReason ?? L.Get("#Warning");
            _console?.WriteWarning(cancelReason ?? L.Get("#Warning"));
            if (cancelMessages != null)
            {
                foreach (var msg in cancelMessages)
                {
                    _console?.Write(msg);
                }
            }
        }
    }
}

/*
 * Backs a tabbed settings screen covering backup and restore, event log and audit options,
 * database exchange and scheduled auto reports. Initialize reads the current values from the
 * system service and repository into observable properties, and the save commands write them back.
 * Long operations go through RunBusyAsync, whose IsBusy flag disables the backup, shrink,
 * log-clearing and exchange commands until the work ends. The view supplies file and folder
 * pickers and the auto-report editor as delegate properties, and the commands that need them
 * return quietly while they are null. Auto reports live in a plain list, so
 * AutoReportsRefreshRequested tells listeners to re-read it after each change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Params;
using Prisanix.Services;
using Prisanix.UI.Avalonia.Controls.CheckedListBox;
using Prisanix.UI.Avalonia.Controls.Period;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Options;

/// <summary>
/// Tabbed options and service document.
/// </summary>
public partial class OptionsAndServiceDocumentViewModel : ShellDocumentViewModel
{
    /// <summary>
    /// Shows every confirmation, info and error message on this screen.
    /// </summary>
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Exposed directly through AutoReports, and SelectedAutoReportIndex points into it. Each
    /// change to it is followed by SaveAutoReports and the refresh event, because a List raises no
    /// change notifications.
    /// </summary>
    private readonly List<AutoReportListItem> _autoReports = [];

    /// <summary>
    /// Both services are required and null throws ArgumentNullException. The child view models
    /// start empty, and Initialize fills them.
    /// </summary>
    public OptionsAndServiceDocumentViewModel(IDialogService dialogs, AvaloniaWindowsManager windows)
        : base(L.Get("#OptionsAndService/Title"))
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        WindowsManager = windows ?? throw new ArgumentNullException(nameof(windows));
        ClearPeriod = new PeriodViewModel();
        AuditDocuments = new CheckedListBoxViewModel();
        ExchangeAutoPostDocuments = new CheckedListBoxViewModel();
    }

    public AvaloniaWindowsManager WindowsManager { get; }

    public PeriodViewModel ClearPeriod { get; }

    public CheckedListBoxViewModel AuditDocuments { get; }

    public CheckedListBoxViewModel ExchangeAutoPostDocuments { get; }

    public List<AutoReportListItem> AutoReports => _autoReports;

    /// <summary>
    /// Receives the current folder and returns the chosen one. A null or empty result leaves the
    /// current value unchanged.
    /// </summary>
    public Func<string, Task<string?>>? PickFolderAsync { get; set; }

    /// <summary>
    /// Receives a suggested file name and a label text for the file type. A null or empty result
    /// cancels the backup.
    /// </summary>
    public Func<string, string, Task<string?>>? SaveBackupFileAsync { get; set; }

    public Func<Task<string?>>? OpenBackupFileAsync { get; set; }

    /// <summary>
    /// Receives the parameters to edit and returns the edited ones, or null when the user cancels.
    /// </summary>
    public Func<ReportStartParameters, Task<ReportStartParameters?>>? EditAutoReportAsync { get; set; }

    /// <summary>
    /// Raised after the auto report list is loaded, added to, replaced or shortened.
    /// </summary>
    public event EventHandler? AutoReportsRefreshRequested;

    /// <summary>
    /// Carries the search text, which is never empty here. Finding the match is left to the
    /// handlers.
    /// </summary>
    public event EventHandler<string>? AutoReportSearchRequested;

    #region Backup fields

    /// <summary>
    /// True only while RunBusyAsync work is running. Its change handler re-evaluates the commands
    /// that must not overlap.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Comes from the system service's CanDoBackup. It is false when that service is absent.
    /// </summary>
    [ObservableProperty]
    private bool _canBackup;

    [ObservableProperty]
    private string _backupPath = string.Empty;

    [ObservableProperty]
    private bool _backupOnStart;

    [ObservableProperty]
    private bool _backupOnEnd;

    /// <summary>
    /// Held as decimal for numeric input and converted with Convert.ToInt32 on save, which rounds
    /// half to even, so 2.5 is stored as 2.
    /// </summary>
    [ObservableProperty]
    private decimal _backupsCountForDelete = 10;

    /// <summary>
    /// Defaults to 3, and Initialize also falls back to 3 when the stored value is zero or less.
    /// </summary>
    [ObservableProperty]
    private decimal _backupsPerDay = 3;

    [ObservableProperty]
    private bool _compressBackup;

    #endregion

    #region Event log fields

    /// <summary>
    /// These three flags mirror a single LogMode value, and Initialize sets exactly one of them
    /// true.
    /// </summary>
    [ObservableProperty]
    private bool _logDisable;

    [ObservableProperty]
    private bool _logEvents;

    [ObservableProperty]
    private bool _logAudit = true;

    /// <summary>
    /// These three flags mirror a single LogAuditMode value in the same way.
    /// </summary>
    [ObservableProperty]
    private bool _auditBase = true;

    [ObservableProperty]
    private bool _auditFiltered;

    [ObservableProperty]
    private bool _auditAll;

    /// <summary>
    /// This and the next property have no backing field, so NotifyAuditUi raises their change
    /// notifications by hand.
    /// </summary>
    public bool IsAuditPanelEnabled => LogAudit;

    /// <summary>
    /// The audited-documents checklist is enabled only when audit logging is on and the filtered
    /// audit mode is chosen.
    /// </summary>
    public bool IsAuditDocsEnabled => LogAudit && AuditFiltered;

    #endregion

    #region Database exchange fields

    [ObservableProperty]
    private string _exchangeFolder = string.Empty;

    [ObservableProperty]
    private string _exchangeCurrentName = string.Empty;

    [ObservableProperty]
    private bool _exchangeEnabled;

    [ObservableProperty]
    private bool _exchangeEveryMinutes;

    /// <summary>
    /// Defaults to 30, and Initialize also uses 30 when the stored schedule is missing or its
    /// minutes are zero or less.
    /// </summary>
    [ObservableProperty]
    private decimal _exchangeMinutes = 30;

    #endregion

    #region Auto reports fields

    /// <summary>
    /// -1 means no selection. HasSelectedAutoReport also treats any index outside the list as no
    /// selection.
    /// </summary>
    [ObservableProperty]
    private int _selectedAutoReportIndex = -1;

    [ObservableProperty]
    private string _autoReportSearchText = string.Empty;

    #endregion

    /// <summary>
    /// Any command whose CanExecute reads IsBusy is re-evaluated here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyBackupCommands();
        ShrinkDatabaseCommand.NotifyCanExecuteChanged();
        ClearEventLogCommand.NotifyCanExecuteChanged();
        ExchangeNowCommand.NotifyCanExecuteChanged();
    }

    partial void OnCanBackupChanged(bool value)
    {
        NotifyBackupCommands();
    }

    partial void OnLogAuditChanged(bool value)
    {
        NotifyAuditUi();
    }

    partial void OnAuditFilteredChanged(bool value)
    {
        NotifyAuditUi();
    }

    /// <summary>
    /// These four commands all depend on a valid selection.
    /// </summary>
    partial void OnSelectedAutoReportIndexChanged(int value)
    {
        EditSelectedAutoReportCommand.NotifyCanExecuteChanged();
        RunAutoReportCommand.NotifyCanExecuteChanged();
        DeleteAutoReportCommand.NotifyCanExecuteChanged();
        OpenAutoReportFolderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns without loading anything when KApp.Context or its services are null, leaving every
    /// property at its default.
    /// </summary>
    public void Initialize()
    {
        var app = KApp.Context;
        if (app?.Services is null)
            return;

        var system = app.Services.GetService<ISystemService>();
        CanBackup = system?.CanDoBackup() ?? false;

        // The service returns the mode as an int, which is cast to the enum. Without a service the
        // mode is Disable.
        var logMode = system is not null ? (LogMode)system.GetLogMode() : LogMode.Disable;
        LogDisable = logMode == LogMode.Disable;
        LogEvents = logMode == LogMode.Events;
        LogAudit = logMode == LogMode.Audit;

        var auditMode = system is not null ? (LogAuditMode)system.GetAuditMode() : LogAuditMode.Base;
        AuditBase = auditMode == LogAuditMode.Base;
        AuditFiltered = auditMode == LogAuditMode.AllFiltered;
        AuditAll = auditMode == LogAuditMode.All;

        // One sorted name list feeds both checklists. It becomes an empty array when there is no
        // metadata or no document list.
        var documentNames = app.Metadata?.Documents?
            .OrderBy(m => m.ObjectName)
            .Select(m => m.ObjectName)
            .ToArray() ?? [];
        AuditDocuments.SetItems(documentNames);
        AuditDocuments.SetCheckedItems(system?.GetAuditDocuments() ?? []);
        ExchangeAutoPostDocuments.SetItems(documentNames);

        // Uses a custom period from the earliest event log date to the last tick before the
        // current month. On any day of a month, the end is 23:59:59.9999999 on the last day of the
        // previous month.
        ClearPeriod.PeriodType = EnterPeriodActionMetadata.PeriodType.Custom;
        if (system is not null)
        {
            ClearPeriod.StartDateTime = system.GetEventLogMinDate();
            var now = DateTime.Now;
            var monthStart = new DateTime(now.Year, now.Month, 1);
            ClearPeriod.EndDateTime = monthStart.AddTicks(-1);
        }

        // Backup settings are stored as a parameter keyed by the type name with an empty Guid and
        // an empty string. SaveAutoBackupOptions writes to the same key, and when nothing is
        // stored the defaults stay.
        if (app.Repository.GetParam(nameof(AutoBackupMetadata), Guid.Empty, string.Empty)
            is AutoBackupMetadata backup)
        {
            BackupPath = backup.Path ?? string.Empty;
            BackupOnStart = backup.BackupOnStart;
            BackupOnEnd = backup.BackupOnEnd;
            BackupsCountForDelete = backup.CountForDelete;
            BackupsPerDay = backup.NotMorePerDay > 0 ? backup.NotMorePerDay : 3;
            CompressBackup = backup.Compress;
        }

        // Only the first config under "exchange" is read, and it is applied only if it is a
        // DistributeDatabaseMetadata.
        var exchangeConfig = app.Repository.GetConfigs("exchange")?.FirstOrDefault();
        if (exchangeConfig is DistributeDatabaseMetadata ex)
        {
            ExchangeFolder = ex.Folder ?? string.Empty;
            ExchangeCurrentName = ex.CurrentName ?? string.Empty;
            ExchangeEnabled = ex.Enabled;
            ExchangeEveryMinutes = ex.Schedule?.EveryMinutes ?? false;
            // When Schedule is null, the lifted comparison null > 0 is false, so 30 is used.
            // Schedule.Minutes is read only when Schedule is present.
            ExchangeMinutes = ex.Schedule?.Minutes > 0 ? ex.Schedule.Minutes : 30;
            ExchangeAutoPostDocuments.SetCheckedItems(
                ex.AutoPostDocuments.Select(d => d.DocumentName).ToArray());
        }

        // The generated change handlers run only when a value actually changes. These calls
        // refresh the audit properties and backup commands even when the loaded values equal the
        // defaults.
        LoadAutoReports();
        NotifyAuditUi();
        NotifyBackupCommands();
    }

    private void NotifyBackupCommands()
    {
        DoBackupCommand.NotifyCanExecuteChanged();
        RestoreBackupCommand.NotifyCanExecuteChanged();
    }

    private void NotifyAuditUi()
    {
        OnPropertyChanged(nameof(IsAuditPanelEnabled));
        OnPropertyChanged(nameof(IsAuditDocsEnabled));
    }

    /// <summary>
    /// A missing or differently typed config becomes an empty parameter set. The first report is
    /// then selected, or -1 when there are none.
    /// </summary>
    private void LoadAutoReports()
    {
        var config = KApp.Context.Repository.GetConfigs("autoreports")?.FirstOrDefault();
        var parameters = config as AutoReportsParameters ?? new AutoReportsParameters();

        _autoReports.Clear();
        foreach (var report in parameters.Reports)
            _autoReports.Add(new AutoReportListItem(report));

        SelectedAutoReportIndex = _autoReports.Count > 0 ? 0 : -1;
        AutoReportsRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds the whole parameter set from the list in its current order and saves it under the
    /// "autoreports" key that LoadAutoReports reads.
    /// </summary>
    private void SaveAutoReports()
    {
        var arp = new AutoReportsParameters();
        arp.SetChildren(_autoReports.Select(r => r.Parameters).ToList());
        KApp.Context.Repository.SaveConfig("AutoReportsParameters", "autoreports", arp);
    }

    /// <summary>
    /// The finally block resets IsBusy even when the work throws. The exception then reaches the
    /// caller's catch, which shows it. ConfigureAwait(true) resumes on the captured context, so
    /// IsBusy is reset there.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> work)
    {
        IsBusy = true;
        try
        {
            await work().ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Synchronous work is moved to the thread pool with Task.Run and then follows the same busy
    /// handling.
    /// </summary>
    private async Task RunBusyAsync(Action work) => await RunBusyAsync(() => Task.Run(work)).ConfigureAwait(true);

    /// <summary>
    /// An empty or cancelled pick keeps the current path.
    /// </summary>
    [RelayCommand]
    private async Task BrowseBackupFolderAsync()
    {
        if (PickFolderAsync is null)
            return;
        var folder = await PickFolderAsync(BackupPath).ConfigureAwait(true);
        if (!string.IsNullOrEmpty(folder))
            BackupPath = folder;
    }

    /// <summary>
    /// Saves only the backup settings and does not check the path. The counts are converted to int.
    /// </summary>
    [RelayCommand]
    private void SaveAutoBackupOptions()
    {
        var backup = new AutoBackupMetadata
        {
            Path = BackupPath,
            BackupOnStart = BackupOnStart,
            BackupOnEnd = BackupOnEnd,
            CountForDelete = Convert.ToInt32(BackupsCountForDelete),
            NotMorePerDay = Convert.ToInt32(BackupsPerDay),
            Compress = CompressBackup
        };
        KApp.Context.Repository.SetParam(nameof(AutoBackupMetadata), Guid.Empty, string.Empty, backup);
    }

    /// <summary>
    /// The suggested name has the form Backup_&lt;database&gt;_&lt;yyyy.MM.dd
    /// HH.mm&gt;_&lt;version&gt;.zip. The invariant culture keeps the timestamp format fixed, and
    /// dots stand in for the colons that file names cannot contain.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDoBackupOps))]
    private async Task DoBackupAsync()
    {
        if (!CanDoBackupOps() || SaveBackupFileAsync is null)
            return;

        var system = KApp.Context.Services.GetService<ISystemService>()!;
        var databaseName = system.GetDatabaseName(false);
        const string format = "yyyy.MM.dd HH.mm";
        var suggestedName = $"Backup_{databaseName}_{DateTime.Now.ToString(format, System.Globalization.CultureInfo.InvariantCulture)}_{KApp.Context.Metadata.AppDescription.Version}.zip";
        var path = await SaveBackupFileAsync(suggestedName, L.Get("#OptionsAndService/BackupFiles")).ConfigureAwait(true);
        if (string.IsNullOrEmpty(path))
            return;

        // Errors from the backup or from the completion message both land in the catch. IsBusy has
        // already been reset by then.
        try
        {
            await RunBusyAsync(() => system.DoBackup(path)).ConfigureAwait(true);
            await _dialogs.ShowInfoAsync(L.Get("#OptionsAndService/OperationComplete"));
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.Message);
        }
    }

    /// <summary>
    /// The steps run in order: confirm and close the other windows, confirm a second warning, pick
    /// a file, restore, then ask for a restart. Declining or cancelling any step stops the method
    /// before anything is restored.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDoBackupOps))]
    private async Task RestoreBackupAsync()
    {
        if (!CanDoBackupOps() || OpenBackupFileAsync is null)
            return;

        // Every open window except this document counts.
        var otherWindows = WindowsManager.Windows.Where(w => w != this).ToArray();
        if (otherWindows.Length > 0)
        {
            if (!await _dialogs.ConfirmAsync(
                    L.Get("#OptionsAndService/CloseWindowsBeforeRestoreBackup"),
                    L.Get("#Warning")))
                return;
            // Windows are closed one at a time, each close awaited before the next.
            foreach (var window in otherWindows)
                await WindowsManager.Close(window).ConfigureAwait(true);
        }

        if (!await _dialogs.ConfirmAsync(
                L.Get("#OptionsAndService/BackupRestoreWarning2"),
                L.Get("#Warning")))
            return;

        var path = await OpenBackupFileAsync().ConfigureAwait(true);
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            var system = KApp.Context.Services.GetService<ISystemService>()!;
            await RunBusyAsync(() => system.RestoreBackup(path)).ConfigureAwait(true);
            await _dialogs.ShowInfoAsync(
                L.Get("#OptionsAndService/OperationComplete") + " " +
                L.Get("#OptionsAndService/PleaseRestartTheProgram"));
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.Message);
        }
    }

    /// <summary>
    /// Backup and restore need backup support from the system service and no running operation.
    /// </summary>
    private bool CanDoBackupOps() => !IsBusy && CanBackup;

    [RelayCommand(CanExecute = nameof(CanRunWhenIdle))]
    private async Task ShrinkDatabaseAsync()
    {
        if (IsBusy)
            return;
        try
        {
            var system = KApp.Context.Services.GetService<ISystemService>()!;
            await RunBusyAsync(() => system.ShrinkDatabase()).ConfigureAwait(true);
            await _dialogs.ShowInfoAsync(L.Get("#OptionsAndService/OperationComplete"));
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.Message);
        }
    }

    private bool CanRunWhenIdle() => !IsBusy;

    /// <summary>
    /// The mode is chosen by priority: Audit, then Events, then Disable when neither flag is set.
    /// The audit mode and audited-document list are written even when audit logging is off.
    /// </summary>
    [RelayCommand]
    private void SaveEventLogOptions()
    {
        var system = KApp.Context.Services.GetService<ISystemService>()!;
        var mode = LogMode.Disable;
        if (LogEvents)
            mode = LogMode.Events;
        if (LogAudit)
            mode = LogMode.Audit;
        system.SetLogMode((int)mode);

        var auditMode = LogAuditMode.Base;
        if (AuditFiltered)
            auditMode = LogAuditMode.AllFiltered;
        if (AuditAll)
            auditMode = LogAuditMode.All;
        system.SetAuditMode((int)auditMode);
        system.SetAuditDocuments(AuditDocuments.CheckedValues.ToArray());
    }

    /// <summary>
    /// The confirmation text shows the period's start and end. The dates are copied into locals so
    /// the background work uses fixed values.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunWhenIdle))]
    private async Task ClearEventLogAsync()
    {
        var message = string.Format(
            L.Get("#OptionsAndService/ClearEventLogQuestion"),
            ClearPeriod.StartDateTime,
            ClearPeriod.EndDateTime);
        if (!await _dialogs.ConfirmAsync(message, L.Get("#OptionsAndService/Cleaning")))
            return;

        var start = ClearPeriod.StartDateTime;
        var end = ClearPeriod.EndDateTime;
        try
        {
            var system = KApp.Context.Services.GetService<ISystemService>()!;
            await RunBusyAsync(() => system.ClearEventLog(start, end)).ConfigureAwait(true);
            await _dialogs.ShowInfoAsync(L.Get("#OptionsAndService/OperationComplete"));
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.Message);
        }
    }

    [RelayCommand]
    private async Task BrowseExchangeFolderAsync()
    {
        if (PickFolderAsync is null)
            return;
        var folder = await PickFolderAsync(ExchangeFolder).ConfigureAwait(true);
        if (!string.IsNullOrEmpty(folder))
            ExchangeFolder = folder;
    }

    /// <summary>
    /// The checks run in order: folder, current name, then invalid characters. The first failure
    /// shows a message and nothing is saved.
    /// </summary>
    [RelayCommand]
    private async Task SaveExchangeOptionsAsync()
    {
        if (string.IsNullOrEmpty(ExchangeFolder))
        {
            await _dialogs.ShowInfoAsync(L.Get("#OptionsAndService/DistributeDatabase/NeedPath"));
            return;
        }

        if (string.IsNullOrEmpty(ExchangeCurrentName))
        {
            await _dialogs.ShowInfoAsync(L.Get("#OptionsAndService/DistributeDatabase/NeedCurrentName"));
            return;
        }

        // The current name becomes a subfolder name, so it may not contain any character that is
        // invalid in a file name.
        if (ExchangeCurrentName.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
        {
            await _dialogs.ShowInfoAsync(L.Get("#OptionsAndService/DistributeDatabase/CurrentNameHasInvalidChars"));
            return;
        }

        var ex = new DistributeDatabaseMetadata
        {
            Folder = ExchangeFolder,
            CurrentName = ExchangeCurrentName,
            Enabled = ExchangeEnabled,
            Schedule = new DistributeDatabaseScheduleParameters
            {
                EveryMinutes = ExchangeEveryMinutes,
                Minutes = Convert.ToInt32(ExchangeMinutes)
            }
        };
        // Each checked document name is stored as an auto-post child object.
        foreach (var name in ExchangeAutoPostDocuments.CheckedValues)
            ex.ChildObjects.Add(new DistributeDatabaseAutoPostDocument { DocumentName = name });
        KApp.Context.Repository.SaveConfig(nameof(DistributeDatabaseMetadata), "exchange", ex);

        // The subfolder Folder/CurrentName is created only when the exchange folder already
        // exists. The config is saved either way.
        var currentPath = Path.Combine(ex.Folder, ex.CurrentName);
        if (Directory.Exists(ExchangeFolder) && !Directory.Exists(currentPath))
            Directory.CreateDirectory(currentPath);
    }

    [RelayCommand(CanExecute = nameof(CanRunWhenIdle))]
    private async Task ExchangeNowAsync()
    {
        try
        {
            var svc = KApp.Context.Services.GetService<IDistributableDatabaseService>()!;
            await RunBusyAsync(() => svc.DoExchange()).ConfigureAwait(true);
            await _dialogs.ShowInfoAsync(L.Get("#OptionsAndService/OperationComplete"));
        }
        catch (Exception ex)
        {
            await _dialogs.ShowErrorAsync(ex.Message);
        }
    }

    /// <summary>
    /// Report forms are listed by title, falling back to the form name, and one is picked from a
    /// table. A new entry gets a new Guid id, the selected report's folder and a schedule of every
    /// 5 minutes. It is then passed to the editor, appended, selected and saved.
    /// </summary>
    [RelayCommand]
    private async Task AddAutoReportAsync()
    {
        if (EditAutoReportAsync is null)
            return;

        var rows = KApp.Context.Metadata.Forms
            .OfType<ReportFormMetadata>()
            .OrderBy(f => L.Text(f.GetFormTitle()) ?? f.Name)
            .Select(f => new FormPickerRow
            {
                FormName = f.Name,
                Title = L.Text(f.GetFormTitle()) ?? f.Name
            })
            .ToList();

        // With no report forms there is nothing to pick, so only a message is shown.
        if (rows.Count == 0)
        {
            await _dialogs.ShowInfoAsync(L.Get("#Reports"));
            return;
        }

        var colTitle = new SelectFromTableColumn(nameof(FormPickerRow.Title), L.Get("#Form"), 360);
        var picked = await _dialogs.SelectFromTableAsync(
            L.Get("#Reports"),
            [colTitle],
            rows.Cast<object>().ToList(),
            0);
        // A negative or out-of-range result counts as a cancelled pick.
        if (picked < 0 || picked >= rows.Count)
            return;

        var formName = rows[picked].FormName;
        var start = new ReportStartParameters
        {
            Id = Guid.NewGuid().ToString(),
            ReportName = formName,
            Folder = GetSelectedAutoReport()?.Folder,
            Schedule = new AutoReportScheduleParameters { EveryMinutes = true, Minutes = 5 }
        };

        var edited = await EditAutoReportAsync(start).ConfigureAwait(true);
        if (edited is null)
            return;

        _autoReports.Add(new AutoReportListItem(edited));
        SelectedAutoReportIndex = _autoReports.Count - 1;
        SaveAutoReports();
        AutoReportsRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The editor receives a deep clone, so cancelling leaves the stored entry untouched. An
    /// accepted edit replaces the entry at the same index.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedAutoReport))]
    private async Task EditSelectedAutoReportAsync()
    {
        if (!HasSelectedAutoReport() || EditAutoReportAsync is null)
            return;

        var current = GetSelectedAutoReport()!;
        var clone = (ReportStartParameters)current.DeepClone();
        var edited = await EditAutoReportAsync(clone).ConfigureAwait(true);
        if (edited is null)
            return;

        _autoReports[SelectedAutoReportIndex] = new AutoReportListItem(edited);
        SaveAutoReports();
        AutoReportsRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs the report through the auto reports service by its Id, then opens its folder. Opening
    /// the folder does nothing when the folder is unset or missing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedAutoReport))]
    private async Task RunAutoReportAsync()
    {
        if (!HasSelectedAutoReport())
            return;

        var start = GetSelectedAutoReport()!;
        var svcAr = KApp.Context.Services.GetService<Prisanix.Services.IAutoReportsService>()!;
        svcAr.RunReport(start.Id);

        OpenAutoReportFolder();
        await Task.CompletedTask;
    }

    /// <summary>
    /// After removal the index is clamped to the new end. With 3 items, deleting index 2 selects
    /// index 1, and deleting the only item gives -1.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedAutoReport))]
    private async Task DeleteAutoReportAsync()
    {
        if (!HasSelectedAutoReport())
            return;

        if (!await _dialogs.ConfirmAsync(
                L.Get("#OptionsAndService/AutoReportDeleteQuestion"),
                L.Get("#Delete")))
            return;

        _autoReports.RemoveAt(SelectedAutoReportIndex);
        if (SelectedAutoReportIndex >= _autoReports.Count)
            SelectedAutoReportIndex = _autoReports.Count - 1;
        SaveAutoReports();
        AutoReportsRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An empty search text raises no event.
    /// </summary>
    [RelayCommand]
    private void SearchAutoReport()
    {
        if (string.IsNullOrEmpty(AutoReportSearchText))
            return;
        AutoReportSearchRequested?.Invoke(this, AutoReportSearchText);
    }

    /// <summary>
    /// Looks for &lt;Folder&gt;/&lt;Name&gt;.xlsx. If the file exists it is revealed in the file
    /// manager, otherwise the folder is opened. Errors from starting the process are shown as an
    /// error message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenAutoReportFolder))]
    private void OpenAutoReportFolder()
    {
        if (!CanOpenAutoReportFolder())
            return;

        var start = GetSelectedAutoReport()!;
        var fullPath = Path.Combine(start.Folder!, start.Name + ".xlsx");
        try
        {
            if (System.IO.File.Exists(fullPath))
                RevealInFileManager(fullPath);
            else
                OpenFolder(start.Folder!);
        }
        catch (Exception ex)
        {
            _dialogs.ShowErrorAsync(ex.Message);
        }
    }

    /// <summary>
    /// Windows uses explorer /select and macOS uses open -R to highlight the file. On other systems
    /// xdg-open opens the containing folder, or the path itself when it has no directory part.
    /// </summary>
    private static void RevealInFileManager(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select, \"{path}\"",
                UseShellExecute = true
            });
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open", $"-R \"{path}\"")
            {
                UseShellExecute = false
            });
            return;
        }

        var folder = Path.GetDirectoryName(path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", $"\"{(string.IsNullOrEmpty(folder) ? path : folder)}\"")
        {
            UseShellExecute = false
        });
    }

    /// <summary>
    /// On Windows, shell-executing a folder path opens it in Explorer. Other systems pass the
    /// folder to open or xdg-open.
    /// </summary>
    private static void OpenFolder(string folder)
    {
        if (OperatingSystem.IsWindows())
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            OperatingSystem.IsMacOS() ? "open" : "xdg-open",
            $"\"{folder}\"")
        {
            UseShellExecute = false
        });
    }

    private bool HasSelectedAutoReport() => SelectedAutoReportIndex >= 0 && SelectedAutoReportIndex < _autoReports.Count;

    /// <summary>
    /// Needs a selection whose folder is set and exists on disk. The check touches the file system,
    /// and the command is re-evaluated only when the selection changes.
    /// </summary>
    private bool CanOpenAutoReportFolder()
    {
        return HasSelectedAutoReport() && !string.IsNullOrEmpty(GetSelectedAutoReport()?.Folder) &&
               Directory.Exists(GetSelectedAutoReport()!.Folder);
    }

    /// <summary>
    /// Returns null when the index is out of range. Otherwise it returns the stored parameters
    /// themselves, so callers that edit them work on a deep clone.
    /// </summary>
    private ReportStartParameters? GetSelectedAutoReport()
    {
        if (!HasSelectedAutoReport())
            return null;
        return _autoReports[SelectedAutoReportIndex].Parameters;
    }
}

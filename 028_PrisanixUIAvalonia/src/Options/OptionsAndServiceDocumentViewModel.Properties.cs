/*
 * Bindable state for the options and service document. It covers backup actions and automatic
 * backup settings, event log and audit switches, the auto-report list with its commands and search
 * text, and an exchange toggle. The toolkit generates properties that raise change notifications
 * from the marked fields. Commands and the plain properties have private setters.
 */
using System.Collections.Generic;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Avalonia.Documents;
using Microsoft.Win32;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;

namespace Prisanix.UI.Avalonia.Options;

public partial class OptionsAndServiceDocumentViewModel : DocumentViewModel
{
    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Each command stays null until this class assigns it.
    /// </summary>
    public IAsyncRelayCommand? DoBackupCommand { get; private set; }

    public IAsyncRelayCommand? RestoreBackupCommand { get; private set; }

    public IAsyncRelayCommand? ShrinkDatabaseCommand { get; private set; }

    public IAsyncRelayCommand? BrowseBackupFolderCommand { get; private set; }

    [ObservableProperty]
    private string? backupPath;

    [ObservableProperty]
    private bool backupOnStart;

    [ObservableProperty]
    private bool backupOnEnd;

    /// <summary>
    /// Starts at 30, and backupsPerDay starts at 1. Both are decimal values.
    /// </summary>
    [ObservableProperty]
    private decimal backupsCountForDelete = 30;

    [ObservableProperty]
    private decimal backupsPerDay = 1;

    [ObservableProperty]
    private bool compressBackup;

    public IRelayCommand? SaveAutoBackupOptionsCommand { get; private set; }

    [ObservableProperty]
    private bool logDisable;

    [ObservableProperty]
    private bool logEvents;

    [ObservableProperty]
    private bool logAudit;

    /// <summary>
    /// A plain property that raises no change notification. It starts as true, and only this class
    /// can change it, as with IsAuditDocsEnabled.
    /// </summary>
    public bool IsAuditPanelEnabled { get; private set; } = true;

    [ObservableProperty]
    private bool auditBase;

    [ObservableProperty]
    private bool auditFiltered;

    [ObservableProperty]
    private bool auditAll;

    public bool IsAuditDocsEnabled { get; private set; } = true;

    public IRelayCommand? SaveEventLogOptionsCommand { get; private set; }

    public IAsyncRelayCommand? ClearEventLogCommand { get; private set; }

    public IAsyncRelayCommand? AddAutoReportCommand { get; private set; }

    public IAsyncRelayCommand? EditSelectedAutoReportCommand { get; private set; }

    public IAsyncRelayCommand? DeleteAutoReportCommand { get; private set; }

    public IAsyncRelayCommand? RunAutoReportCommand { get; private set; }

    public IRelayCommand? OpenAutoReportFolderCommand { get; private set; }

    [ObservableProperty]
    private string? autoReportSearchText;

    public IRelayCommand? SearchAutoReportCommand { get; private set; }

    /// <summary>
    /// A plain List, so adding or removing items does not notify bindings. Replacing the whole list
    /// through the private setter raises no notification either.
    /// </summary>
    public List<AutoReportListItem> AutoReports { get; private set; } = [];

    /// <summary>
    /// Defaults to 0, which is the index of the first entry.
    /// </summary>
    [ObservableProperty]
    private int selectedAutoReportIndex;

    [ObservableProperty]
    private bool exchangeEnabled;
}

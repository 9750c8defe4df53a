/*
 * Backs a dialog that edits one ServerConfig. Load copies the source's connection values,
 * work-folder rows and device settings into observable fields, and OkAsync validates those fields
 * and writes them onto a deep clone of the source rather than the source itself. Generated change
 * hooks for Provider and UseLogDatabase apply provider defaults and recompute which connection
 * controls are visible, and _suppressProviderChange mutes the provider defaults while Load runs.
 * Folder commands edit the Folders list directly, then go through ReloadFoldersKeepingSelection,
 * which clamps the selection, raises FoldersRefreshRequested for the view and refreshes button
 * states. The view must set PickFolderAsync before folders can be added, and reads ResultConfig
 * once the dialog closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Devices;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.WinForms.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Prisanix.UI.Avalonia.ViewModels
{
    using WorkFolder = Prisanix.UI.WinForms.Controls.WorkFolder;
    /// <summary>
    /// Database/server configuration editor.
    /// </summary>
    public partial class ServerConfigEditViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogs;

        // The original ServerConfig object being edited.
        private ServerConfig? _source;

        // Available database providers.
        public IReadOnlyList<string> Providers { get; }

        // ---- Form fields ----
        [ObservableProperty] private string _name = string.Empty;
        /// <summary>
        /// The default matches the fallback in Load and the initial _previousProvider, and it must
        /// equal one of the Providers strings because every provider test compares these exact
        /// strings.
        /// </summary>
        [ObservableProperty] private string _provider = "SQLite";
        [ObservableProperty] private string _server = string.Empty;
        [ObservableProperty] private string _database = string.Empty;
        [ObservableProperty] private string _user = string.Empty;
        [ObservableProperty] private string _password = string.Empty;
        [ObservableProperty] private bool _useLogDatabase;

        // ---- Visibility flags derived from provider/advanced setting ----
        [ObservableProperty] private bool _isServerPanelVisible;
        /// <summary>
        /// Written only by UpdateConnectionUi; IsUseLogDatabaseVisible is derived from
        /// IsAdvancedLinkVisible, so the Advanced link and the log-database checkbox are never
        /// shown together.
        /// </summary>
        [ObservableProperty] private bool _isAdvancedLinkVisible;
        [ObservableProperty] private bool _isUseLogDatabaseVisible;
        [ObservableProperty] private int _selectedTabIndex;

        // ---- Work folders / paths table ----
        public List<WorkFolderItem> Folders { get; } = new();

        /// <summary>
        /// -1 means no row is highlighted; each command that indexes Folders with this value checks
        /// it against Folders.Count first.
        /// </summary>
        [ObservableProperty] private int _selectedFolderIndex = -1;

        // ---- Work folder button states ----
        [ObservableProperty] private bool _canDeleteFolder;
        /// <summary>
        /// Set together by UpdateFolderToolbar and read by the matching CanExecute methods, which
        /// is how the toolbar buttons enable and disable.
        /// </summary>
        [ObservableProperty] private bool _canDeleteAllFolders;
        [ObservableProperty] private bool _canMoveFolderUp;
        [ObservableProperty] private bool _canMoveFolderDown;
        [ObservableProperty] private bool _canToggleFolderSelection;

        // Used when "Advanced >>" is clicked: reveals the extra controls.
        private bool _showAdvanced;

        // Whether Microsoft SQL Server LocalDB is installed.
        private bool _localDbInstalled;

        // Provider selected before the current change, used by the
        // provider-change side effects.
        private string _previousProvider = "SQLite";

        // Suppresses provider side effects while Load() populates the fields.
        private bool _suppressProviderChange;

        /// <summary>
        /// LocalDB is probed once here, so the DetectLocalDb result holds for the lifetime of this
        /// instance; a null dialog service throws at once.
        /// </summary>
        public ServerConfigEditViewModel(IDialogService dialogs)
        {
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            Devices = new DevicesConfigViewModel(dialogs);

            DetectLocalDb();

            Providers = new[] { "SQLite", "Local DB", "MS SQL", "PostgreSQL" };
        }

        public DevicesConfigViewModel Devices { get; }
        /// <summary>
        /// The resulting object, only populated when OK succeeds.
        /// </summary>
        public ServerConfig? ResultConfig { get; private set; }

        /// <summary>
        /// Delegate that opens a folder-picker and returns the selected directory.
        /// </summary>
        public Func<string, Task<string?>>? PickFolderAsync { get; set; }

        /// <summary>
        /// Raised after folder rows are changed so the view can rebuild the
        /// lightweight folder table.
        /// </summary>
        public event EventHandler? FoldersRefreshRequested;

        /// <summary>
        /// Raised when a field needs focus (validation failure). Payload is the
        /// field name.
        /// </summary>
        public event EventHandler<string>? FocusRequested;

        /// <summary>
        /// Fills the form from the given configuration.
        /// </summary>
        public void Load(ServerConfig config)
        {
            // A null argument is replaced by a fresh ServerConfig, so OkAsync has a source to
            // clone after Load.
            _source = config ?? new ServerConfig();

            // Populating the provider here must not trigger the provider side effects.
            _suppressProviderChange = true;
            // Assigning Provider below fires OnProviderChanging and OnProviderChanged; the flag
            // keeps ApplyProviderSideEffects, including its LocalDB warning dialog, from running
            // for a value the user did not choose.
            try
            {
                Provider = string.IsNullOrEmpty(_source.Provider) ? "SQLite" : _source.Provider;
                Name = _source.Name ?? string.Empty;
                Server = _source.SqlServer ?? string.Empty;
                Database = _source.Database ?? string.Empty;
                User = _source.User ?? string.Empty;
                // The form holds the password as plain text; OkAsync hands it back through
                // SetPlainPassword.
                Password = _source.GetPlainPassword() ?? string.Empty;

                UseLogDatabase = _source.UseLogDatabase;
                // A config that already uses the log database opens with the advanced row
                // revealed, so UpdateConnectionUi hides the Advanced link and shows the checkbox.
                _showAdvanced = _source.UseLogDatabase;

                // Path table: one row per WorkFolder child node.
                Folders.Clear();
                // Each WorkFolder is copied into a new WorkFolderItem, so table edits stay off the
                // source's children; OkAsync writes fresh WorkFolder objects from the rows.
                Folders.AddRange(_source.GetWorkFolders()
                    .Select(f => new WorkFolderItem
                    {
                        Use = f.Use,
                        Path = f.Path,
                        AfterModules = f.AfterModules
                    }));
                // This assignment fires OnSelectedFolderIndexChanged, which the suppression flag
                // does not cover.
                SelectedFolderIndex = Folders.Count > 0 ? 0 : -1;
                RequestFoldersRefresh();

                // Make sure device drivers from the work folders are loaded.
                DeviceDriverBootstrap.EnsureLoaded(
                    _source.GetWorkFolders().Select(f => f.Path),
                    Services.ConfigSettingsStore.ResolveSettingsPath(typeof(ServerConfig)));

                // Load persisted device settings.
                Devices.Load(_source.GetChildren<Prisanix.Devices.DeviceConfig>());
                // Both are called explicitly because the hooks were muted during loading, or did
                // not fire when a property was assigned its current value.
                UpdateConnectionUi();
                UpdateFolderToolbar();
            }
            finally
            {
                // Reset in finally so an exception while reading folders, loading drivers or
                // device settings does not leave provider changes muted for good.
                _suppressProviderChange = false;
            }
        }

        /// <summary>Detects whether Microsoft SQL Server LocalDB is installed.</summary>
        private void DetectLocalDb()
        {
            // Registry is Windows-only, so other systems report LocalDB as absent.
            if (!OperatingSystem.IsWindows()) { _localDbInstalled = false; return; }
            try
            {
                // LocalDB counts as installed when the 12.0 or the 13.0 version key has a
                // ParentInstance value; Registry.GetValue yields null for a missing key and, with
                // the null default given, for a missing value. No other version is checked, and
                // any exception reads as not installed.
                _localDbInstalled =
                    Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions\12.0",
                        "ParentInstance", null) is not null ||
                    Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions\13.0",
                        "ParentInstance", null) is not null;
            }
            catch { _localDbInstalled = false; }
        }

        /// <summary>True when the selected provider connects to a server.</summary>
        private bool IsServerProviderSelected() => Provider != "SQLite" && Provider != "Local DB";

        /// <summary>
        /// Recomputes which controls are visible based on provider + the
        /// advanced/log-database toggle.
        /// </summary>
        private void UpdateConnectionUi()
        {
            // Example: MS SQL with _showAdvanced and UseLogDatabase both false shows the panel and
            // the link but not the checkbox; after ShowAdvanced the link hides and the checkbox
            // appears; SQLite or Local DB hides all three.
            IsServerPanelVisible = IsServerProviderSelected();
            IsAdvancedLinkVisible = IsServerProviderSelected() && !_showAdvanced && !UseLogDatabase;
            IsUseLogDatabaseVisible = IsServerProviderSelected() && !IsAdvancedLinkVisible;
        }

        /// <summary>
        /// Called when the user changes the provider: adjusts the database name
        /// and fills default server and user values.
        /// </summary>
        private void ApplyProviderSideEffects(string? previous, string newProvider)
        {
            // SQLite: auto-append/strip .sqlite; warn about UNC paths is done in OkAsync.
            if (newProvider == "SQLite")
            {
                // The suffix test ignores case, so Sales.SQLite is left alone while Sales becomes
                // Sales.sqlite.
                if (!(Database ?? string.Empty).ToLowerInvariant().EndsWith(".sqlite"))
                    Database += ".sqlite";
            }
            else if (previous == "SQLite")
            {
                // Leaving SQLite strips the suffix by its length, so Sales.SQLITE becomes Sales;
                // the test above has already shown Database is not null here.
                if ((Database ?? string.Empty).ToLowerInvariant().EndsWith(".sqlite"))
                    Database = Database![..^".sqlite".Length];
            }

            // The warning is not awaited, so this method does not wait for the dialog to close
            // before filling defaults.
            if (newProvider == "Local DB" && !_localDbInstalled)
            {
                // Info prompt only; no config change.
                _ = _dialogs.ShowInfoAsync(L.Get("#DatabaseConfig/LocalDBWarning"), L.Get("#Warning"));
            }

            // Defaults go only into empty fields, so typed values survive a switch; an empty
            // server on a machine named HOST becomes HOST\SQLEXPRESS, and user sa is filled only
            // in this same branch.
            if (newProvider == "MS SQL" && string.IsNullOrWhiteSpace(Server))
            {
                Server = Environment.MachineName + "\\SQLEXPRESS";
                if (string.IsNullOrWhiteSpace(User))
                    User = "sa";
            }

            // Unlike MS SQL, PostgreSQL fills server and user independently of each other.
            if (newProvider == "PostgreSQL")
            {
                if (string.IsNullOrWhiteSpace(Server))
                    Server = Environment.MachineName;
                if (string.IsNullOrWhiteSpace(User))
                    User = "postgres";
            }
        }

        /// <summary>
        /// The generated setter calls this before storing the new value, so Provider still holds
        /// the old one; during Load _previousProvider is left untouched.
        /// </summary>
        partial void OnProviderChanging(string value)
        {
            if (!_suppressProviderChange)
                _previousProvider = Provider;
        }

        /// <summary>
        /// During Load neither defaults nor visibility run here; Load calls UpdateConnectionUi
        /// itself at the end.
        /// </summary>
        partial void OnProviderChanged(string value)
        {
            if (_suppressProviderChange)
                return;

            ApplyProviderSideEffects(_previousProvider, value);
            UpdateConnectionUi();
        }

        /// <summary>
        /// Ticking the log database changes whether the Advanced link shows; muted during Load like
        /// the provider hooks.
        /// </summary>
        partial void OnUseLogDatabaseChanged(bool value)
        {
            if (!_suppressProviderChange)
                UpdateConnectionUi();
        }

        partial void OnSelectedFolderIndexChanged(int value)
        {
            UpdateFolderToolbar();
        }

        /// <summary>Enables/disables path toolbar buttons.</summary>
        private void UpdateFolderToolbar()
        {
            // An index outside the list counts as no selection, so a stale index after rows were
            // removed disables the row-specific buttons.
            bool hasSelection = Folders.Count > 0
                                && SelectedFolderIndex >= 0
                                && SelectedFolderIndex < Folders.Count;

            int index = SelectedFolderIndex;
            CanDeleteFolder = hasSelection;
            CanDeleteAllFolders = Folders.Count > 0;
            // Example: with three rows, index 2 enables Up and disables Down; index 0 does the
            // reverse.
            CanMoveFolderUp = hasSelection && index > 0;
            CanMoveFolderDown = hasSelection && index < Folders.Count - 1;
            CanToggleFolderSelection = Folders.Count > 0;

            // The CanExecute methods only read the flags set above, so the commands must be told
            // to re-query them or the buttons keep their old state.
            DeleteFolderCommand.NotifyCanExecuteChanged();
            DeleteAllFoldersCommand.NotifyCanExecuteChanged();
            MoveFolderUpCommand.NotifyCanExecuteChanged();
            MoveFolderDownCommand.NotifyCanExecuteChanged();
            SelectAllFoldersCommand.NotifyCanExecuteChanged();
            DeselectAllFoldersCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Notifies the view that the folder content changed (add / delete / move /
        /// toggle) so it rebuilds its rows from <see cref="Folders"/>.
        /// </summary>
        private void RequestFoldersRefresh()
        {
            FoldersRefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// After a move/add/remove, reloads the grid from <see cref="Folders"/> and keeps
        /// the editor focused on <paramref name="preferredRow"/> (clamped to the valid range).
        /// </summary>
        private void ReloadFoldersKeepingSelection(int preferredRow)
        {
            // Clamps the preferred row: with three rows a request for 5 selects 2, a negative
            // request selects 0, and an empty list gives -1.
            if (Folders.Count == 0)
                SelectedFolderIndex = -1;
            else if (preferredRow < 0)
                SelectedFolderIndex = 0;
            else if (preferredRow >= Folders.Count)
                SelectedFolderIndex = Folders.Count - 1;
            else
                SelectedFolderIndex = preferredRow;

            // These run even when the index is unchanged, since OnSelectedFolderIndexChanged would
            // not fire while row contents or count still changed.
            RequestFoldersRefresh();
            UpdateFolderToolbar();
        }

        // ---- Reveal the advanced options row ----

        [RelayCommand]
        private void ShowAdvanced()
        {
            // Load is the only other place that writes this flag.
            _showAdvanced = true;
            UpdateConnectionUi();
        }

        // ---- Work folder commands (lightweight grid rows) ----

        /// <summary>
        /// Picks a folder and appends it as a path relative to the application
        /// folder, then refreshes the grid.
        /// </summary>
        [RelayCommand]
        private async Task AddFolderAsync()
        {
            await AddFoldersAsync(includeSubdirs: false);
        }

        /// <summary>
        /// Shares AddFoldersAsync with AddFolder, but adds each subfolder of the picked directory
        /// instead of the directory itself.
        /// </summary>
        [RelayCommand]
        private async Task AddSubFoldersAsync()
        {
            await AddFoldersAsync(includeSubdirs: true);
        }

        private async Task AddFoldersAsync(bool includeSubdirs)
        {
            if (PickFolderAsync is null)
                return;

            // Paths are stored relative to the entry assembly's directory, falling back to the
            // executing assembly and then to "." when no directory can be derived.
            string startPath = Path.GetDirectoryName(
                                   Assembly.GetEntryAssembly()?.Location
                                   ?? Assembly.GetExecutingAssembly().Location)
                               ?? ".";

            string folderToSelect = startPath;
            // The picker opens at the highlighted row's folder when that row exists and its path
            // resolves; any exception there falls back to the application directory.
            if (SelectedFolderIndex >= 0 && SelectedFolderIndex < Folders.Count)
            {
                try { folderToSelect = Prisanix.Core.FileUtils.GetFullPath(Folders[SelectedFolderIndex].Path); }
                catch { folderToSelect = startPath; }
            }

            // A null or empty result means the picker was dismissed, so nothing changes.
            string? selected = await PickFolderAsync(folderToSelect);
            if (string.IsNullOrEmpty(selected))
                return;

            if (includeSubdirs)
            {
                // Directory.GetDirectories lists only immediate subdirectories, not deeper levels
                // and not the picked folder itself.
                foreach (string dir in Directory.GetDirectories(selected))
                {
                    string relative = Prisanix.Core.FileUtils.GetRelativePath(dir, startPath);
                    // A path already in the table, compared without regard to case, is skipped, so
                    // picking the same folder twice adds one row.
                    if (Folders.All(i => !string.Equals(i.Path, relative, StringComparison.OrdinalIgnoreCase)))
                        Folders.Add(new WorkFolderItem { Use = true, Path = relative });
                }
            }
            else
            {
                string relative = Prisanix.Core.FileUtils.GetRelativePath(selected, startPath);
                if (Folders.All(i => !string.Equals(i.Path, relative, StringComparison.OrdinalIgnoreCase)))
                    Folders.Add(new WorkFolderItem { Use = true, Path = relative });
            }

            // Selects the last row even when every candidate was a duplicate; with an empty list
            // this becomes -1.
            ReloadFoldersKeepingSelection(Folders.Count - 1);
        }

        /// <summary>
        /// Deletes the highlighted row after a confirmation dialog.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDeleteFolderExecute))]
        private async Task DeleteFolderAsync()
        {
            if (SelectedFolderIndex < 0 || SelectedFolderIndex >= Folders.Count)
                return;

            // Nothing is removed unless the user confirms.
            bool confirm = await _dialogs.ConfirmAsync(
                L.Get("#DatabaseConfig/DeleteConfigPath"),
                L.Get("#Delete"));
            if (!confirm)
                return;

            int removed = SelectedFolderIndex;
            Folders.RemoveAt(removed);
            // Selection keeps its position or moves to the new last row: removing row 2 of 3
            // selects Math.Min(2, 1) = 1; removing the only row passes -1 and selects -1.
            ReloadFoldersKeepingSelection(Math.Min(removed, Folders.Count - 1));
        }

        private bool CanDeleteFolderExecute() => CanDeleteFolder;

        [RelayCommand(CanExecute = nameof(CanDeleteAllFoldersExecute))]
        private async Task DeleteAllFoldersAsync()
        {
            if (Folders.Count == 0)
                return;

            bool confirm = await _dialogs.ConfirmAsync(
                L.Get("#DatabaseConfig/DeleteAllConfigPaths"),
                L.Get("#Delete"));
            if (!confirm)
                return;

            Folders.Clear();
            // After Clear the count is zero, so the selection becomes -1 whatever value is passed.
            ReloadFoldersKeepingSelection(0);
        }

        private bool CanDeleteAllFoldersExecute() => CanDeleteAllFolders;

        [RelayCommand(CanExecute = nameof(CanMoveFolderUpExecute))]
        private void MoveFolderUp()
        {
            int index = SelectedFolderIndex;
            if (Folders.Count == 0 || index <= 0 || index >= Folders.Count)
                return;

            // The row is reinserted one place earlier and the selection follows it, so repeated
            // clicks keep moving the same row: A, B, C with B selected becomes B, A, C with index
            // 0.
            var tmp = Folders[index];
            Folders.Remove(tmp);
            Folders.Insert(index - 1, tmp);
            ReloadFoldersKeepingSelection(index - 1);
        }

        private bool CanMoveFolderUpExecute() => CanMoveFolderUp;

        [RelayCommand(CanExecute = nameof(CanMoveFolderDownExecute))]
        private void MoveFolderDown()
        {
            int index = SelectedFolderIndex;
            // The last row cannot move down, since index must stay below Count - 1.
            if (Folders.Count == 0 || index < 0 || index >= Folders.Count - 1)
                return;

            var tmp = Folders[index];
            Folders.Remove(tmp);
            Folders.Insert(index + 1, tmp);
            ReloadFoldersKeepingSelection(index + 1);
        }

        private bool CanMoveFolderDownExecute() => CanMoveFolderDown;

        [RelayCommand(CanExecute = nameof(CanToggleFolderSelectionExecute))]
        private void SelectAllFolders()
        {
            // Only the Use flags change; the reload is still needed so the view redraws the
            // checkboxes.
            foreach (var folder in Folders)
                folder.Use = true;

            // Keep keyboard/viewport selection untouched; only the checkboxes changed.
            ReloadFoldersKeepingSelection(SelectedFolderIndex);
        }

        [RelayCommand(CanExecute = nameof(CanToggleFolderSelectionExecute))]
        private void DeselectAllFolders()
        {
            // With every row unchecked, OkAsync rejects the form until a row is checked again.
            foreach (var folder in Folders)
                folder.Use = false;

            ReloadFoldersKeepingSelection(SelectedFolderIndex);
        }

        /// <summary>
        /// Both select-all and deselect-all share this flag, which is true whenever the table has a
        /// row.
        /// </summary>
        private bool CanToggleFolderSelectionExecute() => CanToggleFolderSelection;

        // ---- OK / Cancel ----

        /// <summary>
        /// Validates the input and builds the result on a deep copy of the
        /// source ServerConfig.
        /// </summary>
        [RelayCommand]
        private async Task OkAsync()
        {
            // Every check runs even after one fails, so several error dialogs can appear in turn;
            // the last failing check decides SelectedTabIndex, and FocusRequested may fire more
            // than once.
            bool hasError = false;

            // -- Validation --
            if (string.IsNullOrWhiteSpace(Name))
            {
                await _dialogs.ShowErrorAsync(L.Get("#DatabaseConfig/NeedToSetName"));
                SelectedTabIndex = 0;
                FocusRequested?.Invoke(this, nameof(Name));
                hasError = true;
            }

            // At least one checked row is required; unchecked rows are still saved below with Use
            // false.
            if (!Folders.Any(c => c.Use))
            {
                SelectedTabIndex = 1;
                await _dialogs.ShowErrorAsync(L.Get("#DatabaseConfig/NeedToSetConfigs"));
                hasError = true;
            }

            // Server is required only for the providers IsServerProviderSelected treats as
            // server-based.
            if (string.IsNullOrWhiteSpace(Server)
                && Provider != "SQLite" && Provider != "Local DB")
            {
                await _dialogs.ShowErrorAsync(L.Get("#DatabaseConfig/NeedToSetServer"));
                SelectedTabIndex = 0;
                FocusRequested?.Invoke(this, nameof(Server));
                hasError = true;
            }

            if (string.IsNullOrWhiteSpace(Database))
            {
                await _dialogs.ShowErrorAsync(L.Get("#DatabaseConfig/NeedToSetDatabaseName"));
                SelectedTabIndex = 0;
                FocusRequested?.Invoke(this, nameof(Database));
                hasError = true;
            }

            if (hasError)
                return;

            // -- Database-file-name fix-ups (SQLite) --
            string dbName = Database?.Trim() ?? string.Empty;
            // Fix-ups work on the trimmed copy dbName, so the form's Database field keeps what the
            // user typed.
            if (Provider == "SQLite")
            {
                // A name starting with a backslash, such as a network share path, needs
                // confirmation; declining returns with no result and the dialog open.
                if (dbName.StartsWith(@"\", StringComparison.Ordinal))
                {
                    bool proceed = await _dialogs.ConfirmAsync(
                        L.Get("#DatabaseConfig/NetworkWarning"),
                        L.Get("#Warning"));
                    if (!proceed)
                        return;
                }

                // Same case-insensitive rule as ApplyProviderSideEffects, so a name like Sales is
                // saved as Sales.sqlite.
                if (!dbName.ToLowerInvariant().EndsWith(".sqlite"))
                    dbName += ".sqlite";
            }

            // -- Deep-copy source and apply edits --
            var config = _source is not null
                ? (ServerConfig)_source.DeepClone()
                : new ServerConfig();

            config.Name = Name.Trim();
            config.Provider = Provider;
            config.Database = dbName;
            // For SQLite and Local DB the connection fields are saved empty and the log database
            // off, even if the form still holds values from an earlier server provider.
            config.SqlServer = IsServerProviderSelected() ? (Server ?? string.Empty) : string.Empty;
            config.User = IsServerProviderSelected() ? (User ?? string.Empty) : string.Empty;
            config.SetPlainPassword(IsServerProviderSelected() ? (Password ?? string.Empty) : string.Empty);
            config.UseLogDatabase = IsServerProviderSelected() && UseLogDatabase;
            config.Configs = null;

            // -- Child-object rebuild: devices first, then the other preserved
            //    children, then the work folders from the table. --

            var deviceChildren = Devices.GetConfigs().ToList();
            // Children other than work folders and device configs carry over from the clone;
            // devices come from the Devices editor and folders from the table, so all groups are
            // gathered before ChildObjects is cleared.
            var otherChildren = config.ChildObjects
                                          .Where(o => o is not WorkFolder
                                                      && o is not Prisanix.Devices.DeviceConfig)
                                          .ToList();
            // Clearing drops the cloned WorkFolder and DeviceConfig children, so re-adding does
            // not duplicate them.
            config.ChildObjects.Clear();

            foreach (var device in deviceChildren)
                config.ChildObjects.Add(device);

            foreach (var other in otherChildren)
                config.ChildObjects.Add(other);

            // Rows are written in table order, the order set with the move commands, including
            // unchecked rows.
            foreach (var folder in Folders)
            {
                config.ChildObjects.Add(new WorkFolder
                {
                    Use = folder.Use,
                    Path = folder.Path,
                    AfterModules = folder.AfterModules
                });
            }

            // ResultConfig is set only on this path; a failed check or declined warning returns
            // earlier.
            ResultConfig = config;
            RequestClose(true);
        }

        [RelayCommand]
        private void Cancel()
        {
            // Cancel clears any result, so callers reading ResultConfig see null.
            ResultConfig = null;
            RequestClose(false);
        }
    }
}

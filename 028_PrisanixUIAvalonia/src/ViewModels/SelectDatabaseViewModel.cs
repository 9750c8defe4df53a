/*
 * Backs a dialog that lists connection configurations of one type and lets the user add, edit,
 * delete, reorder and accept one. Load fills the list from the settings store and restores the
 * remembered row. Each list change is saved at once, then a clamped row is re-selected,
 * GridRefreshRequested is raised and the Can* flags that gate the generated commands are
 * recomputed. Editing, template creation and the connection check are delegates the host assigns.
 * Accepting sets IsBusy, which disables the toolbar until the check fails or the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Abstractions.Settings;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Services;
using Prisanix.UI.WinForms.Controls;

namespace Prisanix.UI.Avalonia.ViewModels
{
    /// <summary>
    /// Диалог выбора подключения.
    /// </summary>
    public partial class SelectDatabaseViewModel : ViewModelBase
    {
        private readonly Type _configType;
        private readonly IDialogService _dialogs;
        /// <summary>
        /// The Configs property returns this same instance, so the grid reads the live list; it is
        /// changed in place and never replaced.
        /// </summary>
        private readonly List<BaseConfig> _configs = new List<BaseConfig>();

        /// <summary>
        /// A value of -1 means no row is selected. The generated setter calls
        /// OnSelectedIndexChanged, which recomputes the toolbar state.
        /// </summary>
        [ObservableProperty]
        private int _selectedIndex = -1;

        /// <summary>
        /// True while the connection check runs. Every Can* flag and CanHelpExecute turn false
        /// during that time.
        /// </summary>
        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private bool _canOk;

        [ObservableProperty]
        private bool _canEdit;

        [ObservableProperty]
        private bool _canDelete;

        [ObservableProperty]
        private bool _canMoveUp;

        [ObservableProperty]
        private bool _canMoveDown;

        [ObservableProperty]
        private bool _canAdd;

        public SelectDatabaseViewModel(Type configType, IDialogService dialogs)
        {
            _configType = configType ?? throw new ArgumentNullException(nameof(configType));
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        }

        public Type ConfigType => _configType;

        public List<BaseConfig> Configs => _configs;

        /// <summary>Выбранное подключение после подтверждения.</summary>
        public BaseConfig SelectedConfig { get; private set; }

        /// <summary>
        /// Set only by Load. SaveConfigs and ConnectAsync both use it, so Load must run before any
        /// list command.
        /// </summary>
        public string SettingsPath { get; private set; }

        /// <summary>Создаёт шаблон нового подключения на основе выбранного.</summary>
        public Func<BaseConfig, BaseConfig> CreateConfigTemplate { get; set; }

        /// <summary>
        /// Открывает диалог правки подключения; возвращает изменённую конфигурацию или null при отмене.
        /// </summary>
        public Func<BaseConfig, Task<BaseConfig>> EditConfigAsync { get; set; }

        /// <summary>Проверка подключения перед закрытием; true — закрыть диалог.</summary>
        public Func<BaseConfig, string, Task<bool>> ConnectAsync { get; set; }

        /// <summary>Запрашивает обновление грида окна после загрузки/изменения списка.</summary>
        public event EventHandler GridRefreshRequested;

        public void Load()
        {
            SettingsPath = ConfigSettingsStore.ResolveSettingsPath(_configType, null);
            _configs.Clear();
            // Clear comes first so that calling Load again replaces the list instead of appending
            // duplicates.
            _configs.AddRange(ConfigSettingsStore.Load(_configType, null));
            if (_configs.Count > 0)
            {
                // The remembered index is only trusted if it still fits the list. For example, a
                // stored 5 with 3 configs falls back to row 0.
                int last = LocalUserParameter.Instance.LastConfigIndex;
                SelectedIndex = last >= 0 && last < _configs.Count ? last : 0;
            }
            else
            {
                SelectedIndex = -1;
            }

            // Raising the refresh before UpdateToolbarState lets the grid show the new rows before
            // the commands are re-enabled.
            RequestGridRefresh();
            UpdateToolbarState();
        }

        private BaseConfig GetSelected()
        {
            // This guards every use of SelectedIndex, because the view can set it to any value,
            // including one past the end after a removal.
            if (_configs.Count == 0 || SelectedIndex < 0 || SelectedIndex >= _configs.Count)
                return null;
            return _configs[SelectedIndex];
        }

        /// <summary>Синхронизация доступности команд панели со списком/выбором.</summary>
        private void UpdateToolbarState()
        {
            bool hasSelection = GetSelected() != null;
            int index = SelectedIndex;

            CanOk = !IsBusy && hasSelection;
            CanEdit = !IsBusy && hasSelection && EditConfigAsync != null;
            // Unlike the other flags, this one needs only a non-empty list, not a valid selection.
            // DeleteAsync repeats the selection check itself.
            CanDelete = !IsBusy && _configs.Count > 0;
            CanMoveUp = !IsBusy && hasSelection && index > 0;
            // With 3 rows, index 2 gives 2 < 2, which is false, so the last row cannot move down.
            CanMoveDown = !IsBusy && hasSelection && index >= 0 && index < _configs.Count - 1;
            // The delegates are read only when this method runs. Assigning them after Load takes
            // effect at the next selection or busy change.
            CanAdd = !IsBusy && EditConfigAsync != null && CreateConfigTemplate != null;

            // The generated commands cache CanExecute, so each one must be told to re-query after
            // the flags change.
            OkCommand.NotifyCanExecuteChanged();
            EditCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
            MoveUpCommand.NotifyCanExecuteChanged();
            MoveDownCommand.NotifyCanExecuteChanged();
            AddCommand.NotifyCanExecuteChanged();
            HelpCommand.NotifyCanExecuteChanged();
        }

        private void RequestGridRefresh()
        {
            GridRefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        private void SaveConfigs()
        {
            try
            {
                ConfigSettingsStore.SaveToFile(_configs, SettingsPath);
            }
            catch (Exception ex)
            {
                // The error dialog is not awaited. The in-memory list keeps the change even when
                // writing the file fails.
                _ = _dialogs.ShowErrorAsync(L.Get("#SelectDatabase/SaveError") + "\n" + ex.Message);
            }
        }

        /// <summary>После изменения списка выбирает строку по индексу, ограниченному границами списка.
        /// <paramref name="preferredRow"/> — желаемый индекс.</summary>
        private void ReloadKeepingSelection(int preferredRow)
        {
            // This clamps preferredRow into [0, Count-1], or uses -1 for an empty list. For
            // example, 7 with 4 rows becomes 3.
            if (_configs.Count == 0)
                SelectedIndex = -1;
            else if (preferredRow < 0)
                SelectedIndex = 0;
            else if (preferredRow >= _configs.Count)
                SelectedIndex = _configs.Count - 1;
            else
                SelectedIndex = preferredRow;

            // These calls are explicit because assigning an unchanged SelectedIndex raises no
            // change notification, so OnSelectedIndexChanged would not refresh anything.
            RequestGridRefresh();
            UpdateToolbarState();
        }

        [RelayCommand(CanExecute = nameof(CanAddExecute))]
        private async Task AddAsync()
        {
            if (CreateConfigTemplate is null || EditConfigAsync is null)
                return;
            // When nothing is selected, GetSelected returns null and that null is what the
            // template factory receives.
            BaseConfig template = CreateConfigTemplate(GetSelected());
            BaseConfig edited = await EditConfigAsync(template);
            if (edited == null)
                return;
            _configs.Add(edited);
            SaveConfigs();
            // The new config is appended at the end, so the selection moves to that last row.
            ReloadKeepingSelection(_configs.Count - 1);
        }

        private bool CanAddExecute() => CanAdd;

        [RelayCommand(CanExecute = nameof(CanEditExecute))]
        private async Task EditAsync()
        {
            BaseConfig selected = GetSelected();
            if (selected is null || EditConfigAsync is null)
                return;
            BaseConfig edited = await EditConfigAsync(selected);
            if (edited == null)
                return;
            // The index is read after the editor closes and is replaced in place, so the edited
            // entry keeps its position in the list.
            int index = SelectedIndex;
            _configs[index] = edited;
            SaveConfigs();
            ReloadKeepingSelection(index);
        }

        private bool CanEditExecute() => CanEdit;

        [RelayCommand(CanExecute = nameof(CanDeleteExecute))]
        private async Task DeleteAsync()
        {
            if (GetSelected() is null)
                return;
            // Returning before anything is removed means cancelling the confirmation leaves both
            // the list and the file untouched.
            if (!await _dialogs.ConfirmAsync(L.Get("#SelectDatabase/DeleteConnection"), L.Get("#Delete")))
                return;
            int index = SelectedIndex;
            _configs.RemoveAt(index);
            SaveConfigs();
            // After removal the index may be one past the end. For example, deleting row 2 of 3
            // leaves Count 2, and min(2, 1) selects row 1. Deleting the only row gives -1, and the
            // empty-list branch handles it.
            ReloadKeepingSelection(Math.Min(index, _configs.Count - 1));
        }

        private bool CanDeleteExecute() => CanDelete;

        [RelayCommand(CanExecute = nameof(CanMoveUpExecute))]
        private void MoveUp()
        {
            int sourceRow = SelectedIndex;
            // Row 0 cannot move up. Moving row 2 means removing it and inserting it at 1, and the
            // selection follows it to 1.
            if (sourceRow <= 0 || sourceRow >= _configs.Count)
                return;
            BaseConfig config = _configs[sourceRow];
            _configs.RemoveAt(sourceRow);
            _configs.Insert(sourceRow - 1, config);
            SaveConfigs();
            ReloadKeepingSelection(sourceRow - 1);
        }

        private bool CanMoveUpExecute() => CanMoveUp;

        [RelayCommand(CanExecute = nameof(CanMoveDownExecute))]
        private void MoveDown()
        {
            int sourceRow = SelectedIndex;
            // This is the mirror of MoveUp: the last row, at Count-1, cannot move down.
            if (sourceRow < 0 || sourceRow >= _configs.Count - 1)
                return;
            BaseConfig config = _configs[sourceRow];
            _configs.RemoveAt(sourceRow);
            _configs.Insert(sourceRow + 1, config);
            SaveConfigs();
            ReloadKeepingSelection(sourceRow + 1);
        }

        private bool CanMoveDownExecute() => CanMoveDown;

        [RelayCommand(CanExecute = nameof(CanHelpExecute))]
        private async Task HelpAsync()
        {
            try
            {
                // UseShellExecute lets the operating system open the address with its default
                // handler. Any failure is shown in a dialog instead of being thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://docs.example/install/add-database",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                await _dialogs.ShowErrorAsync(ex.Message);
            }
        }

        private bool CanHelpExecute() => !IsBusy;

        [RelayCommand(CanExecute = nameof(CanOkExecute))]
        private async Task OkAsync()
        {
            await AcceptSelectionAsync();
        }

        private bool CanOkExecute() => CanOk;

        [RelayCommand]
        private void Cancel()
        {
            // Clearing the selected config here means a caller reading SelectedConfig after cancel
            // gets null, even if an earlier accept attempt had set it.
            SelectedConfig = null;
            RequestClose(null);
        }

        /// <summary>
        /// Проверка подключения перед закрытием: при успехе запоминает выбранный индекс
        /// и закрывает диалог.
        /// </summary>
        public Task AcceptSelectionAsync() => AcceptCoreAsync();

        private async Task AcceptCoreAsync()
        {
            // This guard blocks a second accept while a check is still running, for example a
            // double-click that reaches this method directly rather than through OkCommand.
            if (IsBusy)
                return;
            BaseConfig selected = GetSelected();
            if (selected is null)
                return;

            // SelectedConfig is set before the check, so it stays set even when the check fails
            // and the dialog remains open.
            SelectedConfig = selected;
            IsBusy = true;
            try
            {
                if (ConnectAsync is null)
                {
                    // Without a check delegate the dialog closes at once, and the last used index
                    // is not stored.
                    RequestClose(null);
                    return;
                }
                bool connected = await ConnectAsync(selected, SettingsPath);
                if (connected)
                {
                    // The row is remembered only after a successful connection, so Load will
                    // pre-select it next time.
                    LocalUserParameter.Instance.LastConfigIndex = SelectedIndex;
                    LocalUserParameter.Instance.Save();
                    RequestClose(null);
                    return;
                }
                // IsBusy is cleared only on failure or exception. On success it stays true while
                // the dialog closes.
                IsBusy = false;
            }
            catch (Exception ex)
            {
                // Exceptions from the check are shown to the user, and the dialog stays open so
                // another row can be tried.
                await _dialogs.ShowErrorAsync(ex.Message);
                IsBusy = false;
            }
        }

        /// <summary>
        /// Both hooks run the same recomputation, so selection and busy changes keep the command
        /// states consistent.
        /// </summary>
        partial void OnSelectedIndexChanged(int value) => UpdateToolbarState();

        partial void OnIsBusyChanged(bool value) => UpdateToolbarState();
    }
}

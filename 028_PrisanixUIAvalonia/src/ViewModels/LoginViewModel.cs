/*
 * Drives the login dialog for normal sign-in, for elevation, or for a preset list of users.
 * Initialize refreshes the user store, picks and sorts the candidate users, and preselects the
 * last user who logged in. OkAsync checks the password, optionally stores or clears saved
 * credentials, remembers the user name, and then runs the optional lock hook before accepting.
 * Auto-login is a two-step path: TryAutoLogin first, then CompleteAutoLoginAsync. IsBusy blocks OK
 * while a login is running, and barcode scans feed the password.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Abstractions.Settings;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Optional check run after a successful login. When it returns false, the login is not
    /// accepted.
    /// </summary>
    private readonly Func<Task<bool>>? _tryLockUserAsync;
    private readonly bool _forElevation;
    private IReadOnlyList<User>? _presetUsers;

    [ObservableProperty]
    private ObservableCollection<User> _users = new();

    [ObservableProperty]
    private User? _selectedUser;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _saveUserAndPassword;

    [ObservableProperty]
    private bool _saveUserAndPasswordEnabled = true;

    [ObservableProperty]
    private bool _isBusy;

    public bool Accepted { get; private set; }

    public LoginViewModel(IDialogService dialogs, Func<Task<bool>>? tryLockUserAsync = null, bool forElevation = false)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _tryLockUserAsync = tryLockUserAsync;
        _forElevation = forElevation;
        // Saving credentials is never offered when elevating.
        if (forElevation)
            SaveUserAndPasswordEnabled = false;
    }

    /// <summary>
    /// Only affects the list if called before Initialize. It also turns off credential saving.
    /// </summary>
    public void SetPresetUsers(IReadOnlyList<User>? users)
    {
        _presetUsers = users;
        SaveUserAndPasswordEnabled = false;
    }

    public void Initialize()
    {
        try
        {
            KApp.Context.Users.RefreshUsers();
            IEnumerable<User> userList;

            if (_presetUsers != null)
            {
                userList = _presetUsers;
                SaveUserAndPasswordEnabled = false;
            }
            else if (_forElevation)
            {
                // The elevation list takes all users, with no active or deleted filter.
                userList = KApp.Context.Users.Users;
                SaveUserAndPasswordEnabled = false;
            }
            else
            {
                userList = KApp.Context.Users.Users
                    .Where(u => u.IsActive && !u.Deleted)
                    .OrderBy(u => u.Name);
            }

            Users = new ObservableCollection<User>(userList.OrderBy(u => u.Name));

            // Falls back to the first user alphabetically when the remembered name is missing or
            // no longer listed.
            var lastName = LocalUserParameter.Instance.LastUserName;
            SelectedUser = Users.FirstOrDefault(u => u.Name == lastName)
                           ?? Users.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Load failures are shown as an error dialog and leave the list as it was before.
            _dialogs.ShowErrorAsync(L.Get("#Error") + ": " + ex.Message);
        }
    }

    public bool TryAutoLogin(bool skipAutologin)
    {
        if (_forElevation)
            return false;

        return StoredUserCredentials.TryAutoLogin(skipAutologin);
    }

    public async Task<bool> CompleteAutoLoginAsync()
    {
        IsBusy = true;
        try
        {
            // A failed lock hook leaves Accepted false, and the finally block still clears IsBusy.
            if (_tryLockUserAsync != null && !await _tryLockUserAsync())
                return false;

            var user = KApp.Context.Users.CurrentUser;
            if (user != null)
            {
                LocalUserParameter.Instance.LastUserName = user.Name;
                LocalUserParameter.Instance.Save();
            }

            Accepted = true;
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ApplyBarcodeAsync(string barCode)
    {
        // Scans are dropped while a login is already running.
        if (string.IsNullOrEmpty(barCode) || IsBusy)
            return;

        Password = barCode;
        // The 250 ms pause happens before OK runs. ConfigureAwait(true) resumes on the captured
        // context, which the property and command calls that follow rely on.
        await Task.Delay(250).ConfigureAwait(true);
        if (OkCommand.CanExecute(null))
            await OkCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task OkAsync()
    {
        if (SelectedUser == null)
            return;

        IsBusy = true;
        try
        {
            // A null password is sent as an empty string.
            if (!KApp.Context.Users.Login(SelectedUser.Name, Password ?? string.Empty))
            {
                await _dialogs.ShowErrorAsync(L.Get("#Login/WrongPassword"));
                Password = string.Empty;
                // Passes the property name so the view can put focus back in the password box.
                FocusRequested?.Invoke(this, nameof(Password));
                return;
            }

            if (SaveUserAndPasswordEnabled)
            {
                // Only runs when saving is enabled. The checkbox value decides whether the
                // credentials are kept or cleared.
                StoredUserCredentials.SaveOrClear(
                    SelectedUser.Name,
                    Password ?? string.Empty,
                    SaveUserAndPassword);
            }

            // The name is remembered even if the lock hook below then refuses the login.
            LocalUserParameter.Instance.LastUserName = SelectedUser.Name;
            LocalUserParameter.Instance.Save();

            if (_tryLockUserAsync != null && !await _tryLockUserAsync())
            {
                Password = string.Empty;
                FocusRequested?.Invoke(this, nameof(Password));
                return;
            }

            Accepted = true;
            RequestClose(true);
        }
        finally
        {
            // Resetting IsBusy re-enables OK through OnIsBusyChanged, also after a wrong password
            // or a refused lock.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Besides needing a selected user, this keeps a second click or scan from starting a login
    /// while one is still in progress.
    /// </summary>
    private bool CanLogin() => !IsBusy && SelectedUser != null;

    [RelayCommand]
    private void Cancel()
    {
        Accepted = false;
        RequestClose(false);
    }

    public event EventHandler<string?>? FocusRequested;

    partial void OnSelectedUserChanged(User? value) => OkCommand.NotifyCanExecuteChanged();

    partial void OnIsBusyChanged(bool value) => OkCommand.NotifyCanExecuteChanged();
}

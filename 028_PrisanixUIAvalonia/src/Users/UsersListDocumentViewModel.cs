/*
 * Backs the user management list: it loads non-deleted users from KApp.Context sorted by name,
 * keeps the selection by user code across reloads, and runs add, edit, delete, refresh and search
 * commands. Editing and grid searching are handed to the EditUserAsync and SearchInGrid callbacks
 * set by the view, and add and edit do nothing until EditUserAsync is assigned. Each successful
 * save or delete is followed by RefreshUsers. SelectedUser and SelectedIndex are kept in step by
 * the two change handlers, and selection changes re-check whether Edit and Delete can run.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Metadata;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Users
{
    /// <summary>
    /// Kullanıcı yönetimi listesi.
    /// </summary>
    public partial class UsersListDocumentViewModel : ShellDocumentViewModel
    {
        /// <summary>
        /// Shows the confirmation, info and error messages; the constructor rejects null.
        /// </summary>
        private readonly IDialogService _dialogs;

        [ObservableProperty]
        private ObservableCollection<UserListItem> _users = new();

        [ObservableProperty]
        private UserListItem? _selectedUser;

        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// Mirrors SelectedUser's position in Users, with -1 for no selection.
        /// </summary>
        [ObservableProperty]
        private int _selectedIndex = -1;

        /// <summary>
        /// Receives the user to edit and returns the user to store, or null to abandon the
        /// operation.
        /// </summary>
        public Func<User, Task<User?>>? EditUserAsync { get; set; }

        public Action<string>? SearchInGrid { get; set; }

        public UsersListDocumentViewModel(IDialogService dialogs)
            : base(L.Get("#Users/UsersList"))
        {
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            // Loads the list at once so the document is filled when first shown.
            RefreshUsers();
        }

        public void RefreshUsers()
        {
            var context = KApp.Context;
            // Without a context or user store, the list and selection are cleared instead of
            // throwing.
            if (context?.Users == null)
            {
                Users = new ObservableCollection<UserListItem>();
                SelectedUser = null;
                SelectedIndex = -1;
                return;
            }

            context.Users.RefreshUsers();

            // Null and Deleted entries are dropped and the rest are sorted by Name; for example
            // Zeynep and Ali become rows 0 = Ali and 1 = Zeynep.
            var items = context.Users.Users
                .Where(u => u != null && !u.Deleted)
                .OrderBy(u => u.Name)
                .Select(u => new UserListItem(u))
                .ToList();

            // The old row objects are not in the new collection, so the selection is matched by
            // Code and not by reference.
            var selectedCode = SelectedUser?.User?.Code;
            Users = new ObservableCollection<UserListItem>(items);

            // If the previously selected user no longer exists, the selection becomes null and -1
            // rather than falling back to the first row.
            if (selectedCode.HasValue)
            {
                SelectedUser = Users.FirstOrDefault(u => u.User.Code == selectedCode.Value);
                SelectedIndex = SelectedUser == null ? -1 : Users.IndexOf(SelectedUser);
            }
            else
            {
                SelectedUser = Users.Count > 0 ? Users[0] : null;
                SelectedIndex = Users.Count > 0 ? 0 : -1;
            }
        }

        [RelayCommand]
        private async Task AddAsync()
        {
            var context = KApp.Context;
            if (context?.Users == null || EditUserAsync == null)
            {
                return;
            }

            // A fresh Guid, a localized placeholder name, active status, and the current user's
            // cultures, which are null when there is no current user.
            var newUser = new User(context.Metadata.Users.ObjectName, context.Name)
            {
                Code = Guid.NewGuid(),
                Name = L.Get("#Users/New"),
                IsActive = true,
                UICulture = context.Users.CurrentUser?.UICulture,
                PrintCulture = context.Users.CurrentUser?.PrintCulture
            };

            var saved = await EditUserAsync(newUser);
            if (saved == null)
            {
                return;
            }

            // UpdateUser stores new users and edited users alike, stamped with the context clock.
            saved.LastUpdate = context.NowDateTime;
            context.Users.UpdateUser(saved);
            RefreshUsers();
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
        private async Task EditAsync()
        {
            var context = KApp.Context;
            if (context?.Users == null || SelectedUser?.User == null || EditUserAsync == null)
            {
                return;
            }

            var original = SelectedUser.User;
            // The editor gets a clone rather than the instance shown in the list.
            var clone = original.Clone();
            var saved = await EditUserAsync(clone);
            if (saved == null)
            {
                return;
            }

            saved.LastUpdate = context.NowDateTime;
            context.Users.UpdateUser(saved);
            RefreshUsers();

            // Edits to the signed-in user trigger an extra notice after saving.
            if (original.Code == context.Users.CurrentUser?.Code)
            {
                await _dialogs.ShowInfoAsync(L.Get("#Users/AfterCurrentUserEdit"), L.Get("#Warning"));
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
        private async Task DeleteAsync()
        {
            var context = KApp.Context;
            if (context?.Users == null || SelectedUser?.User == null)
            {
                return;
            }

            var user = SelectedUser.User;
            // Deleting the signed-in user is refused before any confirmation is asked.
            if (user.Code == context.Users.CurrentUser?.Code)
            {
                await _dialogs.ShowErrorAsync(L.Get("#Users/CannotDeleteCurrentUser"));
                return;
            }

            // The localized question takes the user name as its {0} argument.
            var message = string.Format(L.Get("#Users/DeleteQuestion"), user.Name);
            var confirmed = await _dialogs.ConfirmAsync(message, L.Get("#Warning"));
            if (!confirmed)
            {
                return;
            }

            // A failure in DeleteUser or the reload is logged when a log exists and shown to the
            // user.
            try
            {
                context.Users.DeleteUser(user.Code);
                RefreshUsers();
            }
            catch (Exception ex)
            {
                context.Log?.WriteError(ex);
                await _dialogs.ShowErrorAsync(ex.Message);
            }
        }

        [RelayCommand]
        private void Refresh() => RefreshUsers();

        [RelayCommand]
        private void Search()
        {
            // A null search text is sent as an empty string.
            SearchInGrid?.Invoke(SearchText ?? string.Empty);
        }

        private bool CanEditOrDelete() => SelectedUser != null;

        partial void OnSelectedUserChanged(UserListItem? value)
        {
            SelectedIndex = value == null || Users == null ? -1 : Users.IndexOf(value);
            EditCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
        }

        partial void OnSelectedIndexChanged(int value)
        {
            // Out-of-range values, including -1, leave SelectedUser as it is; assigning the same
            // item again raises no change, so the two handlers stop calling each other.
            if (value >= 0 && value < Users.Count)
            {
                SelectedUser = Users[value];
            }
        }
    }
}

/*
 * Backs the user edit dialog. The constructor loads roles and cultures from the app context and
 * preselects values from the given User. When a UserFormMetadata form exists, it also builds extra
 * editors bound to a FormContext seeded from the user's metadata fields. Edits in that context
 * flow back into the user through the PropertyChanged handler, which a flag guards against
 * re-entry. OkAsync validates input in order, copies the extra fields and the main values into the
 * same User instance, and raises CloseRequested with true, while Cancel raises it with false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Core;
using Prisanix.Localization;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

namespace Prisanix.UI.Avalonia.Users
{
    public partial class EditUserViewModel : ObservableObject
    {
        /// <summary>
        /// Placeholder shown in both password boxes; as long as both still hold it, the user's
        /// stored hash is kept unchanged.
        /// </summary>
        private const string EmptyPassword = "••••••••••";

        private readonly IDialogService _dialogs;
        private readonly User _user;
        private readonly FormContext? _additionalContext;
        private readonly AvaloniaFormRuntime? _additionalRuntime;
        /// <summary>
        /// Set while OnAdditionalContextPropertyChanged writes back into the context, so the
        /// PropertyChanged events raised by that writing are ignored instead of recursing.
        /// </summary>
        private bool _skipContextUpdate;

        [ObservableProperty] private string _userName;
        [ObservableProperty] private string _password = EmptyPassword;
        [ObservableProperty] private string _passwordConfirm = EmptyPassword;
        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private RoleListItem? _selectedRole;
        [ObservableProperty] private LocalizationCulture? _selectedUiCulture;
        [ObservableProperty] private LocalizationCulture? _selectedPrintCulture;
        [ObservableProperty] private string _errorText = string.Empty;
        [ObservableProperty] private bool _canClearParams;
        [ObservableProperty] private bool _hasAdditionalFields;
        [ObservableProperty] private global::Avalonia.Controls.Control? _additionalContent;

        public event EventHandler<bool>? CloseRequested;

        // ── Конструктор ───────────────────────────────────────────────────────────

        public EditUserViewModel(IDialogService dialogs, User user)
        {
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            _user = user ?? throw new ArgumentNullException(nameof(user));

            var context = KApp.Context;

            // Roles are sorted by localized name; a missing context or user list yields an empty
            // collection.
            Roles = new ObservableCollection<RoleListItem>(
                context?.Users?.UserRoles?
                    .OrderBy(r => L.Text(r.Name))
                    .Select(r => new RoleListItem(r))
                ?? []);

            // Two separate collections over the same cultures, so each selector has its own
            // source.
            UiCultures = new ObservableCollection<LocalizationCulture>(
                context?.Localization?.AvailableCultures ?? []);
            PrintCultures = new ObservableCollection<LocalizationCulture>(
                context?.Localization?.AvailableCultures ?? []);

            UserName = user.Name;
            IsActive = user.IsActive;
            CanClearParams = !user.IsNew;
            // Falls back to the first role when the user's RoleCode matches none; the result is
            // null only when there are no roles.
            SelectedRole = Roles.FirstOrDefault(r => r.Role.Code == user.RoleCode)
                           ?? Roles.FirstOrDefault();

            // A null user culture falls back to the default culture; if that is not in the list
            // either, the first culture is chosen.
            var uiCulture = user.UICulture ?? context?.Localization?.DefaultCulture?.Culture;
            SelectedUiCulture = UiCultures.FirstOrDefault(c => c.Culture == uiCulture)
                                ?? UiCultures.FirstOrDefault();

            var printCulture = user.PrintCulture ?? context?.Localization?.DefaultCulture?.Culture;
            SelectedPrintCulture = PrintCultures.FirstOrDefault(c => c.Culture == printCulture)
                                   ?? PrintCultures.FirstOrDefault();

            // Дополнительные поля из UserFormMetadata
            UserFormMetadata? metadata = context?.Metadata?.Forms?.OfType<UserFormMetadata>().LastOrDefault();
            // The last registered UserFormMetadata wins. Without it or without a context, no extra
            // fields are shown and both runtime fields stay null, which the helpers below check.
            if (metadata != null && context != null)
            {
                _additionalContext = new FormContext(context);
                _additionalRuntime = new AvaloniaFormRuntime(metadata, _additionalContext, _dialogs);
                AdditionalContent = AvaloniaFormBuilder.Build(_additionalRuntime, metadata);
                HasAdditionalFields = true;

                // Seeding happens before SyncAllEditorsFromContext so the editors show the user's
                // values. The handler is attached last so that this initial fill does not write
                // back into the user.
                FillByMetadata(user.MetaData);

                // IsNew and IsExist are extra context values that the form metadata can read.
                _additionalContext[nameof(user.IsNew)] = user.IsNew;
                _additionalContext["IsExist"] = !user.IsNew;

                _additionalRuntime.SyncAllEditorsFromContext();
                _additionalContext.PropertyChanged += OnAdditionalContextPropertyChanged;
            }
        }

        // ── Свойства ──────────────────────────────────────────────────────────────

        public ObservableCollection<RoleListItem> Roles { get; }
        public ObservableCollection<LocalizationCulture> UiCultures { get; }
        public ObservableCollection<LocalizationCulture> PrintCultures { get; }

        public User? ResultUser { get; private set; }
        public bool Accepted { get; private set; }

        // ── Команды ───────────────────────────────────────────────────────────────

        [RelayCommand]
        private async Task OkAsync()
        {
            // Checks run in order and stop at the first failure; only the duplicate-name check
            // shows a dialog, the others set ErrorText.
            ErrorText = string.Empty;

            if (string.IsNullOrWhiteSpace(UserName))
            {
                ErrorText = L.Get("#Users/UserNameRequired");
                return;
            }

            // Touching either box counts as a change; e.g. editing only Password leaves
            // PasswordConfirm as the placeholder, the two differ, and the mismatch error shows.
            var passwordChanged = Password != EmptyPassword || PasswordConfirm != EmptyPassword;
            if (passwordChanged && Password != PasswordConfirm)
            {
                ErrorText = L.Get("#Users/PasswordsAreNotEqual");
                return;
            }

            // A new user must get a real password; an existing one may keep the old hash.
            if (_user.IsNew && Password == EmptyPassword)
            {
                ErrorText = L.Get("#Users/PasswordRequired");
                return;
            }

            // Compares against the trimmed name, skipping deleted users and this user's own Code.
            if (KApp.Context?.Users?.Users.Any(u => !u.Deleted && u.Code != _user.Code && u.Name == UserName.Trim()) == true)
            {
                await _dialogs.ShowErrorAsync(L.Get("#Users/UserWithThisNameAlreadyExists"));
                return;
            }

            if (SelectedRole == null)
            {
                ErrorText = L.Get("#Users/Role");
                return;
            }

            // Stops saving when required extra fields are unfilled; ValidateRequired handles its
            // own feedback.
            if (_additionalRuntime != null && !_additionalRuntime.ValidateRequired())
                return;

            // Copies edited extra-field values from the context into _user before the main
            // properties are assigned.
            ApplyAdditionalFieldsToUser();

            var passwordHash = passwordChanged ? HashPassword(Password) : _user.PasswordHash;

            _user.Name = UserName.Trim();
            _user.RoleCode = SelectedRole.Role.Code;
            _user.IsActive = IsActive;
            _user.PasswordHash = passwordHash;
            _user.UICulture = SelectedUiCulture?.Culture;
            _user.PrintCulture = SelectedPrintCulture?.Culture;

            // The same User instance passed in is modified and handed back; nothing is persisted
            // here.
            ResultUser = _user;
            Accepted = true;
            CloseRequested?.Invoke(this, true);
        }

        [RelayCommand]
        private void Cancel()
        {
            Accepted = false;
            CloseRequested?.Invoke(this, false);
        }

        [RelayCommand]
        private async Task ClearParamsAsync()
        {
            // A new user has no stored parameters to clear.
            if (_user.IsNew)
                return;

            // With no context or repository the call is skipped, but the info dialog still shows.
            KApp.Context?.Repository?.SetParam(null, _user.Code, null, null);
            await _dialogs.ShowInfoAsync(L.Get("#Users/ParamsCleared"));
        }

        // ── Вспомогательные методы ────────────────────────────────────────────────

        private void ApplyAdditionalFieldsToUser()
        {
            if (_additionalRuntime == null || _additionalContext == null)
                return;

            // Pulls current editor values into the context first so input not yet committed is
            // included.
            _additionalRuntime.SyncAllEditorsToContext();

            foreach (Field userField in _user.MetaData.Fields)
            {
                CopyContextToUser(userField.FieldName);
                // A DbFieldName that equals FieldName, ignoring case, is not copied a second time.
                if (!string.IsNullOrEmpty(userField.DbFieldName)
                    && !string.Equals(userField.DbFieldName, userField.FieldName, StringComparison.OrdinalIgnoreCase))
                {
                    CopyContextToUser(userField.DbFieldName);
                }
            }
        }

        private void CopyContextToUser(string fieldName)
        {
            // Names the context does not hold are skipped.
            if (string.IsNullOrEmpty(fieldName) || !_additionalContext!.HaveProperty(fieldName))
                return;

            _user[fieldName].SetValue(_additionalContext[fieldName].GetValue());
        }

        private void OnAdditionalContextPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_user == null || _skipContextUpdate || string.IsNullOrEmpty(e.PropertyName))
                return;

            try
            {
                _skipContextUpdate = true;

                // LikeIs matches the changed context property to a user field; properties with no
                // matching field are ignored.
                Field? field = _user.MetaData.Fields.FirstOrDefault(f => f.LikeIs(e.PropertyName));
                if (field == null)
                    return;

                _user[field.FieldName] = _additionalContext![e.PropertyName];
                // After writing one field, the whole context is refreshed from the user and the
                // editors resynced, so other fields pick up any resulting changes.
                FillByMetadata(_user.MetaData);
                _additionalRuntime?.SyncAllEditorsFromContext();
            }
            finally
            {
                // Reset in finally so that an exception, or the early return for an unmatched
                // field, does not leave later updates blocked.
                _skipContextUpdate = false;
            }
        }

        private void FillByMetadata(BaseMetadata? metadata)
        {
            if (metadata == null || _additionalContext == null)
                return;

            // All FieldNames are processed before any DbFieldName, so properties are created under
            // the FieldName first.
            foreach (Field field in metadata.Fields)
                UpdateFormContext(field.FieldName);

            foreach (Field field in metadata.Fields)
                UpdateFormContext(field.DbFieldName);
        }

        private void UpdateFormContext(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || _additionalContext == null)
                return;

            // A missing context property is created by copying the user's field definition under
            // that name.
            if (!_additionalContext.HaveProperty(fieldName))
                _additionalContext.AddProperty(_user[fieldName].Field.Copy(fieldName, fieldName));

            // The user's value always wins. If both sides are null, nothing happens; if either
            // side is null, the user's entry is copied; if both are set and unequal, it is copied.
            // E.g. context Phone = 1 and user Phone null leaves the context holding the user's
            // null entry.
            if (_additionalContext[fieldName].IsNull() && _user[fieldName].IsNull())
                return;

            if (!_additionalContext[fieldName].IsNull() && _user[fieldName].IsNull())
            {
                _additionalContext[fieldName] = _user[fieldName];
                return;
            }

            if (_additionalContext[fieldName].IsNull() && !_user[fieldName].IsNull())
            {
                _additionalContext[fieldName] = _user[fieldName];
                return;
            }

            if (!_additionalContext[fieldName].GetValue().Equals(_user[fieldName].GetValue()))
                _additionalContext[fieldName] = _user[fieldName];
        }

        /// <summary>
        /// Returns Base64 of the MD5 digest of the password's UTF-16 little-endian bytes; a null
        /// password is hashed as empty.
        /// </summary>
        private static string HashPassword(string password)
        {
            using var md5 = MD5.Create();
            return Convert.ToBase64String(md5.ComputeHash(Encoding.Unicode.GetBytes(password ?? string.Empty)));
        }
    }
}

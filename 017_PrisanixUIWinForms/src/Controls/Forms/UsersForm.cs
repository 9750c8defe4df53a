/*
 * Lists the context's users by name and adds a new user from a name box, a password box and a role
 * list. Roles and users are loaded on Load, so AppContext must be set before the form is shown. If
 * it is not set, KApp.Context is used. Adding saves the user through the context's user store,
 * reloads that store, then refills the list.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Admin screen opened from the ribbon: the users of the context, and a new user added by name,
    /// password (kept as the MD5 hash of its UTF-16 text, as the login checks it) and role.
    /// </summary>
    public class UsersForm : BaseForm
    {
        private readonly ListBox _usersListBox = new ListBox { Dock = DockStyle.Fill };
        private readonly TextBox _nameTextBox = new TextBox { Width = 150 };
        private readonly TextBox _passwordTextBox = new TextBox { Width = 150, UseSystemPasswordChar = true };
        private readonly ComboBox _roleComboBox = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
        private readonly Button _addButton = new Button { AutoSize = true };

        public UsersForm()
        {
            Text = LocalHelper.GetLocalString("#Users");
            _addButton.Text = LocalHelper.GetLocalString("#Add");
            // Each role is shown by its localized name, and by its raw name when localization
            // gives null.
            _roleComboBox.Format += (s, e) => e.Value = LocalHelper.LocalizeText(((Role)e.ListItem).Name) ?? ((Role)e.ListItem).Name;
            // The name is trimmed but the password is taken exactly as typed.
            _addButton.Click += (s, e) => AddUser(_nameTextBox.Text.Trim(), _passwordTextBox.Text);
            var addPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            addPanel.Controls.AddRange(new Control[] { _nameTextBox, _passwordTextBox, _roleComboBox, _addButton });
            Content.Controls.Add(_usersListBox);
            // The add panel is added last, so it docks first at the top and the list box fills the
            // rest.
            Content.Controls.Add(addPanel);
            Load += (s, e) =>
            {
                // The roles as the Avalonia client's user editor offers them; a new user starts with the administrator's.
                var roles = (AppContext ?? KApp.Context).Users.UserRoles.OrderBy(r => LocalHelper.LocalizeText(r.Name)).ToArray();
                _roleComboBox.Items.AddRange(roles);
                // When there is no such role, the first role in the sorted list is chosen; with no
                // roles at all the selection stays empty.
                _roleComboBox.SelectedItem = roles.FirstOrDefault(r => r.Code == Guid.Empty) ?? roles.FirstOrDefault();
                RefreshUsers();
            };
        }

        public KAppContext AppContext { get; set; }

        /// <summary>The names of the users shown.</summary>
        public string[] UserNames => _usersListBox.Items.Cast<string>().ToArray();

        private void RefreshUsers()
        {
            _usersListBox.Items.Clear();
            foreach (User user in (AppContext ?? KApp.Context).Users.Users.OrderBy(u => u.Name))
                _usersListBox.Items.Add(user.Name);
        }

        private void AddUser(string name, string password)
        {
            var context = AppContext ?? KApp.Context;
            // An empty name and a name already used in any letter case give the same error, and
            // nothing is saved.
            if (name.Length == 0 || context.Users.Users.Any(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                Abstractions.UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#Users/NameIsUsed"));
                return;
            }
            var user = new User(context.Metadata.Users.ObjectName, context.Name)
            {
                Code = Guid.NewGuid(),
                Name = name,
                RoleCode = ((Role)_roleComboBox.SelectedItem)?.Code ?? Guid.Empty,
                PasswordHash = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Unicode.GetBytes(password))),
                IsActive = true
            };
            context.Users.UpdateUser(user);
            // The context's user store is reloaded first, so the refilled list includes the new
            // user.
            context.Users.RefreshUsers();
            // Name and password are cleared, and the chosen role stays for the next user.
            _nameTextBox.Text = _passwordTextBox.Text = string.Empty;
            RefreshUsers();
        }
    }
}

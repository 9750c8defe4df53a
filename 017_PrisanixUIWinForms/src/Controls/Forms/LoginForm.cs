using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Settings;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Asks for a user of the configuration and a password and logs the user in; OK closes the
    /// dialog only after the login succeeds, so the user is then current.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly ComboBox _userComboBox;
        private readonly TextBox _passwordTextBox;
        private readonly CheckBox _rememberCheckBox;
        private readonly Button _okButton;
        private readonly Button _cancelButton;
        private List<User> _users;

        public LoginForm()
        {
            Text = LocalHelper.GetLocalString("#Login/Title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(320, 150);

            Controls.Add(new Label { Text = LocalHelper.GetLocalString("#Login/User"), Location = new Point(12, 15), AutoSize = true });
            _userComboBox = new ComboBox { Name = "_userComboBox", Location = new Point(110, 12), Width = 195, DropDownStyle = ComboBoxStyle.DropDown };
            Controls.Add(_userComboBox);
            Controls.Add(new Label { Text = LocalHelper.GetLocalString("#Login/Password"), Location = new Point(12, 47), AutoSize = true });
            _passwordTextBox = new TextBox { Name = "_passwordTextBox", Location = new Point(110, 44), Width = 195, UseSystemPasswordChar = true };
            Controls.Add(_passwordTextBox);
            _rememberCheckBox = new CheckBox { Name = "_rememberCheckBox", Text = LocalHelper.GetLocalString("#Login/Remember"), Location = new Point(110, 74), AutoSize = true };
            Controls.Add(_rememberCheckBox);
            _okButton = new Button { Name = "_okButton", Text = LocalHelper.GetLocalString("#OK"), Location = new Point(149, 110), Width = 75 };
            _okButton.Click += (s, e) => TryLogin();
            _cancelButton = new Button { Name = "_cancelButton", Text = LocalHelper.GetLocalString("#Cancel"), Location = new Point(230, 110), Width = 75, DialogResult = DialogResult.Cancel };
            Controls.Add(_okButton);
            Controls.Add(_cancelButton);
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
        }

        /// <summary>
        /// The users offered in the list; by default all users of the context that are not deleted.
        /// </summary>
        public List<User> Users
        {
            get => _users ?? (_users = KApp.Context.Users.Users.Where(u => !u.Deleted).ToList());
            set
            {
                _users = value;
                FillUsers();
            }
        }

        public string UserName
        {
            get => _userComboBox.Text;
            set => _userComboBox.Text = value;
        }

        public string Password
        {
            get => _passwordTextBox.Text;
            set => _passwordTextBox.Text = value;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (_userComboBox.Items.Count == 0)
                FillUsers();
            _passwordTextBox.Select();
        }

        private void FillUsers()
        {
            string current = _userComboBox.Text;
            _userComboBox.Items.Clear();
            foreach (User user in Users)
                _userComboBox.Items.Add(user.Name);
            _userComboBox.Text = string.IsNullOrEmpty(current) && _userComboBox.Items.Count > 0 ? (string)_userComboBox.Items[0] : current;
        }

        /// <summary>
        /// Logs in with the stored user unless skipped; true when a user is now logged in.
        /// </summary>
        public bool TryAutoLogin(bool skipAutoLogin)
        {
            return StoredUserCredentials.TryAutoLogin(skipAutoLogin);
        }

        /// <summary>
        /// Logs the entered user in; on success the dialog closes with OK, otherwise it says so and
        /// stays open.
        /// </summary>
        public bool TryLogin()
        {
            if (KApp.Context.Users.Login(UserName, Password))
            {
                StoredUserCredentials.SaveOrClear(UserName, Password, _rememberCheckBox.Checked);
                DialogResult = DialogResult.OK;
                return true;
            }

            UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Login/WrongPassword"), LocalHelper.GetLocalString("#Error"), UiDialogButtons.Ok, UiMessageIcon.Error);
            _passwordTextBox.SelectAll();
            _passwordTextBox.Select();
            return false;
        }
    }
}

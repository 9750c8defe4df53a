/*
 * Edits a role in a dialog. The caller sets AppContext, calls Init to fill the dictionary and
 * document lists, sets Interfaces, and then sets CurrentRole, whose setter loads every control
 * from the role. Interfaces may also be set after the role, which reloads that list. Rights on the
 * Dictionaries and Documents pages are written into the role's child objects on each check change,
 * as one permission entry per object holding a bit mask. Cancel skips the OK copy, but rights
 * already written stay in the role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Metadata;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Edits a role: its name, the days a document stays editable, the interfaces and permission
    /// sets given to it, and its rights on each dictionary and document. The role passed in is a
    /// clone; the rights are written into it at once and the rest on OK. A locked role is shown
    /// read-only.
    /// </summary>
    public class RoleEditForm : Form
    {
        private readonly TextBox _nameTextBox = new TextBox { Width = 300 };
        /// <summary>
        /// LoadRole clamps the role's value into 0..3650, because the NumericUpDown Value setter
        /// throws on a value outside its range.
        /// </summary>
        private readonly NumericUpDown _docEditPeriod = new NumericUpDown { Width = 80, Minimum = 0, Maximum = 3650 };
        private readonly CheckedListBox _interfacesList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
        private readonly CheckedListBox _permissionsSetsList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
        private readonly ListBox _dictionariesList = new ListBox { Dock = DockStyle.Left, Width = 250 };
        private readonly CheckedListBox _dictionaryPermissions = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
        private readonly ListBox _documentsList = new ListBox { Dock = DockStyle.Left, Width = 250 };
        private readonly CheckedListBox _documentPermissions = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
        /// <summary>
        /// DialogResult.None keeps a click from closing the form by itself. Ok decides, and an
        /// empty name keeps the dialog open.
        /// </summary>
        private readonly Button _okButton = new Button { DialogResult = DialogResult.None, AutoSize = true };
        private readonly Button _cancelButton = new Button { DialogResult = DialogResult.Cancel, AutoSize = true };
        private Role _currentRole;
        private List<Interface> _interfaces = new List<Interface>();
        /// <summary>While set, checking an item is a fill from the role, not a change of it.</summary>
        private bool _loading;

        // The position of a flag in each list is the position of its label.
        private static readonly DictionaryPermission.PermissionType[] DictionaryFlags =
        {
            DictionaryPermission.PermissionType.Read, DictionaryPermission.PermissionType.Edit,
            DictionaryPermission.PermissionType.Create, DictionaryPermission.PermissionType.Delete,
            DictionaryPermission.PermissionType.AddAttachments, DictionaryPermission.PermissionType.ReadAttachments,
            DictionaryPermission.PermissionType.DeleteAttachments
        };

        /// <summary>
        /// The loops use an index into this array as the item index in the check list. The two must
        /// keep the same length and order, and moving a flag means moving its label in the
        /// constructor as well.
        /// </summary>
        private static readonly DocumentPermission.PermissionType[] DocumentFlags =
        {
            DocumentPermission.PermissionType.Read, DocumentPermission.PermissionType.Edit,
            DocumentPermission.PermissionType.Create, DocumentPermission.PermissionType.Delete,
            DocumentPermission.PermissionType.Registration, DocumentPermission.PermissionType.UnRegistration,
            DocumentPermission.PermissionType.AddAttachments, DocumentPermission.PermissionType.ReadAttachments,
            DocumentPermission.PermissionType.DeleteAttachments
        };

        public RoleEditForm()
        {
            StartPosition = FormStartPosition.CenterParent;
            Width = 700;
            Height = 500;
            Text = LocalHelper.GetLocalString("#RolesAndInterfaces/Role");

            var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            header.Controls.Add(new Label { Text = LocalHelper.GetLocalString("#Name"), AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            header.Controls.Add(_nameTextBox);
            header.Controls.Add(new Label { Text = LocalHelper.GetLocalString("#RolesAndInterfaces/DocEditPeriod"), AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            header.Controls.Add(_docEditPeriod);

            // The tabs are added before the header and the button strip, so those dock to the top
            // and bottom first and the tabs fill what remains.
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(Page("#RolesAndInterfaces/Interfaces", _interfacesList));
            tabs.TabPages.Add(Page("#RolesAndInterfaces/PermissionsSets", _permissionsSetsList));
            // Page adds the permission list before the object list, so the object list docks to
            // the left and the permission list fills the rest.
            tabs.TabPages.Add(Page("#Dictionaries", _dictionaryPermissions, _dictionariesList));
            tabs.TabPages.Add(Page("#Documents", _documentPermissions, _documentsList));

            _dictionaryPermissions.Items.AddRange(new object[]
            {
                LocalHelper.GetLocalString("#RolesAndInterfaces/Read"), LocalHelper.GetLocalString("#RolesAndInterfaces/Edit"),
                LocalHelper.GetLocalString("#RolesAndInterfaces/Create"), LocalHelper.GetLocalString("#RolesAndInterfaces/Delete"),
                LocalHelper.GetLocalString("#RolesAndInterfaces/AddAttachments"), LocalHelper.GetLocalString("#RolesAndInterfaces/ReadAttachments"),
                LocalHelper.GetLocalString("#RolesAndInterfaces/DeleteAttachments")
            });
            _documentPermissions.Items.AddRange(new object[]
            {
                LocalHelper.GetLocalString("#RolesAndInterfaces/Read"), LocalHelper.GetLocalString("#RolesAndInterfaces/Edit"),
                LocalHelper.GetLocalString("#RolesAndInterfaces/Create"), LocalHelper.GetLocalString("#RolesAndInterfaces/Delete"),
                LocalHelper.GetLocalString("#RolesAndInterfaces/Reg"), LocalHelper.GetLocalString("#RolesAndInterfaces/Unreg"),
                LocalHelper.GetLocalString("#RolesAndInterfaces/AddAttachments"), LocalHelper.GetLocalString("#RolesAndInterfaces/ReadAttachments"),
                LocalHelper.GetLocalString("#RolesAndInterfaces/DeleteAttachments")
            });
            // Selecting another object reloads that object's flags from the role.
            _dictionariesList.SelectedIndexChanged += (s, e) => LoadDictionaryPermissions();
            _documentsList.SelectedIndexChanged += (s, e) => LoadDocumentPermissions();
            // Each click rebuilds the object's whole entry from every current flag, not just the
            // one that was clicked.
            _dictionaryPermissions.ItemCheck += (s, e) => BeginInvokeIfCreated(ApplyDictionaryPermissions);
            _documentPermissions.ItemCheck += (s, e) => BeginInvokeIfCreated(ApplyDocumentPermissions);

            _okButton.Text = LocalHelper.GetLocalString("#OK");
            _cancelButton.Text = LocalHelper.GetLocalString("#Cancel");
            _okButton.Click += (s, e) => Ok();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(_cancelButton);
            buttons.Controls.Add(_okButton);
            Controls.Add(tabs);
            Controls.Add(header);
            Controls.Add(buttons);
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
        }

        private static TabPage Page(string text, params Control[] controls)
        {
            var page = new TabPage(LocalHelper.GetLocalString(text));
            page.Controls.AddRange(controls);
            return page;
        }

        public KAppContext AppContext { get; set; }

        /// <summary>The interfaces that can be given to the role.</summary>
        public List<Interface> Interfaces
        {
            get => _interfaces;
            set
            {
                // A null list becomes empty. The list is rebuilt only once a role is set, because
                // LoadInterfaces reads the role's interfaces.
                _interfaces = value ?? new List<Interface>();
                if (_currentRole != null)
                    LoadInterfaces();
            }
        }

        public Role CurrentRole
        {
            get => _currentRole;
            set
            {
                // Every set reloads the whole form from the new role, including its locked state.
                _currentRole = value;
                LoadRole();
            }
        }

        /// <summary>Fills the lists that do not depend on the role: dictionaries, documents.</summary>
        public void Init()
        {
            var context = AppContext ?? KApp.Context;
            _dictionariesList.Items.Clear();
            // The items are the objects' ObjectName strings, which the permission entries are
            // matched against.
            _dictionariesList.Items.AddRange(context.Metadata.Dictionaries.Select(d => d.ObjectName).Cast<object>().ToArray());
            _documentsList.Items.Clear();
            _documentsList.Items.AddRange(context.Metadata.Documents.Select(d => d.ObjectName).Cast<object>().ToArray());
        }

        private void LoadRole()
        {
            // _loading stops permission writes while the check boxes are filled; the finally block
            // clears it even if loading throws.
            _loading = true;
            try
            {
                _nameTextBox.Text = LocalHelper.LocalizeText(_currentRole.Name);
                // Example: a stored 5000 shows as 3650 and -1 shows as 0. OK writes the shown
                // value back, so an out-of-range period is changed when the role is saved.
                _docEditPeriod.Value = Math.Max(0, Math.Min(_currentRole.DocEditPeriod, (int)_docEditPeriod.Maximum));
                LoadInterfaces();

                _permissionsSetsList.Items.Clear();
                var context = AppContext ?? KApp.Context;
                foreach (PermissionsSet set in context.Users.PermissionsSets)
                    _permissionsSetsList.Items.Add(set.Name, _currentRole.PermissionsSets.Any(p => p.Name == set.Name));
            }
            finally
            {
                _loading = false;
            }

            // A locked role gets every editing control disabled. The object lists stay enabled, so
            // its rights can still be browsed.
            bool editable = !_currentRole.Locked;
            foreach (Control control in new Control[] { _nameTextBox, _docEditPeriod, _interfacesList, _permissionsSetsList, _dictionaryPermissions, _documentPermissions })
                control.Enabled = editable;

            // Selecting index 0 raises SelectedIndexChanged and loads that object's flags. The
            // explicit calls below cover lists that are empty or whose selection did not change.
            if (_dictionariesList.Items.Count > 0)
                _dictionariesList.SelectedIndex = 0;
            if (_documentsList.Items.Count > 0)
                _documentsList.SelectedIndex = 0;
            LoadDictionaryPermissions();
            LoadDocumentPermissions();
        }

        private void LoadInterfaces()
        {
            // The role's interfaces come first in their order, then the others.
            var given = _currentRole.Interfaces.OrderBy(i => i.Order).Select(i => i.Code).ToList();
            _interfacesList.Items.Clear();
            // Interfaces not given to the role sort as int.MaxValue and keep their listed order,
            // because OrderBy is stable. Example: the list is A, B, C, D and the role holds B with
            // order 1 and D with order 0; given is D, B, so the list shows D, B, A, C.
            foreach (Interface item in _interfaces.OrderBy(i => given.Contains(i.Code) ? given.IndexOf(i.Code) : int.MaxValue))
                _interfacesList.Items.Add(new InterfaceItem(item), given.Contains(item.Code));
        }

        private void LoadDictionaryPermissions()
        {
            var name = _dictionariesList.SelectedItem as string;
            // No selected object, or no entry for it, means no rights; with no selection every box
            // is cleared.
            var type = _currentRole?.GetChildren<DictionaryPermission>().FirstOrDefault(p => p.ObjectName == name)?.Type ?? DictionaryPermission.PermissionType.None;
            _loading = true;
            for (int i = 0; i < DictionaryFlags.Length; i++)
                _dictionaryPermissions.SetItemChecked(i, name != null && (type & DictionaryFlags[i]) != 0);
            _loading = false;
        }

        private void LoadDocumentPermissions()
        {
            var name = _documentsList.SelectedItem as string;
            var type = _currentRole?.GetChildren<DocumentPermission>().FirstOrDefault(p => p.ObjectName == name)?.Type ?? DocumentPermission.PermissionType.None;
            _loading = true;
            for (int i = 0; i < DocumentFlags.Length; i++)
                _documentPermissions.SetItemChecked(i, name != null && (type & DocumentFlags[i]) != 0);
            _loading = false;
        }

        /// <summary>ItemCheck fires before the check changes; the rights are read after it.</summary>
        private void BeginInvokeIfCreated(Action action)
        {
            // Events raised during loading, or before any role is set, are ignored.
            if (_loading || _currentRole == null)
                return;
            // BeginInvoke needs a window handle; when there is none, the action runs at once.
            if (IsHandleCreated)
                BeginInvoke(action);
            else
                action();
        }

        private void ApplyDictionaryPermissions()
        {
            // Nothing is written when no dictionary is selected.
            if (!(_dictionariesList.SelectedItem is string name))
                return;
            var type = DictionaryPermission.PermissionType.None;
            // Flags are combined by list position; for example, Read and Delete checked give Read
            // | Delete.
            for (int i = 0; i < DictionaryFlags.Length; i++)
                if (_dictionaryPermissions.GetItemChecked(i))
                    type |= DictionaryFlags[i];
            // A dictionary with no rights keeps no permission entry.
            foreach (var old in _currentRole.GetChildren<DictionaryPermission>().Where(p => p.ObjectName == name).ToList())
                _currentRole.ChildObjects.Remove(old);
            // Every old entry for this name, duplicates included, is gone at this point, so the
            // role ends with at most one entry per dictionary.
            if (type != DictionaryPermission.PermissionType.None)
                _currentRole.ChildObjects.Add(new DictionaryPermission(name, type));
        }

        private void ApplyDocumentPermissions()
        {
            // Same steps as ApplyDictionaryPermissions, for documents and their nine flags. A
            // document left with no rights keeps no entry.
            if (!(_documentsList.SelectedItem is string name))
                return;
            var type = DocumentPermission.PermissionType.None;
            for (int i = 0; i < DocumentFlags.Length; i++)
                if (_documentPermissions.GetItemChecked(i))
                    type |= DocumentFlags[i];
            foreach (var old in _currentRole.GetChildren<DocumentPermission>().Where(p => p.ObjectName == name).ToList())
                _currentRole.ChildObjects.Remove(old);
            if (type != DocumentPermission.PermissionType.None)
                _currentRole.ChildObjects.Add(new DocumentPermission(name, type));
        }

        private void Ok()
        {
            // A locked role receives none of the name, period, interface or permission-set values,
            // but the dialog still closes with OK.
            if (!_currentRole.Locked)
            {
                // A blank or whitespace-only name keeps the dialog open with an error, and nothing
                // is written.
                if (string.IsNullOrWhiteSpace(_nameTextBox.Text))
                {
                    Abstractions.UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#RolesAndInterfaces/NameIsEmpty"));
                    return;
                }
                _currentRole.Name = _nameTextBox.Text.Trim();
                _currentRole.DocEditPeriod = (int)_docEditPeriod.Value;
                // Orders follow the list: the checked interfaces in the order shown.
                _currentRole.SetChildren(_interfacesList.CheckedItems.Cast<InterfaceItem>()
                    .Select((item, index) => new RoleInterface(item.Interface.Code, index)));
                // Permission sets are stored by name, with the index of their checked position.
                // For example, checking the second and fourth sets gives indexes 0 and 1.
                _currentRole.SetChildren(_permissionsSetsList.CheckedItems.Cast<string>()
                    .Select((name, index) => new RolePermissionsSet(name, index)));
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Holds the Interface for Ok to read. Its ToString supplies the localized name that the
        /// CheckedListBox displays as the item text.
        /// </summary>
        private class InterfaceItem
        {
            public InterfaceItem(Interface item) => Interface = item;

            public Interface Interface { get; }

            public override string ToString() => LocalHelper.LocalizeText(Interface.Name);
        }
    }
}

/*
 * Edits host settings in a dialog: database connection fields on one tab and an ordered list of
 * work folders in a grid on the other. The Settings setter loads a HostSettings into the controls
 * and binds the grid to _configs; toolbar commands then change that same list in place and call
 * RefreshStates to redraw it. The Settings getter builds a new HostSettings back from the controls
 * and the list. Choosing "MS SQL" with an empty server box starts a background search for SQL
 * Server instances, and the form's panel stays disabled until the search ends.
 */
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using Prisanix.UI.WinForms.GridView;
using Prisanix.Core;
using Prisanix.Host.Core;

namespace Prisanix.Host.UI
{
    public partial class ConfigForm : Form
    {
        /// <summary>
        /// Rows shown in the grid; Add, Delete, UpClick and DownClick change this exact list
        /// object, so replacing it anywhere except the Settings setter would leave the grid showing
        /// the old list.
        /// </summary>
        List<ConfigItem> _configs = new List<ConfigItem>();

        /// <summary>
        /// Provider name as shown in the combo box, "MS SQL" or "PostgreSQL"; the Settings getter
        /// writes it back unchanged.
        /// </summary>
        string _provider;

        public ConfigForm()
        {
            InitializeComponent();
            _providerComboBox.Items.Add("MS SQL");
            _providerComboBox.Items.Add("PostgreSQL");

            // Each Command joins an availability check, an action and a toolbar item; the add and
            // delete split buttons share one check with their drop-down items.
            _commandManager.Commands.Add(new Command(AddUpdate, Add, _addButton));
            _commandManager.Commands.Add(new Command(AddUpdate, AddSubDirs, _addSubDirsMenuItem));

            _commandManager.Commands.Add(new Command(DeleteUpdate, Delete, _delButton));
            _commandManager.Commands.Add(new Command(DeleteUpdate, DeleteAll, _delAllMenuItem));

            _commandManager.Commands.Add(new Command(UpUpdate, UpClick, _upButton));
            _commandManager.Commands.Add(new Command(DownUpdate, DownClick, _downButton));
            _commandManager.Commands.Add(new Command(SelectUpdate, SelectAll, _selectAllButton));
            _commandManager.Commands.Add(new Command(SelectUpdate, DeselectAll, _deselectAllButton));

            // Columns find their values by FieldName, so "Use", "Path" and "AfterModules" must
            // match the property names of ConfigItem.
            CheckBoxColumn useColumn = new CheckBoxColumn();
            useColumn.Width = 70;
            useColumn.FieldName = "Use";
            useColumn.HeaderText = LocalHelper.GetLocalString("#DatabaseConfig/UseWorkFolder");
            _gridView.Columns.Add(useColumn);
            TextColumn filterNameColumn = new TextColumn();
            filterNameColumn.FieldName = "Path";
            filterNameColumn.HeaderText = LocalHelper.GetLocalString("#DatabaseConfig/WorkFolder");
            _gridView.Columns.Add(filterNameColumn);
            CheckBoxColumn afterModulesColumn = new CheckBoxColumn();
            afterModulesColumn.Width = 60;
            afterModulesColumn.FieldName = "AfterModules";
            afterModulesColumn.HeaderText = LocalHelper.GetLocalString("#DatabaseConfig/AfterModules");
            _gridView.Columns.Add(afterModulesColumn);

            LocalHelper.LocalizeForm(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs the provider handler once at load. The Settings setter selects the provider
            // before it fills the server box, so the handler fired inside the setter still sees
            // the old server text; this call sees the loaded value and starts the search only if
            // it is empty.
            ProviderComboBoxSelectedIndexChanged(this, e);
        }

        /// <summary>
        /// Enables both delete commands whenever the list has any rows.
        /// </summary>
        bool DeleteUpdate()
        {
            return _configs.Count > 0;
        }

        void Delete()
        {
            // Acts only when the selected row lies inside the list and the user answers Yes; a
            // selected row of -1 means nothing is selected.
            if (0 <= _gridView.SelectedRow && _gridView.SelectedRow < _configs.Count && MessageBox.Show(LocalHelper.GetLocalString("#DatabaseConfig/DeleteConfigPath"),
                LocalHelper.GetLocalString("#Delete"), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                _configs.RemoveAt(_gridView.SelectedRow);
                _gridView.RefreshStates();
            }
        }

        void DeleteAll()
        {
            // Uses the same selected-row check and Yes answer as Delete, then empties the whole
            // list.
            if (0 <= _gridView.SelectedRow && _gridView.SelectedRow < _configs.Count && MessageBox.Show(LocalHelper.GetLocalString("#DatabaseConfig/DeleteAllConfigPaths"),
                LocalHelper.GetLocalString("#Delete"), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                _configs.Clear();
                _gridView.RefreshStates();
            }
        }

        bool AddUpdate()
        {
            return true;
        }

        void Add()
        {
            Add(false);
        }

        void AddSubDirs()
        {
            Add(true);
        }

        /// <summary>
        /// Stores paths relative to the folder that holds the running assembly, so a folder under
        /// it is saved as a short relative path; the dialog opens at the selected row's folder,
        /// turned back into a full path, or else at that root.
        /// </summary>
        void Add(bool subdirs)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (_gridView.SelectedRow >= 0 && _gridView.SelectedRow < _configs.Count)
                {
                    folderBrowserDialog.SelectedPath = FileUtils.GetFullPath(_configs[_gridView.SelectedRow].Path);
                }
                else
                {
                    folderBrowserDialog.SelectedPath = root;
                }
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (subdirs)
                    {
                        // GetDirectories lists only the immediate children of the chosen folder;
                        // the chosen folder itself is not added, and neither are deeper levels.
                        string[] dirs = Directory.GetDirectories(folderBrowserDialog.SelectedPath);
                        foreach (string dir in dirs)
                        {
                            var path = FileUtils.GetRelativePath(dir, root);
                            // Skips any path already in the list, compared as the stored relative
                            // string, so adding the same folder twice keeps one row.
                            if (_configs.All(i => i.Path != path))
                            {
                                _configs.Add(new ConfigItem() { Use = true, Path = path });
                            }
                        }
                    }
                    else
                    {
                        var path = FileUtils.GetRelativePath(folderBrowserDialog.SelectedPath, root);
                        if (_configs.All(i => i.Path != path))
                        {
                            _configs.Add(new ConfigItem() { Use = true, Path = path });
                        }
                    }
                    _gridView.RefreshStates();
                }
            }
        }

        bool SelectUpdate()
        {
            return true;
        }

        void SelectAll()
        {
            SelectItems(true);
        }

        void DeselectAll()
        {
            SelectItems(false);
        }

        /// <summary>
        /// SelectUpdate always returns true, so this sets Use on every row and redraws the grid.
        /// </summary>
        private void SelectItems(bool check)
        {
            if (SelectUpdate())
            {
                foreach (var item in _configs)
                {
                    item.Use = check;
                }
                _gridView.RefreshStates();
            }
        }

        bool UpUpdate()
        {
            // Row 0 cannot move up, which is why the lower bound is strict.
            return _configs.Count > 0 && 0 < _gridView.SelectedRow && _gridView.SelectedRow < _configs.Count;
        }

        void UpClick()
        {
            if (UpUpdate())
            {
                // Example: with the selection on row 2, the item is taken out, inserted at index
                // 1, and the selection follows it to row 1. Remove matches by reference because
                // ConfigItem does not override Equals.
                var item = _configs[_gridView.SelectedRow];
                _configs.Remove(item);
                _configs.Insert(_gridView.SelectedRow - 1, item);
                _gridView.SelectedRow = _gridView.SelectedRow - 1;
                _gridView.RefreshStates();
            }
        }
        bool DownUpdate()
        {
            // The last row, Count - 1, cannot move down.
            return _configs.Count > 0 && 0 <= _gridView.SelectedRow && _gridView.SelectedRow < _configs.Count - 1;
        }

        void DownClick()
        {
            if (DownUpdate())
            {
                var item = _configs[_gridView.SelectedRow];
                _configs.Remove(item);
                // After Remove the list is one shorter, so inserting at SelectedRow + 1 puts the
                // item exactly one place lower; example: row 0 of 3 goes to index 1.
                _configs.Insert(_gridView.SelectedRow + 1, item);
                _gridView.SelectedRow = _gridView.SelectedRow + 1;
                _gridView.RefreshStates();
            }
        }

        /// <summary>
        /// The getter returns a new HostSettings each time it is read, and the setter replaces the
        /// grid's data source, so the setter has to run before the folder grid shows anything.
        /// </summary>
        public HostSettings Settings
        {
            get
            {
                var result = new HostSettings()
                {
                    Provider = _provider,
                    Name = _nameTextBox.Text,
                    SqlServer = _severTextBox.Text,
                    Database = _bdTextBox.Text,
                    User = _userTextBox.Text,
                    UseLogDatabase = _useLogDatabaseCheckBox.Checked,
                    Port = Convert.ToInt32(_portNumeric.Value),
                    AutoStart = _autoStartCheckBox.Checked
                };
                foreach (var item in _configs)
                {
                    // Work folders are copied in grid order, so the Up and Down buttons set the
                    // order saved in the settings.
                    result.ChildObjects.Add(new Prisanix.UI.WinForms.Controls.WorkFolder() { Use = item.Use, Path = item.Path, AfterModules = item.AfterModules });
                }
                result.SetPlainPassword(_passwordTextBox.Text);
                return result;
            }
            set
            {
                _nameTextBox.Text = value.Name;
                // A null provider falls back to "MS SQL"; assigning SelectedItem can raise
                // SelectedIndexChanged, which reads _provider back from the combo box text.
                _provider = value.Provider ?? "MS SQL";
                _providerComboBox.SelectedItem = _provider;
                _severTextBox.Text = value.SqlServer;
                _bdTextBox.Text = value.Database;
                _userTextBox.Text = value.User;
                _passwordTextBox.Text = value.GetPlainPassword();
                _useLogDatabaseCheckBox.Checked = value.UseLogDatabase;
                _portNumeric.Value = value.Port;
                _autoStartCheckBox.Checked = value.AutoStart;

                _configs = value.GetWorkFolders().Select(f => new ConfigItem() { Use = f.Use, Path = f.Path, AfterModules = f.AfterModules }).ToList();
                _gridView.DataSource = _configs;
            }
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            bool isError = false;
            // An empty service name is replaced with a default and does not count as an error.
            // Every other check runs even after one fails, so all problems are reported at once.
            if (string.IsNullOrEmpty(_nameTextBox.Text))
            {
                _nameTextBox.Text = "Prisanix.Host";
            }
            // At least one work folder must have Use checked.
            if (!_configs.Any(c => c.Use))
            {
                _tabControl.SelectedIndex = 2;
                MessageBox.Show(LocalHelper.GetLocalString("#DatabaseConfig/NeedToSetConfigs"), LocalHelper.GetLocalString("#Error"));
                isError = true;
            }
            if (string.IsNullOrEmpty(_severTextBox.Text))
            {
                _errorProvider.SetError(_severTextBox, LocalHelper.GetLocalString("#DatabaseConfig/NeedToSetServer"));
                isError = true;
            }
            if (string.IsNullOrEmpty(_bdTextBox.Text))
            {
                _errorProvider.SetError(_bdTextBox, LocalHelper.GetLocalString("#DatabaseConfig/NeedToSetDatabaseName"));
                isError = true;
            }
            if (!isError)
            {
                // Setting DialogResult to OK is what a caller checks after ShowDialog; the OK
                // button has no DialogResult of its own in the designer, so the result is set
                // here.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void ProviderComboBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            _provider = _providerComboBox.Text;
            // The search runs only for MS SQL with an empty server box; the designer text
            // "localhost" keeps it from running until that text is cleared or loaded as empty.
            if (_provider == "MS SQL" && string.IsNullOrEmpty(_severTextBox.Text))
            {
                List<string> servers = null;
                _disablePanel.Enabled = false;
                Progress progress = new Progress();
                Progress.Show(progress, this);
                Progress.SetStatus(progress, LocalHelper.GetLocalString("#DatabaseConfig/FindMSSQL"), 0, 0);
                Task.Run(() =>
                {
                    // Enumerating instances runs on a thread-pool thread; BeginInvoke returns to
                    // the UI thread before any control is touched.
                    servers = MSSQLUtils.EnumerateSQLInstances();
                    this.BeginInvoke(new Action(() =>
                    {
                        Progress.Hide(progress, this);
                        progress.Dispose();
                        _disablePanel.Enabled = true;
                        // The server box is checked again because it may have been filled while
                        // the search ran; if it is still empty, the first instance found is used,
                        // or else the machine name plus "\SQLEXPRESS", for example
                        // "PC01\SQLEXPRESS".
                        if (string.IsNullOrEmpty(_severTextBox.Text))
                        {
                            _severTextBox.Text = servers.FirstOrDefault() ?? (Environment.MachineName + "\\SQLEXPRESS");
                        }
                        if (string.IsNullOrEmpty(_userTextBox.Text))
                        {
                            _userTextBox.Text = "sa";
                        }
                        // Only when no instance was found is the user asked about installing; the
                        // panel stays disabled until the install callback enables it again.
                        if (servers.Count == 0 && MessageBox.Show(LocalHelper.GetLocalString("#DatabaseConfig/MSSQLWarning"), LocalHelper.GetLocalString("#Warning"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            _disablePanel.Enabled = false;
                            MSSQLUtils.DownloadAndInstall(this, "https://download.vendor.example/MSSQLInstaller.exe", "MSSQLInstaller.exe", () =>
                            {
                                _disablePanel.Enabled = true;
                            });
                        }
                    }));

                });
            }
        }

        /// <summary>
        /// One grid row, kept separate from WorkFolder so that grid edits change only this list
        /// until Settings is read.
        /// </summary>
        private class ConfigItem
        {
            public bool Use { get; set; }

            public bool AfterModules { get; set; }

            public string Path { get; set; }
        }
    }
}

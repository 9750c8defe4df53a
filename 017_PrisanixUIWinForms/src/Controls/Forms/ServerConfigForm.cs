/*
 * A modal dialog that edits a ServerConfig: the database provider and connection fields, device
 * settings and an ordered list of work folders. The Config setter fills the controls and copies
 * the work folders into _configs, which is the grid's data source. The Config getter builds a new
 * ServerConfig from the controls and from that list. The toolbar commands and the grid both edit
 * _configs in place and then refresh the grid. An Application.Idle handler shows or hides
 * provider-dependent controls, and OkButtonClick validates the input before it closes the form
 * with DialogResult.OK.
 */
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Properties;
using Prisanix.UI.WinForms.GridView;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    using Resources = Prisanix.UI.WinForms.Controls.Properties.Resources;
    /// <summary>
    /// The form subscribes to the static Application.Idle event in its constructor and removes that
    /// handler in OnClosed, so each instance must be closed to be released.
    /// </summary>
    internal class ServerConfigForm : Form
    {
        /// <summary>
        /// Set by the advanced link or by a loaded config that has the log database on; once true,
        /// the idle handler keeps the log-database checkbox visible.
        /// </summary>
        private bool _showAdvanced = false;
        /// <summary>
        /// The provider name as shown in the combo box. It stays null until Config is set or the
        /// user picks a provider, and null counts as a server provider.
        /// </summary>
        private string _provider;
        /// <summary>
        /// Read once in the constructor; if the registry read throws, the flag stays false.
        /// </summary>
        private bool _localDbInstalled;

        /// <summary>
        /// Grid rows in list order; the Config getter appends them to ChildObjects in this same
        /// order.
        /// </summary>
        private List<ConfigItem> _configs = new List<ConfigItem>();

        public ServerConfigForm()
        {
            InitializeComponent();

            // Keeps the designer tab width and replaces only the header height with a DPI-scaled
            // 25.
            _tabControl.ItemSize = new Size(_tabControl.ItemSize.Width, DpiHelper.TranslateHeight(25));

            _providerComboBox.Items.Add("SQLite");

            try
            {
                // Counts LocalDB as installed when either of the two version keys has a
                // ParentInstance value.
                _localDbInstalled = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions\12.0", "ParentInstance", null) != null ||
                    Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions\13.0", "ParentInstance", null) != null;
            }
            catch { }

            // The combo entries must match the literal provider strings compared throughout the
            // form, such as "SQLite" and "Local DB".
            _providerComboBox.Items.Add("Local DB");
            _providerComboBox.Items.Add("MS SQL");
            _providerComboBox.Items.Add("PostgreSQL");

            // Each toolbar item is registered with a bool method of this form and an action
            // method; several items share one bool method, such as Add and Add-subfolders.
            _commandManager.Commands.Add(new Command(AddUpdate, Add, _addButton));
            _commandManager.Commands.Add(new Command(AddUpdate, AddSubDirs, _addSubDirsMenuItem));
            _commandManager.Commands.Add(new Command(DeleteUpdate, Delete, _delButton));
            _commandManager.Commands.Add(new Command(DeleteUpdate, DeleteAll, _delAllMenuItem));
            _commandManager.Commands.Add(new Command(UpUpdate, UpClick, _upButton));
            _commandManager.Commands.Add(new Command(DownUpdate, DownClick, _downButton));
            _commandManager.Commands.Add(new Command(SelectUpdate, SelectAll, _selectAllButton));
            _commandManager.Commands.Add(new Command(SelectUpdate, DeselectAll, _deselectAllButton));

            // The FieldName values must match the ConfigItem property names, because the grid
            // binds to _configs.
            _gridView.Columns.Add(new CheckBoxColumn { Width = 70, FieldName = "Use", HeaderText = LocalHelper.GetLocalString("#DatabaseConfig/UseWorkFolder") });
            _gridView.Columns.Add(new TextColumn { FieldName = "Path", HeaderText = LocalHelper.GetLocalString("#DatabaseConfig/WorkFolder") });
            _gridView.Columns.Add(new CheckBoxColumn { Width = 60, FieldName = "AfterModules", HeaderText = LocalHelper.GetLocalString("#DatabaseConfig/AfterModules") });

            // Control visibility is recomputed whenever the message queue goes idle, not in event
            // handlers, so it follows both user actions and changes made in code.
            Application.Idle += ApplicationOnIdle;

            LocalHelper.LocalizeForm(this);
            DpiHelper.AdjustForm(this, false, false);
        }

        /// <summary>
        /// Only SQLite and Local DB count as local; any other value, null included, is treated as
        /// needing a server, user and password.
        /// </summary>
        private bool IsServerProviderSelected()
        {
            switch (_provider)
            {
                case "SQLite":
                case "Local DB":
                    return false;
            }
            return true;
        }

        private void ApplicationOnIdle(object sender, EventArgs eventArgs)
        {
            _serverPanel.Visible = IsServerProviderSelected();

            // The link and the checkbox share one spot: the link shows until advanced mode is on
            // or the box is checked, and from then on the checkbox shows.
            _advLinkLabel.Visible = !_showAdvanced && !_useLogDatabaseCheckBox.Checked;
            _useLogDatabaseCheckBox.Visible = !_advLinkLabel.Visible;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Application.Idle is static, so without this the closed form would stay referenced
            // and keep running the handler.
            Application.Idle -= ApplicationOnIdle;

            base.OnClosed(e);
        }

        #region Команды

        #region Удалить

        private bool DeleteUpdate()
        {
            // Enables both delete items whenever any row exists, even if no row is selected;
            // Delete and DeleteAll check the selection themselves.
            return _configs.Count > 0;
        }

        private void Delete()
        {
            // Checks the selected index before the prompt, so an out-of-range selection returns
            // without asking.
            if (0 <= _gridView.SelectedRow && _gridView.SelectedRow < _configs.Count &&
                    UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#DatabaseConfig/DeleteConfigPath"), LocalHelper.GetLocalString("#Delete"), null))
            {
                _configs.RemoveAt(_gridView.SelectedRow);
                _gridView.RefreshStates();
            }
        }

        private void DeleteAll()
        {
            // Clears every row, but only if a valid row is selected and the user confirms.
            if (0 <= _gridView.SelectedRow && _gridView.SelectedRow < _configs.Count &&
                   UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#DatabaseConfig/DeleteAllConfigPaths"), LocalHelper.GetLocalString("#Delete"), null))
            {
                _configs.Clear();
                _gridView.RefreshStates();
            }
        }

        #endregion

        #region Добавить + Добавить подкаталоги

        private bool AddUpdate()
        {
            return true;
        }

        private void Add()
        {
            Add(false);
        }

        private void AddSubDirs()
        {
            Add(true);
        }

        /// <summary>
        /// Stores paths in relative form through FileUtils.GetRelativePath against the executable's
        /// folder. A new path is skipped if it exactly matches a stored path; the comparison is
        /// case-sensitive.
        /// </summary>
        private void Add(bool subdirs)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                string appDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Opens the browser at the selected row's folder, resolved to a full path, or at
                // the executable's folder when no valid row is selected.
                if (_gridView.SelectedRow >= 0 && _gridView.SelectedRow < _configs.Count)
                    dialog.SelectedPath = FileUtils.GetFullPath(_configs[_gridView.SelectedRow].Path);
                else
                    dialog.SelectedPath = appDir;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (subdirs)
                    {
                        // Adds only the immediate child folders of the chosen folder, not the
                        // chosen folder itself and not deeper levels. Each new row starts with Use
                        // set to true.
                        foreach (string dir in Directory.GetDirectories(dialog.SelectedPath))
                        {
                            string dirPath = FileUtils.GetRelativePath(dir, appDir);
                            if (_configs.All(i => i.Path != dirPath))
                                _configs.Add(new ConfigItem { Use = true, Path = dirPath });
                        }
                    }
                    else
                    {
                        string dirPath = FileUtils.GetRelativePath(dialog.SelectedPath, appDir);
                        if (_configs.All(i => i.Path != dirPath))
                            _configs.Add(new ConfigItem { Use = true, Path = dirPath });
                    }

                    _gridView.RefreshStates();
                }
            }
        }

        #endregion

        #region Выбрать Все + Отменить Выбор Всех

        private bool SelectUpdate()
        {
            return true;
        }

        private void SelectAll()
        {
            SelectItems(true);
        }

        private void DeselectAll()
        {
            SelectItems(false);
        }

        private void SelectItems(bool check)
        {
            // SelectUpdate always returns true, so every row is always set to the given Use value.
            if (SelectUpdate())
            {
                foreach (ConfigItem i in _configs)
                    i.Use = check;

                _gridView.RefreshStates();
            }
        }

        #endregion

        #region Переместить вверх + вниз

        private bool UpUpdate()
        {
            // Row 0 cannot move up, so the selection must be from 1 to Count - 1.
            return _configs.Count > 0 && 0 < _gridView.SelectedRow && _gridView.SelectedRow < _configs.Count;
        }

        private void UpClick()
        {
            if (UpUpdate())
            {
                // For rows A, B, C with row 2 selected: C is removed, giving A, B; it is inserted
                // at 1, giving A, C, B; and the selection moves to row 1, so it stays on C.
                ConfigItem item = _configs[_gridView.SelectedRow];
                _configs.Remove(item);
                _configs.Insert(_gridView.SelectedRow - 1, item);
                _gridView.SelectedRow = _gridView.SelectedRow - 1;
                _gridView.RefreshStates();
            }
        }

        private bool DownUpdate()
        {
            // The last row cannot move down, so the selection must be from 0 to Count - 2.
            return _configs.Count > 0 && 0 <= _gridView.SelectedRow && _gridView.SelectedRow < _configs.Count - 1;
        }

        private void DownClick()
        {
            if (DownUpdate())
            {
                ConfigItem item = _configs[_gridView.SelectedRow];
                _configs.Remove(item);
                _configs.Insert(_gridView.SelectedRow + 1, item);
                _gridView.SelectedRow = _gridView.SelectedRow + 1;
                _gridView.RefreshStates();
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// The getter builds a new object on each read. The setter replaces _configs and rebinds
        /// the grid, so rows edited before the setter ran are lost.
        /// </summary>
        public ServerConfig Config
        {
            get
            {
                ServerConfig config = new ServerConfig { Provider = _provider };
                config.Name = _nameTextBox.Text;
                config.SqlServer = _severTextBox.Text;
                config.Database = _bdTextBox.Text;
                // For SQLite and Local DB, the user, password and log-database flag are written as
                // empty or false, whatever the hidden boxes still hold.
                config.User = IsServerProviderSelected() ? _userTextBox.Text : string.Empty;
                config.UseLogDatabase = IsServerProviderSelected() ? _useLogDatabaseCheckBox.Checked : false;
                // ChildObjects starts as a new list of the device configs, and the work folders
                // are appended after them.
                config.ChildObjects = _devicesControl.DeviceConfigs.Cast<ParametrizedObject>().ToList();
                foreach (ConfigItem item in _configs)
                    config.ChildObjects.Add(new WorkFolder { Use = item.Use, Path = item.Path, AfterModules = item.AfterModules });
                config.SetPlainPassword(IsServerProviderSelected() ? _passwordTextBox.Text : string.Empty);
                return config;
            }
            set
            {
                // Setting SelectedItem raises SelectedIndexChanged when the index changes, so the
                // provider handler runs here, before the text boxes below are filled; the values
                // assigned afterwards overwrite what it wrote to them.
                _provider = value.Provider ?? "MS SQL";
                _providerComboBox.SelectedItem = _provider;
                _nameTextBox.Text = value.Name;
                _severTextBox.Text = value.SqlServer;
                _bdTextBox.Text = value.Database;
                _userTextBox.Text = value.User;
                _passwordTextBox.Text = value.GetPlainPassword();
                _useLogDatabaseCheckBox.Checked = value.UseLogDatabase;
                // A loaded config with the log database on starts in advanced mode, so its
                // checkbox is shown.
                _showAdvanced = _useLogDatabaseCheckBox.Checked;

                _devicesControl.DeviceConfigs = value.GetChildren<DeviceConfig>().ToList();
                _configs = value.GetWorkFolders().Select(f => new ConfigItem { Use = f.Use, Path = f.Path, AfterModules = f.AfterModules }).ToList();
                _gridView.DataSource = _configs;
            }
        }

        /// <summary>
        /// Runs every check, not just the first failing one, so all errors are shown together.
        /// Validation errors leave the form open and DialogResult unchanged.
        /// </summary>
        private void OkButtonClick(object sender, EventArgs e)
        {
            bool error = false;

            if (String.IsNullOrEmpty(_nameTextBox.Text))
            {
                _errorProvider.SetError(_nameTextBox, LocalHelper.GetLocalString("#DatabaseConfig/NeedToSetName"));
                error = true;
            }

            // At least one work folder must have Use on. Index 2 is tabPage2, the folders tab,
            // because the tabs are added in the order tabPage1, tabPage3, tabPage2.
            if (!_configs.Any(c => c.Use))
            {
                _tabControl.SelectedIndex = 2;

                UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#DatabaseConfig/NeedToSetConfigs"), null, null);
                error = true;
            }

            // Only server providers need a server name; SQLite and Local DB skip this check.
            if (string.IsNullOrEmpty(_severTextBox.Text) && _provider != "SQLite" && _provider != "Local DB")
            {
                _errorProvider.SetError(_severTextBox, LocalHelper.GetLocalString("#DatabaseConfig/NeedToSetServer"));
                error = true;
            }

            if (String.IsNullOrEmpty(_bdTextBox.Text))
            {
                _errorProvider.SetError(_bdTextBox, LocalHelper.GetLocalString("#DatabaseConfig/NeedToSetDatabaseName"));
                error = true;
            }

            if (!error)
            {
                if (_provider == "SQLite")
                {
                    string warning = LocalHelper.GetLocalString("#DatabaseConfig/NetworkWarning");
                    // A SQLite path that starts with a backslash asks for confirmation; answering
                    // No returns and leaves the dialog open.
                    if (_bdTextBox.Text.StartsWith("\\") &&
                        UiServices.Current.Dialogs.Show(warning, LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo, UiMessageIcon.Warning, null) == UiDialogResult.No)
                        return;
                    // The suffix check ignores case: "data" becomes "data.sqlite", while
                    // "data.SQLite" stays as it is.
                    if (!_bdTextBox.Text.ToLower().EndsWith(".sqlite"))
                        _bdTextBox.Text += ".sqlite";
                }

                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void ProviderComboBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            _provider = _providerComboBox.Text;

            // Keeps the database name in step with the provider: switching to SQLite turns "data"
            // into "data.sqlite", and switching away turns "data.sqlite" back into "data".
            if (_provider == "SQLite")
            {
                if (!_bdTextBox.Text.ToLower().EndsWith(".sqlite"))
                    _bdTextBox.Text += ".sqlite";
            }
            else if (_bdTextBox.Text.ToLower().EndsWith(".sqlite"))
            {
                _bdTextBox.Text = _bdTextBox.Text.Substring(0, _bdTextBox.Text.Length - ".sqlite".Length);
            }

            // The install prompt only appears when LocalDB was not found at construction. All
            // controls stay disabled until the download-and-install callback re-enables them.
            if (_provider == "Local DB" && !_localDbInstalled)
            {
                string warning = LocalHelper.GetLocalString("#DatabaseConfig/LocalDBWarning");
                if (UiServices.Current.Dialogs.Show(warning, LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo) == UiDialogResult.Yes)
                {
                    string fileName = Environment.Is64BitOperatingSystem ? "SqlLocalDB64.msi" : "SqlLocalDB32.msi";
                    _disablePanel.Enabled = false;
                    MSSQLUtils.DownloadAndInstall(this, "https://download.vendor.example/" + fileName, fileName, () =>
                    {
                        _disablePanel.Enabled = true;
                    });
                }
            }

            // The instance search runs only when the server box is empty. It runs on a thread-pool
            // task while the dialog is disabled behind a progress indicator.
            if (_provider == "MS SQL" && string.IsNullOrEmpty(_severTextBox.Text))
            {
                List<string> servers = null;
                _disablePanel.Enabled = false;
                Progress progress = new Progress();
                Progress.Show(progress, this);
                Progress.SetStatus(progress, LocalHelper.GetLocalString("#DatabaseConfig/FindMSSQL"), 0, 0);
                Task.Run(() =>
                {
                    servers = MSSQLUtils.EnumerateSQLInstances();
                    // BeginInvoke moves the result back to the UI thread, because the controls
                    // below may only be touched from the thread that created them.
                    BeginInvoke(new Action(() =>
                    {
                        Progress.Hide(progress, this);
                        progress.Dispose();
                        _disablePanel.Enabled = true;
                        // Fills only boxes that are still empty. When the search finds no server,
                        // the default becomes this machine's name plus "\SQLEXPRESS".
                        if (String.IsNullOrEmpty(_severTextBox.Text))
                            _severTextBox.Text = servers.FirstOrDefault() ?? Environment.MachineName + "\\SQLEXPRESS";
                        if (String.IsNullOrEmpty(_userTextBox.Text))
                            _userTextBox.Text = "sa";
                        // An empty search result also offers to download and install a server, and
                        // all controls stay disabled until that finishes.
                        if (servers.Count == 0)
                        {
                            string warning = LocalHelper.GetLocalString("#DatabaseConfig/MSSQLWarning");
                            if (UiServices.Current.Dialogs.Show(warning, LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo) == UiDialogResult.Yes)
                            {
                                _disablePanel.Enabled = false;
                                MSSQLUtils.DownloadAndInstall(this, "https://download.vendor.example/MSSQLInstaller.exe", "MSSQLInstaller.exe", () =>
                                {
                                    _disablePanel.Enabled = true;
                                });
                            }
                        }
                    }));
                });
            }

            // Fills the defaults at once, with no search, and only into empty boxes, so typed
            // values are kept.
            if (_provider == "PostgreSQL")
            {
                if (String.IsNullOrEmpty(_severTextBox.Text))
                    _severTextBox.Text = Environment.MachineName;
                if (String.IsNullOrEmpty(_userTextBox.Text))
                    _userTextBox.Text = "postgres";
            }
        }

        private void AdvLinkLabelClick(object sender, EventArgs e)
        {
            // Only sets the flag; the idle handler then swaps the link for the checkbox.
            _showAdvanced = true;
        }

        /// <summary>
        /// Owns the error provider and the command manager, so Dispose releases them through this
        /// container.
        /// </summary>
        private IContainer components;
        private Label label1;
        private TextBox _nameTextBox;
        private TextBox _severTextBox;
        private Label label3;
        private TextBox _bdTextBox;
        private Label label4;
        private TextBox _userTextBox;
        private Label label5;
        private TextBox _passwordTextBox;
        private Label label6;
        private Button _okButton;
        private Button _cancelButton;
        private ErrorProvider _errorProvider;
        private TabControl _tabControl;
        private TabPage tabPage1;
        private Label label7;
        private ComboBox _providerComboBox;
        private CheckBox _useLogDatabaseCheckBox;
        private TabPage tabPage3;
        private DevicesConfigControl _devicesControl;
        private Panel panel1;
        private Panel _serverPanel;
        private Panel panel2;
        private CommandManager _commandManager;
        private TabPage tabPage2;
        private Prisanix.UI.WinForms.GridView.GridView _gridView;
        private ToolStrip _toolBar;
        private ToolStripSplitButton _addButton;
        private ToolStripMenuItem _addSubDirsMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSplitButton _delButton;
        private ToolStripMenuItem _delAllMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton _upButton;
        private ToolStripButton _downButton;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripButton _selectAllButton;
        private ToolStripButton _deselectAllButton;
        private LinkLabel _advLinkLabel;
        /// <summary>
        /// Holds every visible control, so disabling it blocks all input while a background search
        /// or install runs, without disabling the form itself.
        /// </summary>
        private Panel _disablePanel;

        /// <summary>
        /// The disposing check matters: when called from the finalizer, the managed components must
        /// not be touched.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree. The "#..." texts are localization keys that
        /// LocalHelper.LocalizeForm replaces after this call, so the constructor must run it
        /// afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ServerConfigForm));
            label1 = new Label();
            _nameTextBox = new TextBox();
            _severTextBox = new TextBox();
            label3 = new Label();
            _bdTextBox = new TextBox();
            label4 = new Label();
            _userTextBox = new TextBox();
            label5 = new Label();
            _passwordTextBox = new TextBox();
            label6 = new Label();
            _okButton = new Button();
            _cancelButton = new Button();
            _errorProvider = new ErrorProvider(components);
            _tabControl = new TabControl();
            tabPage1 = new TabPage();
            panel1 = new Panel();
            _serverPanel = new Panel();
            _advLinkLabel = new LinkLabel();
            _useLogDatabaseCheckBox = new CheckBox();
            panel2 = new Panel();
            _providerComboBox = new ComboBox();
            label7 = new Label();
            tabPage3 = new TabPage();
            _devicesControl = new DevicesConfigControl();
            tabPage2 = new TabPage();
            _gridView = new Prisanix.UI.WinForms.GridView.GridView();
            _toolBar = new ToolStrip();
            _addButton = new ToolStripSplitButton();
            _addSubDirsMenuItem = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            _delButton = new ToolStripSplitButton();
            _delAllMenuItem = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            _upButton = new ToolStripButton();
            _downButton = new ToolStripButton();
            toolStripSeparator4 = new ToolStripSeparator();
            _selectAllButton = new ToolStripButton();
            _deselectAllButton = new ToolStripButton();
            _commandManager = new CommandManager(components);
            _disablePanel = new Panel();
            ((ISupportInitialize)_errorProvider).BeginInit();
            _tabControl.SuspendLayout();
            tabPage1.SuspendLayout();
            panel1.SuspendLayout();
            _serverPanel.SuspendLayout();
            panel2.SuspendLayout();
            tabPage3.SuspendLayout();
            tabPage2.SuspendLayout();
            _toolBar.SuspendLayout();
            _disablePanel.SuspendLayout();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(5, 68);
            label1.Margin = new Padding(5, 0, 5, 0);
            label1.Name = "label1";
            label1.Size = new Size(75, 25);
            label1.TabIndex = 0;
            label1.Text = "#Name";
            // 
            // _nameTextBox
            // 
            _nameTextBox.Location = new Point(250, 63);
            _nameTextBox.Margin = new Padding(5, 5, 5, 5);
            _nameTextBox.Name = "_nameTextBox";
            _nameTextBox.Size = new Size(501, 29);
            _nameTextBox.TabIndex = 1;
            // 
            // _severTextBox
            // 
            _severTextBox.AutoCompleteCustomSource.AddRange(new string[] { "LOCALHOST", "LOCALHOST\\SQLEXPRESS" });
            _severTextBox.AutoCompleteMode = AutoCompleteMode.Suggest;
            _severTextBox.Location = new Point(250, 10);
            _severTextBox.Margin = new Padding(5, 5, 5, 5);
            _severTextBox.Name = "_severTextBox";
            _severTextBox.Size = new Size(501, 29);
            _severTextBox.TabIndex = 4;
            _severTextBox.Text = "localhost";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(5, 16);
            label3.Margin = new Padding(5, 0, 5, 0);
            label3.Name = "label3";
            label3.Size = new Size(228, 25);
            label3.TabIndex = 4;
            label3.Text = "#DatabaseConfig/Server";
            // 
            // _bdTextBox
            // 
            _bdTextBox.Location = new Point(250, 108);
            _bdTextBox.Margin = new Padding(5, 5, 5, 5);
            _bdTextBox.Name = "_bdTextBox";
            _bdTextBox.Size = new Size(501, 29);
            _bdTextBox.TabIndex = 5;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(5, 114);
            label4.Margin = new Padding(5, 0, 5, 0);
            label4.Name = "label4";
            label4.Size = new Size(107, 25);
            label4.TabIndex = 6;
            label4.Text = "#Database";
            // 
            // _userTextBox
            // 
            _userTextBox.Location = new Point(250, 56);
            _userTextBox.Margin = new Padding(5, 5, 5, 5);
            _userTextBox.Name = "_userTextBox";
            _userTextBox.Size = new Size(501, 29);
            _userTextBox.TabIndex = 6;
            _userTextBox.Text = "sa";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(5, 61);
            label5.Margin = new Padding(5, 0, 5, 0);
            label5.Name = "label5";
            label5.Size = new Size(64, 25);
            label5.TabIndex = 8;
            label5.Text = "#User";
            // 
            // _passwordTextBox
            // 
            _passwordTextBox.Location = new Point(250, 102);
            _passwordTextBox.Margin = new Padding(5, 5, 5, 5);
            _passwordTextBox.Name = "_passwordTextBox";
            _passwordTextBox.Size = new Size(501, 29);
            _passwordTextBox.TabIndex = 7;
            _passwordTextBox.UseSystemPasswordChar = true;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(5, 107);
            label6.Margin = new Padding(5, 0, 5, 0);
            label6.Name = "label6";
            label6.Size = new Size(109, 25);
            label6.TabIndex = 10;
            label6.Text = "#Password";
            // 
            // _okButton
            // 
            _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _okButton.Location = new Point(527, 564);
            _okButton.Margin = new Padding(5, 5, 5, 5);
            _okButton.Name = "_okButton";
            _okButton.Size = new Size(175, 52);
            _okButton.TabIndex = 1;
            _okButton.Text = "#Ok";
            _okButton.UseVisualStyleBackColor = true;
            _okButton.Click += OkButtonClick;
            // 
            // _cancelButton
            // 
            _cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new Point(712, 564);
            _cancelButton.Margin = new Padding(5, 5, 5, 5);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new Size(131, 52);
            _cancelButton.TabIndex = 2;
            _cancelButton.Text = "#Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // _errorProvider
            // 
            _errorProvider.ContainerControl = this;
            // 
            // _tabControl
            // 
            _tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _tabControl.Controls.Add(tabPage1);
            _tabControl.Controls.Add(tabPage3);
            _tabControl.Controls.Add(tabPage2);
            _tabControl.ItemSize = new Size(154, 25);
            _tabControl.Location = new Point(21, 21);
            _tabControl.Margin = new Padding(5, 5, 5, 5);
            _tabControl.Name = "_tabControl";
            _tabControl.SelectedIndex = 0;
            _tabControl.Size = new Size(822, 516);
            _tabControl.TabIndex = 0;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(panel1);
            tabPage1.Location = new Point(4, 29);
            tabPage1.Margin = new Padding(5, 5, 5, 5);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(5, 5, 5, 5);
            tabPage1.Size = new Size(814, 483);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "#DatabaseConfig/Connection";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel1.Controls.Add(_serverPanel);
            panel1.Controls.Add(panel2);
            panel1.Location = new Point(14, 16);
            panel1.Margin = new Padding(5, 5, 5, 5);
            panel1.Name = "panel1";
            panel1.Size = new Size(786, 432);
            panel1.TabIndex = 16;
            // 
            // _serverPanel
            // 
            _serverPanel.Controls.Add(_advLinkLabel);
            _serverPanel.Controls.Add(_useLogDatabaseCheckBox);
            _serverPanel.Controls.Add(label3);
            _serverPanel.Controls.Add(_passwordTextBox);
            _serverPanel.Controls.Add(_severTextBox);
            _serverPanel.Controls.Add(label6);
            _serverPanel.Controls.Add(label5);
            _serverPanel.Controls.Add(_userTextBox);
            _serverPanel.Dock = DockStyle.Top;
            _serverPanel.Location = new Point(0, 159);
            _serverPanel.Margin = new Padding(5, 5, 5, 5);
            _serverPanel.Name = "_serverPanel";
            _serverPanel.Size = new Size(786, 250);
            _serverPanel.TabIndex = 3;
            _serverPanel.Visible = false;
            // 
            // _advLinkLabel
            // 
            _advLinkLabel.AutoSize = true;
            _advLinkLabel.Location = new Point(245, 156);
            _advLinkLabel.Margin = new Padding(5, 0, 5, 0);
            _advLinkLabel.Name = "_advLinkLabel";
            _advLinkLabel.Size = new Size(259, 25);
            _advLinkLabel.TabIndex = 16;
            _advLinkLabel.TabStop = true;
            _advLinkLabel.Text = "#DatabaseConfig/Advanced";
            _advLinkLabel.Click += AdvLinkLabelClick;
            // 
            // _useLogDatabaseCheckBox
            // 
            _useLogDatabaseCheckBox.AutoSize = true;
            _useLogDatabaseCheckBox.Location = new Point(250, 154);
            _useLogDatabaseCheckBox.Margin = new Padding(5, 5, 5, 5);
            _useLogDatabaseCheckBox.Name = "_useLogDatabaseCheckBox";
            _useLogDatabaseCheckBox.Size = new Size(348, 29);
            _useLogDatabaseCheckBox.TabIndex = 14;
            _useLogDatabaseCheckBox.Text = "#DatabaseConfig/UseLogDatabase";
            _useLogDatabaseCheckBox.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            panel2.Controls.Add(_bdTextBox);
            panel2.Controls.Add(label4);
            panel2.Controls.Add(_nameTextBox);
            panel2.Controls.Add(label1);
            panel2.Controls.Add(_providerComboBox);
            panel2.Controls.Add(label7);
            panel2.Dock = DockStyle.Top;
            panel2.Location = new Point(0, 0);
            panel2.Margin = new Padding(5, 5, 5, 5);
            panel2.Name = "panel2";
            panel2.Size = new Size(786, 159);
            panel2.TabIndex = 1;
            // 
            // _providerComboBox
            // 
            _providerComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _providerComboBox.FormattingEnabled = true;
            _providerComboBox.Location = new Point(250, 16);
            _providerComboBox.Margin = new Padding(5, 5, 5, 5);
            _providerComboBox.Name = "_providerComboBox";
            _providerComboBox.Size = new Size(501, 32);
            _providerComboBox.TabIndex = 0;
            _providerComboBox.SelectedIndexChanged += ProviderComboBoxSelectedIndexChanged;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(5, 21);
            label7.Margin = new Padding(5, 0, 5, 0);
            label7.Name = "label7";
            label7.Size = new Size(299, 25);
            label7.TabIndex = 13;
            label7.Text = "#DatabaseConfig/DatabaseType";
            // 
            // tabPage3
            // 
            tabPage3.Controls.Add(_devicesControl);
            tabPage3.Location = new Point(4, 29);
            tabPage3.Margin = new Padding(5, 5, 5, 5);
            tabPage3.Name = "tabPage3";
            tabPage3.Padding = new Padding(5, 5, 5, 5);
            tabPage3.Size = new Size(814, 483);
            tabPage3.TabIndex = 2;
            tabPage3.Text = "#DatabaseConfig/Devices";
            tabPage3.UseVisualStyleBackColor = true;
            // 
            // _devicesControl
            // 
            _devicesControl.AutoSize = true;
            _devicesControl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _devicesControl.BackColor = Color.Transparent;
            _devicesControl.Dock = DockStyle.Fill;
            _devicesControl.Location = new Point(5, 5);
            _devicesControl.Margin = new Padding(9, 9, 9, 9);
            _devicesControl.Name = "_devicesControl";
            _devicesControl.Size = new Size(804, 473);
            _devicesControl.TabIndex = 0;
            // 
            // tabPage2
            // 
            tabPage2.Controls.Add(_gridView);
            tabPage2.Controls.Add(_toolBar);
            tabPage2.Location = new Point(4, 29);
            tabPage2.Margin = new Padding(5, 5, 5, 5);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new Padding(5, 5, 5, 5);
            tabPage2.Size = new Size(814, 483);
            tabPage2.TabIndex = 3;
            tabPage2.Text = "#DatabaseConfig/ConfigFolders";
            tabPage2.UseVisualStyleBackColor = true;
            // 
            // _gridView
            // 
            _gridView.AllowAutoColumns = false;
            _gridView.AllowColumnsHide = false;
            _gridView.AllowDelete = false;
            _gridView.AllowMultiSelect = false;
            _gridView.BorderStyle = BorderStyle.FixedSingle;
            _gridView.CustomSort = false;
            _gridView.DataSource = null;
            _gridView.Dock = DockStyle.Fill;
            _gridView.Location = new Point(5, 45);
            _gridView.Margin = new Padding(10, 10, 10, 10);
            _gridView.Name = "_gridView";
            _gridView.ParamForState = null;
            _gridView.ReadOnly = false;
            _gridView.RowBackgroundColorField = null;
            _gridView.SelectedColumn = -1;
            _gridView.SelectedRow = 0;
            _gridView.SelectedRowItem = null;
            _gridView.Selector = null;
            _gridView.ShowFooter = false;
            _gridView.ShowHeader = true;
            _gridView.Size = new Size(804, 433);
            _gridView.TabIndex = 17;
            // 
            // _toolBar
            // 
            _toolBar.GripStyle = ToolStripGripStyle.Hidden;
            _toolBar.ImageScalingSize = new Size(28, 28);
            _toolBar.Items.AddRange(new ToolStripItem[] { _addButton, toolStripSeparator2, _delButton, toolStripSeparator3, _upButton, _downButton, toolStripSeparator4, _selectAllButton, _deselectAllButton });
            _toolBar.Location = new Point(5, 5);
            _toolBar.Name = "_toolBar";
            _toolBar.Padding = new Padding(0, 0, 4, 0);
            _toolBar.RenderMode = ToolStripRenderMode.System;
            _toolBar.Size = new Size(804, 40);
            _toolBar.TabIndex = 16;
            // 
            // _addButton
            // 
            _addButton.DropDownButtonWidth = 18;
            _addButton.DropDownItems.AddRange(new ToolStripItem[] { _addSubDirsMenuItem });
            _addButton.Image = Resources.add;
            _addButton.ImageTransparentColor = Color.Magenta;
            _addButton.Name = "_addButton";
            _addButton.Size = new Size(114, 34);
            _addButton.Text = "#Add";
            // 
            // _addSubDirsMenuItem
            // 
            _addSubDirsMenuItem.Name = "_addSubDirsMenuItem";
            _addSubDirsMenuItem.Size = new Size(438, 40);
            _addSubDirsMenuItem.Text = "#DatabaseConfig/AddSubFolders";
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(6, 40);
            // 
            // _delButton
            // 
            _delButton.DropDownButtonWidth = 18;
            _delButton.DropDownItems.AddRange(new ToolStripItem[] { _delAllMenuItem });
            _delButton.Image = Resources.delete;
            _delButton.ImageTransparentColor = Color.Magenta;
            _delButton.Name = "_delButton";
            _delButton.Size = new Size(136, 34);
            _delButton.Text = "#Delete";
            // 
            // _delAllMenuItem
            // 
            _delAllMenuItem.Name = "_delAllMenuItem";
            _delAllMenuItem.Size = new Size(383, 40);
            _delAllMenuItem.Text = "#DatabaseConfig/DeleteAll";
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(6, 40);
            // 
            // _upButton
            // 
            _upButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _upButton.Image = Resources.arrow_up;
            _upButton.ImageTransparentColor = Color.Magenta;
            _upButton.Name = "_upButton";
            _upButton.Size = new Size(40, 34);
            // 
            // _downButton
            // 
            _downButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _downButton.Image = Resources.arrow_down;
            _downButton.ImageTransparentColor = Color.Magenta;
            _downButton.Name = "_downButton";
            _downButton.Size = new Size(40, 34);
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(6, 40);
            // 
            // _selectAllButton
            // 
            _selectAllButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _selectAllButton.Image = Resources.select_all;
            _selectAllButton.ImageTransparentColor = Color.Magenta;
            _selectAllButton.Name = "_selectAllButton";
            _selectAllButton.Size = new Size(40, 34);
            _selectAllButton.Text = "#SelectAll";
            // 
            // _deselectAllButton
            // 
            _deselectAllButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _deselectAllButton.Image = Resources.select_none;
            _deselectAllButton.ImageTransparentColor = Color.Magenta;
            _deselectAllButton.Name = "_deselectAllButton";
            _deselectAllButton.Size = new Size(40, 34);
            _deselectAllButton.Text = "#DeselectAll";
            // 
            // _disablePanel
            // 
            _disablePanel.Controls.Add(_tabControl);
            _disablePanel.Controls.Add(_okButton);
            _disablePanel.Controls.Add(_cancelButton);
            _disablePanel.Dock = DockStyle.Fill;
            _disablePanel.Location = new Point(0, 0);
            _disablePanel.Margin = new Padding(5, 5, 5, 5);
            _disablePanel.Name = "_disablePanel";
            _disablePanel.Size = new Size(864, 637);
            _disablePanel.TabIndex = 3;
            // 
            // ServerConfigForm
            // 
            AcceptButton = _okButton;
            AutoScaleDimensions = new SizeF(168F, 168F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            CancelButton = _cancelButton;
            ClientSize = new Size(864, 637);
            Controls.Add(_disablePanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(5, 5, 5, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ServerConfigForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "#DatabaseConfig/Title";
            ((ISupportInitialize)_errorProvider).EndInit();
            _tabControl.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            panel1.ResumeLayout(false);
            _serverPanel.ResumeLayout(false);
            _serverPanel.PerformLayout();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            tabPage3.ResumeLayout(false);
            tabPage3.PerformLayout();
            tabPage2.ResumeLayout(false);
            tabPage2.PerformLayout();
            _toolBar.ResumeLayout(false);
            _toolBar.PerformLayout();
            _disablePanel.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Mutable row model for the grid, copied from and to WorkFolder objects by the Config
        /// setter and getter.
        /// </summary>
        private class ConfigItem
        {
            public bool Use { get; set; }
            public bool AfterModules { get; set; }
            public string Path { get; set; }
        }
    }
}

/*
 * Shows a dialog listing saved connection configurations, either server or client according to
 * ConfigType, and lets the user add, edit, delete, reorder and pick one. Init reads the list from
 * an XML settings file and binds it to the grid. Every change is written straight back through
 * SaveConfigs. The toolbar and dialog buttons are driven by CommandManager, with each action
 * paired with its enable test. Choosing a row raises OnOk while the dialog stays locked behind a
 * progress indicator, and the owner calls ClearProgress to unlock it.
 */
namespace Prisanix.UI.WinForms.Controls.Forms
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml;

    using Prisanix.Core;
    using Prisanix.UI.Abstractions;
    using Prisanix.UI.Abstractions.Settings;
    using Prisanix.UI.WinForms.Controls.Commands;
    using Prisanix.UI.WinForms.Controls.Localization;
    using Prisanix.UI.WinForms.Controls.Properties;
    using Prisanix.UI.WinForms.GridView;

    public class SelectForm : Form
    {
        /// <summary>
        /// Created anew on each Ok and passed to Progress.Hide by ClearProgress.
        /// </summary>
        private Progress _progress;
        private IContainer components;
        private GridView _gridView;
        private Button _okButton;
        private Button _cancelButton;
        private CommandManager _commandManager;
        private ToolStrip _toolBar;
        private ToolStripButton _addButton;
        private ToolStripButton _editButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton _delButton;
        private ToolStripSeparator toolStripSeparator2;
        private Panel panel1;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton _upButton;
        private ToolStripButton _downButton;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripButton _helpButton;

        public SelectForm()
        {
            this.InitializeComponent();

            // Set after InitializeComponent so these values override the designer's ReadOnly=false
            // and ShowHeader=true.
            this._gridView.ReadOnly = true;
            this._gridView.ShowHeader = false;

            // Each command pairs an enable test with its action and the button that triggers it;
            // the Cancel and help commands are given no enable test.
            this._commandManager.Commands.Add(new Command(this.AddUpdate, this.Add, this._addButton));
            this._commandManager.Commands.Add(new Command(this.DeleteUpdate, this.Delete, this._delButton));
            this._commandManager.Commands.Add(new Command(this.EditUpdate, this.Edit, this._editButton));
            this._commandManager.Commands.Add(new Command(this.OkUpdate, this.Ok, this._okButton));
            this._commandManager.Commands.Add(new Command(this.CancelClick, this._cancelButton));
            this._commandManager.Commands.Add(new Command(this.UpUpdate, this.UpClick, this._upButton));
            this._commandManager.Commands.Add(new Command(this.DownUpdate, this.DownClick, this._downButton));
            this._commandManager.Commands.Add(new Command(() => LinkHelper.OpenUrl("https://docs.product.example/install/add-database"), this._helpButton));

            LocalHelper.LocalizeForm(this);
            DpiHelper.AdjustForm(this, false, false);
        }

        /// <summary>
        /// Backing list for the grid; its order is the order written to the settings file and the
        /// index kept in LastConfigIndex.
        /// </summary>
        private List<BaseConfig> _configs = new List<BaseConfig>();

        /// <summary>
        /// ToArray returns a new array, so callers cannot reorder or remove entries of the list
        /// itself.
        /// </summary>
        public BaseConfig[] Configs => this._configs.ToArray();

        /// <summary>
        /// Must run once after ConfigType is set, because the file name depends on it; a second
        /// call would add the two columns and the double-click handler again.
        /// </summary>
        public void Init()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Configs />");
            var configsFileName = this.GetConfigsFileName();
            // A missing or unreadable file leaves an empty Configs root, so the dialog opens with
            // no rows instead of failing.
            if (File.Exists(configsFileName))
            {
                try
                {
                    doc.Load(configsFileName);
                }
                catch (Exception)
                {
                    doc.LoadXml("<Configs />");
                }
            }

            this._configs = ParametrizedObject.ParseDoc<BaseConfig>(doc).ToList();

            this._gridView.Columns.Add(new TextColumn { FieldName = "Name", HeaderText = "Name" });
            this._gridView.Columns.Add(new TextColumn { FieldName = "Provider", HeaderText = "Provider", Width = 130 });
            this._gridView.DataSource = this._configs;
            
            // Only the upper bound is checked: with 3 configs, a stored index of 5 leaves the
            // designer's default SelectedRow of 0 in place.
            if (LocalUserParameter.Instance.LastConfigIndex < this._configs.Count)
            {
                this._gridView.SelectedRow = LocalUserParameter.Instance.LastConfigIndex;
            }

            this._gridView.MouseDoubleClick += this.GridViewOnMouseDoubleClick;
        }

        private void GridViewOnMouseDoubleClick(object sender, MouseEventArgs mouseEventArgs)
        {
            this.Ok();
        }

        /// <summary>
        /// Resolution order: a settingPath command-line argument wins, then Client.setting or
        /// Server.setting beside the executing assembly if it exists, otherwise the same name under
        /// the application's folder in the roaming ApplicationData directory.
        /// </summary>
        private string GetConfigsFileName()
        {
            var settingName = Utils.GetCommandLineArgument("settingPath");
            if (settingName != null)
            {
                return settingName;
            }

            var settingPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Client.setting");
            if (this.ConfigType == typeof(ServerConfig))
            {
                settingPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Server.setting");
            }

            if (File.Exists(settingPath))
            {
                return settingPath;
            }

            var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ApplicationBootstrap.GetApplicationName());
            return Path.Combine(appDataFolder, (this.ConfigType == typeof(ServerConfig) ? "Server" : "Client") + ".setting");
        }

        /// <summary>
        /// Rebuilds the whole document from _configs and overwrites the file. Any failure,
        /// including File.Create throwing, is logged and reported, and the in-memory list keeps the
        /// change.
        /// </summary>
        private void SaveConfigs()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<Configs />");
                foreach (var config in this._configs)
                {
                    ParametrizedObject.WriteTree(config, doc.DocumentElement);
                }

                using (var fs = File.Create(this.GetConfigsFileName()))
                {
                    doc.Save(fs);
                }
            }
            catch (Exception e)
            {
                ApplicationBootstrap.LogErrorToWindows(e);
                UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#SelectDatabase/SaveError"));
            }
        }


        private bool OkUpdate()
        {
            // The range check rejects a negative SelectedRow and a stale one after deletions.
            return this._configs.Count > 0 && 0 <= this._gridView.SelectedRow && this._gridView.SelectedRow < this._configs.Count;
        }

        private void Ok()
        {
            try
            {
                if (0 <= this._gridView.SelectedRow && this._gridView.SelectedRow < this._configs.Count)
                {
                    // Remembers the chosen position so the next Init preselects it.
                    LocalUserParameter.Instance.LastConfigIndex = this._gridView.SelectedRow;
                    LocalUserParameter.Instance.Save();

				    // Controls[0] is panel1, the only control added to the form, so this locks the
				    // whole dialog while the connection is checked. It stays locked until the
				    // owner calls ClearProgress or an OnOk handler throws.
				    this.Controls[0].Enabled = false;
                    this._progress = new Progress();
                    Progress.Show(this._progress, this);
                    Progress.SetStatus(this._progress, LocalHelper.GetLocalString("#SelectDatabase/CheckConnection"), 0, 0);
                    // Pumps pending messages so the progress window paints before OnOk runs on
                    // this thread.
                    Application.DoEvents();

                    this.OnOk?.Invoke();
				                               }
            }
            catch (Exception e)
            {
                // A disabled panel means the failure happened after locking, so the progress is
                // hidden and the dialog unlocked before the error text is shown.
                if (!this.Controls[0].Enabled)
                {
                    this.ClearProgress();
                }

                UiServices.Current.Dialogs.ShowError(e.ToString());
            }
        }

        /// <summary>
        /// Owner-side counterpart of Ok: hides the progress started there and re-enables the panel.
        /// </summary>
        public void ClearProgress()
        {
            Progress.Hide(this._progress, this);
            this.Controls[0].Enabled = true;
        }

        /// <summary>
        /// Raised from Ok with the selection already stored; SelectedConfig gives the chosen entry.
        /// </summary>
        public event Action OnOk;

        private void CancelClick()
        {
            this.Close();
        }

        private bool DeleteUpdate()
        {
            return this._configs.Count > 0;
        }

        /// <summary>
        /// DeleteUpdate only checks that the list is non-empty, so the row range is checked here
        /// before asking for confirmation.
        /// </summary>
        private void Delete()
        {
            var st = LocalHelper.GetLocalString("#SelectDatabase/DeleteConnection");
            if (0 <= this._gridView.SelectedRow && this._gridView.SelectedRow < this._configs.Count
                && UiServices.Current.Dialogs.Confirm(st, LocalHelper.GetLocalString("#Delete")))
            {
                this._configs.RemoveAt(this._gridView.SelectedRow);
                // The selection index is left unchanged, so the next row moves up into it.
                this._gridView.RefreshStates();
                this.SaveConfigs();
            }
        }


        private bool EditUpdate()
        {
            return this._configs.Count > 0 && 0 <= this._gridView.SelectedRow && this._gridView.SelectedRow < this._configs.Count;
        }

        /// <summary>
        /// The stored object is handed to the edit form, and the form's Config is written back at
        /// the same index only on OK.
        /// </summary>
        private void Edit()
        {
            if (EditUpdate())
            {
                if (this._configs[this._gridView.SelectedRow] is ServerConfig serverConfig)
                {
                    using (var configForm = new ServerConfigForm
                    {
                        Config = serverConfig
                    })
                    {
                        if (configForm.ShowDialog() == DialogResult.OK)
                        {
                            this._configs[this._gridView.SelectedRow] = configForm.Config;
                            this._gridView.RefreshStates();
                            this.SaveConfigs();
                        }
                    }
                }

                if (this._configs[this._gridView.SelectedRow] is ClientConfig clientConfig)
                {
                    using (var form = new ClientConfigForm
                    {
                        Config = clientConfig
                    })
                    {
                        if (form.ShowDialog() == DialogResult.OK)
                        {
                            this._configs[this._gridView.SelectedRow] = form.Config;
                            this._gridView.RefreshStates();
                            this.SaveConfigs();
                        }
                    }
                }
            }
        }

        private bool AddUpdate()
        {
            return true;
        }

        /// <summary>
        /// For servers, a selected row is cloned as a template and its database name gets a
        /// numbered suffix; with nothing selected, SQLite defaults are used. For clients, the
        /// selected row is cloned if any, otherwise the form's own default is kept.
        /// </summary>
        private void Add()
        {
            if (this.ConfigType == typeof(ServerConfig))
            {
                using (var form = new ServerConfigForm())
                {
                    var config = new ServerConfig();

                    if (0 <= this._gridView.SelectedRow && this._gridView.SelectedRow < this._configs.Count)
                    {
                        config = (ServerConfig)this._configs[this._gridView.SelectedRow].Clone();

                        // Double dots are masked first so they are not split on. The part before
                        // the extension is chosen, or the only part when there is no dot.
                        var mask = config.Database.Replace("..", "{dotes}").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                        var lastPart = mask.Length == 1 ? mask[0] : mask[mask.Length - 2];
                        var j = string.Empty;

                        // Collects the trailing digits of that part: "PrisanixDb2" gives j = "2".
                        foreach (var c in lastPart.Reverse())
                        {
                            if (!char.IsDigit(c))
                            {
                                break;
                            }

                            j = c.ToString() + j;
                        }

                        var n = 0;
                        if (j != string.Empty)
                        {
                            n = int.Parse(j);
                        }

                        // Example: "PrisanixDb2.sqlite" gives n = 3 and "PrisanixDb3.sqlite".
                        // "main" has no digits, so n = 1 and it becomes "main1". "a..b.db" becomes
                        // "a..b1.db" once the mask is restored.
                        ++n;
                        var newPart = string.Empty;
                        if (j == string.Empty)
                        {
                            newPart = lastPart + n;
                        }
                        else
                        {
                            newPart = lastPart.Replace(j, n.ToString());
                        }

                        config.Database = string.Join(".", mask.Select(p => p == lastPart ? newPart : p).ToArray()).Replace("{dotes}", "..");
                    }
                    else
                    {
                        config.Configs = Path.Combine("..", "Config");
                        config.Database = "PrisanixDb.sqlite";
                        config.Provider = "SQLite";
                        config.Name = LocalHelper.GetLocalString("#SelectDatabase/NewConnection");
                    }

                    form.Config = config;

                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        this._configs.Add(form.Config);
                        // Selects the newly appended row so a further Add clones it and continues
                        // the numbering.
                        this._gridView.SelectedRow = this._configs.Count - 1;
                        this._gridView.RefreshStates();
                        this.SaveConfigs();
                    }
                }
            }

            if (this.ConfigType == typeof(ClientConfig))
            {
                using (var form = new ClientConfigForm())
                {
                    if (0 <= this._gridView.SelectedRow && this._gridView.SelectedRow < this._configs.Count)
                    {
                        var config = (ClientConfig)this._configs[this._gridView.SelectedRow].Clone();
                        form.Config = config;
                    }

                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        this._configs.Add(form.Config);
                        this._gridView.RefreshStates();
                        this.SaveConfigs();
                    }
                }
            }
        }

        private bool UpUpdate()
        {
            // The first row cannot move up, so SelectedRow must be above 0.
            return this._configs.Count > 0 && 0 < this._gridView.SelectedRow && this._gridView.SelectedRow < this._configs.Count;
        }

        private void UpClick()
        {
            if (this.UpUpdate())
            {
                // Example: [A,B,C] with row 2 selected gives [A,C,B] and row 1. The file is saved
                // before the selection follows the moved item.
                var cfg = this._configs[this._gridView.SelectedRow];
                this._configs.Remove(cfg);
                this._configs.Insert(this._gridView.SelectedRow - 1, cfg);

                this.SaveConfigs();
                this._gridView.SelectedRow = this._gridView.SelectedRow - 1;
                this._gridView.RefreshStates();
            }
        }

        private bool DownUpdate()
        {
            // The last row cannot move down, so SelectedRow must be below Count - 1.
            return this._configs.Count > 0 && 0 <= this._gridView.SelectedRow && this._gridView.SelectedRow < this._configs.Count - 1;
        }

        private void DownClick()
        {
            if (this.DownUpdate())
            {
                var cfg = this._configs[this._gridView.SelectedRow];
                this._configs.Remove(cfg);
                this._configs.Insert(this._gridView.SelectedRow + 1, cfg);

                this.SaveConfigs();
                this._gridView.SelectedRow = this._gridView.SelectedRow + 1;
                this._gridView.RefreshStates();
            }
        }

        public BaseConfig SelectedConfig
        {
            get
            {
                // Returns null when nothing is selected.
                if (this._gridView.SelectedRow < 0)
                {
                    return null;
                }

                return this._configs[this._gridView.SelectedRow];
            }
        }

        /// <summary>
        /// Must be typeof(ServerConfig) or typeof(ClientConfig) for Add to do anything, and it
        /// picks the Server or Client settings file.
        /// </summary>
        public Type ConfigType { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }


        /// <summary>
        /// Builds the layout. panel1 is the form's only child and holds the grid, toolbar and both
        /// buttons. AcceptButton and CancelButton map Enter and Esc to OK and Cancel. Text values
        /// starting with "#" are keys of the same kind that GetLocalString takes elsewhere in this
        /// class.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectForm));
            this._okButton = new System.Windows.Forms.Button();
            this._cancelButton = new System.Windows.Forms.Button();
            this._toolBar = new System.Windows.Forms.ToolStrip();
            this._addButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this._editButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this._delButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this._upButton = new System.Windows.Forms.ToolStripButton();
            this._downButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this._helpButton = new System.Windows.Forms.ToolStripButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this._gridView = new Prisanix.UI.WinForms.GridView.GridView();
            this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
            this._toolBar.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // _okButton
            // 
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.Location = new System.Drawing.Point(466, 427);
            this._okButton.Margin = new System.Windows.Forms.Padding(5, 5, 5, 5);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(175, 52);
            this._okButton.TabIndex = 1;
            this._okButton.Text = "#Ok";
            this._okButton.UseVisualStyleBackColor = true;
            // 
            // _cancelButton
            // 
            this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(651, 427);
            this._cancelButton.Margin = new System.Windows.Forms.Padding(5, 5, 5, 5);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(175, 52);
            this._cancelButton.TabIndex = 2;
            this._cancelButton.Text = "#Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _toolBar
            // 
            this._toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._toolBar.ImageScalingSize = new System.Drawing.Size(28, 28);
            this._toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addButton,
            this.toolStripSeparator2,
            this._editButton,
            this.toolStripSeparator1,
            this._delButton,
            this.toolStripSeparator3,
            this._upButton,
            this._downButton,
            this.toolStripSeparator4,
            this._helpButton});
            this._toolBar.Location = new System.Drawing.Point(0, 0);
            this._toolBar.Name = "_toolBar";
            this._toolBar.Padding = new System.Windows.Forms.Padding(0, 0, 4, 0);
            this._toolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._toolBar.Size = new System.Drawing.Size(847, 40);
            this._toolBar.TabIndex = 7;
            // 
            // _addButton
            // 
            this._addButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.add;
            this._addButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._addButton.Name = "_addButton";
            this._addButton.Size = new System.Drawing.Size(95, 34);
            this._addButton.Text = "#Add";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 40);
            // 
            // _editButton
            // 
            this._editButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this._editButton.Image = ((System.Drawing.Image)(resources.GetObject("_editButton.Image")));
            this._editButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._editButton.Name = "_editButton";
            this._editButton.Size = new System.Drawing.Size(64, 34);
            this._editButton.Text = "#Edit";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 40);
            // 
            // _delButton
            // 
            this._delButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.delete;
            this._delButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._delButton.Name = "_delButton";
            this._delButton.Size = new System.Drawing.Size(117, 34);
            this._delButton.Text = "#Delete";
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 40);
            // 
            // _upButton
            // 
            this._upButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._upButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.arrow_up;
            this._upButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._upButton.Name = "_upButton";
            this._upButton.Size = new System.Drawing.Size(40, 34);
            // 
            // _downButton
            // 
            this._downButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._downButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.arrow_down;
            this._downButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._downButton.Name = "_downButton";
            this._downButton.Size = new System.Drawing.Size(40, 34);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 40);
            // 
            // _helpButton
            // 
            this._helpButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._helpButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.help;
            this._helpButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._helpButton.Name = "_helpButton";
            this._helpButton.Size = new System.Drawing.Size(40, 34);
            this._helpButton.Text = "#Help";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this._gridView);
            this.panel1.Controls.Add(this._toolBar);
            this.panel1.Controls.Add(this._okButton);
            this.panel1.Controls.Add(this._cancelButton);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Margin = new System.Windows.Forms.Padding(5, 5, 5, 5);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(847, 497);
            this.panel1.TabIndex = 8;
            // 
            // _gridView
            // 
            this._gridView.AllowAutoColumns = false;
            this._gridView.AllowColumnsHide = false;
            this._gridView.AllowDelete = false;
            this._gridView.AllowMultiSelect = false;
            this._gridView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._gridView.CustomSort = false;
            this._gridView.DataSource = null;
            this._gridView.Dock = System.Windows.Forms.DockStyle.Top;
            this._gridView.Location = new System.Drawing.Point(0, 40);
            this._gridView.Margin = new System.Windows.Forms.Padding(7, 7, 7, 7);
            this._gridView.Name = "_gridView";
            this._gridView.ParamForState = null;
            this._gridView.ReadOnly = false;
            this._gridView.RowBackgroundColorField = null;
            this._gridView.SelectedColumn = -1;
            this._gridView.SelectedRow = 0;
            this._gridView.SelectedRowItem = null;
            this._gridView.Selector = null;
            this._gridView.ShowFooter = false;
            this._gridView.ShowHeader = true;
            this._gridView.Size = new System.Drawing.Size(847, 362);
            this._gridView.TabIndex = 0;
            // 
            // SelectForm
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(168F, 168F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(847, 497);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(5, 5, 5, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(857, 477);
            this.Name = "SelectForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "#SelectDatabase/Title";
            this._toolBar.ResumeLayout(false);
            this._toolBar.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}

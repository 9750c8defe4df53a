namespace Prisanix.Host.UI
{
    partial class ConfigForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigForm));
            this._tabControl = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this._nameTextBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this._autoStartCheckBox = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this._portNumeric = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this._useLogDatabaseCheckBox = new System.Windows.Forms.CheckBox();
            this._userTextBox = new System.Windows.Forms.TextBox();
            this._bdTextBox = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this._passwordTextBox = new System.Windows.Forms.TextBox();
            this._providerComboBox = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this._severTextBox = new System.Windows.Forms.TextBox();
            this._configPage = new System.Windows.Forms.TabPage();
            this._toolBar = new System.Windows.Forms.ToolStrip();
            this._addButton = new System.Windows.Forms.ToolStripSplitButton();
            this._addSubDirsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this._delButton = new System.Windows.Forms.ToolStripSplitButton();
            this._delAllMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this._upButton = new System.Windows.Forms.ToolStripButton();
            this._downButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this._selectAllButton = new System.Windows.Forms.ToolStripButton();
            this._deselectAllButton = new System.Windows.Forms.ToolStripButton();
            this._cancelButton = new System.Windows.Forms.Button();
            this._okButton = new System.Windows.Forms.Button();
            this._errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this._disablePanel = new System.Windows.Forms.Panel();
            this._gridView = new Prisanix.UI.WinForms.GridView.GridView();
            this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
            this._tabControl.SuspendLayout();
            this.tabPage1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._portNumeric)).BeginInit();
            this._configPage.SuspendLayout();
            this._toolBar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._errorProvider)).BeginInit();
            this._disablePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tabControl
            // 
            this._tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._tabControl.Controls.Add(this.tabPage1);
            this._tabControl.Controls.Add(this._configPage);
            this._tabControl.ItemSize = new System.Drawing.Size(154, 25);
            this._tabControl.Location = new System.Drawing.Point(12, 12);
            this._tabControl.Name = "_tabControl";
            this._tabControl.SelectedIndex = 0;
            this._tabControl.Size = new System.Drawing.Size(470, 332);
            this._tabControl.TabIndex = 3;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this._nameTextBox);
            this.tabPage1.Controls.Add(this.label2);
            this.tabPage1.Controls.Add(this._autoStartCheckBox);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Controls.Add(this._portNumeric);
            this.tabPage1.Controls.Add(this.label3);
            this.tabPage1.Controls.Add(this.label7);
            this.tabPage1.Controls.Add(this._useLogDatabaseCheckBox);
            this.tabPage1.Controls.Add(this._userTextBox);
            this.tabPage1.Controls.Add(this._bdTextBox);
            this.tabPage1.Controls.Add(this.label5);
            this.tabPage1.Controls.Add(this._passwordTextBox);
            this.tabPage1.Controls.Add(this._providerComboBox);
            this.tabPage1.Controls.Add(this.label4);
            this.tabPage1.Controls.Add(this.label6);
            this.tabPage1.Controls.Add(this._severTextBox);
            this.tabPage1.Location = new System.Drawing.Point(4, 29);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(462, 299);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "#DatabaseConfig/Connection";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // _nameTextBox
            // 
            this._nameTextBox.Location = new System.Drawing.Point(154, 20);
            this._nameTextBox.Name = "_nameTextBox";
            this._nameTextBox.Size = new System.Drawing.Size(288, 20);
            this._nameTextBox.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 23);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(105, 13);
            this.label2.TabIndex = 19;
            this.label2.Text = "#Host/ServiceName";
            // 
            // _autoStartCheckBox
            // 
            this._autoStartCheckBox.AutoSize = true;
            this._autoStartCheckBox.Location = new System.Drawing.Point(154, 255);
            this._autoStartCheckBox.Name = "_autoStartCheckBox";
            this._autoStartCheckBox.Size = new System.Drawing.Size(102, 17);
            this._autoStartCheckBox.TabIndex = 8;
            this._autoStartCheckBox.Text = "#Host/Autostart";
            this._autoStartCheckBox.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 231);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.TabIndex = 16;
            this.label1.Text = "#Host/Port";
            // 
            // _portNumeric
            // 
            this._portNumeric.Location = new System.Drawing.Point(154, 229);
            this._portNumeric.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this._portNumeric.Name = "_portNumeric";
            this._portNumeric.Size = new System.Drawing.Size(120, 20);
            this._portNumeric.TabIndex = 7;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 105);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(126, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "#DatabaseConfig/Server";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(14, 49);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(165, 13);
            this.label7.TabIndex = 13;
            this.label7.Text = "#DatabaseConfig/DatabaseType";
            // 
            // _useLogDatabaseCheckBox
            // 
            this._useLogDatabaseCheckBox.AutoSize = true;
            this._useLogDatabaseCheckBox.Location = new System.Drawing.Point(154, 180);
            this._useLogDatabaseCheckBox.Name = "_useLogDatabaseCheckBox";
            this._useLogDatabaseCheckBox.Size = new System.Drawing.Size(197, 17);
            this._useLogDatabaseCheckBox.TabIndex = 6;
            this._useLogDatabaseCheckBox.Text = "#DatabaseConfig/UseLogDatabase";
            this._useLogDatabaseCheckBox.UseVisualStyleBackColor = true;
            // 
            // _userTextBox
            // 
            this._userTextBox.Location = new System.Drawing.Point(154, 128);
            this._userTextBox.Name = "_userTextBox";
            this._userTextBox.Size = new System.Drawing.Size(288, 20);
            this._userTextBox.TabIndex = 4;
            this._userTextBox.Text = "sa";
            // 
            // _bdTextBox
            // 
            this._bdTextBox.Location = new System.Drawing.Point(154, 76);
            this._bdTextBox.Name = "_bdTextBox";
            this._bdTextBox.Size = new System.Drawing.Size(288, 20);
            this._bdTextBox.TabIndex = 2;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(14, 131);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(36, 13);
            this.label5.TabIndex = 8;
            this.label5.Text = "#User";
            // 
            // _passwordTextBox
            // 
            this._passwordTextBox.Location = new System.Drawing.Point(154, 154);
            this._passwordTextBox.Name = "_passwordTextBox";
            this._passwordTextBox.Size = new System.Drawing.Size(288, 20);
            this._passwordTextBox.TabIndex = 5;
            this._passwordTextBox.UseSystemPasswordChar = true;
            // 
            // _providerComboBox
            // 
            this._providerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._providerComboBox.FormattingEnabled = true;
            this._providerComboBox.Location = new System.Drawing.Point(154, 46);
            this._providerComboBox.Name = "_providerComboBox";
            this._providerComboBox.Size = new System.Drawing.Size(288, 21);
            this._providerComboBox.TabIndex = 1;
            this._providerComboBox.SelectedIndexChanged += new System.EventHandler(this.ProviderComboBoxSelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(14, 79);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(60, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "#Database";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(14, 157);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(60, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "#Password";
            // 
            // _severTextBox
            // 
            this._severTextBox.AutoCompleteCustomSource.AddRange(new string[] {
            "LOCALHOST",
            "LOCALHOST\\SQLEXPRESS"});
            this._severTextBox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this._severTextBox.Location = new System.Drawing.Point(154, 102);
            this._severTextBox.Name = "_severTextBox";
            this._severTextBox.Size = new System.Drawing.Size(288, 20);
            this._severTextBox.TabIndex = 3;
            this._severTextBox.Text = "localhost";
            // 
            // _configPage
            // 
            this._configPage.Controls.Add(this._gridView);
            this._configPage.Controls.Add(this._toolBar);
            this._configPage.Location = new System.Drawing.Point(4, 29);
            this._configPage.Name = "_configPage";
            this._configPage.Padding = new System.Windows.Forms.Padding(3);
            this._configPage.Size = new System.Drawing.Size(462, 299);
            this._configPage.TabIndex = 1;
            this._configPage.Text = "#DatabaseConfig/ConfigFolders";
            this._configPage.UseVisualStyleBackColor = true;
            // 
            // _toolBar
            // 
            this._toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addButton,
            this.toolStripSeparator2,
            this._delButton,
            this.toolStripSeparator3,
            this._upButton,
            this._downButton,
            this.toolStripSeparator4,
            this._selectAllButton,
            this._deselectAllButton});
            this._toolBar.Location = new System.Drawing.Point(3, 3);
            this._toolBar.Name = "_toolBar";
            this._toolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._toolBar.Size = new System.Drawing.Size(456, 25);
            this._toolBar.TabIndex = 16;
            // 
            // _addButton
            // 
            this._addButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addSubDirsMenuItem});
            this._addButton.Image = global::Prisanix.Host.Properties.Resources.add;
            this._addButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._addButton.Name = "_addButton";
            this._addButton.Size = new System.Drawing.Size(68, 22);
            this._addButton.Text = "#Add";
            // 
            // _addSubDirsMenuItem
            // 
            this._addSubDirsMenuItem.Name = "_addSubDirsMenuItem";
            this._addSubDirsMenuItem.Size = new System.Drawing.Size(250, 22);
            this._addSubDirsMenuItem.Text = "#DatabaseConfig/AddSubFolders";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // _delButton
            // 
            this._delButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._delAllMenuItem});
            this._delButton.Image = global::Prisanix.Host.Properties.Resources.delete;
            this._delButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._delButton.Name = "_delButton";
            this._delButton.Size = new System.Drawing.Size(79, 22);
            this._delButton.Text = "#Delete";
            // 
            // _delAllMenuItem
            // 
            this._delAllMenuItem.Name = "_delAllMenuItem";
            this._delAllMenuItem.Size = new System.Drawing.Size(217, 22);
            this._delAllMenuItem.Text = "#DatabaseConfig/DeleteAll";
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // _upButton
            // 
            this._upButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._upButton.Image = global::Prisanix.Host.Properties.Resources.arrow_up;
            this._upButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._upButton.Name = "_upButton";
            this._upButton.Size = new System.Drawing.Size(23, 22);
            // 
            // _downButton
            // 
            this._downButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._downButton.Image = global::Prisanix.Host.Properties.Resources.arrow_down;
            this._downButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._downButton.Name = "_downButton";
            this._downButton.Size = new System.Drawing.Size(23, 22);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
            // 
            // _selectAllButton
            // 
            this._selectAllButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._selectAllButton.Image = global::Prisanix.Host.Properties.Resources.select_all;
            this._selectAllButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._selectAllButton.Name = "_selectAllButton";
            this._selectAllButton.Size = new System.Drawing.Size(23, 22);
            this._selectAllButton.Text = "#SelectAll";
            // 
            // _deselectAllButton
            // 
            this._deselectAllButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._deselectAllButton.Image = global::Prisanix.Host.Properties.Resources.select_none;
            this._deselectAllButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._deselectAllButton.Name = "_deselectAllButton";
            this._deselectAllButton.Size = new System.Drawing.Size(23, 22);
            this._deselectAllButton.Text = "#DeselectAll";
            // 
            // _cancelButton
            // 
            this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(407, 359);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 30);
            this._cancelButton.TabIndex = 5;
            this._cancelButton.Text = "#Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _okButton
            // 
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.Location = new System.Drawing.Point(301, 359);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(100, 30);
            this._okButton.TabIndex = 4;
            this._okButton.Text = "#Ok";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Click += new System.EventHandler(this.OkButtonClick);
            // 
            // _errorProvider
            // 
            this._errorProvider.ContainerControl = this;
            // 
            // _disablePanel
            // 
            this._disablePanel.Controls.Add(this._cancelButton);
            this._disablePanel.Controls.Add(this._tabControl);
            this._disablePanel.Controls.Add(this._okButton);
            this._disablePanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._disablePanel.Location = new System.Drawing.Point(0, 0);
            this._disablePanel.Name = "_disablePanel";
            this._disablePanel.Size = new System.Drawing.Size(494, 401);
            this._disablePanel.TabIndex = 6;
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
            this._gridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridView.Location = new System.Drawing.Point(3, 28);
            this._gridView.Name = "_gridView";
            this._gridView.ParamForState = null;
            this._gridView.ReadOnly = false;
            this._gridView.SelectedColumn = 0;
            this._gridView.SelectedRow = -1;
            this._gridView.SelectedRowItem = null;
            this._gridView.Selector = null;
            this._gridView.ShowFooter = false;
            this._gridView.ShowHeader = true;
            this._gridView.Size = new System.Drawing.Size(456, 268);
            this._gridView.TabIndex = 17;
            // 
            // ConfigForm
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(494, 401);
            this.Controls.Add(this._disablePanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "#Host/Config";
            this._tabControl.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._portNumeric)).EndInit();
            this._configPage.ResumeLayout(false);
            this._configPage.PerformLayout();
            this._toolBar.ResumeLayout(false);
            this._toolBar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._errorProvider)).EndInit();
            this._disablePanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.TabControl _tabControl;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.CheckBox _useLogDatabaseCheckBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox _passwordTextBox;
        private System.Windows.Forms.TextBox _severTextBox;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox _userTextBox;
        private System.Windows.Forms.TextBox _bdTextBox;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox _providerComboBox;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _okButton;
        private Prisanix.UI.WinForms.Controls.Commands.CommandManager _commandManager;
        private System.Windows.Forms.ErrorProvider _errorProvider;
        private System.Windows.Forms.TabPage _configPage;
        private Prisanix.UI.WinForms.GridView.GridView _gridView;
        private System.Windows.Forms.ToolStrip _toolBar;
        private System.Windows.Forms.ToolStripSplitButton _addButton;
        private System.Windows.Forms.ToolStripMenuItem _addSubDirsMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSplitButton _delButton;
        private System.Windows.Forms.ToolStripMenuItem _delAllMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton _upButton;
        private System.Windows.Forms.ToolStripButton _downButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripButton _selectAllButton;
        private System.Windows.Forms.ToolStripButton _deselectAllButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown _portNumeric;
        private System.Windows.Forms.CheckBox _autoStartCheckBox;
        private System.Windows.Forms.TextBox _nameTextBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel _disablePanel;
    }
}

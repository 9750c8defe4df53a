namespace Prisanix.UI.WinForms.Controls.Forms
{
    partial class AutoReportForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            _tabControl = new System.Windows.Forms.TabControl();
            tabPage1 = new System.Windows.Forms.TabPage();
            groupBox1 = new System.Windows.Forms.GroupBox();
            _beforeClosingCheckBox = new System.Windows.Forms.CheckBox();
            _minutesNumericUpDown = new System.Windows.Forms.NumericUpDown();
            label5 = new System.Windows.Forms.Label();
            label4 = new System.Windows.Forms.Label();
            _everyCheckBox = new System.Windows.Forms.CheckBox();
            _folderSelector = new PathSelectorControl();
            label3 = new System.Windows.Forms.Label();
            _reportNameTextBox = new System.Windows.Forms.TextBox();
            label2 = new System.Windows.Forms.Label();
            _nameTextBox = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            _reportTabPage = new System.Windows.Forms.TabPage();
            _cancelButton = new System.Windows.Forms.Button();
            _okButton = new System.Windows.Forms.Button();
            _licenseWaringLabel = new System.Windows.Forms.Label();
            _errorProvider = new System.Windows.Forms.ErrorProvider(components);
            ContainerPanel.SuspendLayout();
            _tabControl.SuspendLayout();
            tabPage1.SuspendLayout();
            groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_minutesNumericUpDown).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_errorProvider).BeginInit();
            SuspendLayout();
            // 
            // ContainerPanel
            // 
            ContainerPanel.Controls.Add(_licenseWaringLabel);
            ContainerPanel.Controls.Add(_cancelButton);
            ContainerPanel.Controls.Add(_okButton);
            ContainerPanel.Controls.Add(_tabControl);
            ContainerPanel.Size = new System.Drawing.Size(1061, 599);
            // 
            // _tabControl
            // 
            _tabControl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _tabControl.Controls.Add(tabPage1);
            _tabControl.Controls.Add(_reportTabPage);
            _tabControl.ItemSize = new System.Drawing.Size(58, 25);
            _tabControl.Location = new System.Drawing.Point(3, 48);
            _tabControl.Name = "tabControl1";
            _tabControl.SelectedIndex = 0;
            _tabControl.Size = new System.Drawing.Size(1055, 548);
            _tabControl.TabIndex = 0;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(groupBox1);
            tabPage1.Controls.Add(_folderSelector);
            tabPage1.Controls.Add(label3);
            tabPage1.Controls.Add(_reportNameTextBox);
            tabPage1.Controls.Add(label2);
            tabPage1.Controls.Add(_nameTextBox);
            tabPage1.Controls.Add(label1);
            tabPage1.Location = new System.Drawing.Point(4, 29);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new System.Windows.Forms.Padding(3);
            tabPage1.Size = new System.Drawing.Size(1047, 515);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "#OptionsAndService/AutoReport/CommonSettings";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            groupBox1.Controls.Add(_beforeClosingCheckBox);
            groupBox1.Controls.Add(_minutesNumericUpDown);
            groupBox1.Controls.Add(label5);
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(_everyCheckBox);
            groupBox1.Location = new System.Drawing.Point(21, 130);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(1010, 368);
            groupBox1.TabIndex = 31;
            groupBox1.TabStop = false;
            groupBox1.Text = "#OptionsAndService/AutoReport/Schedule";
            // 
            // _beforeClosingCheckBox
            // 
            _beforeClosingCheckBox.AutoSize = true;
            _beforeClosingCheckBox.Location = new System.Drawing.Point(19, 90);
            _beforeClosingCheckBox.Name = "_beforeClosingCheckBox";
            _beforeClosingCheckBox.Size = new System.Drawing.Size(305, 17);
            _beforeClosingCheckBox.TabIndex = 32;
            _beforeClosingCheckBox.Text = "#OptionsAndService/AutoReport/BeforeApplicationClosing";
            _beforeClosingCheckBox.UseVisualStyleBackColor = true;
            // 
            // _minutesNumericUpDown
            // 
            _minutesNumericUpDown.Location = new System.Drawing.Point(125, 55);
            _minutesNumericUpDown.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            _minutesNumericUpDown.Name = "_minutesNumericUpDown";
            _minutesNumericUpDown.Size = new System.Drawing.Size(83, 20);
            _minutesNumericUpDown.TabIndex = 29;
            _minutesNumericUpDown.Value = new decimal(new int[] { 3, 0, 0, 0 });
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(213, 59);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(206, 13);
            label5.TabIndex = 31;
            label5.Text = "#OptionsAndService/AutoReport/Minutes";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(34, 57);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(196, 13);
            label4.TabIndex = 30;
            label4.Text = "#OptionsAndService/AutoReport/Every";
            // 
            // _everyCheckBox
            // 
            _everyCheckBox.AutoSize = true;
            _everyCheckBox.Location = new System.Drawing.Point(19, 23);
            _everyCheckBox.Name = "_everyCheckBox";
            _everyCheckBox.Size = new System.Drawing.Size(241, 17);
            _everyCheckBox.TabIndex = 28;
            _everyCheckBox.Text = "#OptionsAndService/AutoReport/Periodically";
            _everyCheckBox.UseVisualStyleBackColor = true;
            // 
            // _folderSelector
            // 
            _folderSelector.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _folderSelector.Location = new System.Drawing.Point(264, 86);
            _folderSelector.Name = "_folderSelector";
            _folderSelector.Path = "";
            _folderSelector.Size = new System.Drawing.Size(767, 22);
            _folderSelector.TabIndex = 5;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(18, 90);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(198, 13);
            label3.TabIndex = 4;
            label3.Text = "#OptionsAndService/AutoReport/Folder";
            // 
            // _reportNameTextBox
            // 
            _reportNameTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _reportNameTextBox.Location = new System.Drawing.Point(264, 50);
            _reportNameTextBox.Name = "_reportNameTextBox";
            _reportNameTextBox.ReadOnly = true;
            _reportNameTextBox.Size = new System.Drawing.Size(767, 20);
            _reportNameTextBox.TabIndex = 3;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(18, 53);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(229, 13);
            label2.TabIndex = 2;
            label2.Text = "#OptionsAndService/AutoReport/ReportName";
            // 
            // _nameTextBox
            // 
            _nameTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _nameTextBox.Location = new System.Drawing.Point(264, 14);
            _nameTextBox.Name = "_nameTextBox";
            _nameTextBox.Size = new System.Drawing.Size(767, 20);
            _nameTextBox.TabIndex = 1;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(18, 17);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(197, 13);
            label1.TabIndex = 0;
            label1.Text = "#OptionsAndService/AutoReport/Name";
            // 
            // _reportTabPage
            // 
            _reportTabPage.Location = new System.Drawing.Point(4, 29);
            _reportTabPage.Name = "_reportTabPage";
            _reportTabPage.Padding = new System.Windows.Forms.Padding(3);
            _reportTabPage.Size = new System.Drawing.Size(520, 405);
            _reportTabPage.TabIndex = 1;
            _reportTabPage.Text = "#OptionsAndService/AutoReport/ReportSettings";
            _reportTabPage.UseVisualStyleBackColor = true;
            // 
            // _cancelButton
            // 
            _cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(125, 12);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new System.Drawing.Size(75, 30);
            _cancelButton.TabIndex = 29;
            _cancelButton.Text = "#Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // _okButton
            // 
            _okButton.Location = new System.Drawing.Point(12, 12);
            _okButton.Name = "_okButton";
            _okButton.Size = new System.Drawing.Size(100, 30);
            _okButton.TabIndex = 28;
            _okButton.Text = "#Ok";
            _okButton.UseVisualStyleBackColor = true;
            _okButton.Click += OkButtonClick;
            // 
            // _licenseWaringLabel
            // 
            _licenseWaringLabel.AutoSize = true;
            _licenseWaringLabel.Location = new System.Drawing.Point(222, 24);
            _licenseWaringLabel.Name = "_licenseWaringLabel";
            _licenseWaringLabel.Size = new System.Drawing.Size(246, 13);
            _licenseWaringLabel.TabIndex = 30;
            _licenseWaringLabel.Text = "#OptionsAndService/AutoReport/LicenseWarning";
            // 
            // _errorProvider
            // 
            _errorProvider.ContainerControl = this;
            // 
            // AutoReportForm
            // 
            AcceptButton = _okButton;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = _cancelButton;
            ClientSize = new System.Drawing.Size(1061, 602);
            Name = "AutoReportForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "#OptionsAndService/AutoReport/Title";
            ContainerPanel.ResumeLayout(false);
            ContainerPanel.PerformLayout();
            _tabControl.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            tabPage1.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_minutesNumericUpDown).EndInit();
            ((System.ComponentModel.ISupportInitialize)_errorProvider).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TabControl _tabControl;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage _reportTabPage;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _okButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox _reportNameTextBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox _nameTextBox;
        private PathSelectorControl _folderSelector;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox _beforeClosingCheckBox;
        private System.Windows.Forms.NumericUpDown _minutesNumericUpDown;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.CheckBox _everyCheckBox;
        private System.Windows.Forms.Label _licenseWaringLabel;
        private System.Windows.Forms.ErrorProvider _errorProvider;
    }
}

using System.Windows.Forms;
using System;


namespace Prisanix.UI.WinForms.Controls.Dialogs
{
	partial class JournalFilterForm
	{
		/// <summary>
		/// Designer variable used to keep track of non-visual components.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// Disposes resources used by the form.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._deleteTemplateButton = new System.Windows.Forms.Button();
			this._templateTextBox = new System.Windows.Forms.TextBox();
			this._cancelButton = new System.Windows.Forms.Button();
			this._acceptButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this._remFieldButton = new System.Windows.Forms.Button();
			this._addFieldButton = new System.Windows.Forms.Button();
			this._fieldCondGrid = new Prisanix.UI.WinForms.GridView.GridView();
			this._fieldsGrid = new Prisanix.UI.WinForms.GridView.GridView();
			this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
			this._documentsLabel = new System.Windows.Forms.Label();
			this._documentsListBox = new System.Windows.Forms.CheckedListBox();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// _deleteTemplateButton
			// 
			this._deleteTemplateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._deleteTemplateButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._deleteTemplateButton.Location = new System.Drawing.Point(17, 384);
			this._deleteTemplateButton.Name = "_deleteTemplateButton";
			this._deleteTemplateButton.Size = new System.Drawing.Size(122, 30);
			this._deleteTemplateButton.TabIndex = 10;
			this._deleteTemplateButton.Text = "#Dialogs/Filter/DeleteTemplate";
			this._deleteTemplateButton.UseVisualStyleBackColor = true;
			this._deleteTemplateButton.Click += new System.EventHandler(this.DeleteTemplateButtonClick);
			// 
			// _templateTextBox
			// 
			this._templateTextBox.Location = new System.Drawing.Point(173, 5);
			this._templateTextBox.Name = "_templateTextBox";
			this._templateTextBox.Size = new System.Drawing.Size(570, 20);
			this._templateTextBox.TabIndex = 9;
			// 
			// _cancelButton
			// 
			this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.Location = new System.Drawing.Point(668, 384);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.Size = new System.Drawing.Size(75, 30);
			this._cancelButton.TabIndex = 7;
			this._cancelButton.Text = "#Cancel";
			this._cancelButton.UseVisualStyleBackColor = true;
			// 
			// _acceptButton
			// 
			this._acceptButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._acceptButton.Location = new System.Drawing.Point(562, 384);
			this._acceptButton.Name = "_acceptButton";
			this._acceptButton.Size = new System.Drawing.Size(100, 30);
			this._acceptButton.TabIndex = 6;
			this._acceptButton.Text = "#Apply";
			this._acceptButton.UseVisualStyleBackColor = true;
			this._acceptButton.Click += new System.EventHandler(this.AcceptButtonClick);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(14, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(162, 13);
			this.label1.TabIndex = 11;
			this.label1.Text = "#Dialogs/Filter/SaveAsTemplate";
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tableLayoutPanel1.ColumnCount = 3;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 50F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
			this.tableLayoutPanel1.Controls.Add(this._fieldCondGrid, 2, 0);
			this.tableLayoutPanel1.Controls.Add(this._remFieldButton, 1, 2);
			this.tableLayoutPanel1.Controls.Add(this._fieldsGrid, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this._addFieldButton, 1, 1);
			this.tableLayoutPanel1.Location = new System.Drawing.Point(12, 31);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 4;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this.tableLayoutPanel1.Size = new System.Drawing.Size(731, 257);
			this.tableLayoutPanel1.TabIndex = 12;
			// 
			// _remFieldButton
			// 
			this._remFieldButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.arrow_left;
			this._remFieldButton.Location = new System.Drawing.Point(345, 133);
			this._remFieldButton.Margin = new System.Windows.Forms.Padding(5);
			this._remFieldButton.Name = "_remFieldButton";
			this._remFieldButton.Size = new System.Drawing.Size(40, 40);
			this._remFieldButton.TabIndex = 7;
			this._remFieldButton.TabStop = false;
			this._remFieldButton.UseVisualStyleBackColor = true;
			// 
			// _addFieldButton
			// 
			this._addFieldButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.arrow_right;
			this._addFieldButton.Location = new System.Drawing.Point(345, 83);
			this._addFieldButton.Margin = new System.Windows.Forms.Padding(5);
			this._addFieldButton.Name = "_addFieldButton";
			this._addFieldButton.Size = new System.Drawing.Size(40, 40);
			this._addFieldButton.TabIndex = 6;
			this._addFieldButton.TabStop = false;
			this._addFieldButton.UseVisualStyleBackColor = true;
			// 
			// _fieldCondGrid
			// 
			this._fieldCondGrid.AllowAutoColumns = false;
			this._fieldCondGrid.AllowColumnsHide = false;
			this._fieldCondGrid.AllowDelete = false;
			this._fieldCondGrid.AllowMultiSelect = false;
			this._fieldCondGrid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._fieldCondGrid.CustomSort = false;
			this._fieldCondGrid.DataSource = null;
			this._fieldCondGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this._fieldCondGrid.Location = new System.Drawing.Point(393, 3);
			this._fieldCondGrid.Name = "_fieldCondGrid";
			this._fieldCondGrid.ParamForState = null;
			this._fieldCondGrid.ReadOnly = false;
			this.tableLayoutPanel1.SetRowSpan(this._fieldCondGrid, 4);
			this._fieldCondGrid.SelectedColumn = 0;
			this._fieldCondGrid.SelectedRow = -1;
			this._fieldCondGrid.SelectedRowItem = null;
			this._fieldCondGrid.Selector = null;
			this._fieldCondGrid.ShowFooter = false;
			this._fieldCondGrid.ShowHeader = true;
			this._fieldCondGrid.Size = new System.Drawing.Size(335, 251);
			this._fieldCondGrid.TabIndex = 1;
			this._fieldCondGrid.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FieldCondGridKeyDown);
			// 
			// _fieldsGrid
			// 
			this._fieldsGrid.AllowAutoColumns = false;
			this._fieldsGrid.AllowColumnsHide = false;
			this._fieldsGrid.AllowDelete = false;
			this._fieldsGrid.AllowMultiSelect = false;
			this._fieldsGrid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._fieldsGrid.CustomSort = false;
			this._fieldsGrid.DataSource = null;
			this._fieldsGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this._fieldsGrid.Location = new System.Drawing.Point(3, 3);
			this._fieldsGrid.Name = "_fieldsGrid";
			this._fieldsGrid.ParamForState = null;
			this._fieldsGrid.ReadOnly = true;
			this.tableLayoutPanel1.SetRowSpan(this._fieldsGrid, 4);
			this._fieldsGrid.SelectedColumn = 0;
			this._fieldsGrid.SelectedRow = -1;
			this._fieldsGrid.SelectedRowItem = null;
			this._fieldsGrid.Selector = null;
			this._fieldsGrid.ShowFooter = false;
			this._fieldsGrid.ShowHeader = true;
			this._fieldsGrid.Size = new System.Drawing.Size(334, 251);
			this._fieldsGrid.TabIndex = 0;
			this._fieldsGrid.DoubleClick += new System.EventHandler(this.FieldsGridDoubleClick);
			this._fieldsGrid.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FieldsGridKeyDown);
			// 
			// _documentsLabel
			// 
			this._documentsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._documentsLabel.AutoSize = true;
			this._documentsLabel.Location = new System.Drawing.Point(14, 294);
			this._documentsLabel.Name = "_documentsLabel";
			this._documentsLabel.Size = new System.Drawing.Size(162, 13);
			this._documentsLabel.TabIndex = 13;
			this._documentsLabel.Text = "#Documents";
			// 
			// _documentsListBox
			// 
			this._documentsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this._documentsListBox.CheckOnClick = true;
			this._documentsListBox.Location = new System.Drawing.Point(17, 312);
			this._documentsListBox.MultiColumn = true;
			this._documentsListBox.Name = "_documentsListBox";
			this._documentsListBox.Size = new System.Drawing.Size(726, 64);
			this._documentsListBox.TabIndex = 14;
			// 
			// JournalFilterForm
			// 
			this.AcceptButton = this._acceptButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(755, 426);
			this.Controls.Add(this.tableLayoutPanel1);
			this.Controls.Add(this._documentsListBox);
			this.Controls.Add(this._documentsLabel);
			this.Controls.Add(this._templateTextBox);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._deleteTemplateButton);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._acceptButton);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "JournalFilterForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "#Filter";
			this.tableLayoutPanel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		
		private TableLayoutPanel tableLayoutPanel1;
		private UI.WinForms.GridView.GridView _fieldCondGrid;
		private Button _remFieldButton;
		private UI.WinForms.GridView.GridView _fieldsGrid;
		private Button _addFieldButton;
		private Label label1;
		private Button _deleteTemplateButton;
		private TextBox _templateTextBox;
		private Button _cancelButton;
		private Button _acceptButton;
		private UI.WinForms.Controls.Commands.CommandManager _commandManager;
		private Label _documentsLabel;
		private CheckedListBox _documentsListBox;
	}
}

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	partial class UsersMultiSelector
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

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._gridView = new Prisanix.UI.WinForms.GridView.GridView();
			this._toolBar = new System.Windows.Forms.ToolStrip();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this._deleteButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this._clearButton = new System.Windows.Forms.ToolStripButton();
			this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
			this._addButton = new System.Windows.Forms.ToolStripButton();
			this._toolBar.SuspendLayout();
			this.SuspendLayout();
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
			this._gridView.Location = new System.Drawing.Point(0, 25);
			this._gridView.Name = "_gridView";
			this._gridView.ParamForState = null;
			this._gridView.ReadOnly = true;
			this._gridView.SelectedColumn = -1;
			this._gridView.SelectedRow = -1;
			this._gridView.SelectedRowItem = null;
			this._gridView.Selector = null;
			this._gridView.ShowFooter = false;
			this._gridView.ShowHeader = true;
			this._gridView.Size = new System.Drawing.Size(519, 403);
			this._gridView.TabIndex = 6;
			// 
			// _toolBar
			// 
			this._toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addButton,
            this.toolStripSeparator4,
            this._deleteButton,
            this.toolStripSeparator3,
            this._clearButton});
			this._toolBar.Location = new System.Drawing.Point(0, 0);
			this._toolBar.Name = "_toolBar";
			this._toolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._toolBar.Size = new System.Drawing.Size(519, 25);
			this._toolBar.TabIndex = 7;
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
			// 
			// _deleteButton
			// 
			this._deleteButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.remove;
			this._deleteButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._deleteButton.Name = "_deleteButton";
			this._deleteButton.Size = new System.Drawing.Size(67, 22);
			this._deleteButton.Text = "#Delete";
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
			// 
			// _clearButton
			// 
			this._clearButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.delete;
			this._clearButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._clearButton.Name = "_clearButton";
			this._clearButton.Size = new System.Drawing.Size(61, 22);
			this._clearButton.Text = "#Clear";
			// 
			// _addButton
			// 
			this._addButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.add;
			this._addButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._addButton.Name = "_addButton";
			this._addButton.Size = new System.Drawing.Size(56, 22);
			this._addButton.Text = "#Add";
			// 
			// UsersMultiSelector
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._gridView);
			this.Controls.Add(this._toolBar);
			this.Name = "UsersMultiSelector";
			this.Size = new System.Drawing.Size(519, 428);
			this._toolBar.ResumeLayout(false);
			this._toolBar.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
		private GridView.GridView _gridView;
		private System.Windows.Forms.ToolStrip _toolBar;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripButton _deleteButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripButton _clearButton;
		private Prisanix.UI.WinForms.Controls.Commands.CommandManager _commandManager;
		private System.Windows.Forms.ToolStripButton _addButton;
	}
}

namespace Prisanix.UI.WinForms.Controls.Forms
{
	partial class DocumentActionsForm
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

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DocumentActionsForm));
			this._gridView = new Prisanix.UI.WinForms.GridView.GridView();
			this._toolStrip = new System.Windows.Forms.ToolStrip();
			this.toolStripLabel2 = new System.Windows.Forms.ToolStripLabel();
			this._registersComboBox = new System.Windows.Forms.ToolStripComboBox();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
			this._docTextBox = new System.Windows.Forms.ToolStripTextBox();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this._showCodesButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this._reportButton = new System.Windows.Forms.ToolStripButton();
			this.ContainerPanel.SuspendLayout();
			this._toolStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// ContainerPanel
			// 
			this.ContainerPanel.Controls.Add(this._gridView);
			this.ContainerPanel.Controls.Add(this._toolStrip);
			this.ContainerPanel.Size = new System.Drawing.Size(986, 441);
			// 
			// _gridView
			// 
			this._gridView.AllowAutoColumns = false;
			this._gridView.AllowColumnsHide = false;
			this._gridView.AllowDelete = false;
			this._gridView.AllowMultiSelect = false;
			this._gridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this._gridView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._gridView.CustomSort = false;
			this._gridView.DataSource = null;
			this._gridView.Location = new System.Drawing.Point(6, 31);
			this._gridView.Margin = new System.Windows.Forms.Padding(5);
			this._gridView.Name = "_gridView";
			this._gridView.ParamForState = null;
			this._gridView.ReadOnly = false;
			this._gridView.SelectedColumn = -1;
			this._gridView.SelectedRow = -1;
			this._gridView.SelectedRowItem = null;
			this._gridView.Selector = null;
			this._gridView.ShowFooter = false;
			this._gridView.ShowHeader = true;
			this._gridView.Size = new System.Drawing.Size(974, 408);
			this._gridView.TabIndex = 3;
			// 
			// _toolStrip
			// 
			this._toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripLabel2,
			this._registersComboBox,
			this.toolStripSeparator3,
			this.toolStripLabel1,
			this._docTextBox,
			this.toolStripSeparator1,
			this._showCodesButton,
			this.toolStripSeparator2,
			this._reportButton});
			this._toolStrip.Location = new System.Drawing.Point(0, 0);
			this._toolStrip.Name = "_toolStrip";
			this._toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._toolStrip.Size = new System.Drawing.Size(986, 25);
			this._toolStrip.TabIndex = 2;
			// 
			// toolStripLabel2
			// 
			this.toolStripLabel2.Name = "toolStripLabel2";
			this.toolStripLabel2.Size = new System.Drawing.Size(56, 22);
			this.toolStripLabel2.Text = "#Register";
			// 
			// _registersComboBox
			// 
			this._registersComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._registersComboBox.Name = "_registersComboBox";
			this._registersComboBox.Size = new System.Drawing.Size(150, 25);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
			// 
			// toolStripLabel1
			// 
			this.toolStripLabel1.Name = "toolStripLabel1";
			this.toolStripLabel1.Size = new System.Drawing.Size(70, 22);
			this.toolStripLabel1.Text = "#Document";
			// 
			// _docTextBox
			// 
			this._docTextBox.Font = new System.Drawing.Font("Segoe UI", 9F);
			this._docTextBox.Name = "_docTextBox";
			this._docTextBox.ReadOnly = true;
			this._docTextBox.Size = new System.Drawing.Size(400, 25);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// _showCodesButton
			// 
			this._showCodesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this._showCodesButton.Image = ((System.Drawing.Image)(resources.GetObject("_showCodesButton.Image")));
			this._showCodesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._showCodesButton.Name = "_showCodesButton";
			this._showCodesButton.Size = new System.Drawing.Size(181, 22);
			this._showCodesButton.Text = "#DocumentActions/ShowCodes";
			this._showCodesButton.Click += new System.EventHandler(this.ShowHideCodesButtonClick);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// _reportButton
			// 
			this._reportButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._reportButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.report_open;
			this._reportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._reportButton.Name = "_reportButton";
			this._reportButton.Size = new System.Drawing.Size(23, 22);
			this._reportButton.Text = "#PrintList";
			this._reportButton.Click += new System.EventHandler(this._reportButton_Click);
			// 
			// DocumentActionsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(986, 444);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "DocumentActionsForm";
			this.Text = "DocumentActionsForm";
			this.ContainerPanel.ResumeLayout(false);
			this.ContainerPanel.PerformLayout();
			this._toolStrip.ResumeLayout(false);
			this._toolStrip.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private Prisanix.UI.WinForms.GridView.GridView _gridView;
		private System.Windows.Forms.ToolStrip _toolStrip;
		private System.Windows.Forms.ToolStripLabel toolStripLabel2;
		private System.Windows.Forms.ToolStripComboBox _registersComboBox;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripLabel toolStripLabel1;
		private System.Windows.Forms.ToolStripTextBox _docTextBox;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton _showCodesButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripButton _reportButton;
	}
}

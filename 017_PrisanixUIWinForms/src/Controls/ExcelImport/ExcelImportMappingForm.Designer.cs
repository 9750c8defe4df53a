namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
    partial class ExcelImportMappingForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label _hintLabel;
        private System.Windows.Forms.Panel _bottomPanel;
        private System.Windows.Forms.Label _statusLabel;
        private System.Windows.Forms.FlowLayoutPanel _buttonsPanel;
        private System.Windows.Forms.Button _nextButton;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Panel _scrollPanel;
        private System.Windows.Forms.TableLayoutPanel _mappingsTable;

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
            this._hintLabel = new System.Windows.Forms.Label();
            this._bottomPanel = new System.Windows.Forms.Panel();
            this._statusLabel = new System.Windows.Forms.Label();
            this._buttonsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this._nextButton = new System.Windows.Forms.Button();
            this._cancelButton = new System.Windows.Forms.Button();
            this._scrollPanel = new System.Windows.Forms.Panel();
            this._mappingsTable = new System.Windows.Forms.TableLayoutPanel();
            this._bottomPanel.SuspendLayout();
            this._buttonsPanel.SuspendLayout();
            this._scrollPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _hintLabel
            // 
            this._hintLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this._hintLabel.Location = new System.Drawing.Point(0, 0);
            this._hintLabel.Name = "_hintLabel";
            this._hintLabel.Padding = new System.Windows.Forms.Padding(8);
            this._hintLabel.Size = new System.Drawing.Size(720, 36);
            this._hintLabel.TabIndex = 0;
            this._hintLabel.Text = "#ExcelImport/MappingHint";
            // 
            // _bottomPanel
            // 
            this._bottomPanel.Controls.Add(this._statusLabel);
            this._bottomPanel.Controls.Add(this._buttonsPanel);
            this._bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._bottomPanel.Location = new System.Drawing.Point(0, 472);
            this._bottomPanel.Name = "_bottomPanel";
            this._bottomPanel.Padding = new System.Windows.Forms.Padding(8);
            this._bottomPanel.Size = new System.Drawing.Size(720, 48);
            this._bottomPanel.TabIndex = 2;
            // 
            // _statusLabel
            // 
            this._statusLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._statusLabel.ForeColor = System.Drawing.Color.DarkRed;
            this._statusLabel.Location = new System.Drawing.Point(8, 8);
            this._statusLabel.Name = "_statusLabel";
            this._statusLabel.Size = new System.Drawing.Size(496, 32);
            this._statusLabel.TabIndex = 0;
            this._statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _buttonsPanel
            // 
            this._buttonsPanel.AutoSize = true;
            this._buttonsPanel.Controls.Add(this._nextButton);
            this._buttonsPanel.Controls.Add(this._cancelButton);
            this._buttonsPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this._buttonsPanel.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this._buttonsPanel.Location = new System.Drawing.Point(504, 8);
            this._buttonsPanel.Name = "_buttonsPanel";
            this._buttonsPanel.Size = new System.Drawing.Size(208, 32);
            this._buttonsPanel.TabIndex = 1;
            this._buttonsPanel.WrapContents = false;
            // 
            // _nextButton
            // 
            this._nextButton.Location = new System.Drawing.Point(3, 3);
            this._nextButton.Name = "_nextButton";
            this._nextButton.Size = new System.Drawing.Size(100, 28);
            this._nextButton.TabIndex = 0;
            this._nextButton.Text = "#Wizard/Forward";
            this._nextButton.UseVisualStyleBackColor = true;
            this._nextButton.Click += new System.EventHandler(this.NextButtonClick);
            // 
            // _cancelButton
            // 
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(109, 3);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(100, 28);
            this._cancelButton.TabIndex = 1;
            this._cancelButton.Text = "#Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _scrollPanel
            // 
            this._scrollPanel.AutoScroll = true;
            this._scrollPanel.Controls.Add(this._mappingsTable);
            this._scrollPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._scrollPanel.Location = new System.Drawing.Point(0, 36);
            this._scrollPanel.Name = "_scrollPanel";
            this._scrollPanel.Padding = new System.Windows.Forms.Padding(8);
            this._scrollPanel.Size = new System.Drawing.Size(720, 436);
            this._scrollPanel.TabIndex = 1;
            // 
            // _mappingsTable
            // 
            this._mappingsTable.AutoSize = true;
            this._mappingsTable.ColumnCount = 2;
            this._mappingsTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this._mappingsTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this._mappingsTable.Dock = System.Windows.Forms.DockStyle.Top;
            this._mappingsTable.Location = new System.Drawing.Point(8, 8);
            this._mappingsTable.Name = "_mappingsTable";
            this._mappingsTable.Size = new System.Drawing.Size(704, 0);
            this._mappingsTable.TabIndex = 0;
            // 
            // ExcelImportMappingForm
            // 
            this.AcceptButton = this._nextButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(720, 520);
            this.Controls.Add(this._scrollPanel);
            this.Controls.Add(this._bottomPanel);
            this.Controls.Add(this._hintLabel);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(520, 360);
            this.Name = "ExcelImportMappingForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "#ExcelImport/MappingTitle";
            this._bottomPanel.ResumeLayout(false);
            this._bottomPanel.PerformLayout();
            this._buttonsPanel.ResumeLayout(false);
            this._scrollPanel.ResumeLayout(false);
            this._scrollPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}

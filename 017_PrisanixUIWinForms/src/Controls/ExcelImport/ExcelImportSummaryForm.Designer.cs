namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
    partial class ExcelImportSummaryForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label _summaryLabel;
        private System.Windows.Forms.TextBox _detailsTextBox;
        private System.Windows.Forms.Panel _bottomPanel;
        private System.Windows.Forms.Button _okButton;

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
            this._summaryLabel = new System.Windows.Forms.Label();
            this._detailsTextBox = new System.Windows.Forms.TextBox();
            this._bottomPanel = new System.Windows.Forms.Panel();
            this._okButton = new System.Windows.Forms.Button();
            this._bottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _summaryLabel
            // 
            this._summaryLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this._summaryLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this._summaryLabel.Location = new System.Drawing.Point(0, 0);
            this._summaryLabel.Name = "_summaryLabel";
            this._summaryLabel.Padding = new System.Windows.Forms.Padding(8);
            this._summaryLabel.Size = new System.Drawing.Size(560, 48);
            this._summaryLabel.TabIndex = 0;
            // 
            // _detailsTextBox
            // 
            this._detailsTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._detailsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._detailsTextBox.Location = new System.Drawing.Point(0, 48);
            this._detailsTextBox.Multiline = true;
            this._detailsTextBox.Name = "_detailsTextBox";
            this._detailsTextBox.ReadOnly = true;
            this._detailsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this._detailsTextBox.Size = new System.Drawing.Size(560, 328);
            this._detailsTextBox.TabIndex = 1;
            // 
            // _bottomPanel
            // 
            this._bottomPanel.Controls.Add(this._okButton);
            this._bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._bottomPanel.Location = new System.Drawing.Point(0, 376);
            this._bottomPanel.Name = "_bottomPanel";
            this._bottomPanel.Padding = new System.Windows.Forms.Padding(8);
            this._bottomPanel.Size = new System.Drawing.Size(560, 44);
            this._bottomPanel.TabIndex = 2;
            // 
            // _okButton
            // 
            this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._okButton.Dock = System.Windows.Forms.DockStyle.Right;
            this._okButton.Location = new System.Drawing.Point(462, 8);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(90, 28);
            this._okButton.TabIndex = 0;
            this._okButton.Text = "#Ok";
            this._okButton.UseVisualStyleBackColor = true;
            // 
            // ExcelImportSummaryForm
            // 
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(560, 420);
            this.Controls.Add(this._detailsTextBox);
            this.Controls.Add(this._bottomPanel);
            this.Controls.Add(this._summaryLabel);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 280);
            this.Name = "ExcelImportSummaryForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "#ExcelImport/SummaryTitle";
            this._bottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}

namespace Prisanix.UI.WinForms.Controls.Dialogs
{
    public partial class JournalPeriodForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private Period _period;
        private System.Windows.Forms.Button _cancelButton;
        private System.Windows.Forms.Button _okButton;
        private System.Windows.Forms.Label _messageLabel;
        private System.Windows.Forms.CheckBox _useForAllCcheckBox;
        private System.Windows.Forms.Button _todayButton;
        private System.Windows.Forms.Button _monthButton;
        private System.Windows.Forms.Button _yearButton;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._period = new Prisanix.UI.WinForms.Controls.Period();
            this._cancelButton = new System.Windows.Forms.Button();
            this._okButton = new System.Windows.Forms.Button();
            this._messageLabel = new System.Windows.Forms.Label();
            this._useForAllCcheckBox = new System.Windows.Forms.CheckBox();
            this._todayButton = new System.Windows.Forms.Button();
            this._monthButton = new System.Windows.Forms.Button();
            this._yearButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this._period.EndDateTime = new System.DateTime(2012, 1, 23, 23, 59, 59, 0);
            this._period.Format = "dd.MM.yyyy HH:mm:ss";
            this._period.IsAutoReportPreview = false;
            this._period.Location = new System.Drawing.Point(12, 39);
            this._period.MinimumSize = new System.Drawing.Size(670, 40);
            this._period.Name = "_period";
            this._period.PeriodType = Prisanix.UI.EnterPeriodActionMetadata.PeriodType.Custom;
            this._period.Size = new System.Drawing.Size(692, 40);
            this._period.StartDateTime = new System.DateTime(2012, 1, 23, 0, 0, 0, 0);
            this._period.TabIndex = 9;
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Location = new System.Drawing.Point(629, 123);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 30);
            this._cancelButton.TabIndex = 11;
            this._cancelButton.Text = "#Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            this._okButton.Location = new System.Drawing.Point(523, 123);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(100, 30);
            this._okButton.TabIndex = 10;
            this._okButton.Text = "#Ok";
            this._okButton.UseVisualStyleBackColor = true;
            this._okButton.Click += new System.EventHandler(this.OkButtonClick);
            this._messageLabel.AutoSize = true;
            this._messageLabel.Location = new System.Drawing.Point(18, 14);
            this._messageLabel.Name = "_messageLabel";
            this._messageLabel.Size = new System.Drawing.Size(175, 13);
            this._messageLabel.TabIndex = 8;
            this._messageLabel.Text = "#Dialogs/JournalFilter/EnterInterval";
            this._useForAllCcheckBox.AutoSize = true;
            this._useForAllCcheckBox.Location = new System.Drawing.Point(21, 88);
            this._useForAllCcheckBox.Name = "_useForAllCcheckBox";
            this._useForAllCcheckBox.Size = new System.Drawing.Size(179, 17);
            this._useForAllCcheckBox.TabIndex = 12;
            this._useForAllCcheckBox.Text = "#Dialogs/JournalFilter/UseForAll";
            this._useForAllCcheckBox.UseVisualStyleBackColor = true;
            this._todayButton.DialogResult = System.Windows.Forms.DialogResult.None;
            this._todayButton.Location = new System.Drawing.Point(12, 123);
            this._todayButton.Name = "_todayButton";
            this._todayButton.Size = new System.Drawing.Size(75, 30);
            this._todayButton.TabIndex = 13;
            this._todayButton.Text = "#Dates/Today";
            this._todayButton.UseVisualStyleBackColor = true;
            this._todayButton.Click += new System.EventHandler(this.TodayButtonClick);
            this._monthButton.DialogResult = System.Windows.Forms.DialogResult.None;
            this._monthButton.Location = new System.Drawing.Point(93, 123);
            this._monthButton.Name = "_monthButton";
            this._monthButton.Size = new System.Drawing.Size(101, 30);
            this._monthButton.TabIndex = 14;
            this._monthButton.Text = "#Dates/CurrentMonth";
            this._monthButton.UseVisualStyleBackColor = true;
            this._monthButton.Click += new System.EventHandler(this.MonthButtonClick);
            this._yearButton.DialogResult = System.Windows.Forms.DialogResult.None;
            this._yearButton.Location = new System.Drawing.Point(200, 123);
            this._yearButton.Name = "_yearButton";
            this._yearButton.Size = new System.Drawing.Size(101, 30);
            this._yearButton.TabIndex = 15;
            this._yearButton.Text = "#Dates/CurrentYear";
            this._yearButton.UseVisualStyleBackColor = true;
            this._yearButton.Click += new System.EventHandler(this.YearButtonClick);
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(716, 165);
            this.Controls.Add(this._yearButton);
            this.Controls.Add(this._monthButton);
            this.Controls.Add(this._todayButton);
            this.Controls.Add(this._useForAllCcheckBox);
            this.Controls.Add(this._period);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._messageLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "JournalPeriodForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "#Dialogs/JournalFilter/Title";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

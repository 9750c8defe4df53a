/*
 * Shows a small modal dialog with a numeric box and OK and Cancel buttons whose DialogResult
 * values close it. The layout is built in code, and its texts are localized from default strings
 * registered in the constructor.
 */
using System;
using System.Windows.Forms;
using CellReport.Localization;

namespace CellReport.WinForms.Presenters.WinForms
{
    /// <summary>
    /// Asks for a row number between 1 and MaxSelectedRow. Set MaxSelectedRow before SelectedRow;
    /// a row outside the range is moved to its nearest end.
    /// </summary>
    public class GoToRowForm : Form
    {
        private Label _rowLabel;
        private NumericUpDown _rowNumericUpDown;
        private Button _okButton;
        private Button _cancelButton;

        public GoToRowForm()
        {
            // Each key appears, prefixed with '#', as a control or form text in
            // InitializeComponent, and LocalizeForm runs only after those texts exist.
            LocalizationManager.AddDefaultString("Report/GoToLine", "Перейти к строке");
            LocalizationManager.AddDefaultString("Report/GoToRow/RowNumber", "Номер строки");
            LocalizationManager.AddDefaultString("Report/GoToRow/Ok", "ОК");
            LocalizationManager.AddDefaultString("Report/GoToRow/Cancel", "Отмена");

            InitializeComponent();
            LocalHelper.LocalizeForm(this);
        }

        public int MaxSelectedRow
        {
            // Convert.ToInt32 turns the decimal bound into an int.
            get { return Convert.ToInt32(_rowNumericUpDown.Maximum); }
            // Values below 1 become 1, so Maximum never drops under Minimum; e.g. 0 still allows
            // row 1.
            set { _rowNumericUpDown.Maximum = Math.Max(1, value); }
        }

        public int SelectedRow
        {
            get { return Convert.ToInt32(_rowNumericUpDown.Value); }
            // E.g. with Maximum 50, 120 becomes 50 and 0 becomes 1.
            set { _rowNumericUpDown.Value = Math.Max(_rowNumericUpDown.Minimum, Math.Min(_rowNumericUpDown.Maximum, value)); }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The number is selected so that typing replaces it.
            _rowNumericUpDown.Select(0, _rowNumericUpDown.Text.Length);
            _rowNumericUpDown.Focus();
        }

        private void InitializeComponent()
        {
            _rowLabel = new Label();
            _rowNumericUpDown = new NumericUpDown();
            _okButton = new Button();
            _cancelButton = new Button();
            ((System.ComponentModel.ISupportInitialize)_rowNumericUpDown).BeginInit();
            SuspendLayout();

            _rowLabel.AutoSize = true;
            _rowLabel.Location = new System.Drawing.Point(12, 15);
            _rowLabel.Name = "_rowLabel";
            _rowLabel.Text = "#Report/GoToRow/RowNumber";

            _rowNumericUpDown.Location = new System.Drawing.Point(120, 12);
            _rowNumericUpDown.Minimum = 1;
            _rowNumericUpDown.Maximum = 1;
            _rowNumericUpDown.Name = "_rowNumericUpDown";
            _rowNumericUpDown.Size = new System.Drawing.Size(100, 20);
            _rowNumericUpDown.TabIndex = 0;

            _okButton.DialogResult = DialogResult.OK;
            _okButton.Location = new System.Drawing.Point(64, 46);
            _okButton.Name = "_okButton";
            _okButton.Size = new System.Drawing.Size(75, 23);
            _okButton.TabIndex = 1;
            _okButton.Text = "#Report/GoToRow/Ok";

            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(145, 46);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new System.Drawing.Size(75, 23);
            _cancelButton.TabIndex = 2;
            _cancelButton.Text = "#Report/GoToRow/Cancel";

            AcceptButton = _okButton;
            CancelButton = _cancelButton;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(232, 81);
            Controls.Add(_rowLabel);
            Controls.Add(_rowNumericUpDown);
            Controls.Add(_okButton);
            Controls.Add(_cancelButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "GoToRowForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "#Report/GoToLine";
            ((System.ComponentModel.ISupportInitialize)_rowNumericUpDown).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

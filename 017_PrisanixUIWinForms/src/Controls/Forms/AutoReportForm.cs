/*
 * Shows and edits one auto-report's start settings in a dialog. The ReportStartParameters setter
 * must run before the getter: it finds the report form's metadata by name, fills the name, folder
 * and schedule controls, and builds that report's own parameter controls into the second tab
 * through a new FormContext. The getter reads the controls back and uses that same context to
 * collect the report parameters. The OK handler checks the name and folder before closing the
 * dialog.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Params;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    public partial class AutoReportForm : BaseForm
    {
        private string _reportFormName;
        private string _id;
        private ReportFormMetadata _formMetadata;
        private FormContext _formContext;
        public AutoReportForm()
        {
            InitializeComponent();
            // Keeps the designer width of the tab headers but scales their height of 25 for the
            // current DPI.
            _tabControl.ItemSize = new Size(_tabControl.ItemSize.Width, DpiHelper.TranslateHeight(25));
            _licenseWaringLabel.Visible = false;
        }

        public ReportStartParameters ReportStartParameters
        {
            get
            {
                // Schedule = { ... } sets properties on the object Schedule already holds instead
                // of assigning a new one; Minutes stays within 0 to 1440 because the designer
                // gives the spinner that range.
                ReportStartParameters reportStartParameters = new ReportStartParameters
                                                           {
                                                               Id = _id,
                                                               Name = _nameTextBox.Text,
                                                               ReportName = _reportFormName,
                                                               Folder = _folderSelector.Path,
                                                               Schedule = {
                                                                    EveryMinutes = _everyCheckBox.Checked,
                                                                    Minutes = Convert.ToInt32(_minutesNumericUpDown.Value),
                                                                    BeforeApplicationClosing = _beforeClosingCheckBox.Checked
                                                               }
                                                           };

                ReportParameter reportParameters = new ReportParameter();
                // Reads the current values of the controls built into the report tab into a fresh
                // ReportParameter.
                _formContext.ToParametrizedObject(reportParameters);
                reportStartParameters.ReportParameters = reportParameters;
                return reportStartParameters;
            }
            set
            {
                _id = value.Id;
                _nameTextBox.Text = value.Name;
                _reportFormName = value.ReportName;
                // Takes the first report form whose Name matches, or null when none does, in which
                // case the title passed to LocalizeText is null too.
                _formMetadata = KApp.Context.Metadata.Forms.OfType<ReportFormMetadata>().FirstOrDefault(f => f.Name == _reportFormName);
                string reportTitle = (_formMetadata?.GetFormTitle()).LocalizeText();
                _reportNameTextBox.Text = reportTitle;
                // An empty stored name falls back to the report's title.
                if (string.IsNullOrEmpty(_nameTextBox.Text))
                {
                    _nameTextBox.Text = reportTitle;
                }
                _folderSelector.Path = value.Folder;
                _everyCheckBox.Checked = value.Schedule.EveryMinutes;
                // NumericUpDown throws ArgumentOutOfRangeException for a value outside 0 to 1440.
                _minutesNumericUpDown.Value = value.Schedule.Minutes;
                _beforeClosingCheckBox.Checked = value.Schedule.BeforeApplicationClosing;


                _formContext = new FormContext(KApp.Context, null);
                _formContext.IsAutoReportPreview = true;
                // Builds the report's controls first, so that the stored parameters filled next
                // have controls to go into.
                UiWinFormsBuider.ShowTo(_formMetadata, _reportTabPage, _formContext);
                _formContext.FillFromParametrizedObject(value.ReportParameters);
            }
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            // Both fields are checked before deciding, so that both errors can show at once.
            bool hasError = false;
            if (String.IsNullOrEmpty(_nameTextBox.Text))
            {
                _errorProvider.SetError(_nameTextBox, LocalHelper.GetLocalString("#OptionsAndService/AutoReport/NeedToSetName"));
                hasError = true;
            }

            if (String.IsNullOrEmpty(_folderSelector.Path))
            {
                _errorProvider.SetError(_folderSelector, LocalHelper.GetLocalString("#OptionsAndService/AutoReport/NeedToSetFolder"));
                hasError = true;
            }

            if (!hasError)
            {
                this.DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}

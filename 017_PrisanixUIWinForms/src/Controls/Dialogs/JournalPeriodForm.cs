/*
 * Dialog for choosing a start and end date-time, typed into the period control or filled by the
 * Today, Current Month and Current Year buttons. Its properties read and write straight through to
 * the controls, so callers set them before showing the form and read them after it returns OK.
 * Every path to OK goes through OkButtonClick, which closes the form only when the start date
 * passes the closed-period check.
 */
using System;
using System.Windows.Forms;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.Controls.Dialogs
{
    public partial class JournalPeriodForm : System.Windows.Forms.Form
    {
        public JournalPeriodForm()
        {
            // InitializeComponent must run first so the controls and their key-style texts exist
            // when LocalizeForm walks the form.
            InitializeComponent();
            Localization.LocalHelper.LocalizeForm(this);
        }

        public DateTime StartDateTime
        {
            get { return _period.StartDateTime; }
            set { _period.StartDateTime = value; }
        }

        public DateTime EndDateTime
        {
            get { return _period.EndDateTime; }
            set { _period.EndDateTime = value; }
        }

        public string Message
        {
            get { return _messageLabel.Text; }
            set { _messageLabel.Text = value; }
        }

        public string Format
        {
            get { return _period.Text; }
            set { _period.Format = value; }
        }

        public bool UseGlobalDates
        {
            get { return _useForAllCcheckBox.Checked; }
            set { _useForAllCcheckBox.Checked = value; }
        }

        public UI.EnterPeriodActionMetadata.PeriodType PeriodType
        {
            get { return _period.PeriodType; }
            set { _period.PeriodType = value; }
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            // When the check rejects the start, it is replaced by the stored closed date and the
            // form stays open, so the user sees the changed value and must confirm again.
            if (!ApplicationBootstrap.CheckClosePeriodStartDate(StartDateTime))
            {
                StartDateTime = KApp.Context.Repository.GetConstants().ClosedDate;
            }
            else
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Focus is set on every activation, not only the first showing, so returning to the
            // dialog puts input back in the period control.
            _period.Focus();
        }

        private void TodayButtonClick(object sender, EventArgs e)
        {
            _period.StartDateTime = DateHelper.GetDate(DateForGenerate.Today, DateTime.Now);
            _period.EndDateTime = DateHelper.GetDate(DateForGenerate.EndOfToday, DateTime.Now);
            // The quick buttons share the OK path, so a rejected start leaves the dialog open with
            // the start replaced.
            OkButtonClick(this, e);
        }

        private void MonthButtonClick(object sender, EventArgs e)
        {
            _period.StartDateTime = DateHelper.GetDate(DateForGenerate.CurrentMonth, DateTime.Now);
            _period.EndDateTime = DateHelper.GetDate(DateForGenerate.EndOfCurrentMonth, DateTime.Now);
            OkButtonClick(this, e);
        }

        private void YearButtonClick(object sender, EventArgs e)
        {
            _period.StartDateTime = DateHelper.GetDate(DateForGenerate.CurrentYear, DateTime.Now);
            _period.EndDateTime = DateHelper.GetDate(DateForGenerate.EndOfCurrentYear, DateTime.Now);
            OkButtonClick(this, e);
        }
    }
}

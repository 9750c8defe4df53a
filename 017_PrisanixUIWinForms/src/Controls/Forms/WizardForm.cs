/*
 * Shows one step at a time from WizardMetadata: each step names a service form that is built into
 * the page panel, and its root adapter runs the Load actions. _stepIndex and _currentRoot track
 * the page shown, and UpdateButtons sets which navigation buttons are visible from that index.
 * Forward and Finish go through LeaveStep first, and Back does not check the page. Finish tells
 * the wizard service, sets _finished and closes with OK; OnFormClosing reads _finished to keep a
 * required wizard open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Services;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Runs a start wizard of the configuration: each step shows its service form as a page.
    /// Forward and Finish leave a page only when its required fields are filled and its Closing
    /// actions agree; Finish marks the wizard finished through the wizard service. A required
    /// wizard has no Cancel and does not close before it is finished.
    /// </summary>
    public class WizardForm : Form
    {
        private readonly Panel _pagePanel = new Panel { Dock = DockStyle.Fill };
        private readonly Label _stepLabel = new Label { Dock = DockStyle.Top, Height = 28, Font = new System.Drawing.Font(Control.DefaultFont.FontFamily, 11f), Padding = new Padding(6, 6, 0, 0) };
        private readonly ErrorProvider _errorProvider = new ErrorProvider();
        private readonly Button _backButton = new Button { AutoSize = true };
        private readonly Button _forwardButton = new Button { AutoSize = true };
        private readonly Button _finishButton = new Button { AutoSize = true };
        private readonly Button _cancelButton = new Button { AutoSize = true };
        private WizardMetadata _wizardMetadata;
        private List<WizardStep> _steps = new List<WizardStep>();
        private BaseControlAdapter _currentRoot;
        /// <summary>
        /// -1 until a page has been shown; only a shown page changes it.
        /// </summary>
        private int _stepIndex = -1;
        /// <summary>
        /// Set only by a successful Finish.
        /// </summary>
        private bool _finished;

        public WizardForm()
        {
            StartPosition = FormStartPosition.CenterScreen;
            Width = 640;
            Height = 480;
            _backButton.Text = LocalHelper.GetLocalString("#Wizard/Back");
            _forwardButton.Text = LocalHelper.GetLocalString("#Wizard/Forward");
            _finishButton.Text = LocalHelper.GetLocalString("#Wizard/Finish");
            _cancelButton.Text = LocalHelper.GetLocalString("#Cancel");
            // Back leaves the page without validation or Closing actions.
            _backButton.Click += (s, e) => ShowStep(_stepIndex - 1);
            _forwardButton.Click += (s, e) =>
            {
                if (LeaveStep())
                    ShowStep(_stepIndex + 1);
            };
            _finishButton.Click += (s, e) => Finish();
            _cancelButton.Click += (s, e) => Close();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft };
            // With right-to-left flow the first control added sits rightmost, so the buttons read
            // Back, Forward, Finish, Cancel from left to right.
            buttons.Controls.AddRange(new Control[] { _cancelButton, _finishButton, _forwardButton, _backButton });
            Controls.Add(_pagePanel);
            Controls.Add(_stepLabel);
            // The buttons are added last, so they dock first at the bottom, then the step label at
            // the top, and the page panel fills what remains.
            Controls.Add(buttons);
        }

        public WizardMetadata WizardMetadata
        {
            get => _wizardMetadata;
            set
            {
                _wizardMetadata = value;
                // The steps are copied into a list; null metadata gives no steps, so no page is
                // ever shown.
                _steps = value?.Steps.ToList() ?? new List<WizardStep>();
                Text = value == null ? string.Empty : LocalHelper.LocalizeText(value.Name ?? value.Id);
                // Cancel is shown only for metadata that is not required.
                _cancelButton.Visible = value != null && !value.Required;
            }
        }

        /// <summary>The root adapter of the step shown.</summary>
        public BaseControlAdapter CurrentStep => _currentRoot;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (_steps.Count > 0)
                ShowStep(0);
            UpdateButtons();
        }

        private void ShowStep(int index)
        {
            // An index out of range is ignored, so Back on the first step or Forward on the last
            // does nothing.
            if (index < 0 || index >= _steps.Count)
                return;
            WizardStep step = _steps[index];
            // The form is looked up by name in KApp.Context, and the first service form with that
            // name is used.
            var form = KApp.Context.Metadata.Forms.OfType<ServiceFormMetadata>().FirstOrDefault(f => f.Name == step.ServiceFormName);
            if (form == null)
            {
                // When the form is missing the wizard stays on the current page and _stepIndex
                // does not change.
                UiServices.Current.Dialogs.ShowError(string.Format(LocalHelper.GetLocalString("#Wizard/FormNotFound"), step.ServiceFormName), owner: this);
                return;
            }

            _errorProvider.Clear();
            // The controls are copied to a list first so that disposing them does not change the
            // collection being looped over.
            foreach (Control old in _pagePanel.Controls.Cast<Control>().ToList())
                old.Dispose();
            _pagePanel.Controls.Clear();
            _currentRoot = UiWinFormsBuider.ShowTo(form, _pagePanel);
            _currentRoot.TryToDoActions("Load", false);
            // The index changes only after the new page is built and its Load actions ran.
            _stepIndex = index;
            _stepLabel.Text = LocalHelper.LocalizeText(step.Name ?? form.Text);
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // With three steps, index 0 shows only Forward, index 1 shows Back and Forward, and
            // index 2 shows Back and Finish.
            _backButton.Visible = _stepIndex > 0;
            _forwardButton.Visible = _stepIndex >= 0 && _stepIndex < _steps.Count - 1;
            _finishButton.Visible = _stepIndex == _steps.Count - 1;
        }

        /// <summary>A page is left when its required fields are filled and its Closing actions agree.</summary>
        private bool LeaveStep()
        {
            if (_currentRoot == null)
                return true;
            _errorProvider.Clear();
            // Closing actions run only when every required field is filled.
            return ValidateStep(_currentRoot) && _currentRoot.TryToDoActions("Closing", false);
        }

        private bool ValidateStep(BaseControlAdapter adapter)
        {
            // The walk is depth-first and All stops at the first failure, so only the first empty
            // required field gets the focus and the error mark.
            if (adapter.IsRequired() && adapter.IsEmpty())
            {
                var control = (Control)adapter.GetControl();
                control.Focus();
                _errorProvider.SetError(control, "Поле обязательно для заполнения");
                return false;
            }
            return adapter.Children.All(ValidateStep);
        }

        private void Finish()
        {
            if (!LeaveStep())
                return;
            try
            {
                KApp.Context.Services.GetService<IWizardService>().FinishWizard(_wizardMetadata.Id);
            }
            catch (Exception ex)
            {
                // When the service throws, its message is shown and the wizard stays open and
                // unfinished.
                UiServices.Current.Dialogs.ShowError(ex.Message, owner: this);
                return;
            }
            // _finished is set before Close so that OnFormClosing lets a required wizard close.
            _finished = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A required wizard stays open until it is finished, except when the program ends.
            if (!_finished && _wizardMetadata?.Required == true && e.CloseReason == CloseReason.UserClosing)
                e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _errorProvider.Dispose();
            base.Dispose(disposing);
        }
    }
}

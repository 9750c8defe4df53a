/*
 * Puts a built action form in a modal window with Cancel and OK at the bottom, and lets the root
 * adapter's Closing actions veto an OK close.
 */
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Dialogs
{
    /// <summary>
    /// A modal dialog that hosts an action form built into FormContainer, with OK and Cancel. OK
    /// closes it only when the form's Closing actions agree.
    /// </summary>
    public class CustomDialogForm : Form
    {
        public CustomDialogForm()
        {
            StartPosition = FormStartPosition.CenterParent;
            FormContainer = new Panel { Dock = DockStyle.Fill };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            var cancelButton = new Button { Text = Localization.LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel };
            var okButton = new Button { Text = Localization.LocalHelper.GetLocalString("#OK"), DialogResult = DialogResult.OK };
            // The right-to-left flow puts Cancel, added first, at the right edge and OK to its
            // left.
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            // FormContainer fills and is added first, so the bottom button strip docks first and
            // the container takes the rest.
            Controls.Add(FormContainer);
            Controls.Add(buttons);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        public Panel FormContainer { get; }

        public Builder.BaseControlAdapter Root { get; set; }

        public FormContext Context { get; set; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only an OK close with Root set runs the Closing actions, and a false result keeps
            // the dialog open; any close without OK skips them.
            if (DialogResult == DialogResult.OK && Root != null && !Root.TryToDoActions("Closing", false))
                e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}

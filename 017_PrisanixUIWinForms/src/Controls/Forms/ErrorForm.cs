/*
 * A fixed-size dialog that tells the user an error went to the console, with a "never ask again"
 * check box and an OK button. After the dialog closes, NeverAskAgain reports the state of the box.
 */
using System.Drawing;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Tells that an error was written to the console; the user may ask not to be told again.
    /// </summary>
    public class ErrorForm : Form
    {
        private readonly CheckBox _neverAskAgainCheckBox;

        public ErrorForm()
        {
            Text = LocalHelper.GetLocalString("#Error");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(360, 120);
            Controls.Add(new Label { Text = LocalHelper.GetLocalString("#Utils/ErrorInConsole"), Location = new Point(12, 12), Size = new Size(336, 40) });
            _neverAskAgainCheckBox = new CheckBox { Text = LocalHelper.GetLocalString("#Utils/NeverAskAgain"), Location = new Point(12, 55), AutoSize = true };
            Controls.Add(_neverAskAgainCheckBox);
            // OK is also the AcceptButton, so Enter closes the dialog with DialogResult.OK. No
            // CancelButton is set, so Escape does not close it.
            var okButton = new Button { Text = LocalHelper.GetLocalString("#OK"), Location = new Point(273, 85), Width = 75, DialogResult = DialogResult.OK };
            Controls.Add(okButton);
            AcceptButton = okButton;
        }

        public bool NeverAskAgain => _neverAskAgainCheckBox.Checked;
    }
}

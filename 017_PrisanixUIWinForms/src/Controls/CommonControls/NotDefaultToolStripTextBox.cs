using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// A tool strip text box (a search box) that keeps Enter and Escape for itself, so they do not
    /// press the form's default (accept or cancel) button. Its owner may take the keys first
    /// through CustomProcessCmdKey.
    /// </summary>
    public class NotDefaultToolStripTextBox : ToolStripTextBox
    {
        public event ProcessCmdKeyHandler CustomProcessCmdKey;

        public NotDefaultToolStripTextBox()
        {
            TextBox.PreviewKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape || e.KeyCode == Keys.Tab && CustomProcessCmdKey != null)
                    e.IsInputKey = true;
            };
            TextBox.KeyDown += (s, e) =>
            {
                var msg = new Message();
                if (CustomProcessCmdKey != null && CustomProcessCmdKey(ref msg, e.KeyData))
                    e.Handled = e.SuppressKeyPress = true;
            };
        }
    }
}

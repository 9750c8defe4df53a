using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// A tool strip text box (a search box) that keeps Enter and Escape for itself, so they do not
    /// press the form's default (accept or cancel) button.
    /// </summary>
    public class NotDefaultToolStripTextBox : ToolStripTextBox
    {
        public NotDefaultToolStripTextBox()
        {
            TextBox.PreviewKeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                    e.IsInputKey = true;
            };
        }
    }
}

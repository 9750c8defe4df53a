using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Dialogs
{
    /// <summary>
    /// Builds a filter template of a journal. Its screen belongs to the next issue; for now it
    /// keeps the given template and can be confirmed or cancelled.
    /// </summary>
    public class JournalFilterForm : Form
    {
        public JournalFilterForm()
        {
            StartPosition = FormStartPosition.CenterParent;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(new Button { Text = Localization.LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel });
            buttons.Controls.Add(new Button { Text = Localization.LocalHelper.GetLocalString("#OK"), DialogResult = DialogResult.OK });
            Controls.Add(buttons);
        }

        public JournalControl Journal { get; set; }

        public JournalFilterTemplate Template { get; set; }

        public bool DeleteTemplate { get; set; }

        public void Init()
        {
        }
    }
}

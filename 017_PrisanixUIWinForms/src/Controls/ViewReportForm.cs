using System.Drawing;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// The window a report is shown in: ReportHelper hands it to the CellReport DisplayPresenter,
    /// which fills it with the report view.
    /// </summary>
    public class ViewReportForm : Form
    {
        public ViewReportForm()
        {
            ClientSize = new Size(900, 650);
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                }
            };
        }
    }
}

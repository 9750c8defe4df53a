/*
 * Report window; the constructor only runs the designer setup.
 */
using System.Windows.Forms;

namespace CellReport.Presenters.WinForms
{
    public partial class ReportForm : Form
    {
        public ReportForm()
        {
            InitializeComponent();
        }
    }
}

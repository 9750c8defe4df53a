using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Edits the constants of the database. Its screen belongs to the next issue; for now it is an
    /// empty window.
    /// </summary>
    public class ConstantsEditForm : Form
    {
        public ConstantsEditForm()
        {
            Text = Localization.LocalHelper.GetLocalString("#Constants");
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}

using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Runs a start wizard of the configuration. Its steps belong to the next issue; for now it is
    /// an empty window with the wizard's metadata.
    /// </summary>
    public class WizardForm : Form
    {
        public WizardMetadata WizardMetadata { get; set; }
    }
}

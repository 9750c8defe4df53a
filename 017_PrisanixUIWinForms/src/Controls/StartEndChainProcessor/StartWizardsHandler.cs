/*
 * A chain step that shows, one after another, a modal wizard for each actual wizard id whose
 * metadata can be found, then passes to the next handler.
 */
using System.Linq;
using System.Windows.Forms;
using Prisanix.Services;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor;

public class StartWizardsHandler : Handler
{
    public override void HandleRequest(Form form, bool isStart)
    {
        var actualWizards = KApp.Context.Services.GetService<IWizardService>().GetActualWizards();
        // No wizard is shown when metadata is not loaded.
        if (actualWizards.Length != 0 && KApp.Context.Metadata != null)
        {
            foreach (string actualWizard in actualWizards)
            {
                using (var wizardForm = new WizardForm())
                {
                    wizardForm.WizardMetadata =
                        KApp.Context.Metadata.Wizards.FirstOrDefault(w => w.Id == actualWizard);
                    // Ids with no matching wizard metadata are skipped; each form is disposed
                    // after it closes.
                    if (wizardForm.WizardMetadata != null)
                        wizardForm.ShowDialog();
                }
            }
        }
        TryDoSuccessor(form, isStart);
    }
}

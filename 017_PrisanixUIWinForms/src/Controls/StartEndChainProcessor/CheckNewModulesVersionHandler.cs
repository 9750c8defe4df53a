/*
 * A chain step that, for administrators only, checks installed modules in the background and
 * offers to open the modules manager when any of them can be updated. The rest of the chain runs
 * only after the check and any prompt are done. Other users pass straight on.
 */
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor;

public class CheckNewModulesVersionHandler : Handler
{
    public override void HandleRequest(Form form, bool isStart)
    {
        if (KApp.Context.Users.CurrentUser.IsAdmin())
        {
#pragma warning disable CS4014
            // The continuation is scheduled on the UI synchronization context so the message box
            // and the form are created on the UI thread.
            ModulesManagerForm.CheckModules().ContinueWith(t =>
            {
                if (t.Result != null)
                {
                    // A null result or a list with no updatable module shows nothing and goes
                    // straight to the successor.
                    if (t.Result.Any(m => m.State == ModulesManagerForm.ModuleState.CanUpdated))
                        if (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Utils/NewVersionsOfModules"),
                            LocalHelper.GetLocalString("#Utils/NewVersion"),
                            UiDialogButtons.YesNo, UiMessageIcon.Question) == UiDialogResult.Yes)
                        {
                            var modulesManagerForm = new ModulesManagerForm()
                            {
                                AppContext = KApp.Context
                            };
                            // The manager opens with a null owner.
                            CommonWindowsManager.Instance.ShowForm(modulesManagerForm, null);
                        }
                }
                TryDoSuccessor(form, isStart);
            }, TaskScheduler.FromCurrentSynchronizationContext());
#pragma warning restore CS4014
        }
        else
        {
            TryDoSuccessor(form, isStart);
        }            
    }
}

/*
 * A chain step that, for administrators only, asks a web API whether a newer application version
 * exists and offers to open its download address. The check runs asynchronously, and the rest of
 * the chain waits for it to finish. Other users pass straight to the next handler.
 */
using System.Windows.Forms;
using System.Threading.Tasks;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.Abstractions;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor;

public class CheckNewAppVersionHandler : Handler
{
    public override void HandleRequest(Form form, bool isStart)
    {
        if (KApp.Context.Users.CurrentUser.IsAdmin())
        {
            var webApi = new WebApi();
#pragma warning disable CS4014
            // The continuation runs on the UI synchronization context captured here, so the dialog
            // and the later handlers run on the UI thread.
            webApi.TryGetNewVersionUrl().ContinueWith(t =>
            {
                if (t.Result != null)
                {
                    if (UiServices.Current.Dialogs.Show(
                        string.Format(LocalHelper.GetLocalString("#Utils/NewVersionInfo"), t.Result.ReleaseNotes),
                        LocalHelper.GetLocalString("#Utils/NewVersion"), UiDialogButtons.YesNo,
                        UiMessageIcon.Question) == UiDialogResult.Yes)
                    {
                        LinkHelper.OpenUrl(t.Result.DownloadUrl);
                    }
                }
                // The successor is called whether or not a new version was found, and only after
                // any prompt has been answered.
                TryDoSuccessor(form, isStart);
            }, TaskScheduler.FromCurrentSynchronizationContext());
#pragma warning restore CS4014
        }
        else
            TryDoSuccessor(form, isStart);
    }
}

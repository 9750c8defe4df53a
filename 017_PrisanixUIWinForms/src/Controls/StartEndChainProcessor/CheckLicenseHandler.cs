/*
 * Warns at startup about the license's expiry date and demo status, then passes the form on to the
 * next handler in the chain.
 */
using System;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor
{
    public class CheckLicenseHandler : Handler
    {
        public override void HandleRequest(Form form, bool isStart){
            // If license is expiring soon, show a warning
            int alarmedDaysToExpire = 14;
            if (KApp.Context.LicenseExpirationDate != null){
                var daysToExpire = KApp.Context.LicenseExpirationDate.Value - DateTime.Today;
                // Days is whole days of a TimeSpan, so a license expiring 10 days from today gives
                // 10 and warns, while one that expired 3 days ago gives -3 and still warns.
                if (daysToExpire.Days < alarmedDaysToExpire){
                    MessageBox.Show(string.Format(LocalHelper.GetLocalString("#License/ExpirationWarning"), daysToExpire.Days), LocalHelper.GetLocalString("#Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // Check if this is a demo license
            if (KApp.Context.IsDemo){
                MessageBox.Show(LocalHelper.GetLocalString("#License/IsDemoLicenseMessage"), LocalHelper.GetLocalString("#Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Reached after both warnings, so the chain goes on once the user closes the message
            // boxes.
            TryDoSuccessor(form, isStart);
        }
    }

}

/*
 * Runs an automatic backup as one link of the start/end chain. It does so only in a server
 * context, and only when the stored AutoBackupMetadata asks for a backup on the current pass. The
 * backup runs through an AsyncFormRequest bound to the form, and the next handler is called from
 * its completion callback, so later links wait for the backup.
 */
using Prisanix.Core;
using Prisanix.Params;
using Prisanix.Services;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Localization;
using System;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor
{
    public class AutoBackupProcessorHandler : Handler
    {                
        public override void HandleRequest(Form form, bool isStart)
        {                                              
            if (!KApp.Context.IsServerContext)
            {
                TryDoSuccessor(form, isStart);
                return;
            }

            var settings = KApp.Context.Repository.GetParam(
                nameof(AutoBackupMetadata), 
                Guid.Empty, string.Empty
                ) as AutoBackupMetadata;

            // A missing settings object means no backup on either pass. For example, BackupOnStart
            // true with isStart false falls through to the plain forward below.
            if ((settings?.BackupOnStart ?? false) && isStart ||
                settings?.BackupOnEnd == true && !isStart
                )
            {
                AsyncFormRequest request = new AsyncFormRequest(KApp.Context, form);
				request.Invoke(() =>
				{
					KApp.Context.Services.GetService<ISystemService>().DoAutoBackup();
				},
				() =>
				{
					TryDoSuccessor(form, isStart);
				});
			}
			else
			{
                TryDoSuccessor(form, isStart);
            }
        }
    }
}

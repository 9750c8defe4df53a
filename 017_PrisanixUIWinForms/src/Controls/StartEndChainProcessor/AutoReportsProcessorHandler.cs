/*
 * Drives scheduled reports as a chain link, in a server context only. On start it launches a
 * background loop that asks the auto-reports service to check its schedule every 60 seconds, then
 * forwards at once without waiting. On end it cancels that loop, runs a closing schedule check
 * through AsyncFormRequest, and forwards from its completion callback.
 */
using Prisanix.Core;
using Prisanix.Params;
using Prisanix.Services;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Localization;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor
{
    public class AutoReportsProcessorHandler : Handler
    {
        /// <summary>
        /// Static, so the end pass cancels the loop created by the start pass whichever handler
        /// instance runs it. It stays null until the first start pass, hence the null-conditional
        /// Cancel.
        /// </summary>
        static CancellationTokenSource _tokenSource;
        
        public override void HandleRequest(Form form, bool isStart)
        {        
            if (!KApp.Context.IsServerContext)
            {
                TryDoSuccessor(form, isStart);
                return;
            }

            if (isStart)
            {
                _tokenSource = new CancellationTokenSource();
                var ct = _tokenSource.Token;
                // Cancellation is checked only after each delay. The loop therefore exits within
                // at most 60 seconds of Cancel, without running another schedule check.
                Task.Factory.StartNew(async () => {
                    ct.ThrowIfCancellationRequested();
                    while (true)
                    {
                        await Task.Delay(60000);
                        if (ct.IsCancellationRequested)
                        {
                            ct.ThrowIfCancellationRequested();
                        }
                        KApp.Context.Services.GetService<IAutoReportsService>().CheckSchedule();
                    }
                }, _tokenSource.Token);
                TryDoSuccessor(form, isStart);
            }
			else
			{
                _tokenSource?.Cancel();
				AsyncFormRequest request = new AsyncFormRequest(KApp.Context, form);
				request.Invoke(() =>
				{
					KApp.Context.Services.GetService<IAutoReportsService>().CheckScheduleOnClosing();

				},
				() =>
				{
					TryDoSuccessor(form, isStart);
				});
			}
        }
    }
}

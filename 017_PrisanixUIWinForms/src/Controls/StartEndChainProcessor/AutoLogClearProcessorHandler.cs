/*
 * Clears the event log automatically on both the start and the end pass, with no server-context
 * check. It forwards to the next handler only from the AsyncFormRequest completion callback.
 */
using Prisanix.Services;
using Prisanix.UI.WinForms.Controls.Builder;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor
{
    public class AutoLogClearProcessorHandler : Handler
    {                
        public override void HandleRequest(Form form, bool isStart)
        {                                    
			AsyncFormRequest request = new AsyncFormRequest(KApp.Context, form);
			request.Invoke(() =>
			{				
				KApp.Context.Services.GetService<ISystemService>().AutoClearEventLog();
			},
			() =>
			{
				TryDoSuccessor(form, isStart);
			});
		}			
    }
}

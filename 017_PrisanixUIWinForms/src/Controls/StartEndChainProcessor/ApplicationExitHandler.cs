/*
 * Ends the start/end chain on the end pass by calling Application.Exit; on the start pass it does
 * nothing and does not call a successor.
 */
using Prisanix.UI.WinForms.Controls.Builder;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor
{
    public class ApplicationExitHandler : Handler
	{
		public override void HandleRequest(Form form, bool isStart)
        {            
            if (!isStart)
            {
                Application.Exit();
            }  
        }
    }
}

/*
 * Declares an activation interface and a delegate with the same signature as
 * Control.ProcessCmdKey.
 */
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
	public interface IActiveReceiver
	{
		void Active();
	}

    public delegate bool ProcessCmdKeyHandler(ref Message msg, Keys keyData);
}

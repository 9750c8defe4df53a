/*
 * Delegate type matching Control.ProcessCmdKey's signature, for grid command-key handlers.
 */
using System.Windows.Forms;
using System.ComponentModel.Design;

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// Because msg is passed by ref, a handler can change the caller's message.
    /// </summary>
    public delegate bool ProcessCmdKeyHandler(ref Message msg, Keys keyData);
}

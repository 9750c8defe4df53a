using System.Security.Permissions;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    /// <summary>
    /// Filters out a key event when a barcode scan is detected.
    /// </summary>
    public class BarcodeScannerKeyDownMessageFilter : IMessageFilter
    {
        /// <summary>
        /// Win32 WM_KEYDOWN message id.
        /// </summary>
        private const int WmKeydown = 0x0100;

        /// <summary>
        /// Gets or sets a value indicating whether filter the next key event if it is a key down.
        /// </summary>
        public bool FilterNext { get; set; }

        /// <summary>
        /// Filters out a message before it is dispatched.
        /// </summary>
        /// <param name="m">The message to be dispatched. You cannot modify this message.</param>
        /// <returns>
        /// true to filter the message and stop it from being dispatched; false to allow the message to continue to the next filter or control.
        /// </returns>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public bool PreFilterMessage(ref Message m)
        {
            // Swallows at most one key-down message after each raw-input event that the listener
            // claimed. This stops scanner keystrokes from also reaching the focused control as
            // typing.
            bool filter = false;
            if (FilterNext && m.Msg == WmKeydown)
            {
                filter = true;
                FilterNext = false;
            }

            return filter;
        }
    }
}

/*
 * Forwards console messages to the application bootstrap, passing the owner only when it is a
 * BaseForm, otherwise null.
 */
using Prisanix.UI.Abstractions;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Services;

internal sealed class WinFormsControlHost : IControlHost
{
    public void WriteToConsole(ConsoleMessage message, object owner = null)
    {
        ApplicationBootstrap.WriteToConsole(owner as BaseForm, message);
    }
}

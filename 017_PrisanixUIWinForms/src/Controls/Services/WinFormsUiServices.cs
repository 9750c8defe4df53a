/*
 * Creates one dialog service, one UI builder and one control host per instance and exposes them as
 * read-only properties.
 */
using Prisanix.UI.Abstractions;

namespace Prisanix.UI.WinForms.Controls.Services;

internal sealed class WinFormsUiServices : IUiServices
{
    public WinFormsUiServices()
    {
        Dialogs = new WinFormsDialogService();
        Builder = new WinFormsUiBuilder();
        Host = new WinFormsControlHost();
    }

    public IDialogService Dialogs { get; }

    public IUiBuilder Builder { get; }

    public IControlHost Host { get; }
}

/*
 * A chain step that sets the visibility of the ribbon and the horizontal windows manager from the
 * current user's interfaces, then opens each interface's auto-start link. Both stay hidden when
 * the user has no interfaces or none of them has ribbon, quick-access or operation items.
 */
using System.Linq;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor;

public class AutoStartsAndRibbonProcessorHandler : Handler
{
    private readonly Control _ribbonControl;
    private readonly WindowsManagerHorizontal _hManager;

    public AutoStartsAndRibbonProcessorHandler(Control ribbonControl, WindowsManagerHorizontal hManager)
    {
        _ribbonControl = ribbonControl;
        _hManager = hManager;
    }

    public override void HandleRequest(Form form, bool isStart)
    {
        var interfaces = ApplicationBootstrap.GetInterfacesForCurrentUser();
        _hManager.Visible = interfaces.Count != 0 && interfaces.Any(i =>
            i.Ribbon.Items.Any() || i.QuickAccess.Items.Any() || i.Operations.Items.Any());
        _ribbonControl.Visible = _hManager.Visible;
        if (form is MainForm mainForm)
            mainForm.ArrangeLayout();
        Application.DoEvents();
        // Links open in interface order; interfaces with a null or empty AutoStartLink are
        // skipped.
        foreach (string link in interfaces.Where(i => !string.IsNullOrEmpty(i.AutoStartLink)).Select(i=>i.AutoStartLink))
        {
            LinkHelper.ProcessLink(link);
        }
        TryDoSuccessor(form,isStart);
    }
}

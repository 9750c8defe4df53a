using System.Linq;
using System.Windows.Forms;
using Prisanix.Devices;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Window of the device settings that hosts the printer test control: it prints a test
    /// document of the chosen type on the configured printers and tells which devices are set up.
    /// Its full screen belongs to the next issue.
    /// </summary>
    public class DevicesConfigForm : BaseForm
    {
        public void TestPrinter(DocumentType type)
        {
            DeviceManager.Instance.PrintDocument(new PrintableDocument(type));
        }

        public string GetDeviceInfo()
        {
            return string.Join(System.Environment.NewLine,
                DeviceManager.Instance.DevicesInformation.Select(d => d.DriverInfo?.ToString() ?? d.Config?.ToString()));
        }
    }
}

/*
 * Lets the user run a test print of a chosen document type and read device information, passing
 * both requests to the enclosing devices configuration form found through the control hierarchy.
 */
using System;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	public partial class TestPrinterControl : UserControl
	{
		public TestPrinterControl()
		{
			InitializeComponent();
			// The item order here must match the case numbers in TestPrinterButtonClick: index 1
			// maps to Refund, index 6 to OfdReport.
			_testDocTypeComboBox.Items.AddRange(new object[]
			    {
			    	LocalHelper.GetLocalString("#DeviceConfigForm/TestPrinter/TestTask/Sale"),
			    	LocalHelper.GetLocalString("#DeviceConfigForm/TestPrinter/TestTask/Return"),
			    	LocalHelper.GetLocalString("#DeviceConfigForm/TestPrinter/TestTask/Text"),
			    	LocalHelper.GetLocalString("#DeviceConfigForm/TestPrinter/TestTask/XReport"),
			    	LocalHelper.GetLocalString("#DeviceConfigForm/TestPrinter/TestTask/ZReport"),
			    	LocalHelper.GetLocalString("#DeviceConfigForm/TestPrinter/TestTask/OpenShift"),
			    	LocalHelper.GetLocalString("#DeviceConfigForm/TestPrinter/TestTask/OFDReport"),
			    });
			// Preselecting the first item makes a click without a choice print a Sale test.
			_testDocTypeComboBox.SelectedIndex = 0;
			LocalHelper.LocalizeControl(this);
		}

		void TestPrinterButtonClick(object sender, EventArgs e)
		{
			DevicesConfigForm settingsForm = ControlsHelper.FindForm<DevicesConfigForm>(this);

			switch (_testDocTypeComboBox.SelectedIndex)
			{
				// Any index outside 0 to 6, including -1 for no selection, also falls through to
				// Sale.
				case 0: default: settingsForm.TestPrinter(Prisanix.Devices.DocumentType.Sale); return;
				case 1: settingsForm.TestPrinter(Prisanix.Devices.DocumentType.Refund); return;
				case 2: settingsForm.TestPrinter(Prisanix.Devices.DocumentType.Other); return;
				case 3: settingsForm.TestPrinter(Prisanix.Devices.DocumentType.XReport); return;
				case 4: settingsForm.TestPrinter(Prisanix.Devices.DocumentType.ZReport); return;
				case 5: settingsForm.TestPrinter(Prisanix.Devices.DocumentType.OpenShift); return;
				case 6: settingsForm.TestPrinter(Prisanix.Devices.DocumentType.OfdReport); return;
			}
		}

		void GetDeviceInfoButtonClick(object sender, EventArgs e)
		{
			DevicesConfigForm settingsForm = ControlsHelper.FindForm<DevicesConfigForm>(this);
			// The returned device information replaces the whole content of the read-only text
			// box.
			_deviceInfoTextBox.Text = settingsForm.GetDeviceInfo();
		}
	}
}

/*
 * Adapts a test printer control whose permissions come from its Checked and Value properties: a
 * denied or read-only mark on either property disables the whole control.
 */
using System.Drawing.Drawing2D;
using Prisanix.UI.WinForms.Controls;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Devices;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class TestPrinterControlAdapter : ControlAdapter<TestPrinterControlMetadata, TestPrinterControl>
	{
		public TestPrinterControlAdapter(TestPrinterControlMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new TestPrinterControl(), context, parent)
		{

		}

		public override void ProcessPermissions()
		{
			// Both flags are recorded on the adapter, while the control gets the same treatment,
			// Enabled false, in either case.
			PermissionReadOnly = IsReadOnlyParam(CheckedProperty) || IsReadOnlyParam(ValueProperty);
			PermissionDisabled = IsDeniedParam(CheckedProperty) || IsDeniedParam(ValueProperty);

			if (PermissionDisabled)
			{
				Control.Enabled = false;
			}
			if (PermissionReadOnly)
			{
				Control.Enabled = false;
			}
		}
	}
}

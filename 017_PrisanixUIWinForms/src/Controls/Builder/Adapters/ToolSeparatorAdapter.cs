/*
 * Adapts a tool strip separator and adds no behavior beyond the base adapter.
 */
using System.Windows.Forms;
using Prisanix.UI;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class ToolSeparatorAdapter : ControlAdapter<ToolSeparatorMetadata, ToolStripSeparator>
	{
		public ToolSeparatorAdapter(ToolSeparatorMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new ToolStripSeparator(), context, parent)
		{
		}
	}
}

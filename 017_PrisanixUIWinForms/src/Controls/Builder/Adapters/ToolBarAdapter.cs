/*
 * Builds a flat tool strip from metadata items, creating a child adapter for each item through the
 * factory. Each non-null adapter joins Children, but only controls that are ToolStripItems are
 * placed on the strip.
 */
using System.Windows.Forms;
using Prisanix.UI;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class ToolBarAdapter : ControlAdapter<ToolBarMetadata, ToolStrip>
	{
		public ToolBarAdapter(ToolBarMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new ToolStrip(), context, parent)
		{
			Control.RenderMode = ToolStripRenderMode.System;
			Control.GripStyle = ToolStripGripStyle.Hidden;
			
			foreach (var item in Metadata.Items)
			{
				var adapter = ControlsFactory.CreateControl(item, context, this);
				if (adapter != null)
				{
					Children.Add(adapter);
					var control = adapter.GetControl() as ToolStripItem;
					if (control != null)
					{
						Control.Items.Add(control);
					}
				}
			}
		}
	}
}

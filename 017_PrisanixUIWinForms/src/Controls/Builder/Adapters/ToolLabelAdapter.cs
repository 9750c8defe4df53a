/*
 * Shows a tool strip label whose text starts as the metadata label, or as the name when the label
 * is empty, and follows later changes of the Label property.
 */
using System;
using System.Windows.Forms;
using Prisanix;
using Prisanix.UI;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class ToolLabelAdapter : ControlAdapter<ToolLabelMetadata, ToolStripLabel>
	{
		public ToolLabelAdapter(ToolLabelMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new ToolStripLabel(), context, parent)
		{
			Control.Text = String.IsNullOrEmpty(Metadata.Label) ? Metadata.Name : Metadata.Label;
			PropertyChanged += (p, v) =>
			{
				if (p == LabelProperty)
				{
					Control.Text = Convert.ToString(v);
					return true;
				}
				return false;
			};
		}
	}
}

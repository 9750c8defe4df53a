/*
 * Configures a tool strip menu item the same way as a tool button. Its text falls back to the
 * name, its display style follows ShowText and ShowImage, Checked is bound both ways, and a click
 * toggles Checked when it references a parameter.
 */
using System;
using System.Windows.Forms;
using Prisanix;
using Prisanix.Core;
using Prisanix.UI;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class ToolMenuAdapter : ControlAdapter<ToolMenuMetadata, ToolStripMenuItem>
	{
		public ToolMenuAdapter(ToolMenuMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new ToolStripMenuItem(), context, parent)
		{
			Control.Text = String.IsNullOrEmpty(Metadata.Label) ? Metadata.Name : Metadata.Label;
			Control.ToolTipText = Control.Text;

			if (metadata.ShowImage)
			{
				Control.Image = ControlsHelper.GetImageOrDefault(metadata.Image);
			}

			if (metadata.ShowText && metadata.ShowImage)
			{
				Control.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
			}
			else if (metadata.ShowImage)
			{
				Control.DisplayStyle = ToolStripItemDisplayStyle.Image;
			}
			else if (metadata.ShowText)
			{
				Control.DisplayStyle = ToolStripItemDisplayStyle.Text;
			}
			else
			{
				Control.DisplayStyle = ToolStripItemDisplayStyle.None;
			}

			// When Checked references a parameter, that parameter's current value sets the initial
			// state; it must be a non-null bool, or the unboxing throws.
			if (PropertyIsParameter(CheckedProperty))
			{
				Control.Checked = (bool)FormContext[GetParameterNameByProperty(CheckedProperty)];
			}

			// The handler is attached after the initial assignment, so setting the starting state
			// does not write back to the context.
			Control.CheckedChanged += (s, e) =>
			{
				SetPropertyValue(CheckedProperty, () => Control.Checked);
			};

			PropertyChanged += (p, v) =>
			{
				if (p == CheckedProperty)
				{
					Control.Checked = Convert.ToBoolean(v);
					return true;
				}
				return false;
			};
		}

		protected override void OnControlClick(object sender, EventArgs e)
		{
			if (DataIsParameter(Metadata.GetParam<string>(CheckedProperty)))
			{
				// Toggling before the base click lets click handlers see the new state, which
				// CheckedChanged also writes to the context.
				Control.Checked = !Control.Checked;
			}
			base.OnControlClick(sender, e);
		}
	}
}

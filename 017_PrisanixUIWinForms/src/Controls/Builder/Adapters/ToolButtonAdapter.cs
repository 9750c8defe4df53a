/*
 * Configures a tool strip button from metadata: its text falls back to the name, and its display
 * style follows the ShowText and ShowImage flags. Its Checked state is bound both ways to the form
 * context, and a click toggles it when Checked references a parameter. An optional shortcut key
 * clicks the button through the form's key hook.
 */
using System;
using System.Windows.Forms;
using Prisanix;
using Prisanix.Core;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class ToolButtonAdapter : ControlAdapter<ToolButtonMetadata, ToolStripButton>
	{
		public ToolButtonAdapter(ToolButtonMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new ToolStripButton(), context, parent)
		{
			Control.Text = String.IsNullOrEmpty(Metadata.Label) ? Metadata.Name : Metadata.Label;
			Control.ToolTipText = Control.Text;

			if (metadata.ShowImage)
			{
				Control.Image = ControlsHelper.GetImageOrDefault(metadata.Image);
			}

			// ShowImage true with ShowText false gives Image only; both false give None, so the
			// button draws neither image nor text.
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

		public override bool RaiseCreate()
		{
			if (ShortCut != Keys.None)
			{
				// A matching key clicks the button and returns true to mark the key as handled;
				// other keys return false.
				GetForm().CustomProcessCmdKeys += (keyData) =>
				{
					if (keyData == ShortCut)
					{
						Application.DoEvents();
						Control.PerformClick();
						return true;
					}
					return false;
				};
			}
			return base.RaiseCreate();
		}

		protected override void OnControlClick(object sender, EventArgs e)
		{
			// Toggling before the base click lets click handlers see the new state, and
			// CheckedChanged pushes it into the form context.
			if (DataIsParameter(Metadata.GetParam<string>(CheckedProperty)))
			{
				Control.Checked = !Control.Checked;
			}
			base.OnControlClick(sender, e);
		}
	}
}

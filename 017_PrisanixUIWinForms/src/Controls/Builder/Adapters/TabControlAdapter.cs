/*
 * Wraps a TabControl so that its selected tab is bound both ways: user tab switches are written to
 * the SelectedIndex property, and changes to that property select the tab. After a switch it
 * focuses the first inner control of the new page. Pages added through AddTabPage are kept in a
 * list and disposed with the tab control, so pages detached from it are disposed too.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Prisanix;
using Prisanix.UI;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class TabControlAdapter : ControlAdapter<TabControlMetadata, TabControl>
	{
		const string SelectedIndexProperty = "SelectedIndex";

		List<Control> _tabPages = new List<Control>();

		public TabControlAdapter(TabControlMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new TabControl(), context, parent)
		{
			// Only the tab header height changes, DPI-scaled from 25; the width keeps its current
			// value.
			Control.ItemSize = new System.Drawing.Size(Control.ItemSize.Width, DpiHelper.TranslateHeight(25));
			Control.SelectedIndexChanged += (s, e) =>
			{
				SetPropertyValue(SelectedIndexProperty, () => Control.SelectedIndex);
				try
				{
					// Guards against a -1 index and empty pages; focus goes to the first child of
					// the page's first control.
					if (Control.TabPages.Count > Control.SelectedIndex && Control.SelectedIndex >= 0 && Control.TabPages[Control.SelectedIndex].Controls.Count > 0 && Control.TabPages[Control.SelectedIndex].Controls[0].Controls.Count > 0)
					{
						Control.TabPages[Control.SelectedIndex].Controls[0].Controls[0].Focus();
					}
				}
				catch (Exception ex)
				{
					if (KApp.Context != null)
					{
						KApp.Context.Log.WriteError(ex);
					}
				}
			};

			PropertyChanged += (p, v) =>
			{
				if (p == SelectedIndexProperty)
				{
					Control.SelectedIndex = Convert.ToInt32(v);
					return true;
				}

				return false;
			};

			Control.Disposed += (s, e) =>
			{
				foreach (var ctrl in _tabPages)
				{
					ctrl?.Dispose();
				}
			};
		}

		public void AddTabPage(Control ctrl)
		{
			_tabPages.Add(ctrl);
			Control.Controls.Add(ctrl);
		}
	}
}

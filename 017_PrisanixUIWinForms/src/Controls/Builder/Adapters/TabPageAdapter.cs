/*
 * Hides and shows a tab page by removing it from its TabControl and adding it back, not by
 * toggling Visible. Hiding remembers the parent and the page position. Showing puts the page back
 * in the order of the parent adapter's Children and keeps the previous selection where possible.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class TabPageAdapter : ControlAdapter<TabPageMetadata, TabPage>
	{
		TabControl _parent;
		int _index;
		public TabPageAdapter(TabPageMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new TabPage(), context, parent)
		{
			Control.Text = metadata.Label;
		}

		/// <summary>
		/// Overridden empty so that the base handler does nothing; visibility here means being
		/// attached to the tab control.
		/// </summary>
		protected override void OnControlVisibleChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Returns true while the page is attached to its TabControl.
		/// </summary>
		protected override bool GetControlVisible()
		{
			return Control.Parent != null;
		}

		protected override void SetControlVisible(bool visible)
		{
			// Hiding the selected page moves the selection to the first tab before the page is
			// removed.
			if (!visible && Control.Parent != null)
			{
				_parent = (TabControl)Control.Parent;
				_index = _parent.TabPages.IndexOf(Control);
				if (_parent.SelectedIndex == _index)
				{
					_parent.SelectedIndex = 0;
				}

				Control.Parent = null;
			}

			if (visible && _parent != null)
			{
				if (_parent.TabPages.Count < _index)
				{
					Control.Parent = _parent;
				}
				else if (Control.Parent == null)
				{
					// The slot is before the first current page whose adapter comes later in
					// Children. With Children A,B,C and only A and C shown, showing B finds C at
					// index 2 > 1, so B is inserted at position 1; when no later page exists, B is
					// appended.
					var parent = (TabControlAdapter)_parent.Tag;
					var si = _parent.SelectedIndex;
					var index = parent.Children.IndexOf(this);
					var pages = _parent.TabPages.Cast<TabPage>().ToList();

					var insert = -1;
					var count = 0;
					foreach (var page in pages)
					{
						var pageIndex = parent.Children.IndexOf((TabPageAdapter)page.Tag);
						if (pageIndex > index)
						{
							insert = count;
							break;
						}
						count++;
					}

					if (insert == -1)
					{
						_parent.TabPages.Add(Control);
					}
					else
					{
						_parent.TabPages.Insert(insert, Control);
					}


					// Restores the previous selection, clamped to the last tab.
					_parent.SelectedIndex = Math.Min(_parent.TabPages.Count - 1, si);
				}

				if (_parent.TabPages.Count == 1)
				{
					_parent.SelectedIndex = 0;
				}
				// Every page is localized again after the collection changes.
				foreach (TabPage page in _parent.TabPages)
				{
					LocalHelper.LocalizeControl(page);
				}
			}
		}
	}
}

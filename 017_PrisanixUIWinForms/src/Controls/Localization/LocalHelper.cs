/*
 * Wraps UiLocalizer for WinForms code and walks a control tree to pass captions through
 * LocalizeText. LocalizeControl handles a control's own Text, tool strip and context menu items,
 * list view and grid column headers, then recurses into child controls. LocalizeItems recurses
 * into nested drop-down menus.
 */
using System.Windows.Forms;
using Prisanix.UI.Abstractions.Localization;

namespace Prisanix.UI.WinForms.Controls.Localization
{
    /// <summary>
    /// WinForms side of the UI localization: strings come from UiLocalizer; captions marked with a
    /// leading "#" on a form, its controls, menus and list columns are replaced by their local text.
    /// </summary>
    public static class LocalHelper
    {
        public static string GetLocalString(string id) => UiLocalizer.Get(id);

        /// <summary>
        /// Extension method, so a caption can be localized as text.LocalizeText().
        /// </summary>
        public static string LocalizeText(this string text) => UiLocalizer.Text(text);

        public static void LocalizeForm(Form form) => LocalizeControl(form);

        /// <summary>
        /// Extension method; a null control is ignored, so callers need no null check.
        /// </summary>
        public static void LocalizeControl(this Control control)
        {
            if (control == null)
            {
                return;
            }

            // Every control's Text goes through LocalizeText, including the top-level form's
            // title.
            control.Text = LocalizeText(control.Text);

            // Tool strip items are not child controls, so they are handled here and not by the
            // Controls loop below.
            if (control is ToolStrip toolStrip)
            {
                LocalizeItems(toolStrip.Items);
            }

            if (control.ContextMenuStrip != null)
            {
                LocalizeItems(control.ContextMenuStrip.Items);
            }

            if (control is ListView listView)
            {
                foreach (ColumnHeader column in listView.Columns)
                {
                    column.Text = LocalizeText(column.Text);
                }
            }

            if (control is DataGridView grid)
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    // Grid columns are localized through HeaderText, the caption shown in the
                    // column header.
                    column.HeaderText = LocalizeText(column.HeaderText);
                }
            }

            // Recursion reaches every nested control, so one call on a form covers its whole tree.
            foreach (Control child in control.Controls)
            {
                LocalizeControl(child);
            }
        }

        private static void LocalizeItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.Text = LocalizeText(item.Text);
                // Tooltips are localized too, since they can carry their own captions.
                item.ToolTipText = LocalizeText(item.ToolTipText);

                if (item is ToolStripDropDownItem dropDownItem)
                {
                    // Submenus are walked recursively, so menus nested to any depth are covered.
                    LocalizeItems(dropDownItem.DropDownItems);
                }
            }
        }
    }
}

using System.Windows.Forms;
using CellReport.Localization;

namespace CellReport.WinForms
{
    /// <summary>
    /// Replaces the "#key" texts that the designer code sets on forms, controls, tool strip and
    /// menu items and list view columns with their strings from LocalizationManager. Other texts
    /// are left as they are.
    /// </summary>
    public static class LocalHelper
    {
        public static void LocalizeForm(Form form)
        {
            LocalizeControl(form);
        }

        public static void LocalizeControl(Control control)
        {
            // Only "#key" texts are written back: reassigning a list box's own text could change its
            // selection.
            var text = LocalizeText(control.Text);
            if (text != control.Text)
            {
                control.Text = text;
            }

            if (control.ContextMenuStrip != null)
            {
                LocalizeItems(control.ContextMenuStrip.Items);
            }

            var toolStrip = control as ToolStrip;
            if (toolStrip != null)
            {
                LocalizeItems(toolStrip.Items);
            }

            var listView = control as ListView;
            if (listView != null)
            {
                foreach (ColumnHeader column in listView.Columns)
                {
                    column.Text = LocalizeText(column.Text);
                }
            }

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
                item.ToolTipText = LocalizeText(item.ToolTipText);
                var dropDownItem = item as ToolStripDropDownItem;
                if (dropDownItem != null)
                {
                    LocalizeItems(dropDownItem.DropDownItems);
                }
            }
        }

        private static string LocalizeText(string text)
        {
            return !string.IsNullOrEmpty(text) && text.StartsWith("#") ? LocalizationManager.GetLocalString(text) : text;
        }
    }
}

using System;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// Choice of the period that ends today and reaches back from the journal's last date: a day,
    /// a week, a month or a year.
    /// </summary>
    public class JournalLastDataControl : UserControl
    {
        public enum LastDate
        {
            Day,
            Week,
            Month,
            Year
        }

        public event Action<LastDate> LastDateSelected;

        public JournalLastDataControl()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            foreach (LastDate value in Enum.GetValues(typeof(LastDate)))
            {
                var link = new LinkLabel { Text = Localization.LocalHelper.GetLocalString("#Journal/Last" + value), AutoSize = true, Tag = value };
                link.LinkClicked += (s, e) => LastDateSelected?.Invoke((LastDate)((Control)s).Tag);
                panel.Controls.Add(link);
            }

            Controls.Add(panel);
            AutoSize = true;
        }
    }
}

/*
 * Adapts a ToolStripItem to CommandBinder, mapping a click to Command.Invoke and Visible, Enabled
 * and Checked onto the item. Checked is backed only by ToolStripButton or ToolStripMenuItem. Other
 * item types read false and ignore writes.
 */
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Commands
{
    public class ToolStripCommandBinder : CommandBinder
    {
        private readonly ToolStripItem _control;

        public ToolStripCommandBinder(Command command, ToolStripItem control) : base(command)
        {
            _control = control;
            // A split button uses ButtonClick, which fires only for the button part, so opening
            // its drop-down does not run the command.
            if (_control is ToolStripSplitButton tsb) tsb.ButtonClick += ControlClick;
            else _control.Click += ControlClick;

        }

        private void ControlClick(object sender, System.EventArgs e)
        {
            Command.Invoke();
        }

        public override bool Visible
        {
            get => _control.Visible;
            set => _control.Visible = value;
        }

        public override bool Enabled
        {
            get => _control.Enabled;
            set => _control.Enabled = value;
        }
        public override bool Checked
        {
            get => _control is ToolStripButton tsb ? tsb.Checked : (_control is ToolStripMenuItem tmi ? tmi.Checked : false);
            set
            {
                if (_control is ToolStripButton tsb) tsb.Checked = value;
                if (_control is ToolStripMenuItem tmi) tmi.Checked = value;
            }
        }
    }
}

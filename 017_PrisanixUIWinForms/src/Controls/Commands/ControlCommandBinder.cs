/*
 * Adapts a plain Control to CommandBinder: clicking the control invokes the command, and Visible,
 * Enabled and Checked map onto the control. Checked works only for a CheckBox; for other controls
 * it reads false and ignores writes.
 */
using System.Windows.Forms;


namespace Prisanix.UI.WinForms.Controls.Commands
{
    public class ControlCommandBinder : CommandBinder
    {
        private readonly Control _control;


        public ControlCommandBinder(Command command, Control control) : base(command)
        {
            _control = control;
            // A click on the control runs the bound command through ControlClick.
            _control.Click += ControlClick;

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
            get => _control is CheckBox cb && cb.Checked;
            set
            {
                if (_control is CheckBox cb) cb.Checked = value;
            }
        }
    }
}

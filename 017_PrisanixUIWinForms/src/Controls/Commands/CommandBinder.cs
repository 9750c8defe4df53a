/*
 * Base for adapters that let a Command set visible, enabled and checked state on one UI element.
 */
namespace Prisanix.UI.WinForms.Controls.Commands {
	public abstract class CommandBinder
	{
		public abstract bool Visible { get; set; }
		public abstract bool Enabled { get; set; }
		public abstract bool Checked { get; set; }

		protected CommandBinder(Command command)
		{
			Command = command;
		}

		public Command Command { get; }
	}
}

/*
 * Wraps one UI action together with optional enabled, checked and visible predicates, and pushes
 * their results onto every bound control or tool strip item. The constructor wraps each passed
 * component in a binder; Update re-evaluates the predicates and writes them to all binders, and
 * Invoke runs the action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Commands {

	public class Command
	{
		private readonly Func<bool> _updateAction;
		private readonly Func<bool> _checkedAction;
		private readonly Func<bool> _visibleAction;
		private readonly Action _invokeAction;
		/// <summary>
		/// One binder per passed component that is a Control or a ToolStripItem; other components
		/// are skipped.
		/// </summary>
		private readonly List<CommandBinder> _binders = new List<CommandBinder>();

		public Command(Func<bool> updateAction, Action invokeAction, params Component[] components) : this(null, null, updateAction, invokeAction, components)
		{
		}

		public Command(Action invokeAction, params Component[] components) : this(null, null, null, invokeAction, components)
		{
		}

		public Command(Func<bool> visibleAction, Func<bool> checkedAction, Func<bool> updateAction, Action invokeAction, params Component[] components)
		{
			_updateAction = updateAction;
			_invokeAction = invokeAction;
			_checkedAction = checkedAction;
			_visibleAction = visibleAction;
			foreach (var c in components)
			{
				var control = c as Control;
				if (control != null) { _binders.Add(new ControlCommandBinder(this, control)); }
				var item = c as ToolStripItem;
				if (item != null) { _binders.Add(new ToolStripCommandBinder(this, item)); }
			}
		}

		public string Name { get; set; }

		/// <summary>
		/// A null predicate leaves that property of the binders untouched, so a command built with
		/// only an action never changes enabled, checked or visible state.
		/// </summary>
		public virtual  void Update()
		{
			if (_updateAction != null)
			{
				var visible = _updateAction();
				foreach (var binder in _binders)
				{
					binder.Enabled = visible;
				}
			}
			if (_checkedAction != null)
			{
				var checkd = _checkedAction();
				foreach (var binder in _binders)
				{
					binder.Checked = checkd;
				}
			}
			if (_visibleAction != null)
			{
				var visible = _visibleAction();
				foreach (var binder in _binders)
				{
					binder.Visible  = visible;
				}

			}
		}

		public void Invoke()
		{
			if (_invokeAction != null) { _invokeAction(); }
		}
	}
}

/*
 * Defines the action contract: CanProcess tells whether an action handles a metadata object, and
 * Process runs it, then calls the success or the fail callback.
 */
using System;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
	public abstract class BaseAction
	{
		public abstract bool CanProcess(ActionMetadata metadata);
		public abstract void Process(BaseControlAdapter adapter, ActionMetadata metadata, Action successfull, Action fail);
	}
}

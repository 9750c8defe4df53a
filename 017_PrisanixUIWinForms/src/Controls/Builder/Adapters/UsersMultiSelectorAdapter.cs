/*
 * Binds a user multi-selector to the Value property as a list of user codes. Selection changes
 * write the codes, and property changes select the matching users, with a flag stopping that
 * update from being written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix;
using Prisanix.Metadata;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class UsersMultiSelectorAdapter : ControlAdapter<UsersMultiSelectorMetadata, UsersMultiSelector>
	{
		/// <summary>
		/// True only while PropertyChanged assigns Control.Users, so SelectedUsersChanged does not
		/// write the value it just received back to the context.
		/// </summary>
		private bool _dontRaiseEvent;

		public UsersMultiSelectorAdapter(UsersMultiSelectorMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new UsersMultiSelector(), context, parent)
		{
			Control.SelectedUsersChanged += (s, e) =>
			{
				if (!_dontRaiseEvent)
				{
					SetPropertyValue(ValueProperty, () => Control.Users.Select(u => u.Code).ToList());
				}
			};

			PropertyChanged += (p, v) =>
			{
				if (p == ValueProperty)
				{
					_dontRaiseEvent = true;

					// Accepts either a sequence of Guids or a single Guid, and codes with no
					// matching user are dropped. Any other value leaves the selection unchanged
					// but still counts as handled.
					var users = v as IEnumerable<Guid>;
					if (users != null)
					{
						Control.Users = KApp.Context.Users.Users.Where(u => users.Any(c => c == u.Code)).ToList();
					}

					if (v is Guid)
					{
						var code = (Guid)v;
						Control.Users = KApp.Context.Users.Users.Where(u => u.Code == code).ToList();
					}

					_dontRaiseEvent = false;
					return true;
				}

				return false;
			};
		}
	}
}

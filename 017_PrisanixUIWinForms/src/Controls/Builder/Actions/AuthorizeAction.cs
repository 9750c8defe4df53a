/*
 * Gates a builder action on user markers. If the current user lacks them, a login dialog is shown
 * again and again until the markers pass or the dialog is cancelled. The user who was current
 * before the dialog is then made current again.
 */
using Prisanix.Database;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix;
using Prisanix.Users;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
	public class AuthorizeAction : BaseMetadataAction<AuthorizeActionMetadata>
	{
		/// <summary>
		/// Set at the start of Process so that each retry of AuthorizeByMarkers evaluates metadata
		/// against the same adapter.
		/// </summary>
		BaseControlAdapter _adapter;

		public override bool Process(BaseControlAdapter adapter)
		{
			_adapter = adapter;
			var isAuthorize = AuthorizeByMarkers();

			if (!isAuthorize)
			{
				var user = KApp.Context.Users.CurrentUser;

				using (var form = new LoginForm())
				{
					form.Users = KApp.Context.Users.Users.ToList();
					while (!isAuthorize && form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						isAuthorize = AuthorizeByMarkers();
					}
				}
				// Switches back to the user captured before the dialog, whatever user the dialog
				// left current.
				KApp.Context.Users.SetCurrentUser(user.Code);
			}

			return isAuthorize;
		}

		bool AuthorizeByMarkers()
		{
			var result = false;
			// A string is split on commas and each part is compared exactly with marker names,
			// with no trimming, so "Admin,Cashier" passes for either marker. A bool is used as it
			// stands, and any other value, including null, denies.
			var markersObj = _adapter.GetValueOrRunExpression(Metadata.Markers);

			if (markersObj is string)
			{
				var markers = ((string)markersObj).Split(',');
				result =
					KApp.Context.Users.CurrentUser.GetAllMarkers()
						.Any(md => markers.Any(m => m == md.Name));
			}
			else if (markersObj is bool)
			{
				result = (bool) markersObj;
			}

			return result;
		}
	}
}

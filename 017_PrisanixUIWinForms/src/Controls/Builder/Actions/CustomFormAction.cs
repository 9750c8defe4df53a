/*
 * Shows a named action form as a modal dialog and exchanges form context values both ways. The
 * caller's values are copied into the dialog's context before it is shown and copied back only
 * when the user confirms with OK. An unknown form name shows nothing and counts as success.
 */
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Users;
using System;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
	public class CustomFormAction : BaseMetadataAction<CustomFormActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
			var formName = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.FormName));
			using (var dialog = new CustomDialogForm())
			{
				var formMetadata = KApp.Context.Metadata.Forms.OfType<ActionFormMetadata>().FirstOrDefault(f => f.Name == formName);
				if (formMetadata != null)
				{
					var adp = UiWinFormsBuider.ShowTo(formMetadata, dialog.FormContainer, null);
					CopyContext(adapter.FormContext, adp.FormContext);
					dialog.Root = adp;
					// The dialog height is the form's own height plus 100. The width is set only
					// when the metadata defines it, at least 220 before DPI scaling.
					dialog.Height = formMetadata.Height + 100;
					if (formMetadata.HaveParam(f => f.Width))
					{
						dialog.Width = DpiHelper.TranslateWidth(Math.Max(formMetadata.Width, 220));
					}
					dialog.Text = formMetadata.Text;
					dialog.Context = adp.FormContext;
					// The owner is the top modal window when one is open, so the dialog stacks
					// above it; otherwise the owner is the main form.
					var parentForm = CommonWindowsManager.GetTopModal() ?? ControlsHelper.MainForm;
					if (dialog.ShowDialog(parentForm) != System.Windows.Forms.DialogResult.OK)
					{
						// Cancelling leaves the caller's context untouched and fails the action.
						return false;
					}
					CopyContext(adp.FormContext, adapter.FormContext);
				}
			}
			return true;
		}

		/// <summary>
		/// Copies every source property by name, first adding any missing one from the source field
		/// definition; properties found only in the target keep their values.
		/// </summary>
		void CopyContext(FormContext from, FormContext to)
		{
			foreach (var fieldName in from.GetProperyNames())
			{
				if (!to.HaveProperty(fieldName))
				{
					to.AddProperty(from[fieldName].Field);
				}
				to[fieldName].SetValue(from[fieldName].GetValue());
			}
		}
	}
}

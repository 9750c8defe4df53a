/*
 * Asks the user for a string, prefilled from the Value parameter, and writes the answer back to
 * that parameter.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class EnterStringAction : BaseMetadataAction<EnterStringActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            string message = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Message));
            // The current value is cast to string, so a parameter holding a non-string value
            // throws before the dialog opens.
            string result = UiServices.Current.Dialogs.EnterString(message.LocalizeText(), (string)((PropertyObject)adapter.FormContext)[BaseControlAdapter.NormalizeParamName(Metadata.Value)], Metadata.MaxLength, Metadata.IsPassword);
            // A null result fails the action only when Required; otherwise the parameter keeps its
            // old value.
            if (result == null && Metadata.Required)
            {
                return false;
            }

            if (result != null)
            {
                adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)] = result;
            }

            return true;
        }
    }
}

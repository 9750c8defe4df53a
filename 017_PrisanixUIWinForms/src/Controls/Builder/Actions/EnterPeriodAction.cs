/*
 * Asks the user for a date period and stores its start and end in form-context parameters. The
 * prompt comes from a literal or an expression and is localized first. The dialog opens on today's
 * period with the metadata format.
 */
using Prisanix.Database;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class EnterPeriodAction : BaseMetadataAction<EnterPeriodActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            string message = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Message));
            UiPeriodData period = UiServices.Current.Dialogs.EnterPeriod(message.LocalizeText(), UiPeriodType.Today, Metadata.Format);
            // A null period means no period was entered: Required then fails the action, otherwise
            // it succeeds and leaves both parameters unchanged.
            if (period == null && Metadata.Required)
            {
                return false;
            }

            if (period != null)
            {
                adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.StartValue)] = period.StartDateTime;
                adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.EndValue)] = period.EndDateTime;
            }

            return true;
        }
    }
}

/*
 * Opens a form named by metadata, with a context built from its translations and params, owned by
 * the adapter's form.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.Abstractions;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class ShowFormAction : BaseMetadataAction<ShowFormActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            // Translations produce the new form's context, and the params are then applied to that
            // same context.
            FormContext context = adapter.ProcessTranslations(Metadata.Translations);
            adapter.ProcessParams(context, Metadata.Params);

            // определяем название формы
            string name = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.FormName));

            // The modality flag is evaluated at run time, so an expression may choose between a
            // modal and a modeless form.
            bool isModal = DataConverter.ToBoolean(adapter.GetValueOrRunExpression(Metadata.IsModal));
            UiServices.Current.Builder.ShowForm(Metadata.FormType, name, context, adapter.GetForm(), isModal);
            return true;
        }
    }
}

/*
 * Builds forms from metadata and opens named forms by type through UiWinFormsBuider. ShowForm
 * turns the form type string into the matching metadata type parameter. The owner is passed on
 * only when it is a BaseForm.
 */
using Prisanix.Core;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Services;

internal sealed class WinFormsUiBuilder : IUiBuilder
{
    public object BuildForm(FormMetadata form, ExecutionContext context)
    {
        return UiWinFormsBuider.BuildForm(form, context);
    }

    public void ShowForm(string formType, string formName, ExecutionContext initContext, object ownerForm, bool isModal = false)
    {
        var owner = ownerForm as BaseForm;
        // Only these four type names open a form; any other string, including null, does nothing
        // and raises no error.
        switch (formType)
        {
            case "ServiceForm":
                UiWinFormsBuider.ShowForm<ServiceFormMetadata>(formName, initContext, owner, isModal);
                break;
            case "ReportForm":
                UiWinFormsBuider.ShowForm<ReportFormMetadata>(formName, initContext, owner, isModal);
                break;
            case "JournalForm":
                UiWinFormsBuider.ShowForm<JournalFormMetadata>(formName, initContext, owner, isModal);
                break;
            case "DictionaryListForm":
                UiWinFormsBuider.ShowForm<DictionaryListFormMetadata>(formName, initContext, owner, isModal);
                break;
        }
    }
}

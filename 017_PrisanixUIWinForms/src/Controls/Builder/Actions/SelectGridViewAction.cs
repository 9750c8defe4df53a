/*
 * Shows rows from the DataSource parameter in a selection grid and stores the chosen row index in
 * the Value parameter. Metadata columns are added in their listed order. The form is disposed on
 * every return path.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Localization;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class SelectGridViewAction : BaseMetadataAction<SelectGridViewActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            using(SelectFromTableForm form = new SelectFromTableForm())
            {
                form.Message = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Message)).LocalizeText();
                if(Metadata.Columns.Any())
                {
                    foreach (GridViewColumnMetadata column in Metadata.Columns)
                    {
                        ControlsHelper.AddColumn(form.GridView, column);
                    }
                }

                form.GridView.DataSource = adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.DataSource)].GetValue();
                // возвращаем "не выбрано", если нет строк и это указано в метаданных
                if (Metadata.SkipIfEmpty && form.GridView.GetCount() == 0)
                {
                    adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)] = -1;
                    return true;
                }

                if(form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)] = form.SelectedIndex;
                    return true;
                }

                // Cancelling leaves Value unchanged and fails the action.
                return false;
            }

        }
    }
}

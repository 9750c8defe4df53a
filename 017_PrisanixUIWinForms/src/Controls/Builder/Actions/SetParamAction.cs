/*
 * Sets one form-context parameter from the first non-empty source in this order: a constant, a
 * document table field, a localized string, or the evaluated Value. Some branches replace the
 * parameter entry; others call SetValue on the existing parameter.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Users;
using System;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class SetParamAction : BaseMetadataAction<SetParamActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            if (!string.IsNullOrEmpty(Metadata.FromConstant))
            {
                adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Name)] = KApp.Context.Repository.GetConstants()[BaseControlAdapter.NormalizeParamName(Metadata.FromConstant)];
            }
            else if (!string.IsNullOrEmpty(Metadata.FromTable))
            {
                // On any form other than a DocumentForm, the table branch writes nothing.
                if (adapter.GetForm() is DocumentForm docForm)
                {
                    string lowerFieldName = BaseControlAdapter.NormalizeParamName(Metadata.FromTable);
                    object value = null;
                    var table = docForm.Object.Tables[0];
                    // Table 0 is used unless TableIndex is set; its evaluated value, converted to
                    // an int, selects the table instead.
                    if (!string.IsNullOrEmpty(Metadata.TableIndex))
                        table = docForm.Object.Tables[DataConverter.ToInt32(adapter.GetValueOrRunExpression(Metadata.TableIndex))];
                    // An empty table stores null in the parameter.
                    if (table.Count > 0)
                        value = table[lowerFieldName].GetValue();

                    adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Name)].SetValue(value);
                }
            }
            else if (!string.IsNullOrEmpty(Metadata.FromLocalization))
            {
                // A non-string localization key is looked up as an empty string.
                adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Name)] = KApp.Context.Localization.GetLocalString((adapter.GetValueOrRunExpression(Metadata.FromLocalization) as string) ?? string.Empty);
            }
            else
            {
                adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Name)].SetValue(adapter.GetValueOrRunExpression(Metadata.Value));
            }

            return true;
        }
    }
}

/*
 * Lets ExcelHelper pick and read a spreadsheet, converts it to a KDataTable and stores it in the
 * Value parameter.
 */
using Prisanix.Core;
using System.Data;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class LoadExcelDataAction : BaseMetadataAction<LoadExcelDataActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            // считываем данные из Excel
            DataTable _dt = ExcelHelper.SelectAndReadExcelFile();
            // A null table fails the action and leaves the parameter untouched.
            if (_dt != null)
            {
                // записываем данные в параметр
                adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)].SetValue(KDataTable.FromDataTable(_dt));
                return true;
            }
            return false;
        }
    }
}

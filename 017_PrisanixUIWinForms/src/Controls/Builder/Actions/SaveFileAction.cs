/*
 * Lets the user pick a target file and writes the byte array held in the Value parameter to it.
 */
using Prisanix.Core;
using System.IO;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class SaveFileAction : BaseMetadataAction<SaveFileActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = Metadata.ExtensionFilter;
                // The action succeeds only on OK and when Value names a parameter; otherwise no
                // file is written.
                if (dialog.ShowDialog() == DialogResult.OK && BaseControlAdapter.DataIsParameter(Metadata.Value))
                {
                    // считываем данные
                    byte[] content = (byte[])adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)].GetValue();

                    // пишем данные в файл
                    File.WriteAllBytes(dialog.FileName, content);

                    return true;
                }
            }

            return false;
        }
    }
}

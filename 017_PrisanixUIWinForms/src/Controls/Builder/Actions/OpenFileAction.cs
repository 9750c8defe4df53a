/*
 * Lets the user pick a file and stores its bytes in the Value parameter.
 */
using Prisanix.Core;
using System.IO;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class OpenFileAction : BaseMetadataAction<OpenFileActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = Metadata.ExtensionFilter;
                // The action succeeds only on OK and when Value names a parameter; otherwise
                // nothing is read and it returns false.
                if (dialog.ShowDialog() == DialogResult.OK && BaseControlAdapter.DataIsParameter(Metadata.Value))
                {
                    // считываем данные
                    byte[] content = FileUtils.ReadAllBytes(dialog.FileName, FileAccess.Read, FileShare.ReadWrite);

                    // заносим данные
                    adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)].SetValue(content);

                    return true;
                }
            }

            return false;
        }
    }
}

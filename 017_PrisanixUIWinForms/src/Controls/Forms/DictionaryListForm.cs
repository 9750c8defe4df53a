using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Window of a dictionary list form; the list content is built from its metadata by the form builder.
    /// </summary>
    public class DictionaryListForm : BaseForm
    {
        public DictionaryListForm(DictionaryListFormMetadata metadata)
        {
            Metadata = metadata;
            Text = metadata.GetFormTitle();
        }

        public DictionaryListFormMetadata Metadata { get; }
    }
}

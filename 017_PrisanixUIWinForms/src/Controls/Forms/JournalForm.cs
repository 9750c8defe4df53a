using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Window of a journal form: the content is built from the journal form metadata by the form builder.
    /// </summary>
    public class JournalForm : BaseForm
    {

    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Window of a report form: the content (parameters and the report view) is built from the report form metadata by the form builder.
    /// </summary>
    public class ReportForm : BaseForm
    {

    }
}

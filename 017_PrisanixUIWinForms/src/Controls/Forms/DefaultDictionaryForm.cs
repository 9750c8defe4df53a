using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// The dictionary element form used when the configuration has no form for the dictionary.
    /// </summary>
    public class DefaultDictionaryForm : DictionaryForm
    {

    }
}

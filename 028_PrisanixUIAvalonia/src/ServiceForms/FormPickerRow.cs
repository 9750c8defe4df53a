/*
 * Holds a form's name and title as one row.
 */
using Prisanix;

namespace Prisanix.UI.Avalonia.ServiceForms
{
    public sealed class FormPickerRow
    {
        public string FormName { get; set; }
        public string Title { get; set; }
    }
}

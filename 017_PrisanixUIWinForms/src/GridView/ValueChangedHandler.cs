/*
 * Delegate that reports that a row item's value changed in the given grid column.
 */
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.WinForms.GridView
{
    public delegate void ValueChangedHandler(object item, IGridColumn column);
}

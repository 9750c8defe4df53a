/*
 * Delegate that maps a grid row item to a computed value, returned as an object.
 */
namespace Prisanix.UI.WinForms.GridView
{
    public delegate object CustomDataHandler(object item);
}

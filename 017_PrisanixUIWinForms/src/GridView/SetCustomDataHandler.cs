/*
 * Delegate that receives the column, the row item, and the data to store for that item.
 */
namespace Prisanix.UI.WinForms.GridView
{
    public delegate void SetCustomDataHandler(BaseColumn sender, object item, object data);
}

/*
 * Contract for an in-place grid cell editor that opens over given bounds with data and closes by
 * committing or discarding.
 */
using System.Drawing;

namespace Prisanix.UI.WinForms.GridView
{
    public interface ICellEditor
    {
        bool IsEditing { get; }
        void BeginEdit(Rectangle bounds, object data);
        void EndEdit(bool commit);
    }
}

using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// Receives the values that a column's in-place editor commits.
    /// </summary>
    public interface IDataEditor : IGridDataEditor
    {
    }
}

using System.Collections.Generic;

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// The columns of a grid: a column added here is hosted by that grid and edits its data.
    /// </summary>
    public class ColumnsCollection : List<BaseColumn>
    {
        private readonly GridView _owner;

        public ColumnsCollection()
        {
        }

        public ColumnsCollection(GridView owner)
        {
            _owner = owner;
        }

        public new void Add(BaseColumn column)
        {
            if (_owner != null && column != null)
            {
                column.Host = _owner;
                column.DataEditor = column.DataEditor ?? _owner;
            }
            base.Add(column);
        }
    }
}

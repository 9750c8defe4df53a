/*
 * Lets one grid column hand drawing to one inner column and editing to another. An inner column
 * assigned through ViewColumn or EditColumn takes this column's Host, DataEditor and FieldName.
 * Its custom-data requests are routed to this column's own events, so both inner columns read and
 * write the same values. Rendering, text conversion, starting and ending edits go to the inner
 * column when one is set, otherwise they fall back to this column's own behaviour.
 */
using System.Drawing;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// A column whose cells are drawn by ViewColumn and edited by EditColumn, so that one column
    /// can show values of the kind chosen at run time; both read through this column's data.
    /// </summary>
    public class AggregateColumn : BaseColumn
    {
        private BaseColumn _viewColumn;
        private BaseColumn _editColumn;

        public BaseColumn ViewColumn
        {
            get => _viewColumn;
            // Attach copies the settings at assignment time. FieldName is copied only here, so it
            // has to be set before the inner columns are assigned. Host is copied again before
            // every render and every edit.
            set => _viewColumn = Attach(value);
        }

        public BaseColumn EditColumn
        {
            get => _editColumn;
            set
            {
                // The old editor is unhooked first, so its end of editing no longer cancels this
                // column's edit after it has been replaced.
                if (_editColumn != null)
                    _editColumn.EditEnded -= EditColumnEditEnded;
                _editColumn = Attach(value);
                if (_editColumn != null)
                    _editColumn.EditEnded += EditColumnEditEnded;
            }
        }

        private BaseColumn Attach(BaseColumn column)
        {
            if (column != null)
            {
                column.Host = Host;
                column.DataEditor = DataEditor;
                column.FieldName = FieldName;
                // Data requests from the inner column raise this column's events, so whoever
                // handles this column's custom data also supplies and receives the inner column's
                // values.
                column.GetCustomData += item => RaiseGetCustomData(item);
                column.SetCustomData += (sender, item, data) => RaiseSetCustomData(item, data);
            }
            return column;
        }

        private void EditColumnEditEnded(object sender, System.EventArgs e)
        {
            // When the inner editor ends its edit, this column leaves its own edit state through
            // CancelEdit.
            CancelEdit();
        }

        public override string ConvertDataToString(int row, GridDataSourceBase dataSource)
            => ViewColumn != null ? ViewColumn.ConvertDataToString(row, dataSource) : base.ConvertDataToString(row, dataSource);

        public override void Render(Graphics g, RectangleF bounds, int row, GridDataSourceBase dataSource)
        {
            if (ViewColumn != null)
            {
                ViewColumn.Host = Host;
                ViewColumn.Render(g, bounds, row, dataSource);
                return;
            }
            DrawString(g, ConvertDataToString(row, dataSource), bounds);
        }

        public override void StartEdit(Rectangle bounds, object data)
        {
            // Editing is refused, and the edit state cleared, when no edit column is set, this
            // column is read-only, or the before-start check returns false.
            if (EditColumn == null || ReadOnly || !RaiseBeforeStartEdit())
            {
                CancelEdit();
                return;
            }
            EditColumn.Host = Host;
            EditColumn.DataEditor = DataEditor;
            EditColumn.StartEdit(bounds, data);
        }

        public override void EndEditAndSetData()
        {
            // Does nothing unless the inner editor is editing at that moment. Otherwise the inner
            // column's EndEdit finishes the edit, and its EditEnded event then cancels this
            // column's edit state.
            if (EditColumn != null && EditColumn.IsEditing)
                EditColumn.EndEdit();
        }
    }
}

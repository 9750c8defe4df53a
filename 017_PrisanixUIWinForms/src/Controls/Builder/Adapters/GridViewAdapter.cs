/*
 * Builds a GridView from GridViewMetadata and keeps it in step with the form context in both
 * directions. The constructor copies the metadata flags, optionally adds a print item to the
 * context menu and creates the declared columns. Grid events publish SelectedRow, SelectedRows,
 * SelectedColumn and SelectedColumnName and fire named actions. The PropertyChanged handler
 * applies incoming DataSource and selection values, returning true for the names it owns and false
 * otherwise. Writes to the grid are skipped when the value already matches, and each write is
 * followed by RefreshStates.
 */
using System;
using System.Linq;
using Prisanix.Core;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.WinForms.GridView;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class GridViewAdapter : ControlAdapter<GridViewMetadata, GridView.GridView>
    {
        public const string DataSourceProperty = "DataSource";
        public const string SelectedRowProperty = "SelectedRow";
        public const string SelectedRowsProperty = "SelectedRows";
        public const string SelectedColumnProperty = "SelectedColumn";
        public const string SelectedColumnNameProperty = "SelectedColumnName";

        public GridViewAdapter(GridViewMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new GridView.GridView(), context, parent)
        {
            // The grid's columns come from Metadata.Columns below, so child processing is switched
            // off.
            ProcessChildren = false;
            Control.ReadOnly = Metadata.ReadOnly;
            Control.AllowDelete = Metadata.AllowDelete;
            Control.ShowFooter = metadata.ShowFooter;
            Control.AllowMultiSelect = metadata.AllowMultiSelect;
            Control.AllowAutoColumns = metadata.AllowAutoColumns;
            Control.ParamForState = metadata.ParamForState;
            Control.RowBackgroundColorField = metadata.RowBackgroundColorField;
            if (metadata.AllowPrint)
            {
                // An existing context menu is reused so the print item is appended to it;
                // otherwise a new one is created.
                System.Windows.Forms.ContextMenuStrip menuStrip = Control.ContextMenuStrip ?? new System.Windows.Forms.ContextMenuStrip();
                var menuItem = new System.Windows.Forms.ToolStripMenuItem(Localization.LocalHelper.GetLocalString("#PrintList"));
                // Printing exports the grid under the owning form's title and shows the report
                // with that form as its owner.
                menuItem.Click += (sender, args) => ReportHelper.ShowReport(Control.ExportToReport(GetForm().Text), GetForm());
                menuStrip.Items.Add(menuItem);
                Control.ContextMenuStrip = menuStrip;
            }

            foreach (var c in Metadata.Columns)
            {
                ControlsHelper.AddColumn(Control, c);
            }

            Control.Load += (sender, args) =>
            {
                if (KApp.Context != null)
                {
                    TryToDoActions("Load");
                }
            };

            Control.SelectedRowChanged += (s, e) =>
            {
                SetPropertyValue(SelectedRowProperty, () => Control.SelectedRow);
                // Each column whose SelectedValue param is set copies its cell in the selected row
                // into the context parameter named by that SelectedValue.
                foreach (var column in Metadata.Columns.Where(c => c.HaveParam(x => x.SelectedValue)))
                {
                    object value = null;
                    // The value stays null when the grid has no rows, when the selected row is
                    // past the last row, or when no grid column has the metadata column's name.
                    if (Control.GetCount() > 0 && Control.SelectedRow < Control.GetCount())
                        value = Control.Columns.FirstOrDefault(c => c.FieldName == column.Name)?.GetData(Control.SelectedRow, Control.InternalDataSource);
                    ((PropertyObject) context)[NormalizeParamName(column.SelectedValue)].SetValue(value);
                }
            };
            Control.SelectedRowsChanged += (s, e) =>
            {
                SetPropertyValue(SelectedRowsProperty, () => Control.SelectedRows);
            };
            Control.SelectedColumnChanged += (s, e) =>
            {
                SetPropertyValue(SelectedColumnProperty, () => Control.SelectedColumn);
            };
            // A second handler on the same event publishes the name of the selected visible
            // column, so SelectedColumn and SelectedColumnName both update on one change.
            Control.SelectedColumnChanged += (s, e) =>
            {
                SetPropertyValue(SelectedColumnNameProperty, () => Control.VisibleColumns[Control.SelectedColumn].FieldName);
            };
            Control.OnEndEdit += (sender, args) =>
            {
                TryToDoActions("EndEdit");
            };
            // Both end-edit handlers run in subscription order: EndEdit actions first, then
            // AfterRowEdit.
            Control.OnEndEdit += (sender, args) =>
            {
                TryToDoActions("AfterRowEdit");
            };
            Control.MouseDoubleClick += (sender, args) =>
            {
                TryToDoActions("DblClick");
            };

            Control.BeforeStartEdit += (IGridView args) => TryToDoActions("BeforeRowEdit", false);

            PropertyChanged += (p, v) =>
            {
                switch (p)
                {
                    case DataSourceProperty:
                        // Without declared columns, the old columns are cleared before the new
                        // source is bound.
                        if (!this.Metadata.Columns.Any())
                        {
                            Control.Columns.Clear();
                        }
                        Control.DataSource = v;
                        Control.RefreshStates();
                        // Binding can move the selection, so the current row is published again.
                        SetPropertyValue(SelectedRowProperty, () => Control.SelectedRow);
                        return true;
                    case SelectedRowProperty:
                        // Convert.ToInt32 turns the incoming value into a row index, and the grid
                        // is written and refreshed only when that index differs from the current
                        // row.
                        if (Control.SelectedRow != Convert.ToInt32(v))
                        {
                            Control.SelectedRow = Convert.ToInt32(v);
                            Control.RefreshStates();
                        }
                        return true;
                    // SelectedRows is reported as handled but is not applied to the grid.
                    case SelectedRowsProperty:
                        return true;
                    case SelectedColumnProperty:
                        if (Control.SelectedColumn != Convert.ToInt32(v))
                        {
                            Control.SelectedColumn = Convert.ToInt32(v);
                            Control.RefreshStates();
                        }
                        return true;
                    case SelectedColumnNameProperty:
                        {
                            var column = Control.VisibleColumns.FirstOrDefault(c => c.FieldName == (v as string ?? string.Empty));
                            // An unknown or null name matches no column and leaves the selection
                            // unchanged, but the property is still reported as handled.
                            if (column != null)
                            {
                                // The index is taken in VisibleColumns, and
                                // SelectedColumn is then written back so both properties agree.
                                var index = Control.VisibleColumns.ToList().IndexOf(column);
                                if (Control.SelectedColumn != index)
                                {
                                    Control.SelectedColumn = index;
                                    Control.RefreshStates();
                                    SetPropertyValue(SelectedColumnProperty, () => Control.SelectedColumn);
                                }
                            }
                            return true;
                        }
                    default:
                        return false;
                }
            };
        }
    }
}

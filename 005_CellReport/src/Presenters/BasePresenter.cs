/*
 * Lays out a cell grid on a drawing surface and draws it. Row heights and column widths are kept
 * by a CellManager in millimetres. This code turns them into offsets and rectangles in
 * CurrentUnit, multiplied by Scale and shifted by a device offset. Frozen leading rows and columns
 * stay pinned, and the rest scroll from TopRow and LeftColumn. Offsets come from prefix-sum arrays
 * that exist only between BeginRender and EndRender, and from per-index dictionaries otherwise.
 * Rendering hands borders and content to the Renderer, while ProcessFit grows rows and shrinks
 * fonts once per manager so text fits.
 */
using CellReport.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using CellReport.Core.Contents;
using ZXing;
using System.Collections;

namespace CellReport.Presenters;

/// <summary>
/// Abstract base for presenters. Derived classes supply Scale, the grid and bookmark flags, the
/// grid colour and text measurement, and override Update to redraw.
/// </summary>
public abstract class BasePresenter : NotifyPropertyChanged
{
    #region fields
    /// <summary>
    /// Source of all cells and stored sizes. It is assigned only through Manager, so the changing
    /// hooks run around every swap.
    /// </summary>
    private CellManager _manager;
    protected const GraphicsUnit DefaultUnit = GraphicsUnit.Millimeter;

    /// <summary>
    /// Unit in which public offsets, sizes and rectangles are returned. Stored sizes stay in
    /// millimetres whatever this holds.
    /// </summary>
    private GraphicsUnit _currentUnit = GraphicsUnit.Millimeter;
    /// <summary>
    /// Horizontal DPI passed to UnitsConverter for X and width conversions. _deviceDpiY plays the
    /// same role for Y and heights.
    /// </summary>
    private float _deviceDpiX;
    private float _deviceDpiY;
    /// <summary>
    /// Shifts in CurrentUnit. They are converted to the requested unit and added after Scale, so
    /// zooming does not multiply them.
    /// </summary>
    private float _deviceOffsetX;
    private float _deviceOffsetY;

    /// <summary>
    /// First scrolled row requested for display. The TopRow setter keeps it within 0..RowsCount-1,
    /// and the frozen block can still hide it (see TopNoFrozenRow).
    /// </summary>
    private int _topRow;
    private int _leftColumn;

    /// <summary>
    /// Number of leading rows drawn at the top whatever TopRow is.
    /// </summary>
    private int _frozenRowsCount;
    private int _frozenColumnsCount;

    /// <summary>
    /// Plain flag, not a counter, so after nested BeginUpdate calls the first EndUpdate already
    /// clears it.
    /// </summary>
    private bool _updateMode;

    // ========== Кэши для производительности ==========
    private float[] _topPrefixSums;      // _topPrefixSums[i] = сумма высот строк [0..i-1]
    /// <summary>
    /// Both arrays are null outside a BeginRender/EndRender pair, which sends offset lookups to the
    /// dictionaries below.
    /// </summary>
    private float[] _leftPrefixSums;     // _leftPrefixSums[j] = сумма ширин столбцов [0..j-1]
    /// <summary>
    /// Offset caches used when no prefix sums are present. They are cleared in BeginRender and when
    /// TopRow or LeftColumn changes, so a size change made outside a render pass can still read
    /// values cached before it.
    /// </summary>
    private Dictionary<int, float> _topOffsets = new();
    private Dictionary<int, float> _leftOffsets = new();
    #endregion

    /// <summary>
    /// Zoom factor applied after unit conversion to every offset and size reported. The setters
    /// divide by it to store unscaled millimetres.
    /// </summary>
    public abstract float Scale { get; set; }
    public abstract bool ShowGridLines { get; set; }
    public abstract bool ShowBookMarks { get; set; }
    public abstract string GridColor { get; set; }


    /// <summary>
    /// The assignment goes through the Manager property, so OnManagerChanging and OnManagerChanged
    /// run here. Those calls reach derived overrides before the derived constructor body has run.
    /// </summary>
    public BasePresenter(CellManager manager)
    {
        Manager = manager;
    }

    public void BeginUpdate()
    {
        _updateMode = true;
    }

    /// <summary>
    /// The flag is cleared before Update so the refresh sees the presenter out of update mode.
    /// </summary>
    public void EndUpdate()
    {
        _updateMode = false;
        Update();
    }
    /// <summary>
    /// Called by EndUpdate and whenever TopRow or LeftColumn actually changes. The base does
    /// nothing.
    /// </summary>
    public virtual void Update() { }

    protected bool IsInUpdateMode()
    {
        return _updateMode;
    }

    public BaseRenderer Renderer { get; set; }

    /// <summary>
    /// Runs its two passes only while AutoFitted is false and design mode is off, and then sets
    /// AutoFitted. The first pass grows row heights for text in the rows named by GetAutoFitRows.
    /// The second pass shrinks fonts marked AutoSizeFont across the whole grid. Inside a
    /// CollectionContent, each text child is fitted separately against the same cell.
    /// </summary>
    protected void ProcessFit()
    {
        if (!_manager.AutoFitted && !CellManager.IsDesignMode)
        {
            // Guards against fitting a cell twice when TryGetCell returns the same cell for more
            // than one row/column pair.
            var fittedCells = new HashSet<Cell>();

            foreach (var rowIndex in _manager.GetAutoFitRows())
            {
                // This pass scans columns up to ActualColumnsCount, while the font pass below
                // scans up to ColumnsCount.
                for (var colIndex = 0; colIndex < _manager.ActualColumnsCount; colIndex++)
                {
                    if (_manager.TryGetCell(rowIndex, colIndex, out Cell? cell))
                    {
                        if (cell.Content != null && !fittedCells.Contains(cell))
                        {
                            fittedCells.Add(cell);
                        
                            var content = cell.Content;

                            if (content is TextBasedContent textContent)
                            {
                                FitCell(rowIndex, colIndex, textContent);
                            }
                            else if (content is CollectionContent collection)
                            {
                                foreach (var childContent in collection.GetContents())
                                {
                                    if (childContent is TextBasedContent tbc)
                                    {
                                        FitCell(rowIndex, colIndex, tbc);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Emptied so that the font pass visits every cell again, including those already grown
            // above.
            fittedCells.Clear();

            for (var rowIndex = 0; rowIndex < _manager.RowsCount; rowIndex++)
            {
                for (var colIndex = 0; colIndex < _manager.ColumnsCount; colIndex++)
                {
                    if (_manager.TryGetCell(rowIndex, colIndex, out Cell? cell))
                    {
                        if (!fittedCells.Contains(cell))
                        {
                            fittedCells.Add(cell);


                            var content = cell.Content;

                            if (content is TextContent textContent)
                            {
                                FitCellFontSize(rowIndex, colIndex, textContent);
                            }
                            else if (content is CollectionContent collection)
                            {
                                foreach (var childContent in collection.GetContents())
                                {
                                    if (childContent is TextContent tbc)
                                    {
                                        FitCellFontSize(rowIndex, colIndex, tbc);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Later calls return at once until something resets AutoFitted on the manager.
            _manager.AutoFitted = true;
        }
    }

    /// <summary>
    /// Shrinks the font one point at a time by recursion. It measures the text in the inner
    /// rectangle, and if the text is taller, lowers the font-size param by one and calls itself
    /// again. For example, with a style size of 12, text too tall at 12 and 11 but fitting at 10,
    /// the param is set to 11, then 10, and the third call stops. Each level opens its own
    /// BeginUpdate/EndUpdate pair.
    /// </summary>
    private void FitCellFontSize(int row, int col, TextContent content)
    {
        if (!content.AutoSizeFont)
        {
            return;
        }

        BeginUpdate();
        var text = content.GetTextForRender();
        var style = (TextContentStyle)content.GetActualStyle();

        // Stops before measuring when one point less would reach zero or below. A font of size 1
        // is therefore left as is.
        if (style.Font.Size - 1 <= 0)
        {
            return;
        }

        var cellRect = GetCellRect(_manager.GetCell(row, col));
        var cellRectInner = GetInnerCellRect(_manager.GetCell(row, col));
        var textSize = GetTextSize(cellRectInner, text, style.Font.Family, style.Font.Size, style.Font.Style);

        if (cellRectInner.Height < textSize.Height)
        {
            // The param targeting Style.Font.Size is created only once. Later steps overwrite the
            // same param instead of adding more.
            if (content.GetParamValueByTarget("Style.Font.Size") == null)
            {
                content.AddParam(new Param(_manager, content)
                {
                    Target = "Style.Font.Size",
                    Name = "Style.Font.Size",
                });
            }

            content.SetContentParamByTarget("Style.Font.Size", style.Font.Size - 1);

            FitCellFontSize(row, col, content);
        }

        EndUpdate();
    }

    /// <summary>
    /// Grows a row so one piece of text fits; it never shrinks a row. When the measured text is
    /// taller than the inner rectangle, the new height is the text height plus the padding the cell
    /// rectangle adds around it. That total is converted from pixels to millimetres with
    /// DeviceDpiX. For example, an inner height of 20 inside a 26-high cell with text 30 high sets
    /// 36 pixels, converted.
    /// </summary>
    private void FitCell(int row, int col, TextBasedContent content)
    {
        BeginUpdate();
        var text = content.GetTextForRender();
        var style = (TextContentStyle)content.GetActualStyle();
        var cellRect = GetCellRect(_manager.GetCell(row, col));
        var cellRectInner = GetInnerCellRect(_manager.GetCell(row, col));
        var textSize = GetTextSize(cellRectInner, text, style.Font.Family, style.Font.Size, style.Font.Style);
        var marginHeight = cellRect.Height - cellRectInner.Height;
        
        if (cellRectInner.Height < textSize.Height)
        {
            _manager.SetRowHeight(row, UnitsConverter.ConvertValue(textSize.Height + marginHeight, GraphicsUnit.Pixel, GraphicsUnit.Millimeter, DeviceDpiX));
        }

        EndUpdate();
    }


    /// <summary>
    /// Measures text laid out in a rectangle. The fit methods compare its Height directly with
    /// rectangle heights, so it must answer in the same unit as GetInnerCellRect.
    /// </summary>
    protected abstract Size GetTextSize(Rectangle rect, string text, string fontFamily, float fontSize, FontStyle fontStyle);

    /// <summary>
    /// OnManagerChanging runs while the old manager is still set; OnManagerChanged runs after the
    /// new one is stored.
    /// </summary>
    protected virtual void OnManagerChanging()
    {
    }
    protected virtual void OnManagerChanged()
    {
    }

    public CellManager Manager
    {
        get => _manager;
        set
        {
            // Reference comparison: assigning the current manager again triggers neither hook.
            if (_manager != value)
            {
                OnManagerChanging();
                _manager = value;
                OnManagerChanged();
            }
        }
    }

    protected float DeviceOffsetX
    {
        get
        {
            return _deviceOffsetX;
        }
        set
        {
            _deviceOffsetX = value;
        }
    }

    protected float DeviceOffsetY
    {
        get
        {
            return _deviceOffsetY;
        }
        set
        {
            _deviceOffsetY = value;
        }
    }

    /// <summary>
    /// A value not below ColumnsCount is ignored and the old count stays, so with 5 columns, 4 is
    /// accepted and 5 is not. Offset caches are not cleared here.
    /// </summary>
    public int FrozenColumnsCount
    {
        get 
        {
            return _frozenColumnsCount;
        }
        set
        {
            if (_manager.ColumnsCount > value)
            {
                _frozenColumnsCount = value;
            }
        }
    }

    /// <summary>
    /// Same rule as FrozenColumnsCount, checked against RowsCount.
    /// </summary>
    public int FrozenRowsCount
    {
        get
        {
            return _frozenRowsCount;
        }
        set
        {
            if (_manager.RowsCount > value)
            {
                _frozenRowsCount = value;
            }
        }
    }

    /// <summary>
    /// Clamps to 0..ColumnsCount-1, so with 10 columns 15 becomes 9 and -3 becomes 0. With no
    /// columns the result is -1. Only a real change clears the column offset cache and calls
    /// Update; the row cache is left alone.
    /// </summary>
    public int LeftColumn
    {
        get
        {
            return _leftColumn;
        }
        set
        {
            var newLeftColumn = value < 0
                ? 0
                : value >= _manager.ColumnsCount
                    ? _manager.ColumnsCount - 1
                    : value;

            if (newLeftColumn != _leftColumn)
            {
                _leftColumn = newLeftColumn;
                _leftOffsets.Clear();
                Update();
            }
        }
    }

    /// <summary>
    /// Row counterpart of LeftColumn: clamped to 0..RowsCount-1, and only on change does it clear
    /// the row offset cache and call Update.
    /// </summary>
    public int TopRow
    {
        get
        {
            return _topRow;
        }
        set
        {
            var newTopRow = value < 0
                ? 0
                : value >= _manager.RowsCount
                    ? _manager.RowsCount - 1
                    : value;

            if (newTopRow != _topRow)
            {
                _topRow = newTopRow;
                _topOffsets.Clear();
                Update();
            }
        }
    }

    /// <summary>
    /// First scrolled column actually drawn. LeftColumn is never allowed inside the frozen block,
    /// so with 2 frozen columns and LeftColumn 1 this returns 2.
    /// </summary>
    public int LeftNoFrozenColumn
    {
        get
        {
            if (_leftColumn >= _frozenColumnsCount)
            {
                return _leftColumn; 
            }

            return _frozenColumnsCount;
        }
    }

    /// <summary>
    /// Row counterpart of LeftNoFrozenColumn: with 3 frozen rows and TopRow 0, it returns 3.
    /// </summary>
    public int TopNoFrozenRow
    {
        get
        {
            if (_topRow >= _frozenRowsCount)
            {
                return _topRow;
            }

            return _frozenRowsCount;
        }
    }


    public float DeviceDpiY
    {
        get
        {
            return _deviceDpiY;
        }
        set
        {
            _deviceDpiY = value;
        }
    }

    public float DeviceDpiX
    {
        get
        {
            return _deviceDpiX;
        }
        set
        {
            _deviceDpiX = value;
        }
    }

    /// <summary>
    /// Changing the unit needs no cache reset, because the offset caches hold millimetres before
    /// conversion and Scale.
    /// </summary>
    public GraphicsUnit CurrentUnit
    {
        get
        {
            return _currentUnit;
        }
        set
        {
            _currentUnit = value;
        }
    }

    /// <summary>
    /// Position comes from the millimetre offsets, which already include Scale and the device
    /// offset. Size comes from the cell's own Size times Scale rather than from one row and column.
    /// The whole rectangle is then converted to CurrentUnit when that is not millimetres.
    /// </summary>
    public Rectangle GetCellRect(Cell cell)
    {
        var rect = new Rectangle(
            x: GetLeftOffset(cell.Location.Column, GraphicsUnit.Millimeter),
            y: GetTopOffset(cell.Location.Row, GraphicsUnit.Millimeter),
            width: cell.Size.Width * Scale,
            height: cell.Size.Height * Scale
            );

        if (CurrentUnit != GraphicsUnit.Millimeter)
        {
            rect = new Rectangle(
                x: UnitsConverter.ConvertValue(rect.X, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX),
                y: UnitsConverter.ConvertValue(rect.Y, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY),
                width: UnitsConverter.ConvertValue(rect.Width, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX),
                height: UnitsConverter.ConvertValue(rect.Height, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY)
            );
        }

        return rect;
    }

    /// <summary>
    /// Bare grid slot for a location. Offsets and sizes are read directly in CurrentUnit and
    /// scaled, whether or not a cell exists there.
    /// </summary>
    public Rectangle GetRect(CellLocation location)
    {
        return new Rectangle(
            x: GetLeftOffset(location.Column),
            y: GetTopOffset(location.Row),
            width: GetColumnWidth(location.Column),
            height: GetRowHeight(location.Row)
            );
    }

    /// <summary>
    /// Uses the cell's own size when a cell exists at the location, and the single row and column
    /// slot otherwise.
    /// </summary>
    public Rectangle GetCellRect(CellLocation location)
    {
        if (Manager.GetCell(location) != null)
        {
            return GetCellRect(Manager.GetCell(location));
        }

        return GetRect(location);
    }

    /// <summary>
    /// Same outer rectangle as GetCellRect, shrunk by scaled paddings before conversion. For
    /// example, width 30 with left padding 2, right 3 and Scale 1 moves X by 2 and leaves width 25.
    /// </summary>
    public Rectangle GetInnerCellRect(Cell cell)
    {
        var rect = new Rectangle(
            x: GetLeftOffset(cell.Location.Column, GraphicsUnit.Millimeter),
            y: GetTopOffset(cell.Location.Row, GraphicsUnit.Millimeter),
            width: cell.Size.Width * Scale,
            height: cell.Size.Height * Scale
            );

        rect.X += cell.Style.Paddings.Left * Scale;
        rect.Y += cell.Style.Paddings.Top * Scale;
        rect.Width -= (cell.Style.Paddings.Right + cell.Style.Paddings.Left) * Scale;
        rect.Height -= (cell.Style.Paddings.Bottom + cell.Style.Paddings.Top) * Scale;

        if (CurrentUnit != GraphicsUnit.Millimeter)
        {
            rect = new Rectangle(
                x: UnitsConverter.ConvertValue(rect.X, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX),
                y: UnitsConverter.ConvertValue(rect.Y, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY),
                width: UnitsConverter.ConvertValue(rect.Width, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX),
                height: UnitsConverter.ConvertValue(rect.Height, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY)
            );
        }

        return rect;
    }

    /// <summary>
    /// Takes a millimetre length and returns it in CurrentUnit with Scale applied, without any
    /// device offset.
    /// </summary>
    public float ConvertToDeviceX(float value)
    {
        return ConvertToDeviceX(value, GraphicsUnit.Millimeter);
    }


    public float ConvertToDeviceY(float value)
    {
        return ConvertToDeviceY(value, GraphicsUnit.Millimeter);
    }

    public float ConvertToDeviceX(float value, GraphicsUnit fromUnit)
    {
        return UnitsConverter.ConvertValue(value, fromUnit, CurrentUnit, DeviceDpiX) * Scale;
    }


    public float ConvertToDeviceY(float value, GraphicsUnit fromUnit)
    {
        return UnitsConverter.ConvertValue(value, fromUnit, CurrentUnit, DeviceDpiY) * Scale;
    }

    /// <summary>
    /// A frozen row keeps its absolute position. A later row adds the heights between
    /// TopNoFrozenRow and itself to the frozen block height. A scrolled row above TopNoFrozenRow
    /// lands before the frozen block's end. With every height 10, 2 frozen rows and TopRow 5: row 1
    /// gives 10, row 5 gives 20, and row 7 gives 20 + (70 - 50) = 40. Row 3 gives 20 - (50 - 30) =
    /// 0.
    /// </summary>
    public float GetTopOffset(int row, GraphicsUnit unit)
    {
        float returnValue;

        var rowPrefixSums = _topPrefixSums;

        // Fast path while prefix sums exist. Row may equal RowsCount because the array has one
        // extra slot, which yields the bottom edge of the last row.
        if (rowPrefixSums != null && row >= 0 && row < rowPrefixSums.Length )
        {
            var frozenEnd = Math.Min(FrozenRowsCount, row);
            returnValue = rowPrefixSums[frozenEnd];
            
            if (row > TopNoFrozenRow)
            {
                returnValue += rowPrefixSums[row] - rowPrefixSums[TopNoFrozenRow];
            }
            else if (row < TopNoFrozenRow && row >= FrozenRowsCount)
            {
                returnValue -= rowPrefixSums[TopNoFrozenRow] - rowPrefixSums[row];
            }

           
        }
        else if (!_topOffsets.TryGetValue(row, out returnValue))
        {
            // Slow path: sums manager heights with the same three rules as above. It caches the
            // result per row in unscaled millimetres, so later unit or Scale changes leave the
            // cache valid.
            for (var i = 0; i < FrozenRowsCount && i < row; i++)
            {
                returnValue += Manager.GetRowHeight(i);
            }

            for (var i = TopNoFrozenRow; i < row; i++)
            {
                returnValue += Manager.GetRowHeight(i);
            }

            for (var i = row; i < TopNoFrozenRow && i >= FrozenRowsCount; i++)
            {
                returnValue -= Manager.GetRowHeight(i);
            }

            _topOffsets[row] = returnValue;
        }

        // For any non-millimetre unit the summed value is converted into CurrentUnit with the
        // vertical DPI. Millimetre requests skip conversion.
        if (GraphicsUnit.Millimeter != unit)
        {
            returnValue = UnitsConverter.ConvertValue(returnValue, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY);
        }

        // Scale multiplies the row position only. The device offset, held in CurrentUnit, is
        // converted to the requested unit and added unscaled.
        return (returnValue * Scale) + UnitsConverter.ConvertValue(DeviceOffsetY, CurrentUnit, unit, DeviceDpiY);
    }

    public float GetTopOffset(int row)
    {
        return GetTopOffset(row, CurrentUnit);
    }

    /// <summary>
    /// Column counterpart of GetTopOffset. With every width 5, 1 frozen column and LeftColumn 3:
    /// column 4 gives 5 + (20 - 15) = 10, and column 2 gives 5 - (15 - 10) = 0.
    /// </summary>
    public float GetLeftOffset(int column, GraphicsUnit unit)
    {
        float returnValue;

        var colPrefixSums = _leftPrefixSums;

        if (colPrefixSums != null && column >= 0 && column < colPrefixSums.Length)
        {
            var frozenEnd = Math.Min(FrozenColumnsCount, column);
            returnValue = colPrefixSums[frozenEnd]; // сумма от 0 до frozenEnd-1

            if (column > LeftNoFrozenColumn)
            {
                returnValue += colPrefixSums[column] - colPrefixSums[LeftNoFrozenColumn];
            }
            else if (column < LeftNoFrozenColumn && column >= FrozenColumnsCount)
            {
                returnValue -= colPrefixSums[LeftNoFrozenColumn] - colPrefixSums[column];
            }
        }
        else if (!_leftOffsets.TryGetValue(column, out returnValue))
        {
            for (var i = 0; i < FrozenColumnsCount && i < column; i++)
            {
                returnValue += Manager.GetColumnWidth(i);
            }

            for (var i = LeftNoFrozenColumn; i < column; i++)
            {
                returnValue += Manager.GetColumnWidth(i);
            }

            for (var i = column;
                 i < LeftNoFrozenColumn && i >= FrozenColumnsCount; i++)
            {
                returnValue -= Manager.GetColumnWidth(i);
            }

            _leftOffsets[column] = returnValue;
        }

        if (GraphicsUnit.Millimeter != unit)
        {
            returnValue = UnitsConverter.ConvertValue(returnValue, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX);
        }

        return (returnValue * Scale) + UnitsConverter.ConvertValue(DeviceOffsetX, CurrentUnit, unit, DeviceDpiX);
    }

    public float GetLeftOffset(int column)
    {
        return GetLeftOffset(column, CurrentUnit);
    }

    /// <summary>
    /// Stored millimetre width converted to CurrentUnit, then scaled.
    /// </summary>
    public float GetColumnWidth(int col)
    {
        var returnValue = Manager.GetColumnWidth(col);

        if (CurrentUnit != GraphicsUnit.Millimeter)
        {
            returnValue = UnitsConverter.ConvertValue(returnValue, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX);
        }

        return returnValue * Scale;
    }

    /// <summary>
    /// Inverse of GetColumnWidth: the width is converted back to millimetres and divided by Scale.
    /// At Scale 2 in millimetres, setting 30 stores 15, and reading it back returns 30.
    /// </summary>
    public void SetColumnWidth(int column, float width)
    {
        if (CurrentUnit != GraphicsUnit.Millimeter)
        {
            width = UnitsConverter.ConvertValue(width, CurrentUnit, GraphicsUnit.Millimeter, DeviceDpiX);
        }

        Manager.SetColumnWidth(column, width / Scale);
    }

    /// <summary>
    /// Row counterpart of GetColumnWidth, converted with the vertical DPI and then scaled.
    /// </summary>
    public float GetRowHeight(int row)
    {
        var returnValue = Manager.GetRowHeight(row);

        if (CurrentUnit != GraphicsUnit.Millimeter)
        {
            returnValue = UnitsConverter.ConvertValue(returnValue, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY);
        }

        return returnValue * Scale;
    }

    /// <summary>
    /// Inverse of GetRowHeight: the height is converted back to millimetres and divided by Scale
    /// before storing.
    /// </summary>
    public void SetRowHeight(int row, float height)
    {
        if (CurrentUnit != GraphicsUnit.Millimeter)
        {
            height = UnitsConverter.ConvertValue(height, CurrentUnit, GraphicsUnit.Millimeter, DeviceDpiY);
        }

        Manager.SetRowHeight(row, height / Scale);
    }

    /// <summary>
    /// Sums widths of the ActualColumnsCount columns and converts the total, but applies neither
    /// Scale nor the device offset.
    /// </summary>
    public float GetActualColumnsTotalWidth()
    {
        var width = 0f;

        for (var i = 0; i < Manager.ActualColumnsCount; i++)
        {
            width += Manager.GetColumnWidth(i);
        }

        return UnitsConverter.ConvertValue(width, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX);
    }

    /// <summary>
    /// Yields columns in drawing order: the frozen ones, then LeftNoFrozenColumn to the end,
    /// skipping the columns scrolled away between them. With 2 frozen columns, LeftColumn 5 and 8
    /// columns it yields 0, 1, 5, 6, 7. It is lazy, so the counts are read while the sequence is
    /// enumerated.
    /// </summary>
    public IEnumerable<int> GetColumnIndexes()
    {
        var column = 0;

        while (column < FrozenColumnsCount)
        {
            yield return column;
            column++;
        }

        column = LeftNoFrozenColumn;
        while (column < Manager.ColumnsCount)
        {
            yield return column;
            column++;
        }
    }

    /// <summary>
    /// Row counterpart of GetColumnIndexes: the frozen rows, then TopNoFrozenRow to the end, read
    /// lazily.
    /// </summary>
    public IEnumerable<int> GetRowIndexes()
    {
        var row = 0;

        while (row < FrozenRowsCount)
        {
            yield return row;
            row++;
        }

        row = TopNoFrozenRow;
        while (row < Manager.RowsCount)
        {
            yield return row;
            row++;
        }
    }

    /// <summary>
    /// Picks the first column in drawing order whose right edge reaches x, and likewise for rows. A
    /// coordinate past the last edge leaves -1. With fullVisible the result is the found index
    /// minus one, even when that index is not the previous one in drawing order.
    /// </summary>
    public CellLocation GetCellByDevicePoint(float x, float y, bool fullVisible)
    {
        var column = -1;
        var row = -1;
        foreach (var columnIndex in GetColumnIndexes())
        {
            if (GetLeftOffset(columnIndex) + GetColumnWidth(columnIndex) >= x)
            {
                column = fullVisible ? columnIndex - 1 : columnIndex;
                break;
            }
        }

        foreach (var rowIndex in GetRowIndexes())
        {
            if (GetTopOffset(rowIndex) + GetRowHeight(rowIndex) >= y)
            {
                row = fullVisible ? rowIndex - 1 : rowIndex;
                break;
            }
        }

        return new CellLocation()
        {
            Column = column,
            Row = row
        };
    }

    /// <summary>
    /// Rebuilds both prefix arrays from current sizes, reusing them when the counts have not
    /// changed. Slot 0 is never written, so it stays 0 from allocation. Must be paired with
    /// EndRender, or later offsets keep using these sums after sizes change.
    /// </summary>
    protected void BeginRender()
    {
        var totalRows = Manager.RowsCount;
        var totalCols = Manager.ColumnsCount;

        if (_topPrefixSums == null || _topPrefixSums.Length != totalRows + 1)
        {
            _topPrefixSums = new float[totalRows + 1];
        }
        
        for (int i = 1; i <= totalRows; i++)
        {
            _topPrefixSums[i] = _topPrefixSums[i - 1] + Manager.GetRowHeight(i - 1);
        }

        if (_leftPrefixSums == null || _leftPrefixSums.Length != totalCols + 1)
        {
            _leftPrefixSums = new float[totalCols + 1];
        }
        
        for (int j = 1; j <= totalCols; j++)
        {
            _leftPrefixSums[j] = _leftPrefixSums[j - 1] + Manager.GetColumnWidth(j - 1);
        }

        // The dictionaries are cleared too, so any fallback during the pass is recomputed from
        // current sizes.
        _topOffsets.Clear();
        _leftOffsets.Clear();
    }

    /// <summary>
    /// Dropping the arrays sends every later offset lookup to the dictionary path.
    /// </summary>
    protected void EndRender()
    {
        _topPrefixSums = null;
        _leftPrefixSums = null;
    }

    /// <summary>
    /// The border is drawn first, so content is painted over it.
    /// </summary>
    protected void RenderCell(object context, Cell cell)
    {
        RenderCellBorder(context, cell);

        if (cell.Content != null)
        {
            RenderContent(context, cell.Content, cell);
        }
    }

    /// <summary>
    /// Dispatches on content type. Collections recurse with the same cell, so every child draws
    /// into the same inner rectangle.
    /// </summary>
    private void RenderContent(object context, BaseContent content, Cell cell)
    {
        var innerRect = GetInnerCellRect(cell);

        if (content is CollectionContent collection)
        {
            foreach (var childContent in collection.GetContents())
            {
                RenderContent(context, childContent, cell);
            }
        }
        else if (content is TextBasedContent textBased)
        {
            var s = (TextContentStyle)textBased.GetActualStyle();
            // Font size is multiplied by Scale only; no unit conversion is applied to it.
            var fontSize = Scale * s.Font.Size;
            Renderer.RenderText(context, innerRect, textBased.GetTextForRender(), textBased.GetColor(), s.HAlignment, s.VAlignment, s.Angle, s.Font.Family, fontSize, s.Font.Style, s.Direction);
        }
        else if (content is LineContent line)
        {
            // Line coordinates and width are millimetres converted to CurrentUnit and scaled. The
            // coordinates are placed relative to the inner rectangle's top-left corner.
            var pen = (LineContentStyle)line.GetStyle();
            var width = ConvertToDeviceX(pen.Width);
            var startX = ConvertToDeviceX(line.StartX);
            var startY = ConvertToDeviceX(line.StartY);
            var endX = ConvertToDeviceX(line.EndX);
            var endY = ConvertToDeviceX(line.EndY);

            Renderer.RenderLine(context, pen.Color, width, startX + innerRect.X, startY + innerRect.Y, endX + innerRect.X, endY + innerRect.Y);
        }
        else if (content is BarCodeContent barCode)
        {
            // Barcode text styling is fixed here rather than taken from the content's style.
            Renderer.RenderBarCode(context, innerRect, barCode, "Black", "Arial", 10, FontStyle.Regular, barCode.Orientation);
        }
        else if (content is ImageContent image)
        {
            // Spans widen the drawing area by the next RowSpan rows' heights and the next ColSpan
            // columns' widths. For example, RowSpan 2 adds the heights of rows r+1 and r+2.
            if (image.ColSpan > 0 || image.RowSpan > 0)
            {
                for (int i = 0; i < image.RowSpan; i++)
                {
                    var rect = GetRect(new CellLocation() { Row = cell.Location.Row + i + 1, Column = cell.Location.Column });
                    innerRect.Height += rect.Height;
                }

                for (int j = 0; j < image.ColSpan; j++)
                {
                    var rect = GetRect(new CellLocation() { Row = cell.Location.Row, Column = cell.Location.Column + j + 1 });
                    innerRect.Width += rect.Width;
                }

                Renderer.RenderImage(context, innerRect, image.GetImageData());
            }
            else
            {
                Renderer.RenderImage(context, innerRect, image.GetImageData());
            }
        }
        else if (content is ChartContent chart)
        {
            Renderer.RenderChart(context, innerRect, chart);
        }
    }

    /// <summary>
    /// Fills the whole outer cell rectangle, paddings included, with the cell's style colour.
    /// </summary>
    protected virtual void RenderCellBackgroung(object context, Cell cell)
    {
        var rect = GetCellRect(cell);
        Renderer.RenderFillRect(context, rect, 0f, cell.Style.Color);
    }

    /// <summary>
    /// Only the bottom and right edges are drawn, so neighbouring cells' edges together form the
    /// grid. It draws when ShowGridLines is on, or when designer grid lines are enabled in design
    /// mode.
    /// </summary>
    protected virtual void RenderGrid(object context, Rectangle rect)
    {
        if (ShowGridLines || (Manager.DisplaySettings.ShowDesignerGridLines && CellManager.IsDesignMode))
        {
            Renderer.RenderLines(
                context,
                GridColor, 1, LineStyle.Solid,
                new Point(rect.X, rect.Bottom),
                new Point(rect.Right, rect.Bottom),
                new Point(rect.Right, rect.Top));
        }
    }

    /// <summary>
    /// Draws nothing for empty borders. When IsRectangle holds, a single rectangle uses the top
    /// border's colour and weight with the left border's style. Otherwise each chain becomes one
    /// polyline using the first border in that chain, and chains whose first border is empty are
    /// skipped.
    /// </summary>
    protected virtual void RenderCellBorder(object context, Cell cell)
    {
        var rect = GetCellRect(cell);

        if (!cell.Style.Borders.IsEmpty())
        {
            var b = cell.Style.Borders;

            if (cell.Style.Borders.IsRectangle())
            {
                var weight = ConvertToDeviceX(b.Top.Weight);
                Renderer.RenderRect(context, rect, b.Top.Color, b.Left.Style, weight);
            }
            else
            {
                foreach (var bc in b.GetChains())
                {
                    var actualBorder = b.GetFirstInChain(bc);

                    if (!actualBorder.Equals(Border.Empty))
                    {
                        var weight = ConvertToDeviceX(actualBorder.Weight);
                        Point[] points = null;

                        // Points follow the sides in the order the chain names them. LeftTopRight,
                        // for example, starts at the bottom-left corner, goes up, across the top
                        // and down the right side.
                        switch (bc)
                        {
                            case Borders.BordersChain.LeftTopRight:
                                points = new[]
                                {
                                    new Point(rect.Left, rect.Bottom),
                                    new Point(rect.Left, rect.Top),
                                    new Point(rect.Right, rect.Top),
                                    new Point(rect.Right, rect.Bottom),
                                };
                                break;
                            case Borders.BordersChain.TopRightBottom:
                                points = new[]
                                {
                                        new Point(rect.Left, rect.Top),
                                        new Point(rect.Right, rect.Top),
                                        new Point(rect.Right, rect.Bottom),
                                        new Point(rect.Left, rect.Bottom),
                                };
                                break;
                            case Borders.BordersChain.RightBottomLeft:
                                points = new[]
                                {
                                        new Point(rect.Left, rect.Top),
                                        new Point(rect.Left, rect.Bottom),
                                        new Point(rect.Right, rect.Bottom),
                                        new Point(rect.Right, rect.Top),
                                };
                                break;
                            case Borders.BordersChain.BottomLeftTop:
                                points = new[]
                                {
                                        new Point(rect.Right, rect.Bottom),
                                        new Point(rect.Left, rect.Bottom),
                                        new Point(rect.Left, rect.Top),
                                        new Point(rect.Right, rect.Top),
                                };
                                break;
                            case Borders.BordersChain.LeftTop:
                                points = new[]
                                {
                                    new Point(rect.Left, rect.Bottom),
                                    new Point(rect.Left, rect.Top),
                                    new Point(rect.Right, rect.Top),
                                };
                                break;
                            case Borders.BordersChain.TopRight:
                                points = new[]
                                {
                                        new Point(rect.Left, rect.Top),
                                        new Point(rect.Right, rect.Top),
                                        new Point(rect.Right, rect.Bottom),
                                };
                                break;
                            case Borders.BordersChain.RightBottom:
                                points = new[]
                                {
                                        new Point(rect.Left, rect.Bottom),
                                        new Point(rect.Right, rect.Bottom),
                                        new Point(rect.Right, rect.Top),
                                };
                                break;
                            case Borders.BordersChain.LeftBotom:
                                points = new[]
                                {
                                        new Point(rect.Left, rect.Top),
                                        new Point(rect.Left, rect.Bottom),
                                        new Point(rect.Right, rect.Bottom),
                                };
                                break;
                            case Borders.BordersChain.Left:
                                points = new[]
                                {
                                    new Point(rect.Left, rect.Top),
                                    new Point(rect.Left, rect.Bottom),
                                };
                                break;
                            case Borders.BordersChain.Top:
                                points = new[]
                                {
                                    new Point(rect.Left, rect.Top),
                                    new Point(rect.Right, rect.Top),
                                };
                                break;
                            case Borders.BordersChain.Right:
                                points = new[]
                                {
                                    new Point(rect.Right, rect.Top),
                                    new Point(rect.Right, rect.Bottom),
                                };
                                break;
                            case Borders.BordersChain.Bottom:
                                points = new[]
                                {
                                    new Point(rect.Left, rect.Bottom),
                                    new Point(rect.Right, rect.Bottom),
                                };
                                break;
                        }

                        // A chain value without a case here leaves points null and is not drawn.
                        if (points != null)
                        {
                            Renderer.RenderLines(context, actualBorder.Color, weight, actualBorder.Style, points);
                        }
                    }
                }
            }
        }
    }
}

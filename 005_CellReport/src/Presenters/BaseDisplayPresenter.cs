/*
 * Keeps a cell grid's current cell, selection and scroll position in step with a CellManager, and
 * draws cells through the base class's renderer. When a manager is attached, the frozen row and
 * column counts and the scale are copied from its DisplaySettings, and its PropertyChanged event
 * is subscribed so that layout changes re-run Update. Every cursor and page move goes through the
 * CurrentCell setter. That setter clamps the target, scrolls LeftColumn and TopRow until the cell
 * is in view, clears the selection and updates. Ranges are drawn in two passes, grid and
 * background first and then content, and a shared set makes each merged cell draw once per pass.
 * Clicks are mapped to a cell and raise Action for matching ActionContent, and the clipboard
 * helpers pull text, image or barcode data out of cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CellReport.Core;
using CellReport.Core.Contents;

namespace CellReport.Presenters
{
    /// <summary>
    /// Derived classes supply GetHostBounds, SetClip and the Render entry points, and call the
    /// protected render and move helpers from their own paint and input handling.
    /// </summary>
    public abstract class BaseDisplayPresenter : BasePresenter
    {
        /// <summary>
        /// Raised on every ShowToolBar assignment, even when the value does not change.
        /// </summary>
        public event EventHandler ShowToolBarChanged;
        /// <summary>
        /// Raised by the private DoAction overload, once for each ActionContent whose type matches
        /// the triggering action.
        /// </summary>
        public event ActionHandler Action;

        /// <summary>
        /// Changed only through State, which raises PropertyChanged only when the value actually
        /// differs.
        /// </summary>
        private PresenterState _state;
        private CellLocation _currentCell;

        /// <summary>
        /// Its Width and Height are passed to GetCellByDevicePoint to find the cell under the
        /// host's bottom-right corner, which the scrolling and paging code treats as the last
        /// visible row and column.
        /// </summary>
        protected abstract Rectangle GetHostBounds();

        private bool _showToolBar = true;
        /// <summary>
        /// CellLocation.None on either end means there is no selection; HaveSelection needs both
        /// ends set.
        /// </summary>
        private CellLocation _startSelection = CellLocation.None;
        private CellLocation _endSelection = CellLocation.None;

        protected BaseDisplayPresenter(CellManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Detaches from the outgoing manager so that the old manager's events no longer reach this
        /// presenter after OnManagerChanged subscribes to the new one.
        /// </summary>
        protected override void OnManagerChanging()
        {   
            base.OnManagerChanging();

            if (Manager != null)
            {
                Manager.PropertyChanged -= ManagerPropertyChanged;
            }
        }
        protected override void OnManagerChanged()
        {
            base.OnManagerChanged();

            // The presenter's frozen counts are refreshed from the newly attached manager's
            // settings before the event handler is attached.
            FrozenColumnsCount = Manager.DisplaySettings.FrozenColumns;
            FrozenRowsCount = Manager.DisplaySettings.FrozenRows;
            Scale = Manager.DisplaySettings.Scale;

            Manager.PropertyChanged += ManagerPropertyChanged;
        }

        /// <summary>
        /// Any change raised with a DisplaySettings sender triggers Update. From the CellManager,
        /// only the four layout properties below do; all other property names are ignored.
        /// </summary>
        private void ManagerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is DisplaySettings) //Display Settings is changed, simply Update (very rare)
            {
                Update();
            }
            else if (sender is CellManager)
            {
                switch (e.PropertyName)
                {
                    case "RowsCount":
                    case "ColumnsCount":
                    case "RowHeight":
                    case "ColumnWidth":
                        Update();
                        break;
                }
            }
        }




        #region Public Properties

        /// <summary>
        /// Enable or Disable Grid lines
        /// </summary>
        public override bool ShowGridLines
        {
            get
            {
                // No local copy is kept, so attaching a different manager immediately changes what
                // this and the sibling display properties return.
                return Manager.DisplaySettings.ShowGridLines;
            }
            set
            {
                Manager.DisplaySettings.ShowGridLines = value;
            }
        }

        /// <summary>
        /// Enable or disable bookmarks
        /// </summary>
        public override bool ShowBookMarks
        {
            get
            {
                return Manager.DisplaySettings.ShowBookMarks;
            }
            set
            {
                Manager.DisplaySettings.ShowBookMarks = value;
            }
        }


        /// <summary>
        /// The color of grid line (gets css equalent like : red #ff0000 rgb(r,g,b) )
        /// </summary>
        public override string GridColor
        {
            get
            {
                return Manager.DisplaySettings.GridColor;
            }
            set
            {
                Manager.DisplaySettings.GridColor = value;
            }
        }
        /// <summary>
        /// Show/Hide the resizers
        /// </summary>
        public bool ShowResizers
        {
            get
            {
                return Manager.DisplaySettings.ShowResizers;
            }
            set
            {
                Manager.DisplaySettings.ShowResizers = value;
            }
        }

        public bool ShowToolBar
        {
            get
            {
                return _showToolBar;
            }
            set
            {
                // There is no equality check, so listeners are notified on every set.
                _showToolBar = value;

                ShowToolBarChanged?.Invoke(this, EventArgs.Empty);
            }
        }


        public PresenterState State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state != value)
                {
                    _state = value;

                    OnPropertyChanged("State");
                }
            }
        }





        public override float Scale
        { get { return Manager.DisplaySettings.Scale; } set { Manager.DisplaySettings.Scale = value; } }


        /// <summary>
        /// Gets the cell the current cell positions
        /// Also maintain display when the cell is outside the view
        /// </summary>
        public CellLocation CurrentCell
        {
            get
            {
                return _currentCell;
            }
            set
            {
                // Clamps into the grid. For example, with 10 rows a requested row of -3 becomes 0
                // and 12 becomes 9. With zero rows the clamp yields -1.
                int row = (value.Row < 0) ? 0 : (value.Row >= Manager.RowsCount) ? Manager.RowsCount - 1 : value.Row;
                int col = (value.Column < 0) ? 0 : (value.Column >= Manager.ColumnsCount) ? Manager.ColumnsCount - 1 : value.Column;

                // Setting the same location is a no-op: there is no scroll, the selection is kept
                // and no event is raised.
                if (_currentCell.Row != row || _currentCell.Column != col)
                {

                    var rect = GetHostBounds();

                    // This corner cell is the last visible cell. The loops below scroll until the
                    // target falls at or before it.
                    var startCell = GetCellByDevicePoint(rect.Width, rect.Height, true);

                    //Maintane Horizontal Scrolling
                    if (col >= FrozenColumnsCount)
                    {
                        if (col < LeftColumn)
                        {
                            LeftColumn = col;
                        }
                        else
                        {
                            // Scrolls right one column at a time and re-reads the corner cell
                            // after each step. The loop stops once the corner column reaches the
                            // target, or when the corner column is 0 or less.
                            while (col > startCell.Column && startCell.Column > 0)
                            {
                                var oldLeftColumn = LeftColumn;
                                LeftColumn++;

                                // If the LeftColumn setter does not advance, for example at its
                                // limit, this check leaves the loop; without it the loop would
                                // never end.
                                if (oldLeftColumn == LeftColumn)
                                    break;

                                startCell = GetCellByDevicePoint(rect.Width, rect.Height, true);
                            }
                        }
                    }
                    //Maintain Vertical Scrolling

                    if (row >= FrozenRowsCount)
                    {
                        // Only the vertical adjustment is wrapped in BeginUpdate and EndUpdate;
                        // the horizontal scroll above runs outside it.
                        BeginUpdate();
                        if (row < TopRow)
                        {
                            TopRow = row;
                        }
                        else
                        {
                            //we find the visible rows until the column row is visible or reach start or end row
                            while (row > startCell.Row && startCell.Row > 0)
                            {
                                var oldTopRow = TopRow;
                                TopRow++;

                                if (oldTopRow == TopRow)
                                    break;

                                startCell = GetCellByDevicePoint(rect.Width, rect.Height, true);
                            }
                        }


                        EndUpdate();
                    }
                    // The new location is stored only after scrolling, so the scroll code above
                    // compares against the old current cell.
                    _currentCell.Row = row;
                    _currentCell.Column = col;

                    // Any cursor move drops the selection, so a caller that extends a selection
                    // must set StartSelection and EndSelection after assigning CurrentCell.
                    StartSelection = CellLocation.None;
                    EndSelection = CellLocation.None;


                    OnPropertyChanged("CurrentCell");
                    Update();
                }
            }
        }
        /// <summary>
        /// If true some modes like Editing don't get activated instead the is in select mode
        /// </summary>
        public bool IsSelectionMode
        {
            // Not read anywhere in this class.
            get;
            set;
        }
        /// <summary>
        /// Gets the start cell selecction
        /// </summary>
        public CellLocation StartSelection
        {
            get
            {
                return _startSelection;
            }
            set
            {
                // A value the manager's IsCurrectLocation rejects, other than None, is ignored
                // silently and the old start is kept.
                if (!_startSelection.Equals(value))
                {
                    if (Manager.IsCurrectLocation(value) || value.Equals(CellLocation.None))
                    {
                        _startSelection = value;
                        OnPropertyChanged("StartSelection");
                    }
                }
            }

        }

        /// <summary>
        /// Last visited cell, if row or column <0 means none
        /// </summary>
        public CellLocation EndSelection
        {
            get
            {
                return _endSelection;
            }
            set
            {
                // Same acceptance rule as StartSelection: only valid locations or None are stored,
                // and anything else is dropped without notice.
                if (!_endSelection.Equals(value))
                {
                    if (Manager.IsCurrectLocation(value) || value.Equals(CellLocation.None))
                    {
                        _endSelection = value;
                        OnPropertyChanged("EndSelection");
                    }
                }
            }
        }

        #endregion

        public bool HaveSelection()
        {
            return !StartSelection.Equals(CellLocation.None) &&
                !EndSelection.Equals(CellLocation.None);
        }

        public void ClearSelection()
        {
            // The chained assignment sets EndSelection first, then StartSelection, and each raises
            // its own PropertyChanged.
            StartSelection = EndSelection = CellLocation.None;
        }

        /// <summary>
        /// Shared by both passes of RenderCellsRange and cleared before each pass, so a merged cell
        /// reached from several grid positions is painted once per pass.
        /// </summary>
        readonly HashSet<Cell> _alreadyPaintedCells = new HashSet<Cell>();

        /// <summary>
        /// Determines wheather the current cell is in frozen area or not
        /// </summary>
        /// <returns></returns>
        public bool IsCurreCellInFrozen()
        {
            // True if either coordinate lies in the frozen area. For example, with 2 frozen
            // columns, column 1 is frozen whatever its row.
            return FrozenColumnsCount > CurrentCell.Column || FrozenRowsCount > CurrentCell.Row;
        }


        /// <summary>
        /// Clips the area that is passed to it
        /// </summary>
        /// <param name="context"></param>
        /// <param name="clip"></param>
        protected virtual void SetClip(object context, Rectangle clip)
        {

        }

        /// <summary>
        /// Called by derived classes to draw all frozen columns and rows
        /// </summary>
        /// <param name="context"></param>
        /// <param name="bounds"></param>
        protected void RenderFrozenCells(object context, Rectangle bounds)
        {
            // Pixel offsets where the frozen columns and frozen rows end; they bound the three
            // clip rectangles below.
            var _columnOffset = GetLeftOffset(FrozenColumnsCount);
            var _rowOffset = GetTopOffset(FrozenRowsCount);


            //Upper Rectangle
            SetClip(context, new Rectangle(0, 0, _columnOffset, _rowOffset + 1));
            // The top-left corner holds the cells that are frozen in both directions.
            RenderCellsRange(context, bounds, 0, FrozenRowsCount, 0, FrozenColumnsCount);


            //Center Rect
            SetClip(context, new Rectangle(_columnOffset, 0, bounds.Right - _columnOffset, _rowOffset + 1));
            // The top band draws frozen rows across the scrolled columns from LeftNoFrozenColumn,
            // clipped to the right of the frozen columns.
            RenderCellsRange(context, bounds, 0, FrozenRowsCount, LeftNoFrozenColumn, Manager.ColumnsCount);


            //Lower Left
            SetClip(context, new Rectangle(0, _rowOffset, _columnOffset + 1, bounds.Bottom - _rowOffset));
            // The left band draws frozen columns down the scrolled rows from TopNoFrozenRow,
            // clipped below the frozen rows.
            RenderCellsRange(context, bounds, TopNoFrozenRow, Manager.RowsCount, 0, FrozenColumnsCount);
        }

        /// <summary>
        /// Common functionality to render some cells
        /// </summary>
        /// <param name="context"></param>
        /// <param name="bounds"></param>
        /// <param name="fromRow"></param>
        /// <param name="toRow"></param>
        /// <param name="fromCol"></param>
        /// <param name="toCol"></param>
        protected CellLocation RenderCellsRange(object context, Rectangle bounds, int fromRow, int toRow, int fromCol, int toCol)
        {
            // Returns the position reached by the first pass: the last row visited and the column
            // where that row stopped. If the range is empty it returns (fromRow, fromCol).
            var cell = new CellLocation
            {
                Row = fromRow,
                Column = fromCol
            };

            // First pass draws grid lines and backgrounds for every position, so no background
            // drawn in this call can cover content drawn by the second pass.
            _alreadyPaintedCells.Clear();
            for (int row = fromRow; row < toRow; row++)
            {
                var _rowOffset = GetTopOffset(row);
                cell.Row = row;
                for (int col = fromCol; col < toCol; col++)
                {
                    var _columnOffset = GetLeftOffset(col);
                    cell.Column = col;
                    // Columns lie left to right, so once a column starts past the right edge the
                    // rest of the row is skipped; only the inner loop breaks.
                    if (_columnOffset > bounds.Right)
                    {
                        break; // Nothing on this row is visible
                    }

                    var c = Manager.GetCell(row, col);
                    if (c != null)
                    {
                        // Add returns false for a merged cell already handled at another grid
                        // position, so it is drawn once.
                        if (_alreadyPaintedCells.Add(c))
                        {
                            var cr = GetCellRect(c);

                            RenderGrid(context, cr);
                            RenderCellBackgroung(context, c);
                        }
                    }
                    else
                    {
                        // Empty positions still get grid lines, using a rectangle built from the
                        // bare location.
                        RenderGrid(context, GetCellRect(new CellLocation { Column = col, Row = row }));
                    }
                }
                // The bottom check runs after the row is drawn, so the first row that starts below
                // the bounds is still painted before the loop stops.
                if (_rowOffset > bounds.Bottom)
                {
                    break;
                }
            }
            _alreadyPaintedCells.Clear();
            // Second pass draws cell content, using the same visibility cut-offs as the first
            // pass.
            for (int row = fromRow; row < toRow; row++)
            {
                var _rowOffset = GetTopOffset(row);
                for (int col = fromCol; col < toCol; col++)
                {
                    if (GetLeftOffset(col) > bounds.Right)
                    {
                        break; // Nothing on this row is visible
                    }

                    var c = Manager.GetCell(row, col);
                    if (c != null)
                    {
                        if (_alreadyPaintedCells.Add(c))
                        {
                            RenderCell(context, c);
                        }
                    }
                }
                if (_rowOffset > bounds.Bottom)
                {
                    break;
                }
            }

            return cell;
        }

        /// <summary>
        /// Moves cursor to left depending on column span of current cell
        /// </summary>
        protected void MoveCursorLeft()
        {
            var cell = Manager.GetCell(CurrentCell);
            // A ColSpan of 0 means a plain one-column step. Otherwise the move starts from the
            // merged cell's anchor column, so the span is skipped. For example, an anchor at
            // column 4 moves the cursor to column 3 from anywhere inside the span.
            if (cell == null || cell.Span.ColSpan == 0)
            {
                CurrentCell = new CellLocation { Row = CurrentCell.Row, Column = CurrentCell.Column - 1 };
            }
            else
            {
                CurrentCell = new CellLocation { Row = CurrentCell.Row, Column = cell.Location.Column - 1 };
            }
        }

        /// <summary>
        /// Moves cursor to right of cell depending on column span of the cell
        /// </summary>
        protected void MoveCursotRight()
        {
            var cell = Manager.GetCell(CurrentCell);
            if (cell == null || cell.Span.ColSpan == 0)
            {
                CurrentCell = new CellLocation { Row = CurrentCell.Row, Column = CurrentCell.Column + 1 };
            }
            else
            {
                // Example: anchor column 4 with ColSpan 2 gives column 7. The setter clamps
                // anything past the last column.
                CurrentCell = new CellLocation { Row = CurrentCell.Row, Column = cell.Location.Column + cell.Span.ColSpan + 1 };
            }
        }

        /// <summary>
        /// Moves cursor to up of cell depending on row span of the cell
        /// </summary>
        protected void MoveCursorUp()
        {
            var cell = Manager.GetCell(CurrentCell);
            if (cell == null || cell.Span.RowSpan == 0)
            {
                CurrentCell = new CellLocation { Row = CurrentCell.Row - 1, Column = CurrentCell.Column };
            }
            else
            {
                // Moves to the row above the merged cell's anchor row, ignoring where inside the
                // span the cursor was.
                CurrentCell = new CellLocation { Row = cell.Location.Row - 1, Column = CurrentCell.Column };
            }
        }

        /// <summary>
        /// Moves cursor to down of cell depending on row span of the cell
        /// </summary>
        protected void MoveCursorDown()
        {
            var cell = Manager.GetCell(CurrentCell);
            if (cell == null || cell.Span.RowSpan == 0)
            {
                CurrentCell = new CellLocation { Row = CurrentCell.Row + 1, Column = CurrentCell.Column };
            }
            else
            {
                // Example: anchor row 3 with RowSpan 1 gives row 5.
                CurrentCell = new CellLocation { Row = cell.Location.Row + cell.Span.RowSpan + 1, Column = CurrentCell.Column };
            }
        }

        protected void MovePageUp()
        {
            var rect = GetHostBounds();
            // The page size is the number of rows between TopRow and the corner cell. When the
            // corner row is negative, the last grid row is used instead.
            var cell = GetCellByDevicePoint(rect.Width, rect.Height, true);

            cell.Row = (cell.Row >= 0) ? cell.Row : Manager.RowsCount - 1;
            // Example: TopRow 10, corner row 30, current row 40 gives row 20. A result below 0 is
            // clamped by the setter.
            CurrentCell = new CellLocation { Column = CurrentCell.Column, Row = CurrentCell.Row - (cell.Row - TopRow) };
        }

        protected void MovePageDown()
        {

            var rect = GetHostBounds();
            var cell = GetCellByDevicePoint(rect.Width, rect.Height, true);
            cell.Row = (cell.Row >= 0) ? cell.Row : Manager.RowsCount - 1;
            // Same page size as MovePageUp, added instead of subtracted; overshoot past the last
            // row is clamped by the setter.
            CurrentCell = new CellLocation { Column = CurrentCell.Column, Row = CurrentCell.Row + (cell.Row - TopRow) };
        }

        protected void MoveToLastColumn()
        {
            CurrentCell = new CellLocation { Column = Manager.ColumnsCount - 1, Row = CurrentCell.Row };
        }

        protected void MoveToFirstColumn()
        {
            CurrentCell = new CellLocation { Column = 0, Row = CurrentCell.Row };
            // LeftColumn is reset here because the setter does not scroll when column 0 is frozen,
            // or when the cursor is already in column 0.
            LeftColumn = 0;
        }

        protected void MoveToLastRow()
        {
            CurrentCell = new CellLocation { Column = CurrentCell.Column, Row = Manager.RowsCount - 1 };
        }

        protected void MoveToFirstRow()
        {
            CurrentCell = new CellLocation { Column = CurrentCell.Column, Row = 0 };
            // TopRow is reset for the same reasons as LeftColumn in MoveToFirstColumn.
            TopRow = 0;
        }

        public void RaiseClick(object sender, EventArgs e, float x, float y)
        {
            // The cell action runs before the OnClick hook. A point outside the grid gives a
            // location that DoAction rejects.
            DoAction(GetCellByDevicePoint(x, y, false), global::CellReport.Core.Contents.ActionType.MouseLeftClick);
            OnClick(sender, e);
        }

        public void RaiseDblClick(object sender, EventArgs e, float x, float y)
        {
            DoAction(GetCellByDevicePoint(x, y, false), global::CellReport.Core.Contents.ActionType.MouseDblClick);
            OnDblClick(sender, e);
        }

        /// <summary>
        /// Returns whatever OnProcessKey returns, which is false unless a derived class overrides
        /// it.
        /// </summary>
        public bool RaiseProcessKey(object sender, EventArgs e)
        {
            return OnProcessKey(sender, e);
        }

        protected void DoAction(CellLocation location, global::CellReport.Core.Contents.ActionType type)
        {
            // Out-of-range locations, including None, are ignored without touching the manager.
            if (location.Row < 0 ||
                location.Row >= Manager.RowsCount ||
                location.Column < 0 ||
                location.Column >= Manager.ColumnsCount)
                return;

            var cell = Manager.GetCell(location);
            if (cell != null)
            {
                // Only a direct ActionContent, or one directly inside a CollectionContent, is
                // considered. Each match is dispatched, so one cell can raise Action several
                // times.
                if (cell.Content is ActionContent)
                {
                    DoAction(cell, (ActionContent)cell.Content, type);
                }
                else if (cell.Content is CollectionContent)
                {
                    foreach (var c in ((CollectionContent)cell.Content).GetContents())
                    {
                        if (c is ActionContent)
                        {
                            DoAction(cell, (ActionContent)c, type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the data related to a BaseContent if it is supported
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private object GetContentData(BaseContent content)
        {
            // Text is returned from GetText, images from GetImageData and barcodes from GetCode;
            // any other content gives null.
            if (content is TextBasedContent text)
            {
                return text.GetText();
            }
            else if (content is ImageContent image)
            {
                return image.GetImageData();
            }
            else if (content is BarCodeContent code)
            {
                return code.GetCode();
            }
            return null;
        }

        /// <summary>
        /// Gets the data related to a Cell if it has content and supported
        /// </summary>
        /// <param name="cell"></param>
        /// <returns></returns>
        private object GetCellData(Cell cell)
        {
            if (cell != null)
            {
                // For a collection, the first content with non-null data wins; an empty collection
                // or one with no supported content gives null.
                if (cell.Content is CollectionContent)
                {
                    //We select first
                    foreach (var content in ((CollectionContent)cell.Content).GetContents())
                    {
                        var result = GetContentData(content);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
                else
                {   //Single
                    return GetContentData(cell.Content);
                }
            }
            return null;
        }

        /// <summary>
        /// Gets current cell data if supported
        /// </summary>
        /// <returns></returns>
        protected object GetCurrentForClipBoard()
        {
            // The result may be image data rather than text, unlike GetSelectionForClipboard,
            // which keeps only strings.
            var cell = Manager.GetCell(CurrentCell);
            return GetCellData(cell);
        }


        /// <summary>
        /// Gets currently selected data to be placed on clip board
        /// </summary>
        /// <returns></returns>
        protected string GetSelectionForClipboard()
        {
            // With no selection, only the current cell is copied, and the `as string` cast makes
            // non-text data such as image data null.
            if (!HaveSelection())
            {
                var cell = Manager.GetCell(CurrentCell);
                return GetCellData(cell) as string;
            }

            var start = GetStartSelection();
            var end = GetEndSelection();

            // The grid is sized from the normalized corners. For example, rows 2–3 and columns 1–2
            // give a 2×2 array.
            var rows = new string[end.Row - start.Row + 1][];

            var renderedCells = new Dictionary<Cell, bool>();

            for (int row = start.Row; row <= end.Row; row++)
            {
                rows[row - start.Row] = new string[end.Column - start.Column + 1];
                for (int col = start.Column; col <= end.Column; col++)
                {
                    var cell = Manager.GetCell(row, col);
                    if (cell != null)
                    {
                        //if ie8 cell is colspan of another cell 
                        //we will not have dupplicated data into clipboard
                        if (renderedCells.ContainsKey(cell))
                            continue;

                        // A merged cell's text goes into its first position within the selection.
                        // Its other positions, like empty cells, stay null and join as empty
                        // fields.
                        rows[row - start.Row][col - start.Column] = GetCellData(cell) as string;
                        renderedCells.Add(cell, true);
                    }
                }
            }

            // Columns are separated by tabs and rows by Environment.NewLine, so the line ending
            // depends on the platform.
            return string.Join(Environment.NewLine, rows.Select(x => string.Join("\t", x)).ToArray());
        }

        private void DoAction(Cell cell, ActionContent content, ActionType type)
        {
            // ActionType.All on the content matches every trigger type.
            if (content.Type == ActionType.All || content.Type == type) //we shoud do action
            {
                if (Action != null)
                {
                    Action(cell, content, type);
                }
            }
        }

        protected void RenderCurrentCell(object context, Rectangle bounds)
        {
            var rect = GetCellRect(CurrentCell);
            //Current Selected Rows
            if (Manager.DisplaySettings.ShowCurrentRows)
            {
                // Highlights the whole current row across the full bounds width, drawn before the
                // outline so the outline stays on top.
                Renderer.RenderFillRect(context, new Rectangle(0, rect.Y, bounds.Width, rect.Height), 0, new[] { "#38B7DBFF" });
            }
            //Current Selected Cells
            Renderer.RenderLines(context, "#DC0000FF", 3, LineStyle.Solid,
                new Point(rect.Right, rect.Bottom),
                new Point(rect.Left, rect.Bottom),
                new Point(rect.Left, rect.Top),
                new Point(rect.Right, rect.Top),
                new Point(rect.Right, rect.Bottom)
                );
        }

        public CellLocation GetStartSelection()
        {
            // Normalizes the corners whatever the drag direction. For example, start (5,3) and end
            // (2,7) give a top-left of (2,3) and, from GetEndSelection, a bottom-right of (5,7).
            return new CellLocation
            {
                Row = Math.Min(StartSelection.Row, EndSelection.Row),
                Column = Math.Min(StartSelection.Column, EndSelection.Column),
            };
        }

        public CellLocation GetEndSelection()
        {
            return new CellLocation
            {
                Row = Math.Max(StartSelection.Row, EndSelection.Row),
                Column = Math.Max(StartSelection.Column, EndSelection.Column),
            };
        }

        protected void RenderSelection(object context)
        {
            if (!StartSelection.Equals(CellLocation.None) && !EndSelection.Equals(CellLocation.None))
            {
                //Selection
                var start = GetCellRect(GetStartSelection());
                var end = GetCellRect(GetEndSelection());


                // The width end.Width + end.X − start.X equals end.Right − start.X, so the fill
                // runs from the start cell's top-left to the end cell's bottom-right.
                Renderer.RenderFillRect(context, new Rectangle(start.X, start.Y,
                (end.Width + (end.X - start.X)),
                (end.Height + (end.Y - start.Y))), 0, new[] { "#A0B7DBFF" });
            }
        }


        /// <summary>
        /// Empty by default; derived classes do their drawing here, and the protected render
        /// helpers exist for them to call.
        /// </summary>
        public virtual void Render(object sender, object context)
        { }

        public virtual void RenderPager(object sender, object context, Core.Pager pager)
        { }


        protected virtual void OnClick(object sender, EventArgs e)
        {
        }

        protected virtual void OnDblClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returning false by default leaves key handling to whatever RaiseProcessKey's caller does
        /// next.
        /// </summary>
        protected virtual bool OnProcessKey(object sender, EventArgs e)
        {
            return false;
        }
    }
}

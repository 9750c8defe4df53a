/*
 * Draws the row header strip beside a grid and turns mouse drags on it into row resizing or
 * whole-row selection. Each label's band comes from the presenter's row offset and height, shifted
 * by TopOffset. GetRowIndexes gives the visible rows, and painting and every mouse hit test walk
 * that same sequence. A press near a row's bottom edge starts a resize, and a press inside a row
 * selects that row. Mouse move then changes the height or extends the selection, and mouse up ends
 * both.
 */
using CellReport.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace CellReport.Presenters.Wpf
{
    public class RowResizerControl : Control
    {
        SolidColorBrush _lineBrush = new SolidColorBrush(Color.FromRgb(177, 181, 186));
        SolidColorBrush _backBrush = new SolidColorBrush(Color.FromRgb(223, 227, 232));
        SolidColorBrush _textBrush = new SolidColorBrush(Color.FromRgb(54, 54, 54));

        /// <summary>
        /// Both are -1 when no drag is active; a press sets at most one of them, and
        /// OnMouseLeftButtonUp resets both.
        /// </summary>
        int _resizeRow = -1;
        int _startSelectionRow = -1;
        /// <summary>
        /// Pointer Y from the previous move event, so a resize adds only the movement since that
        /// event.
        /// </summary>
        double _lastY = 0;

        public RowResizerControl()
        {
            // Aliased, pixel-snapped text and edges keep the one-unit separator lines sharp;
            // clipping keeps labels inside the strip.
            VisualTextRenderingMode = System.Windows.Media.TextRenderingMode.Aliased;
            SnapsToDevicePixels = true;
            ClipToBounds = true;
            SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
        }

        public BaseDisplayPresenter Presenter { get; internal set; }

        public double TopOffset { get ; internal set; }

        /// <summary>
        /// Centres the label horizontally across the full width and vertically within the row band,
        /// then draws the separator at the row's bottom.
        /// </summary>
        void RenderCell(DrawingContext dc, double top, double bottom, string text)
        {
            FormattedText ftext = new FormattedText(text, System.Threading.Thread.CurrentThread.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Microsoft Sans Serif"),
                Presenter.ConvertToDeviceX(8, GraphicsUnit.Pixel), _textBrush, new NumberSubstitution(),
                System.Windows.Media.TextFormattingMode.Ideal);
            ftext.MaxTextWidth = ActualWidth;
            // A row of zero or negative height still gets a small positive box, as MaxTextHeight
            // must be positive.
            ftext.MaxTextHeight = bottom - top > 0 ? bottom - top : 0.01;
            ftext.TextAlignment = System.Windows.TextAlignment.Center;
            // Example: top 20, band height 18 and text height 12 give a text origin at y = 20 +
            // (18 - 12) / 2 = 23.
            var pt = new Point(0, top + (ftext.MaxTextHeight - ftext.Height) / 2);
            dc.DrawText(ftext, pt);
            var pen = new Pen(_lineBrush, 1);
            dc.DrawLine(pen, new Point(0, bottom), new Point(this.ActualWidth, bottom));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Background fill plus left and right border lines; row separators come from
            // RenderCell.
            drawingContext.DrawRectangle(_backBrush, null, new System.Windows.Rect(0, 0, ActualWidth, ActualHeight));
            Pen pen = new Pen(_lineBrush, 1);
            drawingContext.DrawLine(pen, new Point(0, 0), new Point(0, ActualHeight));
            drawingContext.DrawLine(pen, new Point(ActualWidth, 0), new Point(ActualWidth, ActualHeight));

            if (Presenter != null)
            {
                foreach (var row in GetRowIndexes())
                {
                    var top = Presenter.GetTopOffset(row) + this.TopOffset;
                    var bottom = top + Presenter.GetRowHeight(row);
                    // Design mode labels rows with their zero-based index; otherwise row 0 is
                    // shown as "1".
                    if (CellManager.IsDesignMode)
                        RenderCell(drawingContext, top, bottom, $"{row}");
                    else
                        RenderCell(drawingContext, top, bottom, $"{row + 1}");
                }
            }
        }

        IEnumerable<int> GetRowIndexes()
        {
            // Frozen rows come first, then the scrolled rows starting at TopNoFrozenRow.
            if (Presenter != null)
            {
                for (int row = 0; row < Presenter.FrozenRowsCount; ++row)
                {
                    // Stops at the first row whose bottom passes the control's height, so a partly
                    // visible last row is neither drawn nor hit-tested.
                    if (Presenter.GetTopOffset(row) + this.TopOffset + Presenter.GetRowHeight(row) > ActualHeight)
                        break;
                    yield return row;
                }

                for (int row = Presenter.TopNoFrozenRow; row < Presenter.Manager.RowsCount; ++row)
                {
                    if (Presenter.GetTopOffset(row) + this.TopOffset + Presenter.GetRowHeight(row) > ActualHeight)
                        break;
                    yield return row;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Presenter != null)
            {
                Point pt = e.GetPosition(this);
                var y = pt.Y;


                // Hovering with no drag: the cursor becomes SizeNS within 3 units of any row's
                // bottom edge.
                if (_resizeRow < 0 && _startSelectionRow < 0)
                {
                    this.Cursor = Cursors.Arrow;
                    foreach (var row in GetRowIndexes())
                    {
                        var yRow = Presenter.GetTopOffset(row) + this.TopOffset + Presenter.GetRowHeight(row);
                        // Example: a row bottom at 40 matches pointer Y from 37 to 43.
                        if (y <= yRow + 3 && y >= yRow - 3)
                        {
                            this.Cursor = Cursors.SizeNS;
                        }
                    }
                }
                else
                { 
                
                    if (_resizeRow >= 0 && _lastY != y)
                    {
                        // Example: height 18, _lastY 40 and y 45 give a new height of 23.
                        var newH = Presenter.GetRowHeight(_resizeRow) + (y - _lastY); ;
                        Presenter.SetRowHeight(_resizeRow, Convert.ToSingle(newH));
                    }
                    else if (_startSelectionRow >= 0 && _lastY != y)
                    {
                        // Finds the row under the pointer; if none matches, the selection stays as
                        // it was.
                        int row = -1;
                        foreach (var rowIndex in GetRowIndexes())
                        {
                            var yRow = Presenter.GetTopOffset(rowIndex) + this.TopOffset;
                            if (yRow <= y && y <= yRow + Presenter.GetRowHeight(rowIndex))
                            {
                                row = rowIndex;
                                break;
                            }
                        }
                        if (row >= 0)
                        {
                            // Selection runs from column 0 of the anchor row to the last column of
                            // the current row, so whole rows are selected in either drag
                            // direction.
                            Presenter.BeginUpdate();
                            Presenter.StartSelection = new CellLocation() { Row = _startSelectionRow, Column = 0 };
                            Presenter.EndSelection = new CellLocation() { Row = row, Column = Presenter.Manager.ColumnsCount - 1 };
                            Presenter.EndUpdate();
                        }
                    }
                }
                // Updated on every move, including hover, so the first resize step measures from
                // the last hover position.
                _lastY = y;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The mode is chosen from the cursor set by the last hover move, so a press on a row
            // border resizes rather than selects.
            if (this.Cursor == Cursors.SizeNS)
            {
                _resizeRow = -1;
                var pt = e.GetPosition(this);
                var y = pt.Y;
                foreach (var row in GetRowIndexes())
                {
                    var yRow = Presenter.GetTopOffset(row) + this.TopOffset + Presenter.GetRowHeight(row);
                    if (y <= yRow + 3 && y >= yRow - 3)
                    {
                        _resizeRow = row;
                        break;
                    }
                }
                if (_resizeRow >= 0)
                {
                    // Capture keeps move and button-up events coming here while the pointer is
                    // dragged outside the strip.
                    Mouse.Capture(this);
                }
            }
            else 
            {
                // A press inside a row selects that whole row and anchors a drag selection on it.
                _startSelectionRow = -1;
                var pt = e.GetPosition(this);
                var y = pt.Y;
                foreach (var row in GetRowIndexes())
                {
                    var yRow = Presenter.GetTopOffset(row) + this.TopOffset;
                    if (yRow <= y && y <= yRow + Presenter.GetRowHeight(row))
                    {
                        _startSelectionRow = row;
                        break;
                    }
                }
                if (_startSelectionRow >= 0)
                {
                    Presenter.BeginUpdate();
                    Presenter.StartSelection = new CellLocation() { Row = _startSelectionRow, Column = 0 };
                    Presenter.EndSelection = new CellLocation() { Row = _startSelectionRow, Column = Presenter.Manager.ColumnsCount - 1 };
                    Presenter.EndUpdate();
                    Mouse.Capture(this);
                }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Ends either kind of drag and releases mouse capture.
            _resizeRow = -1;
            _startSelectionRow = -1;
            Mouse.Capture(null);
        }
    }
}

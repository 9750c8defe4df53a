/*
 * Draws the row-number header beside the grid and turns pointer gestures on it into row resizing
 * or whole-row selection. Hovering within 3 pixels of a row's bottom edge sets the inherited
 * _isPreresize flag. A left press then either starts a resize on that edge or anchors a row
 * selection. During a drag, moves change the row height or extend the selection, and releasing the
 * pointer clears all drag state. TopOffset shifts every row position down by the same amount.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CellReport.Core;
using Point = Avalonia.Point;
using CellReport.Presenters;
using System.Collections.Generic;
using System;

namespace CellReport.Avalonia;

public class RowResizerControl : BaseResizerControl
{
    /// <summary>
    /// A value of -1 means no resize is active. Otherwise this is the row whose height follows the
    /// pointer.
    /// </summary>
    private int _resizeRow = -1;
    /// <summary>
    /// Anchor row of a selection drag, or -1 when no selection drag is in progress.
    /// </summary>
    private int _startSelectionRow = -1;
    /// <summary>
    /// Pointer Y from the previous event, used as the base for incremental height changes.
    /// </summary>
    private double _lastY;

    public double TopOffset { get; set; }

    public override void Render(DrawingContext drawingContext)
    {
        base.Render(drawingContext);
        if (Presenter == null)
        {
            return;
        }

        drawingContext.DrawLine(CreateHeaderSeparatorPen(), new Point(0, TopOffset - 1), new Point(Bounds.Width, TopOffset - 1));

        // Highlights are drawn in their own pass before any labels or lines, so text and
        // separators are painted on top of them.
        foreach (var index in GetRowIndexes())
        {
            var startOffset = Presenter.GetTopOffset(index) + (float)TopOffset;
            var finishOffset = startOffset + Presenter.GetRowHeight(index);

            if (IsCurrentRow(index))
            {
                DrawCurrentCellHighlight(drawingContext, new Rect(0, startOffset, Bounds.Width, finishOffset - startOffset));
            }
        }

        foreach (var index in GetRowIndexes())
        {
            var startOffset = Presenter.GetTopOffset(index) + (float)TopOffset;
            var finishOffset = startOffset + Presenter.GetRowHeight(index);

            // Design mode shows raw indexes, while normal mode shows one-based numbers, for
            // example index 0 is labeled "1".
            var text = CellManager.IsDesignMode ? index.ToString() : (index + 1).ToString();
            RenderText(drawingContext, text, new Rect(0, startOffset, Bounds.Width, finishOffset - startOffset));

            drawingContext.DrawLine(CreatePen(), new Point(0, finishOffset), new Point(Bounds.Width, finishOffset));
        }

        // The border is inset by one pixel so its right and bottom edges stay inside the control's
        // bounds.
        drawingContext.DrawRectangle(CreatePen(), new Rect(0, 0, Bounds.Width - 1, Bounds.Height - 1));
    }

    /// <summary>
    /// Enumeration stops at the first row that starts below the visible height, which assumes the
    /// presenter yields rows in increasing offset order.
    /// </summary>
    private IEnumerable<int> GetRowIndexes()
    {
        if (Presenter == null)
        {
            yield break;
        }
        foreach (var index in Presenter.GetRowIndexes())
        {
            if (Presenter.GetTopOffset(index) + TopOffset > Bounds.Height)
            {
                break;
            }

            yield return index;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Presenter == null)
        {
            return;
        }

        var posY = e.GetPosition(this).Y;

        if (_resizeRow < 0 && _startSelectionRow < 0)
        {
            Cursor = Cursor.Default;
            _isPreresize = false;
            foreach (var index in GetRowIndexes())
            {
                var offset = Presenter.GetTopOffset(index) + TopOffset + Presenter.GetRowHeight(index);
                // Example: a row bottom at 40 gives a hit band from 37 to 43.
                if (posY <= offset + 3 && posY >= offset - 3)
                {
                    Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
                    _isPreresize = true;
                }
            }
        }
        else if (_resizeRow >= 0 && _lastY != posY)
        {
            // The height changes by the Y distance moved since the last event, for example height
            // 20 with the pointer moving from 100 to 105 gives 25.
            var newHeight = Presenter.GetRowHeight(_resizeRow) + (posY - _lastY);
            Presenter.SetRowHeight(_resizeRow, Convert.ToSingle(newHeight));
            Presenter.Update();
        }
        else if (_startSelectionRow >= 0 && _lastY != posY)
        {
            var row = -1;

            foreach (var index in GetRowIndexes())
            {
                var offset = Presenter.GetTopOffset(index) + TopOffset;
                if (offset <= posY && posY <= offset + Presenter.GetRowHeight(index))
                {
                    row = index;
                    break;
                }
            }
            // If the pointer is over no visible row, the previous selection is kept.
            if (row >= 0)
            {
                // The selection covers every column from the anchor row to the hovered row, in
                // whichever direction the drag goes.
                Select(new CellLocation { Row = _startSelectionRow, Column = 0 }, new CellLocation { Row = row, Column = Presenter.Manager.ColumnsCount - 1 });
            }
        }
        // This is updated on every move, including hovering, so each resize step measures only the
        // latest movement.
        _lastY = posY;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Presenter == null)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        // Only a left-button press starts a resize or a selection.
        if (point.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
        {
            return;
        }

        var posY = e.GetPosition(this).Y;
        if (_isPreresize)
        {
            _resizeRow = -1;
            foreach (var index in GetRowIndexes())
            {
                var startOffset = Presenter.GetTopOffset(index) + TopOffset;
                var finishOffset = startOffset + Presenter.GetRowHeight(index);

                // Rows of zero or negative height are skipped. If two edges fall in range, the
                // later row wins because the loop does not break.
                if (posY <= finishOffset + 3 && posY >= finishOffset - 3 && startOffset < finishOffset)
                {
                    _resizeRow = index;
                }
            }
            if (_resizeRow >= 0)
            {
                // Capturing the pointer keeps move and release events coming even after the
                // pointer leaves the header.
                e.Pointer.Capture(this);
                Presenter.State = PresenterState.RowResize;
                _lastY = posY;
            }
        }
        else
        {
            _startSelectionRow = -1;
            foreach (var index in GetRowIndexes())
            {
                var offset = Presenter.GetTopOffset(index) + TopOffset;
                if (offset <= posY && posY <= offset + Presenter.GetRowHeight(index))
                {
                    _startSelectionRow = index;
                    break;
                }
            }
            if (_startSelectionRow >= 0)
            {
                // A plain click selects the whole clicked row.
                Select(new CellLocation { Row = _startSelectionRow, Column = 0 }, new CellLocation { Row = _startSelectionRow, Column = Presenter.Manager.ColumnsCount - 1 });
                e.Pointer.Capture(this);
                _lastY = posY;
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Presenter state is reset only when a resize was active, so ending a selection drag
        // leaves the state untouched.
        if (_resizeRow >= 0 && Presenter != null)
        {
            Presenter.State = PresenterState.Normal;
        }
        _isPreresize = false;
        _resizeRow = -1;
        _startSelectionRow = -1;
        e.Pointer.Capture(null);
    }
}

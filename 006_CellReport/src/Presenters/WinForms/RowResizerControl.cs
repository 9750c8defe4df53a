/*
 * Paints the row header strip and turns mouse input on it into row resizes and whole-row
 * selections through the BaseDisplayPresenter in Presenter. Hovering chooses the cursor. A left
 * press reads that cursor to start either a resize or a selection, later moves change the height
 * or extend the selection, and release ends both. _resizeRow and _startSelectionRow are -1 when
 * idle, and _lastY keeps the previous pointer y so heights change by the distance moved. Every
 * presenter top offset is shifted by TopOffset before it is drawn or hit-tested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CellReport.Core;

namespace CellReport.Presenters.WinForms
{
    /// <summary>
    /// Header strip left of the grid: draws the row numbers, resizes a row when its bottom border
    /// is dragged and selects whole rows on click or drag. The strip starts above the column
    /// header, so row offsets are shifted down by TopOffset.
    /// </summary>
    public class RowResizerControl : Control
    {
        /// <summary>
        /// One pen for the edges and every row border, owned by the control and disposed with it.
        /// </summary>
        private readonly Pen _linePen = new Pen(Color.FromArgb(177, 181, 186));
        /// <summary>
        /// Row being resized, or -1; set only by a resize press and cleared on release.
        /// </summary>
        private int _resizeRow = -1;
        /// <summary>
        /// Row where a selection drag began, or -1 when none is under way.
        /// </summary>
        private int _startSelectionRow = -1;
        /// <summary>
        /// Pointer y from the previous mouse event, used for the height delta.
        /// </summary>
        private float _lastY;

        public RowResizerControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public BaseDisplayPresenter Presenter { get; set; }

        /// <summary>
        /// Added to every presenter top offset; e.g. with 20, row 0 at offset 0 is drawn from y 20.
        /// </summary>
        public int TopOffset { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var back = new SolidBrush(BackColor))
            {
                g.FillRectangle(back, ClientRectangle);
            }

            // The left and right lines are drawn before the null check, so an unbound strip still
            // shows its frame.
            g.DrawLine(_linePen, 0, 0, 0, Height);
            g.DrawLine(_linePen, Width - 1, 0, Width - 1, Height);

            if (Presenter == null)
            {
                return;
            }

            using (var text = new SolidBrush(ForeColor))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                foreach (var row in GetRowIndexes())
                {
                    // E.g. offset 40 with TopOffset 20 and height 18 spans 60 to 78.
                    var top = Presenter.GetTopOffset(row) + TopOffset;
                    var bottom = top + Presenter.GetRowHeight(row);
                    // Design mode labels rows from 0, otherwise from 1.
                    var label = CellManager.IsDesignMode ? row.ToString() : (row + 1).ToString();
                    // A zero-height row gets no label, only its border line.
                    if (bottom > top)
                    {
                        g.DrawString(label, Font, text, new RectangleF(0, top, Width, bottom - top), format);
                    }

                    g.DrawLine(_linePen, 0, bottom, Width, bottom);
                }
            }
        }

        /// <summary>
        /// Frozen rows first, then the scrolling ones; a run stops at the first row that starts
        /// below the strip.
        /// </summary>
        private IEnumerable<int> GetRowIndexes()
        {
            if (Presenter == null)
            {
                yield break;
            }

            foreach (var row in Presenter.GetRowIndexes())
            {
                // The test uses the shifted top, and yield break ends the whole enumeration, not
                // just one group.
                if (Presenter.GetTopOffset(row) + TopOffset > Height)
                {
                    yield break;
                }

                yield return row;
            }
        }

        /// <summary>
        /// Both ends are inclusive, so a point on a shared border goes to the row listed first; -1
        /// when y is below every shown row.
        /// </summary>
        private int GetRowAt(float y)
        {
            foreach (var row in GetRowIndexes())
            {
                var top = Presenter.GetTopOffset(row) + TopOffset;
                if (top <= y && y <= top + Presenter.GetRowHeight(row))
                {
                    return row;
                }
            }

            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Presenter == null)
            {
                return;
            }

            float y = e.Y;
            // No drag is active, so only the cursor changes.
            if (_resizeRow < 0 && _startSelectionRow < 0)
            {
                // Hovering within 3 px of a bottom border shows the resize cursor; the next press
                // reads it.
                Cursor = Cursors.Default;
                // There is no break, so overlapping border zones still give one SizeNS cursor.
                foreach (var row in GetRowIndexes())
                {
                    var bottom = Presenter.GetTopOffset(row) + TopOffset + Presenter.GetRowHeight(row);
                    // With a bottom at 78, any y from 75 to 81 inclusive counts as on it.
                    if (y <= bottom + 3 && y >= bottom - 3)
                    {
                        Cursor = Cursors.SizeNS;
                    }
                }
            }
            else if (_resizeRow >= 0 && _lastY != y)
            {
                // The height grows by the move since the last event.
                Presenter.SetRowHeight(_resizeRow, Presenter.GetRowHeight(_resizeRow) + (y - _lastY));
                // E.g. height 18, last y 60 and y 66 give 24; no clamping is applied here.
                Invalidate();
            }
            else if (_startSelectionRow >= 0 && _lastY != y)
            {
                // Below the last shown row this is -1, and the selection stays as it was.
                var to = GetRowAt(y);
                if (to >= 0)
                {
                    Select(_startSelectionRow, to);
                }
            }

            _lastY = y;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts a resize or a selection.
            if (Presenter == null || e.Button != MouseButtons.Left)
            {
                return;
            }

            float y = e.Y;
            if (Cursor == Cursors.SizeNS)
            {
                _resizeRow = -1;
                // Unlike the column strip, no show or hide markers are checked, and the first row
                // in the sequence whose bottom is within 3 px is taken.
                foreach (var row in GetRowIndexes())
                {
                    var bottom = Presenter.GetTopOffset(row) + TopOffset + Presenter.GetRowHeight(row);
                    if (y <= bottom + 3 && y >= bottom - 3)
                    {
                        _resizeRow = row;
                        break;
                    }
                }

                if (_resizeRow >= 0)
                {
                    // Capture keeps move and up events coming here while the pointer leaves the
                    // strip.
                    Capture = true;
                    Presenter.State = PresenterState.RowResize;
                }
            }
            else
            {
                // A press beyond every row leaves -1, so later moves do nothing.
                _startSelectionRow = GetRowAt(y);
                if (_startSelectionRow >= 0)
                {
                    Select(_startSelectionRow, _startSelectionRow);
                    Capture = true;
                }
            }

            _lastY = y;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a resize changed the presenter's State, so only a resize restores Normal.
            if (_resizeRow >= 0 && Presenter != null)
            {
                Presenter.State = PresenterState.Normal;
            }

            _resizeRow = -1;
            _startSelectionRow = -1;
            Capture = false;
        }

        /// <summary>
        /// Selects every column of the rows from..to as one update.
        /// </summary>
        private void Select(int from, int to)
        {
            Presenter.BeginUpdate();
            // Columns 0 through ColumnsCount - 1 cover every column.
            Presenter.StartSelection = new CellLocation { Row = from, Column = 0 };
            Presenter.EndSelection = new CellLocation { Row = to, Column = Presenter.Manager.ColumnsCount - 1 };
            Presenter.EndUpdate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the pen belongs to this control.
                _linePen.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}

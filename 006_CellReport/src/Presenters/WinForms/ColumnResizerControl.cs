/*
 * Paints a column header strip and turns mouse input on it into column resizes and whole-column
 * selections, all through the BaseDisplayPresenter set in Presenter. Hovering picks the cursor. A
 * left press reads that cursor to start either a resize or a selection, later moves change the
 * width or extend the selection, and release ends both. The two index fields hold -1 when idle,
 * and _lastX carries the previous pointer x so widths change by the distance moved. Painting,
 * hovering and hit tests all walk the same clipped sequence from GetColumnIndexes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CellReport.Core;

namespace CellReport.Presenters.WinForms
{
    /// <summary>
    /// Header strip above the grid: draws the column numbers, resizes a column when its right
    /// border is dragged and selects whole columns on click or drag. It is docked beside the row
    /// header, so column offsets are the paint panel's own.
    /// </summary>
    public class ColumnResizerControl : Control
    {
        /// <summary>
        /// One pen, reused for the strip's edges and every column border; the control owns it and
        /// releases it in Dispose.
        /// </summary>
        private readonly Pen _linePen = new Pen(Color.FromArgb(177, 181, 186));
        /// <summary>
        /// Column being dragged wider or narrower, or -1; set only by a resize press and cleared on
        /// release.
        /// </summary>
        private int _resizeColumn = -1;
        /// <summary>
        /// Column where a selection drag began, or -1 when no selection drag is under way.
        /// </summary>
        private int _startSelectionColumn = -1;
        /// <summary>
        /// Pointer x from the previous mouse event; a resize adds the difference, so it is
        /// refreshed at the end of every move and press.
        /// </summary>
        private float _lastX;

        public ColumnResizerControl()
        {
            // Double buffering with all painting done in WM_PAINT keeps redraws from flickering,
            // and ResizeRedraw repaints the whole strip when its size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Null until assigned; while it is null every handler returns early and painting stops
        /// after the frame lines.
        /// </summary>
        public BaseDisplayPresenter Presenter { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var back = new SolidBrush(BackColor))
            {
                g.FillRectangle(back, ClientRectangle);
            }

            // The top and bottom lines are drawn before the null check, so an unbound strip still
            // shows its frame.
            g.DrawLine(_linePen, 0, 0, Width, 0);
            g.DrawLine(_linePen, 0, Height - 1, Width, Height - 1);

            if (Presenter == null)
            {
                return;
            }

            using (var text = new SolidBrush(ForeColor))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                foreach (var column in GetColumnIndexes())
                {
                    // Offsets come from the presenter in this strip's own coordinates; e.g. left
                    // 40 and width 60 give a cell from 40 to 100.
                    var left = Presenter.GetLeftOffset(column);
                    var right = left + Presenter.GetColumnWidth(column);
                    // Design mode shows zero-based indexes, otherwise column 0 reads "1".
                    var label = CellManager.IsDesignMode ? column.ToString() : (column + 1).ToString();
                    // A zero-width column gets no label, but its border is still drawn, so it
                    // shows as a single line.
                    if (right > left)
                    {
                        g.DrawString(label, Font, text, new RectangleF(left, 0, right - left, Height), format);
                    }

                    g.DrawLine(_linePen, right, 0, right, Height);
                }
            }
        }

        /// <summary>
        /// Frozen columns first, then the scrolling ones; a run stops at the first column that
        /// starts past the strip's width.
        /// </summary>
        private IEnumerable<int> GetColumnIndexes()
        {
            if (Presenter == null)
            {
                yield break;
            }

            foreach (var column in Presenter.GetColumnIndexes())
            {
                // yield break ends the whole enumeration, so no column listed after the first one
                // past Width is painted or hit-tested; a column starting exactly at Width is still
                // yielded.
                if (Presenter.GetLeftOffset(column) > Width)
                {
                    yield break;
                }

                yield return column;
            }
        }

        /// <summary>
        /// Returns the first column whose span from left to left plus width holds x, or -1. Both
        /// ends are inclusive, so a point on a shared border goes to the column listed first.
        /// </summary>
        private int GetColumnAt(float x)
        {
            foreach (var column in GetColumnIndexes())
            {
                var left = Presenter.GetLeftOffset(column);
                if (left <= x && x <= left + Presenter.GetColumnWidth(column))
                {
                    return column;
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

            float x = e.X;
            // No drag is active, so only the cursor is updated.
            if (_resizeColumn < 0 && _startSelectionColumn < 0)
            {
                // Hovering within 3 px of a right border shows the resize cursor; the next press
                // reads it.
                Cursor = Cursors.Default;
                // The loop has no break, so several borders within reach still give one SizeWE
                // cursor; the press decides which column is meant.
                foreach (var column in GetColumnIndexes())
                {
                    var right = Presenter.GetLeftOffset(column) + Presenter.GetColumnWidth(column);
                    // With a border at 100, any x from 97 to 103 inclusive counts as on it.
                    if (x <= right + 3 && x >= right - 3)
                    {
                        Cursor = Cursors.SizeWE;
                    }
                }
            }
            else if (_resizeColumn >= 0 && _lastX != x)
            {
                // The width grows by the move since the last event.
                Presenter.SetColumnWidth(_resizeColumn, Presenter.GetColumnWidth(_resizeColumn) + (x - _lastX));
                // E.g. width 60, last x 100 and x 112 give 72. No clamping happens here, and the
                // strip is repainted so labels and borders follow.
                Invalidate();
            }
            else if (_startSelectionColumn >= 0 && _lastX != x)
            {
                // Past the last shown column this is -1, and the previous selection stays as it
                // was.
                var to = GetColumnAt(x);
                if (to >= 0)
                {
                    // When dragging left, from is greater than to; the pair is passed in that
                    // order.
                    Select(_startSelectionColumn, to);
                }
            }

            _lastX = x;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Other buttons start neither a resize nor a selection.
            if (Presenter == null || e.Button != MouseButtons.Left)
            {
                return;
            }

            float x = e.X;
            // The cursor is whatever the last hover chose, so a press that no move over a border
            // preceded starts a selection.
            if (Cursor == Cursors.SizeWE)
            {
                _resizeColumn = -1;
                foreach (var column in GetColumnIndexes())
                {
                    var left = Presenter.GetLeftOffset(column);
                    var right = left + Presenter.GetColumnWidth(column);
                    // Only a shown column of positive width whose hide marker is empty or false
                    // can be resized; the last match wins.
                    if (x <= right + 3 && x >= right - 3 && left < right &&
                        MarkerResolver.Resolve(Presenter.Manager.GetColumnMarkerForShow(column)))
                    {
                        if (string.IsNullOrEmpty(Presenter.Manager.GetColumnMarkerForHide(column)) ||
                            !MarkerResolver.Resolve(Presenter.Manager.GetColumnMarkerForHide(column)))
                        {
                            _resizeColumn = column;
                        }
                    }
                }

                // If no border qualifies, e.g. a hidden column, the press does nothing: no capture
                // and no selection.
                if (_resizeColumn >= 0)
                {
                    // Capture keeps move and up events coming to this strip while the pointer is
                    // outside it.
                    Capture = true;
                    // The presenter stays in ColumnResize until OnMouseUp sets Normal again.
                    Presenter.State = PresenterState.ColumnResize;
                }
            }
            else
            {
                // A press beyond every column leaves -1, so later moves do nothing.
                _startSelectionColumn = GetColumnAt(x);
                if (_startSelectionColumn >= 0)
                {
                    // A single click selects that column at once.
                    Select(_startSelectionColumn, _startSelectionColumn);
                    Capture = true;
                }
            }

            _lastX = x;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a resize changed the presenter's State, so only a resize sets it back.
            if (_resizeColumn >= 0 && Presenter != null)
            {
                Presenter.State = PresenterState.Normal;
            }

            // Any button's release ends both kinds of drag.
            _resizeColumn = -1;
            _startSelectionColumn = -1;
            Capture = false;
        }

        /// <summary>
        /// Selects every row of the columns from..to as one update.
        /// </summary>
        private void Select(int from, int to)
        {
            Presenter.BeginUpdate();
            // Rows 0 through RowsCount - 1 cover every row.
            Presenter.StartSelection = new CellLocation { Row = 0, Column = from };
            Presenter.EndSelection = new CellLocation { Row = Presenter.Manager.RowsCount - 1, Column = to };
            Presenter.EndUpdate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the pen is disposed; the presenter is not owned by this control.
                _linePen.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}

/*
 * Hosts a cell report in a WinForms control. The constructor creates a PresentControl that calls
 * back into this presenter, reads the screen DPI from it, and sets up GDI+ drawing through
 * GdiPlusRenderer. Paint events reach Render and RenderPager, with the sender control and its
 * PaintEventArgs passed as plain objects. OnClick and OnProcessKey turn mouse and key input into
 * current-cell changes, cursor moves and clipboard copies, which the base presenter handles. The
 * hosting control is optional; without it the PresentControl is never added to a parent and Update
 * does nothing.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using CellReport.Core;
using CellReport.Core.Contents;

namespace CellReport.Presenters.WinForms
{
    public class DisplayPresenter : BaseDisplayPresenter
    {
        /// <summary>
        /// Parent that receives the PresentControl. It may be null, and Update checks for that
        /// before refreshing.
        /// </summary>
        private Control _control;
        private PresentControl _presentControl;
        public PresentControl PresentControl
        {
            get { return _presentControl; }
        }

        /// <summary>
        /// The base constructor receives manager before the null check here runs. The DPI and the
        /// pixel unit are set before ProcessFit is called, and the renderer is assigned only after
        /// that.
        /// </summary>
        public DisplayPresenter(CellManager manager, Control control, string defaultPrinterName = null)
            : base(manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            // Make the PresentControl
            _presentControl = new PresentControl(this) { Dock = DockStyle.Fill, DefaultPrinterName = defaultPrinterName };
            _control = control;
            using (var graphic = _presentControl.CreateGraphics())
            {
                DeviceDpiX = graphic.DpiX;
                DeviceDpiY = graphic.DpiY;
                CurrentUnit = CellReport.Core.GraphicsUnit.Pixel;
            }
            ProcessFit();
            Renderer = new GdiPlusRenderer();

            if (control != null)
            {
                _control.Controls.Add(_presentControl);
            }
        }

        protected override void  SetClip(object context, CellReport.Core.Rectangle clip)  
        {
            (context as Graphics).SetClip(clip.ToRectangleF());
        }
         
        /// <summary>
        /// Draws in layers on one Graphics: frozen cells within the full bounds, then scrolled
        /// cells clipped to the non-frozen area, then the current cell, then the selection.
        /// BeginRender and EndRender bracket the whole pass.
        /// </summary>
        public override void Render(object sender, object context)
        {
            var paintEventArg = context as PaintEventArgs;
            BeginRender();
            paintEventArg.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Kept so the original clip can be restored before drawing parts that must cross the
            // frozen boundary.
            var rawClip = paintEventArg.Graphics.ClipBounds;
            var clip = (sender as Control).Bounds.ToCellRecttangle();

            RenderFrozenCells(paintEventArg.Graphics, clip);

            // The non-frozen area starts at the offset of the first non-frozen column and row. For
            // example, with left 80 and top 40 in a 500 by 300 control, the clip is (80, 40, 420,
            // 260), so scrolled cells cannot paint over the frozen ones.
            var left = GetLeftOffset(LeftNoFrozenColumn);
            var top = GetTopOffset(TopNoFrozenRow);
            var noFrozenBound = new System.Drawing.RectangleF(left, top, clip.Right - left, clip.Bottom - top);
            paintEventArg.Graphics.SetClip(noFrozenBound);


            RenderCellsRange(paintEventArg.Graphics, clip, TopNoFrozenRow, Manager.RowsCount, LeftNoFrozenColumn, Manager.ColumnsCount);
            // A current cell inside the frozen area would be hidden by the non-frozen clip, so the
            // clip is restored first. Otherwise the marker is drawn under that clip, so it stays
            // out of the frozen area.
            if (IsCurreCellInFrozen())
            {
                paintEventArg.Graphics.SetClip(rawClip);
                RenderCurrentCell(paintEventArg.Graphics, clip);
            }
            else
            {
                RenderCurrentCell(paintEventArg.Graphics, clip);
                paintEventArg.Graphics.SetClip(rawClip);
            }
            RenderSelection(paintEventArg.Graphics);
            EndRender();
        }

        public override void RenderPager(object sender, object context, CellReport.Core.Pager pager)
        {
            var control = sender as Control;
            var paintEventArg = context as PaintEventArgs;
            paintEventArg.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Renderer.RenderPager(paintEventArg.Graphics, pager, control.Bounds.ToCellRecttangle(), Scale);
        }



        /// <summary>
        /// Only mouse clicks move the current cell; the device point is mapped to a cell location.
        /// </summary>
        protected override void OnClick(Object sender, System.EventArgs e)
        {
            if (e is MouseEventArgs)
            {
                var evt = (MouseEventArgs)e;
                var newCellLocation = GetCellByDevicePoint(evt.X, evt.Y, false);
                CurrentCell = newCellLocation;
            }
        }

        /// <summary>
        /// Returns true when the key was handled. Plain keys move the cursor, Ctrl+Home and
        /// Ctrl+End jump to the first or last row, and every other key or modifier combination
        /// returns false. The cast expects e to be a KeyEventArgs.
        /// </summary>
        protected override bool OnProcessKey(Object sender, System.EventArgs e)
        {
            var evt = (KeyEventArgs)e;
            if (!evt.Alt && !evt.Control && !evt.Shift)
            {
                switch (evt.KeyCode)
                {
                    case Keys.Up:
                        MoveCursorUp();
                        return true;
                    case Keys.Down:
                        MoveCursorDown();
                        return true;
                    case Keys.Left:
                        MoveCursorLeft();
                        return true;
                    case Keys.Right:
                        MoveCursotRight();
                        return true;
                    case Keys.PageUp:
                        MovePageUp();
                        return true;
                    case Keys.PageDown:
                        MovePageDown();
                        return true;
                    case Keys.Home:
                        MoveToFirstColumn();
                        return true;
                    case Keys.End:
                        MoveToLastColumn();
                        return true;
                }
            }
            if (!evt.Alt && evt.Control && !evt.Shift)
            {
                switch (evt.KeyCode)
                {
                    case Keys.Home:
                        MoveToFirstRow();
                        return true;
                    case Keys.End:
                        MoveToLastRow();
                        return true;
                    case Keys.Insert:
                    case Keys.C:
                        // Design mode copies the current cell, otherwise the selection. A byte
                        // array result is read as encoded image data and placed on the clipboard
                        // as an image; any other object goes on as is. True is returned even when
                        // nothing was copied.
                        var obj = CellManager.IsDesignMode ? GetCurrentForClipBoard() : GetSelectionForClipboard();
                        if (obj != null)
                        {
                            if (obj is byte[])
                            {
                                Clipboard.SetImage(System.Drawing.Image.FromStream(new MemoryStream((byte[])obj)));
                            }
                            else
                            {
                                Clipboard.SetDataObject(obj);
                            }
                        }
                        return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Refresh is skipped while the base presenter is in update mode.
        /// </summary>
        public override void Update()
        {
            if (_control != null && !IsInUpdateMode())
            {
                _presentControl.Update(true);
            }

        }
        public Control Control
        {
            get { return _control; }
            protected set { _control = value; }
        }
        /// <summary>
        /// Measuring is delegated to the static GdiPlusRenderer.GetTextSize, so no live Graphics of
        /// this control is needed.
        /// </summary>
        protected override CellReport.Core.Size GetTextSize(CellReport.Core.Rectangle rect, String text, String fontFamily, float fontSize, CellReport.Core.FontStyle fontStyle)
        {
            return GdiPlusRenderer.GetTextSize(rect, text, fontFamily, fontSize, fontStyle);
        }

        /// <summary>
        /// The host area is the PresentControl's paint panel, not the outer control.
        /// </summary>
        protected override CellReport.Core.Rectangle GetHostBounds()
        {
            return _presentControl.GetPaintPanelBounds().ToRecttangle();
        }
    }
}

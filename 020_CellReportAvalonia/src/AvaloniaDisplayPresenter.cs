/*
 * Draws a cell report onto a SkiaSharp canvas hosted in an Avalonia control, and turns pointer and
 * key input into cursor moves and clipboard copies. Render first clears the clip flag and draws
 * the frozen cells. It then clips to the scrolling area and draws the remaining cells, the current
 * cell and the selection. SetClip and ResetClipState share _replaceClipActive, so each Save made
 * for a clip is undone by one Restore before a new clip or the selection is drawn.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using CellReport.Core;
using CellReport.Presenters;
using CellReport.Presenters.Skia;
using SkiaSharp;

namespace CellReport.Avalonia
{
    /// <summary>
    /// Экранный рендер для Avalonia. Геометрия и правила строятся из <see cref="BaseDisplayPresenter"/>,
    /// растеризация выполняется через <see cref="AvaloniaRenderer"/> (<see cref="SkiaReportRenderer"/>).
    /// </summary>
    public class AvaloniaDisplayPresenter : BaseDisplayPresenter
    {
        /// <summary>
        /// Control that Update asks to repaint.
        /// </summary>
        private readonly PresentControl _presentControl;
        /// <summary>
        /// Control whose bounds serve as the host bounds and whose top-level window supplies the
        /// clipboard.
        /// </summary>
        private readonly CellControl _cellControl;
        /// <summary>
        /// True while a Save made by SetClip is still on the canvas stack and has not yet been
        /// restored.
        /// </summary>
        private bool _replaceClipActive;

        public AvaloniaDisplayPresenter(CellManager manager, PresentControl presentControl, CellControl cellControl)
            : base(manager)
        {
            _presentControl = presentControl ?? throw new ArgumentNullException(nameof(presentControl));
            _cellControl = cellControl ?? throw new ArgumentNullException(nameof(cellControl));
            Renderer = new AvaloniaRenderer();
            // Screen drawing uses a fixed 96 DPI on both axes.
            DeviceDpiX = 96f;
            DeviceDpiY = 96f;
            CurrentUnit = (GraphicsUnit)byte.MaxValue;
            ProcessFit();
        }

        /// <summary>
        /// Инверсия цветов отрисовки отчёта без изменения данных отчёта.
        /// </summary>
        public bool InvertColors
        {
            // Reads as false when the renderer is not a SkiaReportRenderer.
            get => Renderer is SkiaReportRenderer skia && skia.InvertColors;
            set
            {
                var skia = Renderer as SkiaReportRenderer;
                // Repaints only when the value actually changes; with a non-Skia renderer the
                // setter does nothing.
                if (skia != null && skia.InvertColors != value)
                {
                    skia.InvertColors = value;
                    Update();
                }
            }
        }

        protected override void SetClip(object? context, Rectangle clip)
        {
            // Only SKCanvas contexts are clipped; any other context is ignored.
            switch (context)
            {
                case SKCanvas nativeCanvas:
                    // Restoring the previous Save first lets the new clip replace the old one;
                    // without it, ClipRect with Intersect would shrink the area to the overlap of
                    // both rectangles.
                    if (_replaceClipActive)
                    {
                        nativeCanvas.Restore();
                        _replaceClipActive = false;
                    }

                    // Saving before clipping lets a single Restore undo exactly this clip.
                    nativeCanvas.Save();
                    _replaceClipActive = true;
                    nativeCanvas.ClipRect(clip.ToRect(), SKClipOperation.Intersect, false);
                    break;
            }
        }

        /// <summary>
        /// Undoes the clip left by SetClip, if any; because the flag is cleared, a second call does
        /// nothing.
        /// </summary>
        private void ResetClipState(SKCanvas canvas)
        {
            if (_replaceClipActive)
            {
                canvas.Restore();
                _replaceClipActive = false;
            }
        }

        protected override Size GetTextSize(Rectangle rect, string text, string fontFamily, float fontSize, FontStyle fontStyle)
        {
            return AvaloniaRenderer.GetTextSize(rect, text, fontFamily, fontSize, fontStyle);
        }

        protected override Rectangle GetHostBounds()
        {
            return _cellControl.Bounds.ToRecttangle();
        }

        public override void Update()
        {
            // While the base class is in update mode no repaint is requested.
            if (!IsInUpdateMode())
            {
                _presentControl.Update();
            }
        }

        protected override void OnClick(object sender, EventArgs e)
        {
            if (e is PointerPressedEventArgs pointerArgs && sender is Control control)
            {
                // Position is taken relative to the control that raised the event and converted to
                // float for the device-point lookup.
                var p = pointerArgs.GetPosition(control);
                CurrentCell = GetCellByDevicePoint(Convert.ToSingle(p.X), Convert.ToSingle(p.Y), false);
            }
        }

        protected override bool OnProcessKey(object sender, EventArgs e)
        {
            if (e is not KeyEventArgs keyArgs)
            {
                return false;
            }

            var key = keyArgs.Key;
            var mod = keyArgs.KeyModifiers;

            // Keys are matched only against an exact modifier set, so Shift+Up, for example, falls
            // through and returns false.
            if (mod == KeyModifiers.None)
            {
                switch (key)
                {
                    case Key.Up:
                        MoveCursorUp();
                        return true;
                    case Key.Down:
                        MoveCursorDown();
                        return true;
                    case Key.Left:
                        MoveCursorLeft();
                        return true;
                    case Key.Right:
                        MoveCursotRight();
                        return true;
                    case Key.PageUp:
                        MovePageUp();
                        return true;
                    case Key.PageDown:
                        MovePageDown();
                        return true;
                    case Key.Home:
                        MoveToFirstColumn();
                        return true;
                    case Key.End:
                        MoveToLastColumn();
                        return true;
                }
            }
            else if (mod == KeyModifiers.Control)
            {
                switch (key)
                {
                    case Key.Home:
                        MoveToFirstRow();
                        return true;
                    case Key.End:
                        MoveToLastRow();
                        return true;
                    case Key.Insert:
                    case Key.C:
                        CopySelectionToClipboard();
                        return true;
                }
            }

            // False tells the caller that the key was not consumed.
            return false;
        }

        internal void CopySelectionToClipboard()
        {
            // Design mode copies the current cell, otherwise the selection; null means there is
            // nothing to copy.
            var data = CellManager.IsDesignMode ? GetCurrentForClipBoard() : GetSelectionForClipboard();
            if (data is null)
            {
                return;
            }

            // The copy runs asynchronously and may finish after this method returns.
            _ = CopyToClipboardAsync(_cellControl, data);
        }

        private static async Task CopyToClipboardAsync(Control control, object data)
        {
            // There is no clipboard when the control is not attached to a top-level window.
            var clipboard = TopLevel.GetTopLevel(control)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            // Strings go to the clipboard as text and non-empty byte arrays are decoded as an
            // image; other types and empty arrays are ignored.
            switch (data)
            {
                case string text:
                    await clipboard.SetTextAsync(text);
                    break;
                case byte[] bytes when bytes.Length > 0:
                    using (var stream = new MemoryStream(bytes))
                    {
                        var bitmap = new Bitmap(stream);
                        await clipboard.SetBitmapAsync(bitmap);
                    }

                    break;
            }
        }

        /// <summary>
        /// Полная отрисовка экрана: закреплённые ячейки, затем незакреплённая область с отсечением,
        /// текущая ячейка и выделение.
        /// </summary>
        public override void Render(object? sender, object? context)
        {
            // Contexts that are not an SKCanvas draw nothing.
            if (context is not SKCanvas canvas)
            {
                return;
            }

            // A flag left over from an earlier frame must not trigger a Restore on this canvas.
            _replaceClipActive = false;

            BeginRender();

            if (sender is not Control control)
            {
                return;
            }

            var paintRect = control.Bounds.ToRecttangle();
            RenderFrozenCells(context, paintRect);

            // These offsets mark where the scrolling area starts; for frozen offsets 120 and 40 on
            // an 800x600 control, the clip becomes (120, 40, 680, 560).
            var noFrozenW = GetLeftOffset(LeftNoFrozenColumn);
            var noFrozenH = GetTopOffset(TopNoFrozenRow);

            var exteriorClip = new Rectangle(
                noFrozenW,
                noFrozenH,
                paintRect.Right - noFrozenW,
                paintRect.Bottom - noFrozenH);
            SetClip(context, exteriorClip);

            // Draws from the first non-frozen row and column through the manager's last row and
            // column.
            RenderCellsRange(context, paintRect, TopNoFrozenRow, Manager.RowsCount, LeftNoFrozenColumn, Manager.ColumnsCount);

            // A current cell in the frozen area is drawn after the clip is reset, so the scroll
            // clip does not cut it off. Otherwise it is drawn inside the clip, so it cannot
            // overlap the frozen cells.
            if (IsCurreCellInFrozen())
            {
                ResetClipState(canvas);
                RenderCurrentCell(context, paintRect);
            }
            else
            {
                RenderCurrentCell(context, paintRect);
                ResetClipState(canvas);
            }

            // The selection is drawn with no clip active.
            RenderSelection(context);
            EndRender();
        }
    }
}

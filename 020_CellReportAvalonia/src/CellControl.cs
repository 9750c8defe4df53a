/*
 * Grid surface control that paints the report through a cached custom draw operation and turns
 * input into presenter changes. A left drag selects a cell range, with a 100 ms timer that keeps
 * scrolling while the pointer is outside the control. The mouse wheel scrolls rows, Ctrl plus
 * wheel zooms, and a middle-button drag pans. Two pointers pinch to zoom and pan, and a short
 * two-finger tap resets the scale to 1. Pointer ids and positions, the gesture baselines and the
 * sub-row pan remainders are shared across the pointer handlers. All pointer and wheel handling
 * stops early while Presenter is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Styling;
using Avalonia.Skia;
using Avalonia.Threading;

namespace CellReport.Avalonia
{
    public class CellControl : Control
    {
        /// <summary>
        /// Auto inverts presenter colors only when the actual theme variant is Dark, while Always
        /// and Never force the choice.
        /// </summary>
        public static readonly StyledProperty<ContentInversionMode> InvertContentModeProperty =
            AvaloniaProperty.Register<CellControl, ContentInversionMode>(
                nameof(InvertContentMode), ContentInversionMode.Auto);

        /// <summary>
        /// Runs only during a left-drag selection; it is started on press and stopped in
        /// CancelSelection.
        /// </summary>
        private readonly DispatcherTimer _autoScrollTimer;

        /// <summary>
        /// Maps each pressed pointer id to its last position. A second entry starts the multi-touch
        /// gesture, and a middle-button press is recorded here too.
        /// </summary>
        private readonly Dictionary<int, Point> _activePointers = new Dictionary<int, Point>();
        /// <summary>
        /// Last position during a left drag, read by the auto-scroll tick; it is null when no drag
        /// is in progress.
        /// </summary>
        private Point? _lastPointerPosition;
        private bool _multiTouchGestureActive;
        private double _pinchStartDistance;
        private float _pinchStartScale;
        private Point _lastPanCenter;
        /// <summary>
        /// Pixel offsets from panning that have not yet added up to a whole column or row.
        /// </summary>
        private float _gestureShiftX;
        private float _gestureShiftY;
        /// <summary>
        /// Press time and largest movement of the two-finger gesture, used to tell a tap from a
        /// pinch or pan.
        /// </summary>
        private DateTime _twoFingerPressTime;
        private double _twoFingerMaxMove;
        private bool _middleButtonPanActive;
        private Point _middleButtonLastPosition;

        private CustomDrawOp? _cachedDrawOp;
        private Rect _lastDrawBounds;

        private AvaloniaDisplayPresenter? _presenter;
        public AvaloniaDisplayPresenter? Presenter
        {
            get => _presenter;
            set
            {
                _presenter = value;
                // The cached draw operation holds the presenter it was made with, so a new
                // presenter gets a new one.
                _cachedDrawOp = null;
                ApplyInversionToPresenter();
            }
        }

        public ContentInversionMode InvertContentMode
        {
            get => GetValue(InvertContentModeProperty);
            set => SetValue(InvertContentModeProperty, value);
        }

        /// <summary>
        /// Changing InvertContentMode triggers a redraw.
        /// </summary>
        static CellControl()
        {
            AffectsRender<CellControl>(InvertContentModeProperty);
        }

        /// <summary>
        /// Focusable lets key events reach OnKeyDown, and ClipToBounds keeps drawing inside the
        /// control.
        /// </summary>
        public CellControl()
        {
            ClipToBounds = true;
            Focusable = true;
            ActualThemeVariantChanged += OnActualThemeVariantChanged;

            _autoScrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _autoScrollTimer.Tick += OnAutoScrollTick;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == InvertContentModeProperty)
            {
                ApplyInversionToPresenter();
            }
        }

        private void OnActualThemeVariantChanged(object? sender, EventArgs e)
        {
            ApplyInversionToPresenter();
        }

        /// <summary>
        /// Called when the presenter is set, the mode changes or the theme variant changes.
        /// </summary>
        private void ApplyInversionToPresenter()
        {
            if (_presenter == null) return;

            bool shouldInvert;
            switch (InvertContentMode)
            {
                case ContentInversionMode.Always:
                    shouldInvert = true;
                    break;
                case ContentInversionMode.Never:
                    shouldInvert = false;
                    break;
                default:
                    shouldInvert = ActualThemeVariant == ThemeVariant.Dark;
                    break;
            }

            _presenter.InvertColors = shouldInvert;
        }

        public override void Render(DrawingContext context)
        {
            // Заливаем фон цветом из темы
            Color parColor = Colors.White;
            if (this.TryFindResource("CellReport.Grid.Background", ActualThemeVariant, out var parObj) &&
                parObj is ISolidColorBrush parBrush)
                parColor = parBrush.Color;

            context.FillRectangle(new SolidColorBrush(parColor), new Rect(0, 0, Bounds.Width, Bounds.Height));

            var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);

            // The draw operation is rebuilt when the size or the presenter changes; a changed
            // background color alone keeps the cached one.
            if (_cachedDrawOp == null || _lastDrawBounds != rect)
            {
                // The background color is passed in so the draw operation can paint with the same
                // color.
                _cachedDrawOp = new CustomDrawOp(rect, this, Presenter, parColor.ToSKColor());
                _lastDrawBounds = rect;
            }

            context.Custom(_cachedDrawOp);
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (Presenter == null) return;

            // Ctrl plus wheel multiplies the scale by 1.1 or 0.9, clamped to 0.25–5. For example,
            // 1 goes to 1.1, and 4.8 would give 5.28 and stays at 5. Without Ctrl, the rounded
            // delta is subtracted from TopRow, so a delta of 1 scrolls up one row and a delta of
            // 0.4 rounds to 0 but is still marked handled.
            var delta = e.Delta.Y;
            if (Math.Abs(delta) < double.Epsilon)
                return;

            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                float factor = delta > 0 ? 1.1f : 0.9f;
                Presenter.Scale = Math.Clamp(Presenter.Scale * factor, 0.25f, 5f);
                Presenter.Update();
                e.Handled = true;
                return;
            }

            int rows = (int)Math.Round(delta);
            Presenter.TopRow -= rows;
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Делегируем клавиши в Presenter
            if (Presenter != null && Presenter.RaiseProcessKey(this, e))
            {
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (Presenter == null) return;

            var props = e.GetCurrentPoint(this).Properties;
            var position = e.GetPosition(this);

            // Recorded before any button check, so the count below already includes this pointer.
            _activePointers[e.Pointer.Id] = position;

            // The middle button is tested before the pointer count, so a middle press never starts
            // the two-finger gesture.
            if (props.IsMiddleButtonPressed)
            {
                _middleButtonPanActive = true;
                _middleButtonLastPosition = position;
                _gestureShiftX = 0f;
                _gestureShiftY = 0f;
                e.Pointer.Capture(this);
                Focus();
                CancelSelection();
                e.Handled = true;
                return;
            }

            if (_activePointers.Count == 2)
            {
                BeginMultiTouchGesture();
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }

            if (!props.IsLeftButtonPressed) return;

            e.Pointer.Capture(this);
            Focus();

            float x = Convert.ToSingle(position.X);
            float y = Convert.ToSingle(position.Y);
            _lastPointerPosition = position;

            // A double click starts no selection; it releases capture and ends any drag before
            // raising the event.
            if (e.ClickCount == 2)
            {
                CancelSelection();
                e.Pointer.Capture(null);
                Presenter.RaiseDblClick(this, e, x, y);
                return;
            }

            // The anchor is the cell under the press, and EndSelection follows in OnPointerMoved
            // and the auto-scroll tick.
            Presenter.RaiseClick(this, e, x, y);
            Presenter.StartSelection = Presenter.GetCellByDevicePoint(x, y, false);
            Presenter.IsSelectionMode = true;
            _autoScrollTimer.Start();
            Presenter.Update();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (Presenter == null) return;

            // Read before the pointer is removed, so lifting one of two fingers still counts as
            // part of the gesture.
            bool wasMultiTouch = _activePointers.Count >= 2;
            _activePointers.Remove(e.Pointer.Id);

            if (e.InitialPressMouseButton == MouseButton.Middle && _middleButtonPanActive)
            {
                _middleButtonPanActive = false;
                e.Pointer.Capture(null);
                e.Handled = true;
                return;
            }

            if (wasMultiTouch)
            {
                // Gesture state is reset only once fewer than two pointers remain. A tap needs
                // under 12 px of movement and under 350 ms since the second finger went down.
                if (_activePointers.Count < 2)
                {
                    // Short two-finger tap resets the scale
                    if (_twoFingerMaxMove < 12)
                    {
                        var pressDuration = (DateTime.UtcNow - _twoFingerPressTime).TotalMilliseconds;
                        if (pressDuration < 350)
                        {
                            Presenter.Scale = 1;
                            Presenter.Update();
                        }
                    }

                    _multiTouchGestureActive = false;
                    _pinchStartDistance = 0;
                    _gestureShiftX = 0f;
                    _gestureShiftY = 0f;
                }

                e.Pointer.Capture(null);
                e.Handled = true;
                return;
            }

            if (e.InitialPressMouseButton != MouseButton.Left) return;

            // A press and release on one cell, or a drag that never set an end, leaves no
            // selection. A real range stays selected after CancelSelection ends the drag mode.
            if (Presenter.StartSelection.Equals(Presenter.EndSelection))
            {
                Presenter.ClearSelection();
            }
            else if (Presenter.EndSelection.Equals(Core.CellLocation.None))
            {
                Presenter.ClearSelection();
            }

            CancelSelection();
            e.Pointer.Capture(null);
            Presenter.Update();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (Presenter == null) return;

            var position = e.GetPosition(this);

            // Only pointers already pressed are updated, so plain mouse hovering adds no entries.
            if (_activePointers.ContainsKey(e.Pointer.Id))
                _activePointers[e.Pointer.Id] = position;

            if (_middleButtonPanActive && e.GetCurrentPoint(this).Properties.IsMiddleButtonPressed)
            {
                ApplyPan(
                    Convert.ToSingle(position.X - _middleButtonLastPosition.X),
                    Convert.ToSingle(position.Y - _middleButtonLastPosition.Y));

                _middleButtonLastPosition = position;
                e.Handled = true;
                return;
            }

            if (_multiTouchGestureActive && _activePointers.Count >= 2)
            {
                UpdateMultiTouchGesture();
                e.Handled = true;
                return;
            }

            if (!Presenter.IsSelectionMode || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // Kept so the auto-scroll timer can keep extending the selection while the pointer
            // rests outside the control.
            _lastPointerPosition = position;
            Presenter.EndSelection = Presenter.GetCellByDevicePoint(
                Convert.ToSingle(position.X),
                Convert.ToSingle(position.Y), false);
            Presenter.Update();
        }

        /// <summary>
        /// Presenter is known to be non-null here, because it is only called from OnPointerPressed
        /// after that check. It ends any drag selection and stores the baseline distance, scale and
        /// center that UpdateMultiTouchGesture measures against.
        /// </summary>
        private void BeginMultiTouchGesture()
        {
            CancelSelection();

            var points = _activePointers.Values.ToArray();
            if (points.Length < 2) return;

            _multiTouchGestureActive = true;
            _pinchStartDistance = GetDistance(points[0], points[1]);
            _pinchStartScale = Presenter!.Scale;
            _lastPanCenter = GetCenter(points[0], points[1]);
            _gestureShiftX = 0f;
            _gestureShiftY = 0f;
            _twoFingerPressTime = DateTime.UtcNow;
            _twoFingerMaxMove = 0;
        }

        /// <summary>
        /// Pinch scale is the start scale plus the distance change divided by 200, clamped to
        /// 0.25–5. Fingers spreading from 100 to 300 px at a start scale of 1 give a scale of 2.
        /// </summary>
        private void UpdateMultiTouchGesture()
        {
            if (Presenter == null) return;

            var points = _activePointers.Values.ToArray();
            if (points.Length < 2) return;

            var currentDistance = GetDistance(points[0], points[1]);
            var currentCenter = GetCenter(points[0], points[1]);
            // A change of finger distance counts as movement too, so a quick pinch is not a tap.
            _twoFingerMaxMove = Math.Max(_twoFingerMaxMove, Math.Max(GetDistance(currentCenter, _lastPanCenter), Math.Abs(currentDistance - _pinchStartDistance)));

            // Zooming is skipped when the fingers started 10 px or less apart.
            if (_pinchStartDistance > 10.0)
            {
                var delta = currentDistance - _pinchStartDistance;
                Presenter.Scale = Math.Clamp(_pinchStartScale + (float)(delta / 200.0), 0.25f, 5f);
            }

            ApplyPan(
                Convert.ToSingle(currentCenter.X - _lastPanCenter.X),
                Convert.ToSingle(currentCenter.Y - _lastPanCenter.Y));

            _lastPanCenter = currentCenter;
        }

        /// <summary>
        /// Dragging down or right adds positive shift, which moves TopRow or LeftColumn back by one
        /// for each whole row height or column width. With 20 px rows and a 45 px shift, two rows
        /// are consumed and 5 px are kept for later moves. The loops stop once the index leaves the
        /// range 0 to count − 1.
        /// </summary>
        private void ApplyPan(float dx, float dy)
        {
            if (Presenter == null || (Math.Abs(dx) < float.Epsilon && Math.Abs(dy) < float.Epsilon))
                return;

            _gestureShiftY += dy;
            var nextTopRow = Presenter.TopRow;
            while (nextTopRow >= 0 && nextTopRow < Presenter.Manager.RowsCount &&
                   Math.Abs(_gestureShiftY) > Presenter.GetRowHeight(nextTopRow))
            {
                var step = _gestureShiftY > 0 ? 1 : -1;
                _gestureShiftY -= Convert.ToInt32(Presenter.GetRowHeight(nextTopRow)) * step;
                nextTopRow -= step;
            }

            Presenter.TopRow = nextTopRow;

            _gestureShiftX += dx;
            var nextLeftColumn = Presenter.LeftColumn;
            while (nextLeftColumn >= 0 && nextLeftColumn < Presenter.Manager.ColumnsCount &&
                   Math.Abs(_gestureShiftX) > Presenter.GetColumnWidth(nextLeftColumn))
            {
                var step = _gestureShiftX > 0 ? 1 : -1;
                _gestureShiftX -= Convert.ToInt32(Presenter.GetColumnWidth(nextLeftColumn)) * step;
                nextLeftColumn -= step;
            }

            Presenter.LeftColumn = nextLeftColumn;
            Presenter.Update();
        }

        /// <summary>
        /// Ends drag mode and auto-scroll without clearing the current selection range.
        /// </summary>
        private void CancelSelection()
        {
            if (Presenter == null) return;

            Presenter.IsSelectionMode = false;
            _lastPointerPosition = null;
            _autoScrollTimer.Stop();
        }

        private static double GetDistance(Point a, Point b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static Point GetCenter(Point a, Point b) => new Point((a.X + b.X) / 2d, (a.Y + b.Y) / 2d);

        /// <summary>
        /// While the last drag point lies outside the control, each tick scrolls one row and/or one
        /// column toward it, which is about ten per second. For example, a point 30 px below the
        /// bottom increments TopRow on every tick. The selection end is then recomputed from that
        /// same point, so the range grows even while the pointer is still.
        /// </summary>
        private void OnAutoScrollTick(object? sender, EventArgs e)
        {
            if (Presenter == null || !_lastPointerPosition.HasValue ||
                Bounds.Width <= 0 || Bounds.Height <= 0)
                return;

            var position = _lastPointerPosition.Value;
            bool scrolled = false;

            if (position.Y > Bounds.Height)
            {
                Presenter.TopRow++;
                scrolled = true;
            }
            else if (position.Y < 0)
            {
                Presenter.TopRow--;
                scrolled = true;
            }

            if (position.X > Bounds.Width)
            {
                Presenter.LeftColumn++;
                scrolled = true;
            }
            else if (position.X < 0)
            {
                Presenter.LeftColumn--;
                scrolled = true;
            }

            if (!scrolled) return;

            Presenter.EndSelection = Presenter.GetCellByDevicePoint(
                Convert.ToSingle(position.X),
                Convert.ToSingle(position.Y), false);
            Presenter.Update();
        }
    }
}

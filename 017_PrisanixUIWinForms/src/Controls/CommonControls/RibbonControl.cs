/*
 * Builds a ribbon for the current user from interface descriptions: each one contributes tabs and
 * panels, application (orb) menu entries and quick access buttons. It also maps keyboard shortcuts
 * to the same actions. The constructor and RebuildRibbon run the same sequence: LoadInterfaces
 * fills _interfaces and the Minimized state, then the Init methods build the UI and add to the
 * shared _shortcuts table. TryProcessShortcut reads that table from both the host form's KeyDown
 * and an application-wide message filter. Two extra buttons, about and minimize, are not placed in
 * any panel: the control positions them in OnPaint and drives their hover and press state from its
 * own mouse overrides. Several non-public members of the ribbon library are reached through
 * reflection, and each such call does nothing when the member is not found.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Properties;
using Prisanix.Users;
using Prisanix.UI.Abstractions.Settings;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    using Resources = Prisanix.UI.WinForms.Controls.Properties.Resources;
    /// <summary>
    /// Sealed Ribbon subclass that also computes the heights the main form uses for layout and
    /// keeps the collapsed state in LocalUserParameter.
    /// </summary>
    public sealed class RibbonControl : Ribbon
    {
        #region Fields

        /// <summary>
        /// Replaced by every LoadInterfaces call and read by IsRibbonInvisible, which dereferences
        /// it, so it must be loaded before anything that checks visibility, Dispose included.
        /// </summary>
        private List<Interface> _interfaces;

        /// <summary>
        /// Form returned by FindForm at the last parent change; its KeyDown is hooked and the
        /// message filter compares it with Form.ActiveForm.
        /// </summary>
        private Form _hostForm;
        /// <summary>
        /// Registered application-wide with Application.AddMessageFilter and removed in
        /// DetachHostForm, so at most one filter from this control is active at a time.
        /// </summary>
        private ShortcutMessageFilter _shortcutFilter;
        /// <summary>
        /// Set while a shortcut action runs; TryProcessShortcut returns false for every key during
        /// that time, so a key message handled inside the action cannot start a second shortcut.
        /// </summary>
        private bool _shortcutBusy;
        /// <summary>
        /// Lets ConfigureOrbDropDown attach the Showed handler only once, even though RebuildRibbon
        /// calls it again after a user change.
        /// </summary>
        private bool _orbDropDownConfigured;
        /// <summary>
        /// Created on the first AddAboutButton call with a non-null handler; it stays null for the
        /// whole lifetime if AddAboutButton is never called.
        /// </summary>
        private RibbonButton _aboutRibbonButton;
        /// <summary>
        /// The caller's handler; AboutRibbonButtonOnClick forwards to it, so replacing it through
        /// AddAboutButton changes the click target without rebuilding the button.
        /// </summary>
        private EventHandler _aboutClickHandler;
        /// <summary>
        /// True from a mouse-down inside the about button until the next mouse-up or mouse-leave;
        /// while set, OnMouseUp consumes the release even if it happens outside the button.
        /// </summary>
        private bool _aboutButtonPressed;
        /// <summary>
        /// Exists only while the ribbon has items; EnsureMinimizeRibbonButton disposes it and sets
        /// it back to null otherwise.
        /// </summary>
        private RibbonButton _minimizeRibbonButton;
        /// <summary>
        /// Same press-tracking flag as _aboutButtonPressed, for the minimize button.
        /// </summary>
        private bool _minimizeButtonPressed;
        private const int OrbMenuIconSize = 16;
        /// <summary>
        /// Unscaled minimum height of one application menu row; DpiHelper.TranslateHeight turns it
        /// into pixels in AdjustOrbDropDownLayout and MeasureOrbMenuItemHeight.
        /// </summary>
        private const int OrbMenuItemDesignHeight = 32;

        /// <summary>
        /// Design size of the large ribbon button glyph.
        /// </summary>
        private const int RibbonLargeIconSize = 32;

        /// <summary>
        /// Design size of the small ribbon button glyph.
        /// </summary>
        private const int RibbonSmallIconSize = 16;

        /// <summary>
        /// Non-public RibbonItem.SetOwner, looked up once; when it is absent the ?.Invoke calls
        /// below are skipped and the custom buttons get no owner.
        /// </summary>
        private static readonly MethodInfo SetRibbonItemOwnerMethod =
            typeof(RibbonItem).GetMethod("SetOwner", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Backing field of the height the ribbon uses when it is expanded; filled in by CacheExpandedHeight.
        /// </summary>
        private static readonly FieldInfo ExpandedHeightField =
            typeof(Ribbon).GetField("_expandedHeight", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Non-public constructor taking (Graphics, RibbonElementSizeMode);
        /// CreateMeasureSizeEventArgs must pass its arguments in exactly that order.
        /// </summary>
        private static readonly ConstructorInfo MeasureSizeEventArgsConstructor =
            typeof(RibbonElementMeasureSizeEventArgs).GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new[] { typeof(Graphics), typeof(RibbonElementSizeMode) },
                null);

        /// <summary>
        /// Non-public constructor taking (Rectangle, Graphics, RibbonElementSizeMode), used to
        /// paint the custom buttons outside any panel.
        /// </summary>
        private static readonly ConstructorInfo PaintEventArgsConstructor =
            typeof(RibbonElementPaintEventArgs).GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new[] { typeof(Rectangle), typeof(Graphics), typeof(RibbonElementSizeMode) },
                null);
        #endregion

        /// <summary>
        /// LoadInterfaces must run before the Init methods because they all read _interfaces.
        /// EnsureMinimizeRibbonButton must also come after it, since it checks IsRibbonInvisible.
        /// ExpandedChanged is subscribed last, so the Expanded assignments made during construction
        /// do not trigger a main form layout.
        /// </summary>
        public RibbonControl()
        {
            Name = "ribbonControl";

            CaptionBarVisible = false;
            OrbVisible = true;
            OrbStyle = RibbonOrbStyle.Office_2013;

            ThemeColor = RibbonTheme.Blue;

            // The renderer is bound to this instance, so it is created after the base constructor
            // and before any content is added.
            Renderer = new Office2013OrbRenderer(this);
            // Rebuilds the current font with FontStyle.Regular, keeping its family, size and unit,
            // so any inherited style flags are dropped.
            Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular, Font.Unit);

            // For a user without ribbon items this forces Minimized to true and skips the saved
            // preference.
            LoadInterfaces();

            // Keep Expanded in line with the restored Minimized state.
            Expanded = !Minimized;

            // Adds the operation items first and then the fixed change user, tips and exit
            // entries, registering their shortcuts in _shortcuts.
            InitApplicationMenu();
            InitRibbon();
            InitQuickAccess();

            // Only the minimize button is created here; the about button waits for AddAboutButton
            // because it needs a click handler.
            EnsureMinimizeRibbonButton();
            ExpandedChanged += RibbonControlOnExpandedChanged;
        }

        /// <summary>
        /// True when the collapsed ribbon has been temporarily expanded.
        /// </summary>
        public bool IsMinimizedOverlayExpanded => Minimized && Expanded;

        /// <summary>
        /// Size.Empty means no maximum in WinForms, and the setter discards every value, so neither
        /// designers nor code can cap the ribbon's size.
        /// </summary>
        public override Size MaximumSize
        {
            get { return Size.Empty; }
            set { }
        }

        /// <summary>
        /// Any change to Expanded, whether from the overlay, the toggle or a rebuild, makes the
        /// main form lay out again; nothing happens when the main form is not a MainForm.
        /// </summary>
        private void RibbonControlOnExpandedChanged(object sender, EventArgs e)
        {
            if (ControlsHelper.MainForm is MainForm mainForm)
            {
                mainForm.ArrangeLayout();
            }
        }

        /// <summary>
        /// Only the temporary overlay (Minimized and Expanded both true) is closed; a ribbon that
        /// is pinned open is left as it is.
        /// </summary>
        public void CollapseMinimizedOverlay()
        {
            if (Minimized && Expanded)
            {
                Expanded = false;
            }
        }

        /// <summary>
        /// Stores the height from ComputeExpandedHeight into the base class's private
        /// expanded-height field. A width of zero or less, or a ribbon without items, leaves the
        /// field unchanged. Example: a minimized ribbon cached at width 1200 is first resized to
        /// 1200 by the scaled 200 inside ComputeExpandedHeight; the final step here sets Height
        /// back to MinimizedHeight. In any other state the size left by ComputeExpandedHeight stays
        /// until something else resizes the control.
        /// </summary>
        public void CacheExpandedHeight(int width)
        {
            if (width <= 0 || IsRibbonInvisible())
            {
                return;
            }

            var height = ComputeExpandedHeight(width);
            // ComputeExpandedHeight resizes the control as a side effect, which is why this is
            // only done on request and not while painting; a collapsed ribbon gets its strip back.
            ExpandedHeightField?.SetValue(this, height);
            if (Minimized && !Expanded)
            {
                Height = MinimizedHeight;
            }
        }

        /// <summary>
        /// Calling again replaces the handler and refreshes the tooltip text; a null handler leaves
        /// any existing button in place, but its clicks then do nothing.
        /// </summary>
        public void AddAboutButton(EventHandler clickHandler)
        {
            _aboutClickHandler = clickHandler;
            EnsureAboutRibbonButton();
        }

        /// <summary>
        /// Also called from RebuildRibbon, so after a user change the tooltip is read again from
        /// LocalHelper; the localized string falls back to "About" when null.
        /// </summary>
        private void EnsureAboutRibbonButton()
        {
            if (_aboutClickHandler == null)
            {
                return;
            }

            if (_aboutRibbonButton == null)
            {
                // One 16-unit scaled copy of the help icon serves as small, large and current
                // image, because the button is always drawn in Compact mode.
                var resourceImage = ScaleRibbonImage(Resources.help, RibbonSmallIconSize);
                _aboutRibbonButton = new RibbonButton
                {
                    Name = "aboutButton",
                    Style = RibbonButtonStyle.Normal,
                    MaxSizeMode = RibbonElementSizeMode.Compact,
                    MinSizeMode = RibbonElementSizeMode.Compact,
                    Text = string.Empty,
                    SmallImage = resourceImage,
                    LargeImage = resourceImage,
                    Image = resourceImage,
                    ToolTipTitle = LocalHelper.GetLocalString("#About/Title") ?? "About"
                };

                // Gives the button an owner without adding it to a tab or panel; OnPaint and the
                // mouse overrides measure, draw and hit-test it directly.
                SetRibbonItemOwnerMethod?.Invoke(_aboutRibbonButton, new object[] { this });
                // OnMouseUp raises OnClick on this button, which ends up here and then in the
                // stored handler.
                _aboutRibbonButton.Click += AboutRibbonButtonOnClick;
            }
            else
            {
                _aboutRibbonButton.ToolTipTitle = LocalHelper.GetLocalString("#About/Title") ?? "About";
            }
        }

        private void AboutRibbonButtonOnClick(object sender, EventArgs e)
        {
            _aboutClickHandler?.Invoke(sender, e);
        }

        private bool ShowMinimizeButton => !IsRibbonInvisible();

        /// <summary>
        /// After a user change to someone without ribbon items, the button is unsubscribed and
        /// disposed. Its bounds then stop being painted and hit-tested. Otherwise it is created
        /// once, and its glyph and tooltip are refreshed on every call.
        /// </summary>
        private void EnsureMinimizeRibbonButton()
        {
            if (!ShowMinimizeButton)
            {
                if (_minimizeRibbonButton != null)
                {
                    _minimizeRibbonButton.Click -= MinimizeRibbonButtonOnClick;
                    _minimizeRibbonButton.Dispose();
                    _minimizeRibbonButton = null;
                }

                return;
            }

            if (_minimizeRibbonButton == null)
            {
                _minimizeRibbonButton = new RibbonButton
                {
                    Name = "minimizeRibbonButton",
                    Style = RibbonButtonStyle.Normal,
                    MaxSizeMode = RibbonElementSizeMode.Compact,
                    MinSizeMode = RibbonElementSizeMode.Compact,
                    Text = string.Empty
                };

                SetRibbonItemOwnerMethod?.Invoke(_minimizeRibbonButton, new object[] { this });
                _minimizeRibbonButton.Click += MinimizeRibbonButtonOnClick;
            }

            UpdateMinimizeRibbonButtonAppearance();
        }

        /// <summary>
        /// Shows a chevron pointing up when the ribbon is expanded, because clicking
        /// collapses it, and a chevron pointing down when collapsed.
        /// </summary>
        private void UpdateMinimizeRibbonButtonAppearance()
        {
            // Can be reached before the button exists or after it was removed for a ribbon without
            // items.
            if (_minimizeRibbonButton == null)
            {
                return;
            }

            // The old glyph is kept so it can be disposed after the new one is assigned.
            // CreateChevronImage always returns a new bitmap, so each call releases the previous
            // one.
            var oldImage = _minimizeRibbonButton.Image;

            // The chevron describes what a click WILL do, not the current state: while the
            // ribbon is expanded the button collapses it (chevron up), and while collapsed
            // the button expands it (chevron down).
            var glyph = CreateChevronImage(!Minimized);

            _minimizeRibbonButton.SmallImage = glyph;
            _minimizeRibbonButton.LargeImage = glyph;
            _minimizeRibbonButton.Image = glyph;
            // The tooltip follows Minimized alone, not Expanded, so it still reads as expand while
            // the overlay is open; the literal text is used when no localized string exists.
            _minimizeRibbonButton.ToolTipTitle = Minimized
                ? (LocalHelper.GetLocalString("#Ribbon/Expand") ?? "Развернуть ленту")
                : (LocalHelper.GetLocalString("#Ribbon/Collapse") ?? "Свернуть ленту");

            // The ReferenceEquals check stops the image now assigned to the button from being
            // disposed.
            if (oldImage != null && !ReferenceEquals(oldImage, glyph))
            {
                oldImage.Dispose();
            }
        }

        /// <summary>
        /// Draws a simple chevron; toward the up direction when it would collapse the
        /// expanded ribbon, and toward the down direction otherwise.
        /// </summary>
        private static Image CreateChevronImage(bool pointingUp)
        {
            // Worked numbers at 16 pixels: middle 8, left 4.48, right 11.52, edge 6.4, tip 9.6,
            // pen width max(1.4, 1.6) = 1.6. Pointing up, the ends sit at y 9.6 and the apex at y
            // 6.4.
            var size = DpiHelper.TranslateWidth(16);
            var bitmap = new Bitmap(size, size);

            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A transparent background lets the glyph sit on whatever colour the renderer
                // paints behind the button.
                g.Clear(Color.Transparent);

                // The pen width scales with size / 10 but never drops below 1.4, so small sizes
                // still draw a visible stroke.
                using (var pen = new Pen(Color.FromArgb(70, 70, 70), Math.Max(1.4f, size / 10f)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;

                    var middle = size / 2f;
                    var left = size * 0.28f;
                    var right = size * 0.72f;
                    var edge = size * 0.4f;
                    var tip = size * 0.6f;

                    var points = pointingUp
                        ? new[]
                          {
                              new PointF(left, tip),
                              new PointF(middle, edge),
                              new PointF(right, tip)
                          }
                        : new[]
                          {
                              new PointF(left, edge),
                              new PointF(middle, tip),
                              new PointF(right, edge)
                          };

                    g.DrawLines(pen, points);
                }
            }

            // The caller owns the bitmap; UpdateMinimizeRibbonButtonAppearance disposes it when it
            // is replaced.
            return bitmap;
        }

        private void MinimizeRibbonButtonOnClick(object sender, EventArgs e)
        {
            ToggleRibbonMinimized();
        }

        /// <summary>
        /// Traces: pinned open (Minimized false, Expanded true) ends collapsed with both false.
        /// Collapsed (true, false) ends pinned open. With the overlay open (true, true), Expanded
        /// first drops, then the ribbon ends pinned open. A ribbon without items is never toggled.
        /// </summary>
        public void ToggleRibbonMinimized()
        {
            if (IsRibbonInvisible())
            {
                return;
            }

            // Close a temporarily expanded overlay before toggling.
            if (Minimized && Expanded)
            {
                // Each assignment to Expanded can raise ExpandedChanged and with it ArrangeLayout,
                // so several layouts may run during one toggle.
                Expanded = false;
            }

            if (!Minimized)
            {
                Expanded = false;
            }

            Minimized = !Minimized;
            Expanded = !Minimized;

            // Persist the collapsed state so the next launch keeps it.
            LocalUserParameter.Instance.RibbonMinimized = Minimized;
            UpdateMinimizeRibbonButtonAppearance();

            if (ControlsHelper.MainForm is MainForm mainForm)
            {
                mainForm.ArrangeLayout();
                // After collapsing, the expanded height is recomputed with the larger of the
                // form's client width and the ribbon width. CacheExpandedHeight then shrinks the
                // control back to MinimizedHeight.
                if (Minimized)
                {
                    CacheExpandedHeight(Math.Max(mainForm.ClientSize.Width, Width));
                }
            }

            Invalidate();
        }

        /// <summary>
        /// Places the button just left of the about button, with a scaled 4-pixel gap, or at the
        /// right inset when the about button has no bounds yet. OnPaint updates the about bounds
        /// first. Example with no DPI scaling: width 1000, 24-pixel buttons, the about button at x
        /// 970, so aboutRight is 966 and this button starts at 942.
        /// </summary>
        private void UpdateMinimizeRibbonButtonBounds(Graphics g)
        {
            if (_minimizeRibbonButton == null || !Visible)
            {
                return;
            }

            _minimizeRibbonButton.MeasureSize(this, CreateMeasureSizeEventArgs(g, RibbonElementSizeMode.Compact));
            var buttonSize = _minimizeRibbonButton.LastMeasuredSize;
            var rightInset = DpiHelper.TranslateWidth(6);
            var gap = DpiHelper.TranslateWidth(4);
            var aboutRight = Width - rightInset;

            if (_aboutRibbonButton != null && !_aboutRibbonButton.Bounds.IsEmpty)
            {
                aboutRight = _aboutRibbonButton.Bounds.Left - gap;
            }

            var buttonTop = DpiHelper.TranslateHeight(2);
            if (OrbVisible)
            {
                // Centers the button on the orb: orb height 30 and button height 22 give orb top +
                // 4. Math.Max keeps a taller button from rising above the orb's top.
                buttonTop = OrbBounds.Top + Math.Max(0, (OrbBounds.Height - buttonSize.Height) / 2);
            }

            _minimizeRibbonButton.SetBounds(new Rectangle(
                aboutRight - buttonSize.Width,
                buttonTop,
                buttonSize.Width,
                buttonSize.Height));
        }

        /// <summary>
        /// Bounds stay empty until the first paint, so no hit is reported before then.
        /// </summary>
        private bool IsMinimizeRibbonButtonHit(Point location)
        {
            return _minimizeRibbonButton != null && Visible && _minimizeRibbonButton.Bounds.Contains(location);
        }

        /// <summary>
        /// Repaints only the button's rectangle, not the whole ribbon, when its hover or press
        /// state changes.
        /// </summary>
        private void InvalidateMinimizeRibbonButton()
        {
            if (_minimizeRibbonButton != null && !_minimizeRibbonButton.Bounds.IsEmpty)
            {
                Invalidate(_minimizeRibbonButton.Bounds);
            }
        }

        /// <summary>
        /// Looks the method up by name on every call, without caching, and does nothing when no
        /// method of that name exists; callers pass "SetSelected" or "SetPressed".
        /// </summary>
        private static void SetRibbonItemState(RibbonItem item, string methodName, bool value)
        {
            var method = typeof(RibbonItem).GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            method?.Invoke(item, new object[] { value });
        }

        /// <summary>
        /// Builds event args through the non-public constructor so a button outside any panel can
        /// be measured with the given Graphics.
        /// </summary>
        private static RibbonElementMeasureSizeEventArgs CreateMeasureSizeEventArgs(
            Graphics g,
            RibbonElementSizeMode mode)
        {
            return (RibbonElementMeasureSizeEventArgs) MeasureSizeEventArgsConstructor.Invoke(
                new object[] { g, mode });
        }

        /// <summary>
        /// The clip passed in is the button's own bounds, so painting is limited to that rectangle.
        /// </summary>
        private static RibbonElementPaintEventArgs CreatePaintEventArgs(
            Rectangle clip,
            Graphics g,
            RibbonElementSizeMode mode)
        {
            return (RibbonElementPaintEventArgs) PaintEventArgsConstructor.Invoke(
                new object[] { clip, g, mode });
        }

        /// <summary>
        /// The about button is pinned at the far right: with no DPI scaling, width 1000, a 24-pixel
        /// button and inset 6 give x = 970.
        /// </summary>
        private void UpdateAboutRibbonButtonBounds(Graphics g)
        {
            if (_aboutRibbonButton == null || !Visible)
            {
                return;
            }

            _aboutRibbonButton.MeasureSize(this, CreateMeasureSizeEventArgs(g, RibbonElementSizeMode.Compact));

            var buttonSize = _aboutRibbonButton.LastMeasuredSize;
            var rightInset = DpiHelper.TranslateWidth(6);
            var buttonTop = DpiHelper.TranslateHeight(2);
            if (OrbVisible)
            {
                buttonTop = OrbBounds.Top + Math.Max(0, (OrbBounds.Height - buttonSize.Height) / 2);
            }

            _aboutRibbonButton.SetBounds(new Rectangle(
                Width - buttonSize.Width - rightInset,
                buttonTop,
                buttonSize.Width,
                buttonSize.Height));
        }

        /// <summary>
        /// Requires the control to be Visible, so a hidden ribbon never reports a click on the
        /// button.
        /// </summary>
        private bool IsAboutRibbonButtonHit(Point location)
        {
            return _aboutRibbonButton != null && Visible && _aboutRibbonButton.Bounds.Contains(location);
        }

        private void InvalidateAboutRibbonButton()
        {
            if (_aboutRibbonButton != null && !_aboutRibbonButton.Bounds.IsEmpty)
            {
                Invalidate(_aboutRibbonButton.Bounds);
            }
        }

        /// <summary>
        /// The base ribbon paints first so both buttons are drawn on top of it. Bounds are
        /// recomputed on each paint because Width and OrbBounds can change between paints. The
        /// about button is placed before the minimize button because the minimize position depends
        /// on it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (!Visible)
            {
                return;
            }

            if (_aboutRibbonButton != null)
            {
                UpdateAboutRibbonButtonBounds(e.Graphics);
                _aboutRibbonButton.OnPaint(this, CreatePaintEventArgs(
                    _aboutRibbonButton.Bounds,
                    e.Graphics,
                    RibbonElementSizeMode.Compact));
            }

            if (_minimizeRibbonButton != null)
            {
                UpdateMinimizeRibbonButtonBounds(e.Graphics);
                _minimizeRibbonButton.OnPaint(this, CreatePaintEventArgs(
                    _minimizeRibbonButton.Bounds,
                    e.Graphics,
                    RibbonElementSizeMode.Compact));
            }
        }

        /// <summary>
        /// Hover state is changed and the button repainted only when it actually flips, not on
        /// every move; the base ribbon still receives every move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_aboutRibbonButton != null)
            {
                var selected = IsAboutRibbonButtonHit(e.Location);
                if (_aboutRibbonButton.Selected != selected)
                {
                    SetRibbonItemState(_aboutRibbonButton, "SetSelected", selected);
                    InvalidateAboutRibbonButton();
                }
            }

            if (_minimizeRibbonButton != null)
            {
                var selected = IsMinimizeRibbonButtonHit(e.Location);
                if (_minimizeRibbonButton.Selected != selected)
                {
                    SetRibbonItemState(_minimizeRibbonButton, "SetSelected", selected);
                    InvalidateMinimizeRibbonButton();
                }
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// A press on either custom button returns without calling the base, so the ribbon content
        /// underneath does not react. The about button is checked first where the two overlap.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (IsAboutRibbonButtonHit(e.Location))
            {
                _aboutButtonPressed = true;
                SetRibbonItemState(_aboutRibbonButton, "SetPressed", true);
                InvalidateAboutRibbonButton();
                return;
            }

            if (IsMinimizeRibbonButtonHit(e.Location))
            {
                _minimizeButtonPressed = true;
                SetRibbonItemState(_minimizeRibbonButton, "SetPressed", true);
                InvalidateMinimizeRibbonButton();
                return;
            }

            base.OnMouseDown(e);
        }

        /// <summary>
        /// A release after a press on a custom button is always consumed. The click fires only if
        /// the pointer is still inside that button. The pressed flag is cleared before the click
        /// runs.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_aboutButtonPressed && _aboutRibbonButton != null)
            {
                var wasHit = IsAboutRibbonButtonHit(e.Location);
                _aboutButtonPressed = false;
                SetRibbonItemState(_aboutRibbonButton, "SetPressed", false);

                if (wasHit)
                {
                    _aboutRibbonButton.OnClick(EventArgs.Empty);
                }

                InvalidateAboutRibbonButton();
                return;
            }

            if (_minimizeButtonPressed && _minimizeRibbonButton != null)
            {
                var wasHit = IsMinimizeRibbonButtonHit(e.Location);
                _minimizeButtonPressed = false;
                SetRibbonItemState(_minimizeRibbonButton, "SetPressed", false);

                if (wasHit)
                {
                    _minimizeRibbonButton.OnClick(EventArgs.Empty);
                }

                InvalidateMinimizeRibbonButton();
                return;
            }

            base.OnMouseUp(e);
        }

        /// <summary>
        /// Clears hover and press on both buttons, so a drag that leaves the control cannot end in
        /// a click.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            if (_aboutRibbonButton?.Selected == true)
            {
                SetRibbonItemState(_aboutRibbonButton, "SetSelected", false);
                InvalidateAboutRibbonButton();
            }

            if (_aboutButtonPressed)
            {
                _aboutButtonPressed = false;
                SetRibbonItemState(_aboutRibbonButton, "SetPressed", false);
                InvalidateAboutRibbonButton();
            }

            if (_minimizeRibbonButton?.Selected == true)
            {
                SetRibbonItemState(_minimizeRibbonButton, "SetSelected", false);
                InvalidateMinimizeRibbonButton();
            }

            if (_minimizeButtonPressed)
            {
                _minimizeButtonPressed = false;
                SetRibbonItemState(_minimizeRibbonButton, "SetPressed", false);
                InvalidateMinimizeRibbonButton();
            }

            base.OnMouseLeave(e);
        }

        /// <summary>
        /// True when there are no interfaces or none of them has ribbon items. Operations and quick
        /// access items do not count, so a user with menu entries only still gets a collapsed,
        /// buttonless ribbon.
        /// </summary>
        private bool IsRibbonInvisible()
        {
            return _interfaces.Count == 0 || _interfaces.All(i => !i.Ribbon.Items.Any());
        }

        /// <summary>
        /// Replaces _interfaces on every call. In the invisible case Expanded is left untouched,
        /// and the constructor and RebuildRibbon set it afterwards.
        /// </summary>
        private void LoadInterfaces()
        {
            _interfaces = ApplicationBootstrap.GetInterfacesForCurrentUser();

            // A user with no ribbon items gets a collapsed ribbon instead of an empty band.
            if (IsRibbonInvisible())
            {
                Minimized = true;
                return;
            }

            // Restore the collapsed state saved for the user.
            Minimized = LocalUserParameter.Instance.RibbonMinimized;
            Expanded = !Minimized;
        }

        /// <summary>
        /// Clears the quick access items this control added, the orb menu and option items, all
        /// tabs and the shortcut table, then rebuilds in the constructor's order. Shortcuts are
        /// cleared so keys from the previous user do not stay bound. The layout and the cached
        /// height are refreshed only when a MainForm exists.
        /// </summary>
        public void RebuildRibbon()
        {
            ClearQuickAccessItems();

            this.OrbDropDown.MenuItems.Clear();
            this.OrbDropDown.OptionItems.Clear();
            this.Tabs.Clear();
            _shortcuts.Clear();

            LoadInterfaces();
            InitApplicationMenu();
            InitRibbon();
            InitQuickAccess();
            EnsureAboutRibbonButton();
            EnsureMinimizeRibbonButton();

            Expanded = !Minimized;
            Invalidate();

            if (ControlsHelper.MainForm is MainForm mainForm)
            {
                mainForm.ArrangeLayout();
                CacheExpandedHeight(mainForm.ClientSize.Width);
            }
        }

        /// <summary>
        /// Returns 0 when hidden and MinimizedHeight whenever Minimized, even while the overlay is
        /// open. Only a pinned-open ribbon has its full height measured, which also resizes the
        /// control.
        /// </summary>
        public int GetRequiredHeight(int width)
        {
            if (!Visible)
            {
                return 0;
            }

            if (Minimized)
            {
                return MinimizedHeight;
            }

            return ComputeExpandedHeight(width);
        }

        /// <summary>
        /// Always measures the expanded height, whatever Minimized is, with the same resizing side
        /// effect as ComputeExpandedHeight.
        /// </summary>
        public int GetOverlayHeight(int width)
        {
            return ComputeExpandedHeight(width);
        }

        /// <summary>
        /// Resizes the control to the given width and a scaled height of 200 so the base class lays
        /// out the tabs. It then adds the panel chrome below the active tab's content top. Example
        /// with, say, tabTop 50, a large button of 66, panel margin and padding 6 and 20,
        /// TabContentMargin.Bottom 2 and 2 extra: 50 + 92 + 2 + 2 = 146. The result is never below
        /// MinimizedHeight.
        /// </summary>
        private int ComputeExpandedHeight(int width)
        {
            if (!Visible)
            {
                return MinimizedHeight;
            }

            // Runs first so the caption height already fits the font when the layout is measured.
            EnsurePanelCaptionHeight();

            var tab = ActiveTab;
            if (tab == null)
            {
                return MinimizedHeight;
            }

            SetBounds(Bounds.X, Bounds.Y, width, DpiHelper.TranslateHeight(200));
            var tabTop = tab.TabContentBounds.Top;
            // A tab content top of zero or less means no usable layout was produced, so the
            // minimized height is returned.
            if (tabTop <= 0)
            {
                return MinimizedHeight;
            }

            var panelChrome = MeasureLargeButtonHeight() + PanelMargin.Vertical + PanelPadding.Vertical;
            return Math.Max(
                tabTop + panelChrome + TabContentMargin.Bottom + DpiHelper.TranslateHeight(2),
                MinimizedHeight);
        }

        /// <summary>
        /// Height of a large button: the 32px glyph, two lines of text in the ribbon font
        /// and the item margins.
        /// </summary>
        private int MeasureLargeButtonHeight()
        {
            // Also widens large buttons through EnsureLargeButtonWidths, so measuring the height
            // changes button minimum sizes as a side effect.
            var glyphSize = DpiHelper.TranslateHeight(RibbonLargeIconSize);
            int lineHeight;

            using (var g = CreateGraphics())
            {
                // The line height is the measured height of a "Wg" sample line, kept at least 1 so
                // WidthForTwoLines never divides by zero.
                lineHeight = Math.Max(1, (int) Math.Ceiling(g.MeasureString("Wg", Font).Height));
                EnsureLargeButtonWidths(g, lineHeight);
            }

            // Worked number: glyph 32, line height 15 and an item margin of 4 give 32 + 30 + 4 =
            // 66.
            return glyphSize + lineHeight * 2 + ItemMargin.Vertical;
        }

        /// <summary>
        /// Raises the minimum width of large buttons whose word-wrapped layout would still
        /// spill onto a third line, so MeasureLargeButtonHeight can safely assume two lines.
        /// </summary>
        private void EnsureLargeButtonWidths(Graphics g, int lineHeight)
        {
            // Only buttons whose largest mode is Large and whose text contains a space are
            // touched, because wrapping splits at spaces. MinimumSize width is only ever raised,
            // never lowered, and its height is kept.
            foreach (var tab in Tabs)
            {
                foreach (var panel in tab.Panels)
                {
                    foreach (var item in panel.Items)
                    {
                        if (!(item is RibbonButton button) || button.MaxSizeMode != RibbonElementSizeMode.Large)
                        {
                            continue;
                        }

                        var text = button.Text;
                        if (string.IsNullOrEmpty(text) || text.IndexOf(' ') < 0)
                        {
                            continue;
                        }

                        var needed = WidthForTwoLines(g, text, lineHeight) +
                                     ItemMargin.Horizontal + DpiHelper.TranslateWidth(2);
                        if (button.MinimumSize.Width < needed)
                        {
                            button.MinimumSize = new Size(needed, button.MinimumSize.Height);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches upward from the larger of the longest word and half the one-line width, in
        /// steps of at least 4 pixels. It stops once the wrapped text measures two lines or fewer,
        /// or the width reaches the one-line width. Example: one-line width 120, longest word 50,
        /// step 6: widths 60, 66, 72 and so on are tried until one fits.
        /// </summary>
        private int WidthForTwoLines(Graphics g, string text, int lineHeight)
        {
            var full = (int) Math.Ceiling(g.MeasureString(text, Font).Width);
            var longestWord = 0;
            foreach (var word in text.Split(' '))
            {
                longestWord = Math.Max(longestWord, (int) Math.Ceiling(g.MeasureString(word, Font).Width));
            }

            var width = Math.Max(longestWord, full / 2);
            var step = Math.Max(4, DpiHelper.TranslateWidth(6));

            while (width < full)
            {
                // The line count is the wrapped height divided by the line height, rounded: a
                // height of 46 at line height 15 gives 3.07, which rounds to 3 lines.
                var lines = (int) Math.Round(g.MeasureString(text, Font, width).Height / (double) lineHeight);
                if (lines <= 2)
                {
                    break;
                }

                width += step;
            }

            return width;
        }

        /// <summary>
        /// Measures the "Ngр" sample plus 2 scaled pixels, with a floor of 15 scaled pixels.
        /// PanelCaptionHeight only grows, so a smaller font later does not shrink it.
        /// </summary>
        private void EnsurePanelCaptionHeight()
        {
            int captionHeight;

            using (var g = CreateGraphics())
            {
                captionHeight = (int) Math.Ceiling(g.MeasureString("Ngр", Font).Height) +
                                DpiHelper.TranslateHeight(2);
            }

            captionHeight = Math.Max(captionHeight, DpiHelper.TranslateHeight(15));
            if (PanelCaptionHeight < captionHeight)
            {
                PanelCaptionHeight = captionHeight;
            }
        }

        /// <summary>
        /// A ribbon restored as minimized needs its expanded height cached; this waits until a
        /// handle exists and the main form is known.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            if (Minimized && ControlsHelper.MainForm is MainForm mainForm)
            {
                CacheExpandedHeight(mainForm.ClientSize.Width);
            }
        }

        /// <summary>
        /// Removes the ExpandedChanged handler, the host form hooks, the message filter and both
        /// custom buttons. Minimized is saved only when the ribbon has items, so the forced
        /// collapse for a user without items does not overwrite the saved choice. The settings are
        /// saved in either case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ExpandedChanged -= RibbonControlOnExpandedChanged;
                DetachHostForm();
                _aboutRibbonButton?.Dispose();
                _minimizeRibbonButton?.Dispose();
                if (!IsRibbonInvisible())
                {
                    LocalUserParameter.Instance.RibbonMinimized = Minimized;
                }

                LocalUserParameter.Instance.Save();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The host form can change with the parent, so the hooks are moved to whatever FindForm
        /// now returns.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            AttachHostForm();
        }

        #region Hotkeys

        /// <summary>
        /// Attaches shortcut handling to the Ribbon's own host form. Besides the form's
        /// KeyDown, a message filter intercepts WM_KEYDOWN before child forms or focused
        /// controls consume keystrokes. The focused control still sees the key if no
        /// shortcut matched.
        /// </summary>
        private void AttachHostForm()
        {
            // Detaching first means repeated parent changes never leave two KeyDown handlers or
            // two filters registered.
            DetachHostForm();

            _hostForm = FindForm();
            if (_hostForm == null)
            {
                return;
            }

            // KeyPreview makes the form's KeyDown fire before the focused control handles the key.
            _hostForm.KeyPreview = true;
            _hostForm.KeyDown += HostFormOnKeyDown;
            _shortcutFilter = new ShortcutMessageFilter(this);
            Application.AddMessageFilter(_shortcutFilter);
        }

        private void DetachHostForm()
        {
            if (_shortcutFilter != null)
            {
                Application.RemoveMessageFilter(_shortcutFilter);
                _shortcutFilter = null;
            }

            if (_hostForm == null)
            {
                return;
            }

            _hostForm.KeyDown -= HostFormOnKeyDown;
            _hostForm = null;
        }

        /// <summary>
        /// Handled plus SuppressKeyPress stops the focused control from getting the key down and
        /// the matching KeyPress once a shortcut has run.
        /// </summary>
        private void HostFormOnKeyDown(object sender, KeyEventArgs e)
        {
            if (TryProcessShortcut(e.KeyData))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Returns true only when a registered, non-null action ran. The finally block clears
        /// _shortcutBusy even when the action throws, and the exception still reaches the caller.
        /// </summary>
        internal bool TryProcessShortcut(Keys keyData)
        {
            if (_shortcutBusy || keyData == Keys.None)
            {
                return false;
            }

            if (!_shortcuts.TryGetValue(keyData, out var action) || action == null)
            {
                return false;
            }

            _shortcutBusy = true;
            try
            {
                action();
                return true;
            }
            finally
            {
                _shortcutBusy = false;
            }
        }

        #endregion

        #region QuickAccessItems

        /// <summary>
        /// Removes only the buttons InitQuickAccess added, as tracked in _quickAccessItems, and
        /// leaves any other quick access toolbar items in place.
        /// </summary>
        private void ClearQuickAccessItems()
        {
            foreach (var item in _quickAccessItems.ToArray())
            {
                this.QuickAccessToolbar.Items.Remove(item);
            }

            _quickAccessItems.Clear();
        }

        #endregion

        #region Operations/Common

        /// <summary>
        /// Every quick access button added by InitQuickAccess, so RebuildRibbon can remove exactly
        /// those.
        /// </summary>
        private readonly List<RibbonItem> _quickAccessItems = new List<RibbonItem>();

        /// <summary>
        /// Maps a key combination, modifiers included, to an action; a later registration for the
        /// same keys replaces the earlier one.
        /// </summary>
        private readonly Dictionary<Keys, Action> _shortcuts = new Dictionary<Keys, Action>();

        private void ExecuteMenuItem(InterfaceMenuItem item)
        {
            try
            {
                // Trim makes a whitespace-only link fall through to the Object mapping.
                if (!string.IsNullOrEmpty(item.Link?.Trim()))
                {
                    LinkHelper.ProcessLink(item.Link);
                }
                else
                {
                    string objectName = item.Object;
                    string subName = item.Form;

                    switch (objectName)
                    {
                        case "Constants":
                        case "UsersList":
                        case "ProcessingList":
                        case "ModulesManager":
                        case "ReportList":
                        case "NamedLists":
                        case "JournalList":
                        case "EventLog":
                        case "OptionsAndService":
                        case "Dictionaries":
                            LinkHelper.ProcessLink($"prisanix://{objectName}");
                            break;
                        case "Processing":
                        case "Report":
                        case "Journal":
                            LinkHelper.ProcessLink($"prisanix://{objectName}/{subName}");
                            break;
                        default:
                            // A null Object, one without exactly one dot, or one with an unknown
                            // prefix does nothing.
                            var split = objectName?.Split('.');
                            if (split?.Length == 2)
                            {
                                switch (split[0])
                                {
                                    // Each prefix pair is handled the same way; dictionaries open
                                    // their list and documents open a new document.
                                    case "Dictionary":
                                    case "Справочник":
                                        LinkHelper.ProcessLink($"prisanix://Dictionary/{split[1]}/List");
                                        break;
                                    case "Document":
                                    case "Документ":
                                        LinkHelper.ProcessLink($"prisanix://Document/{split[1]}/New");
                                        break;
                                }
                            }

                            break;
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationBootstrap.WriteToConsole(null, new Console.ConsoleMessage
                {
                    Details = e.ToString(),
                    MessageDateTime = DateTime.Now,
                    Message = e.Message,
                    Type = Console.MessageType.Error
                });
            }
        }

        /// <summary>
        /// Splits on '+', maps "Ctrl" to Control and a lone digit such as "1" to D1, then parses
        /// each part case-insensitively and ORs the results. Example: "ctrl+shift+1" gives Control
        /// | Shift | D1. Any part that fails to parse, including the empty part in "Ctrl+", makes
        /// the whole result Keys.None.
        /// </summary>
        private static Keys GetShortcutKeys(string shortcut)
        {
            var result = Keys.None;

            foreach (var part in shortcut.Split('+'))
            {
                var token = part.Trim();

                if (token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase))
                {
                    token = "Control";
                }
                else if (token.Length == 1 && char.IsDigit(token[0]))
                {
                    token = "D" + token;
                }

                if (!Enum.TryParse<Keys>(token, true, out var key) || key == Keys.None)
                {
                    return Keys.None;
                }

                result |= key;
            }

            return result;
        }

        /// <summary>
        /// Empty or unparseable shortcut text is ignored without any error, so a bad shortcut in
        /// the data just leaves the item without a key.
        /// </summary>
        private void RegisterShortcut(string shortcut, Action action)
        {
            if (string.IsNullOrEmpty(shortcut))
            {
                return;
            }

            var keys = GetShortcutKeys(shortcut);
            if (keys == Keys.None)
            {
                return;
            }

            _shortcuts[keys] = action;
        }

        /// <summary>
        /// A null item gets the default document icon. A named image is loaded from KApp's
        /// resources when present and non-empty; any failure while loading is swallowed and the
        /// fallback icon is used instead.
        /// </summary>
        private static Image GetMenuItemImage(InterfaceMenuItem item)
        {
            if (item == null)
            {
                return Resources.documents_flat;
            }

            if (!string.IsNullOrEmpty(item.Image))
            {
                if (KApp.Context?.Resources != null)
                {
                    try
                    {
                        var stream = KApp.Context.Resources.GetResourceAsStream(item.Image);
                        if (stream != null && stream.Length > 0)
                        {
                            return Image.FromStream(stream);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return GetFallbackMenuImage(item.Link, item.Object);
        }

        private static Image GetFallbackMenuImage(string link, string objectName)
        {
            if (!string.IsNullOrEmpty(link) && Uri.TryCreate(link, UriKind.Absolute, out var uri))
            {
                switch (uri.Host.ToLowerInvariant())
                {
                    case "dictionaries":
                    case "dictionary":
                        return Resources.documents_flat;
                    case "journallist":
                    case "journal":
                        return Resources.archive;
                    case "serviceslist":
                    case "processing":
                    case "service":
                    case "processinglist":
                        return Resources.gear;
                    case "reportlist":
                    case "report":
                        return Resources.report_open;
                    case "eventlog":
                        return Resources.history;
                    case "userslist":
                        return Resources.user_group;
                    case "modulesmanager":
                        return Resources.piece;
                    case "optionsandservice":
                        return Resources.application_gear;
                    case "document":
                        return Resources.documents_flat;
                }
            }

            switch (objectName)
            {
                case "Constants":
                    return Resources.application_gear;
                case "ProcessingList":
                    return Resources.gear;
                case "ReportList":
                    return Resources.report_open;
                case "JournalList":
                    return Resources.archive;
                case "EventLog":
                    return Resources.history;
                case "UsersList":
                    return Resources.user_group;
                case "OptionsAndService":
                    return Resources.application_gear;
                case "ModulesManager":
                    return Resources.piece;
                case "NamedLists":
                case "Dictionaries":
                    return Resources.documents_flat;
                default:
                    return Resources.documents_flat;
            }
        }

        /// <summary>
        /// Copies an image and scales it from the given design size to the current
        /// system DPI.
        /// </summary>
        private static Image ScaleRibbonImage(Image source, int designSize)
        {
            if (source == null)
            {
                return null;
            }

            using (var bmp = new Bitmap(source))
            {
                return DpiHelper.AdjustImage(bmp, designSize, designSize);
            }
        }

        /// <summary>
        /// Both sizes are scaled from the same source; the large flag only chooses which one the
        /// button shows by default.
        /// </summary>
        private void ApplyButtonImages(RibbonButton button, InterfaceMenuItem item, bool large)
        {
            var sourceImage = GetMenuItemImage(item);
            if (sourceImage == null)
            {
                return;
            }

            var largeImage = ScaleRibbonImage(sourceImage, RibbonLargeIconSize);
            var smallImage = ScaleRibbonImage(sourceImage, RibbonSmallIconSize);

            button.LargeImage = largeImage;
            button.SmallImage = smallImage;
            button.Image = large ? largeImage : smallImage;
        }

        /// <summary>
        /// The title is always set; the description and key tip are applied only when present.
        /// </summary>
        private void ApplyToolTip(RibbonButton button, InterfaceMenuItem item)
        {
            button.ToolTipTitle = LocalHelper.LocalizeText(item.Name);

            if (!string.IsNullOrEmpty(item.Description))
            {
                button.ToolTip = LocalHelper.LocalizeText(item.Description);
            }

            if (!string.IsNullOrEmpty(item.KeyTip))
            {
                button.AltKey = item.KeyTip;
            }
        }

        /// <summary>
        /// Large buttons may shrink from Large down to Medium and small ones from Medium to Compact
        /// when space runs out. With an item, images, tooltip and click all come from it. Without
        /// one, only the given image is used and no click handler is attached.
        /// </summary>
        private RibbonButton CreateButton(string text, InterfaceMenuItem item, Image image, bool large)
        {
            var button = new RibbonButton
            {
                Text = text,
                Tag = item,
                Style = RibbonButtonStyle.Normal
            };

            if (large)
            {
                button.MaxSizeMode = RibbonElementSizeMode.Large;
                button.MinSizeMode = RibbonElementSizeMode.Medium;
            }
            else
            {
                button.MaxSizeMode = RibbonElementSizeMode.Medium;
                button.MinSizeMode = RibbonElementSizeMode.Compact;
            }

            if (item != null)
            {
                ApplyButtonImages(button, item, large);
                ApplyToolTip(button, item);
                button.Click += MenuButtonOnClick;
            }
            else if (image != null)
            {
                button.SmallImage = ScaleRibbonImage(image, RibbonSmallIconSize);
                button.LargeImage = ScaleRibbonImage(image, RibbonLargeIconSize);
                button.Image = large ? button.LargeImage : button.SmallImage;
            }

            return button;
        }

        /// <summary>
        /// Shared by ribbon buttons and orb menu items. The item travels in Tag, and a temporarily
        /// shown ribbon is closed after the action runs.
        /// </summary>
        private void MenuButtonOnClick(object sender, EventArgs e)
        {
            if (sender is RibbonButton button && button.Tag is InterfaceMenuItem item)
            {
                ExecuteMenuItem(item);
                CollapseMinimizedOverlay();
            }
        }

        /// <summary>
        /// Built like a normal item button, including its click handler, then switched to DropDown
        /// style.
        /// </summary>
        private RibbonButton CreateDropDownButton(InterfaceMenuItem item, bool large)
        {
            var button = CreateButton(LocalHelper.LocalizeText(item.Name), item, null, large);
            button.Style = RibbonButtonStyle.DropDown;
            return button;
        }

        /// <summary>
        /// Items with children become drop-downs whose children are always small, and nesting can
        /// go to any depth. Only leaf items register their shortcut.
        /// </summary>
        private void AddMenuButton(RibbonItemCollection items, InterfaceMenuItem item, bool large)
        {
            if (item.Items.Any())
            {
                var dropDown = CreateDropDownButton(item, large);
                foreach (var child in item.Items)
                {
                    AddMenuButton(dropDown.DropDownItems, child, false);
                }

                items.Add(dropDown);
            }
            else
            {
                var button = CreateButton(LocalHelper.LocalizeText(item.Name), item, null, large);
                RegisterShortcut(item.Shortcut, () => ExecuteMenuItem(item));
                items.Add(button);
            }
        }

        /// <summary>
        /// On a successful user change, the caption is updated and the ribbon rebuilt for the new
        /// user; in both outcomes the main form re-runs its autostart and ribbon visibility
        /// handling.
        /// </summary>
        private void ChangeUser()
        {
            if (ApplicationBootstrap.ChangeUser())
            {
                ControlsHelper.SetMainFormText();
                RebuildRibbon();
                ((MainForm) ControlsHelper.MainForm).ProcessAutostartAndRibbonVisible();
            }
            else
            {
                ((MainForm) ControlsHelper.MainForm).ProcessAutostartAndRibbonVisible();
            }
        }

        private void ShowTipsPanel()
        {
            ((MainForm) ControlsHelper.MainForm).ProcessTipsPanel();
        }

        /// <summary>
        /// Operation items from all interfaces are sorted by descending priority only when some
        /// priority is non-zero; otherwise their original order is kept. The fixed entries are
        /// always appended after them.
        /// </summary>
        private void InitApplicationMenu()
        {
            ConfigureOrbDropDown();

            this.OrbText = LocalHelper.GetLocalString("#CommonMenu/Operations");

            var operationItems = _interfaces.SelectMany(x => x.Operations.Items).ToList();

            if (operationItems.Any(i => i.Priority != 0))
            {
                operationItems = operationItems.OrderByDescending(i => i.Priority).ToList();
            }

            foreach (var item in operationItems)
            {
                // The flag is written on the item object itself, not on a copy.
                item.IsLargeButton = false;
                AddOrbMenuItem(this.OrbDropDown.MenuItems, item);
            }

            var changeUserMenuItem = new RibbonOrbMenuItem(LocalHelper.GetLocalString("#CommonMenu/ChangeUser"));
            ApplyOrbStaticImage(changeUserMenuItem, Resources.user_change);
            changeUserMenuItem.Click += (sender, args) => ChangeUser();
            // Registered after the operation items, so F12 overrides any operation that uses the
            // same key.
            RegisterShortcut("F12", () => ChangeUser());
            this.OrbDropDown.MenuItems.Add(changeUserMenuItem);

            var openTipsPanelMenuItem = new RibbonOrbMenuItem(LocalHelper.GetLocalString("#CommonMenu/TipsPanel"));
            ApplyOrbStaticImage(openTipsPanelMenuItem, Resources.comment);
            openTipsPanelMenuItem.Click += (sender, args) => ShowTipsPanel();
            RegisterShortcut("Control+F1", () => ShowTipsPanel());
            this.OrbDropDown.MenuItems.Add(openTipsPanelMenuItem);

            var exitMenuItem = new RibbonOrbMenuItem(LocalHelper.GetLocalString("#Utils/EndOfWork"));
            ApplyOrbStaticImage(exitMenuItem, Resources.delete);
            // Closes the form that hosts the ribbon; nothing happens when the ribbon has no form
            // yet.
            exitMenuItem.Click += (sender, args) => FindForm()?.Close();
            this.OrbDropDown.MenuItems.Add(exitMenuItem);
        }

        /// <summary>
        /// The layout properties are set again on each call, but the Showed handler is attached
        /// only once.
        /// </summary>
        private void ConfigureOrbDropDown()
        {
            var dropDown = this.OrbDropDown;
            dropDown.BorderRoundness = 0;
            dropDown.AutoSizeContentButtons = true;
            dropDown.ContentRecentItemsMinWidth = 0;
            dropDown.ContentButtonsMinWidth = DpiHelper.TranslateWidth(180);
            dropDown.RecentItemsCaption = null;

            if (_orbDropDownConfigured)
            {
                return;
            }

            dropDown.Showed += OrbDropDownOnShowed;
            _orbDropDownConfigured = true;
        }

        private void OrbDropDownOnShowed(object sender, EventArgs e)
        {
            AdjustOrbDropDownLayout();
        }

        /// <summary>
        /// Lays out the application menu popup: the width fits the longest item text,
        /// each row gets a height that fits its wrapped text, and option items are placed
        /// right-aligned below the content. Sizes are converted with DpiHelper.
        /// </summary>
        private void AdjustOrbDropDownLayout()
        {
            var dropDown = this.OrbDropDown;
            if (dropDown.MenuItems.Count == 0)
            {
                return;
            }

            var rowHeight = DpiHelper.TranslateHeight(OrbMenuItemDesignHeight);
            var itemTextPadding = DpiHelper.TranslateWidth(32);
            var maxTextWidth = 0;

            foreach (var item in dropDown.MenuItems)
            {
                if (item is RibbonSeparator)
                {
                    continue;
                }

                var designTextWidth = TextRenderer.MeasureText(item.Text ?? string.Empty, Font).Width;
                maxTextWidth = Math.Max(maxTextWidth, designTextWidth);
            }

            var contentWidth = Math.Max(DpiHelper.TranslateWidth(180), maxTextWidth + itemTextPadding + 2);
            dropDown.Width = contentWidth + dropDown.ContentMargin.Horizontal;
            // Writes the drop-down's private buttons width so its own layout matches the new
            // Width; ContentBounds is read after Width is set.
            SetContentButtonsWidth(dropDown, dropDown.ContentBounds.Width);

            var buttonsBounds = dropDown.ContentButtonsBounds;
            var contentBounds = dropDown.ContentBounds;
            var y = contentBounds.Top + 1;
            foreach (var item in dropDown.MenuItems)
            {
                var itemHeight = rowHeight;
                if (item is RibbonSeparator separator)
                {
                    // Separators get 3 scaled pixels without text and 20 with a caption.
                    itemHeight = string.IsNullOrEmpty(separator.Text)
                        ? DpiHelper.TranslateHeight(3)
                        : DpiHelper.TranslateHeight(20);
                }
                else
                {
                    itemHeight = Math.Max(rowHeight, MeasureOrbMenuItemHeight(
                        item,
                        buttonsBounds.Width - 2));
                }

                item.SetBounds(new Rectangle(
                    buttonsBounds.Left + 1,
                    y,
                    buttonsBounds.Width - 2,
                    itemHeight));
                y += itemHeight;
            }

            dropDown.Height = y - contentBounds.Top + 1 + dropDown.ContentMargin.Vertical;

            // Option items are placed right to left, centered in the bottom margin.
            var contentBoundsAfterResize = dropDown.ContentBounds;
            var clientSize = dropDown.ClientSize;
            // Option items go right to left from the right content margin, each left of the
            // previous one with OptionItemsPadding between them. Each is centered in the bottom
            // margin: a margin of 30 and a height of 24 put it 3 pixels below the content.
            var optionRight = clientSize.Width - dropDown.ContentMargin.Right;
            foreach (var item in dropDown.OptionItems)
            {
                var measured = TextRenderer.MeasureText(item.Text ?? string.Empty, Font);
                var optionSize = new Size(measured.Width + itemTextPadding, DpiHelper.TranslateHeight(24));

                item.SetBounds(new Rectangle(
                    optionRight - optionSize.Width,
                    contentBoundsAfterResize.Bottom + (dropDown.ContentMargin.Bottom - optionSize.Height) / 2,
                    optionSize.Width,
                    optionSize.Height));

                optionRight = item.Bounds.Left - dropDown.OptionItemsPadding;
            }

            // The wrapped ToolStripDropDown is resized to the new size, then the drop-down's
            // non-public UpdateSensor runs after the items have moved.
            SyncWrappedDropDownSize(dropDown);
            RefreshOrbDropDownSensor(dropDown);
            dropDown.Invalidate();
        }

        /// <summary>
        /// The 32 scaled pixels left for the icon are removed from the width, the word-wrapped text
        /// height is floored at 20 and 6 is added. Example: available 200 leaves 168; two lines of
        /// 30 give 36, which the caller keeps over the 32 minimum.
        /// </summary>
        private int MeasureOrbMenuItemHeight(RibbonItem item, int availableWidth)
        {
            var text = item.Text ?? string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                return DpiHelper.TranslateHeight(OrbMenuItemDesignHeight);
            }

            var textAvailableWidth = Math.Max(1, availableWidth - DpiHelper.TranslateWidth(32));
            var measuredHeight = TextRenderer.MeasureText(
                text,
                Font,
                new Size(textAvailableWidth, int.MaxValue),
                TextFormatFlags.WordBreak).Height;

            return Math.Max(DpiHelper.TranslateHeight(20), measuredHeight) +
                   DpiHelper.TranslateHeight(6);
        }

        /// <summary>
        /// Sets the private field through reflection; when the field does not exist, nothing
        /// happens.
        /// </summary>
        private static void SetContentButtonsWidth(RibbonOrbDropDown dropDown, int width)
        {
            typeof(RibbonOrbDropDown)
                .GetField("_contentButtonsWidth", BindingFlags.Instance | BindingFlags.NonPublic)?
                .SetValue(dropDown, width);
        }

        /// <summary>
        /// The popup's non-public WrappedDropDown is read through reflection, and nothing is
        /// resized when it is missing or not a ToolStripDropDown.
        /// </summary>
        private static void SyncWrappedDropDownSize(RibbonOrbDropDown dropDown)
        {
            var wrappedDropDown = typeof(RibbonPopup)
                .GetProperty("WrappedDropDown", BindingFlags.Instance | BindingFlags.NonPublic)?
                .GetValue(dropDown) as ToolStripDropDown;
            if (wrappedDropDown != null)
            {
                wrappedDropDown.Size = dropDown.Size;
            }
        }

        private static void RefreshOrbDropDownSensor(RibbonOrbDropDown dropDown)
        {
            typeof(RibbonOrbDropDown)
                .GetMethod("UpdateSensor", BindingFlags.Instance | BindingFlags.NonPublic)?
                .Invoke(dropDown, null);
        }

        /// <summary>
        /// Sets a small image on a static application menu item.
        /// </summary>
        private void ApplyOrbStaticImage(RibbonButton menuItem, Image image)
        {
            if (image == null)
            {
                return;
            }

            var popupImage = ScaleRibbonImage(image, RibbonSmallIconSize);
            menuItem.Image = popupImage;
            menuItem.SmallImage = popupImage;
        }

        /// <summary>
        /// Orb items get only the small scaled image, since the menu draws single-height rows.
        /// </summary>
        private void ApplyOrbMenuItemImages(RibbonOrbMenuItem menuItem, InterfaceMenuItem item)
        {
            var sourceImage = GetMenuItemImage(item);
            if (sourceImage == null)
            {
                return;
            }

            menuItem.Image = ScaleRibbonImage(sourceImage, RibbonSmallIconSize);
        }

        /// <summary>
        /// Items with children become DropDown-style entries without a click handler or shortcut,
        /// and their children are added recursively. Leaves get the shared click handler and their
        /// shortcut.
        /// </summary>
        private void AddOrbMenuItem(RibbonItemCollection items, InterfaceMenuItem item)
        {
            if (item.Items.Any())
            {
                var menuItem = new RibbonOrbMenuItem(LocalHelper.LocalizeText(item.Name))
                {
                    Style = RibbonButtonStyle.DropDown,
                    Tag = item
                };

                ApplyOrbMenuItemImages(menuItem, item);
                ApplyToolTip(menuItem, item);

                foreach (var child in item.Items)
                {
                    AddOrbMenuItem(menuItem.DropDownItems, child);
                }

                items.Add(menuItem);
            }
            else
            {
                var menuItem = new RibbonOrbMenuItem(LocalHelper.LocalizeText(item.Name))
                {
                    Tag = item
                };

                ApplyOrbMenuItemImages(menuItem, item);
                ApplyToolTip(menuItem, item);
                menuItem.Click += MenuButtonOnClick;

                RegisterShortcut(item.Shortcut, () => ExecuteMenuItem(item));
                items.Add(menuItem);
            }
        }

        /// <summary>
        /// Unlike operations and quick access, ribbon items are always sorted by descending
        /// priority. Each top-level item becomes a tab, and the first tab is activated.
        /// </summary>
        private void InitRibbon()
        {
            var ribbonItems = _interfaces
                .SelectMany(x => x.Ribbon.Items)
                .OrderByDescending(r => r.Priority)
                .ToList();

            if (!ribbonItems.Any())
            {
                return;
            }

            foreach (var ribbonItem in ribbonItems)
            {
                AddRibbonItem(null, ribbonItem, 0);
            }

            ActiveTab = Tabs.FirstOrDefault();
        }

        /// <summary>
        /// Level 0 becomes a tab, keeping its key tip, and level 1 becomes a panel without the more
        /// button. Level 2 and deeper is added into the most recently added panel of the given tab.
        /// </summary>
        private void AddRibbonItem(RibbonTab tab, InterfaceMenuItem item, int level)
        {
            if (level == 0)
            {
                var newTab = new RibbonTab(LocalHelper.LocalizeText(item.Name));
                if (!string.IsNullOrEmpty(item.KeyTip))
                {
                    newTab.AltKey = item.KeyTip;
                }

                this.Tabs.Add(newTab);

                foreach (var newItem in item.Items)
                {
                    AddRibbonItem(newTab, newItem, level + 1);
                }
            }
            else if (level == 1)
            {
                var panel = new RibbonPanel(LocalHelper.LocalizeText(item.Name))
                {
                    ButtonMoreVisible = false,
                    ButtonMoreEnabled = false
                };

                tab.Panels.Add(panel);

                foreach (var newItem in item.Items)
                {
                    AddRibbonItemItems(panel.Items, newItem, level + 1);
                }
            }
            else
            {
                AddRibbonItemItems(tab.Panels.Last().Items, item, level);
            }
        }

        /// <summary>
        /// At level 2, an item with children becomes a drop-down whose children are small buttons
        /// built by AddMenuButton. At any other level the item becomes a plain button and its
        /// children are not added. The size follows the item's IsLargeButton flag.
        /// </summary>
        private void AddRibbonItemItems(RibbonItemCollection items, InterfaceMenuItem item, int level)
        {
            if (level == 2 && item.Items.Any())
            {
                var dropDown = CreateDropDownButton(item, item.IsLargeButton);
                foreach (var child in item.Items)
                {
                    AddMenuButton(dropDown.DropDownItems, child, false);
                }

                items.Add(dropDown);
            }
            else
            {
                var button = CreateButton(LocalHelper.LocalizeText(item.Name), item, null, item.IsLargeButton);
                RegisterShortcut(item.Shortcut, () => ExecuteMenuItem(item));
                items.Add(button);
            }
        }

        #endregion

        #region Quick access

        /// <summary>
        /// Items are sorted by descending priority only when some priority is non-zero. Each one
        /// becomes a small button with its shortcut registered, and nested children are not added.
        /// </summary>
        private void InitQuickAccess()
        {
            var quickAccessItems = _interfaces.SelectMany(x => x.QuickAccess.Items).ToList();
            if (quickAccessItems.Any(i => i.Priority != 0))
            {
                quickAccessItems = quickAccessItems.OrderByDescending(i => i.Priority).ToList();
            }

            foreach (var item in quickAccessItems)
            {
                var button = CreateButton(LocalHelper.LocalizeText(item.Name), item, null, false);
                RegisterShortcut(item.Shortcut, () => ExecuteMenuItem(item));
                this.QuickAccessToolbar.Items.Add(button);
                _quickAccessItems.Add(button);
            }
        }

        #endregion

        #region Shortcut message filter

        /// <summary>
        /// Application-wide keyboard interceptor.
        ///
        /// Child forms and focused controls can consume keystrokes before the host form
        /// sees them. This filter observes key-down messages while the host form is the
        /// active form, before that control processing path.
        /// </summary>
        private sealed class ShortcutMessageFilter : IMessageFilter
        {
            /// <summary>
            /// Win32 key-down messages; the system variant carries Alt combinations and F10.
            /// </summary>
            private const int WmKeyDown = 0x0100;
            private const int WmSysKeyDown = 0x0104;

            /// <summary>
            /// Read on each message to find the current host form, so DetachHostForm only has to
            /// unregister the filter.
            /// </summary>
            private readonly RibbonControl _ribbon;

            public ShortcutMessageFilter(RibbonControl ribbon)
            {
                _ribbon = ribbon;
            }

            /// <summary>
            /// Returning true removes the message from the queue, so neither the focused control
            /// nor the host form's KeyDown sees a key that ran a shortcut.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WmKeyDown && m.Msg != WmSysKeyDown)
                {
                    return false;
                }

                // Ignore auto-repeat: holding the key must not re-run a shortcut.
                if (((int) m.LParam & 0x40000000) != 0)
                {
                    return false;
                }

                var host = _ribbon._hostForm;
                if (host == null || host.IsDisposed)
                {
                    return false;
                }

                // Handle shortcuts only while no other form is active.
                var activeForm = Form.ActiveForm;
                // A null active form, for example while the application is in the background, does
                // not block processing.
                if (activeForm != null && !ReferenceEquals(activeForm, host))
                {
                    return false;
                }

                // The low word of wParam is the virtual key code, combined with the modifiers held
                // now: holding Ctrl while pressing F1 gives F1 | Control, which matches the
                // registered "Control+F1".
                var keyData = (Keys) ((int) m.WParam & 0xFFFF) | Control.ModifierKeys;
                return _ribbon.TryProcessShortcut(keyData);
            }
        }

        #endregion
    }
}

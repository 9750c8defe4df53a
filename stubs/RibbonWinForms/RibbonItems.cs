// Stand-in for the WinForms ribbon library (RibbonWinForms package, not served): ribbon items. An item
// measures and draws itself plainly (image and text), keeps its hover/pressed state, and raises Click; a
// button with drop-down items opens them as a context menu whose entries click the items.
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms
{
    public abstract class RibbonItem : Component
    {
        private const int SmallImageSize = 16;
        private const int LargeImageSize = 32;

        public string Name { get; set; }

        public virtual string Text { get; set; }

        public object Tag { get; set; }

        public Image Image { get; set; }

        public string ToolTip { get; set; }

        public string ToolTipTitle { get; set; }

        public string AltKey { get; set; }

        public bool Enabled { get; set; } = true;

        public RibbonElementSizeMode MaxSizeMode { get; set; } = RibbonElementSizeMode.Large;

        public RibbonElementSizeMode MinSizeMode { get; set; } = RibbonElementSizeMode.Compact;

        public Size MinimumSize { get; set; }

        public Size LastMeasuredSize { get; private set; }

        public Rectangle Bounds { get; private set; }

        public bool Selected { get; private set; }

        public bool Pressed { get; private set; }

        public Ribbon Owner { get; private set; }

        /// <summary>The size mode the item was last laid out in.</summary>
        internal RibbonElementSizeMode SizeMode { get; set; } = RibbonElementSizeMode.Medium;

        /// <summary>The control the item is shown on (the ribbon or a popup).</summary>
        internal Control Canvas { get; set; }

        public event EventHandler Click;

        public virtual void OnClick(EventArgs e)
        {
            if (Enabled)
            {
                Click?.Invoke(this, e);
            }
        }

        public virtual void SetBounds(Rectangle bounds)
        {
            Bounds = bounds;
        }

        internal void SetOwner(Ribbon owner)
        {
            Owner = owner;
        }

        internal void SetSelected(bool selected)
        {
            Selected = selected;
        }

        internal void SetPressed(bool pressed)
        {
            Pressed = pressed;
        }

        protected Font ItemFont => Owner?.Font ?? Control.DefaultFont;

        public virtual void MeasureSize(object sender, RibbonElementMeasureSizeEventArgs e)
        {
            var text = TextRenderer.MeasureText(e.Graphics, Text ?? string.Empty, ItemFont);
            Size size;
            switch (e.SizeMode)
            {
                case RibbonElementSizeMode.Large:
                    size = new Size(Math.Max(LargeImageSize + 8, Math.Min(text.Width, 90) + 8),
                        LargeImageSize + text.Height * 2 + 8);
                    break;
                case RibbonElementSizeMode.Compact:
                    size = new Size(SmallImageSize + 6, SmallImageSize + 6);
                    break;
                default:
                    size = new Size(SmallImageSize + text.Width + 14, Math.Max(SmallImageSize, text.Height) + 6);
                    break;
            }

            LastMeasuredSize = new Size(Math.Max(size.Width, MinimumSize.Width), Math.Max(size.Height, MinimumSize.Height));
        }

        public virtual void OnPaint(object sender, RibbonElementPaintEventArgs e)
        {
            var g = e.Graphics;
            var bounds = Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            if (Pressed || Selected)
            {
                using (var brush = new SolidBrush(Pressed ? Color.FromArgb(204, 228, 247) : Color.FromArgb(229, 241, 251)))
                {
                    g.FillRectangle(brush, bounds);
                }

                using (var pen = new Pen(Color.FromArgb(153, 204, 255)))
                {
                    g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                }
            }

            var color = Enabled ? SystemColors.ControlText : SystemColors.GrayText;
            if (e.Mode == RibbonElementSizeMode.Large)
            {
                var image = LargeImageForPaint();
                if (image != null)
                {
                    g.DrawImage(image, new Rectangle(bounds.X + (bounds.Width - LargeImageSize) / 2, bounds.Y + 4, LargeImageSize, LargeImageSize));
                }

                var textBounds = new Rectangle(bounds.X + 2, bounds.Y + LargeImageSize + 6, bounds.Width - 4, bounds.Height - LargeImageSize - 6);
                TextRenderer.DrawText(g, Text ?? string.Empty, ItemFont, textBounds, color,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak);
            }
            else
            {
                var image = SmallImageForPaint();
                if (image != null)
                {
                    g.DrawImage(image, new Rectangle(bounds.X + 3, bounds.Y + (bounds.Height - SmallImageSize) / 2, SmallImageSize, SmallImageSize));
                }

                if (e.Mode != RibbonElementSizeMode.Compact)
                {
                    var textBounds = new Rectangle(bounds.X + SmallImageSize + 8, bounds.Y, bounds.Width - SmallImageSize - 8, bounds.Height);
                    TextRenderer.DrawText(g, Text ?? string.Empty, ItemFont, textBounds, color,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
            }
        }

        internal virtual Image LargeImageForPaint() => Image;

        internal virtual Image SmallImageForPaint() => Image;
    }

    public class RibbonButton : RibbonItem
    {
        private ContextMenuStrip _dropDown;

        public RibbonButton()
        {
        }

        public RibbonButton(string text)
        {
            Text = text;
        }

        public RibbonButtonStyle Style { get; set; }

        public Image SmallImage { get; set; }

        public Image LargeImage { get; set; }

        public RibbonItemCollection DropDownItems { get; } = new RibbonItemCollection();

        internal override Image LargeImageForPaint() => LargeImage ?? Image;

        internal override Image SmallImageForPaint() => SmallImage ?? Image;

        public override void OnClick(EventArgs e)
        {
            base.OnClick(e);

            if (Enabled && Style != RibbonButtonStyle.Normal && DropDownItems.Count > 0)
            {
                ShowDropDown();
            }
        }

        public override void OnPaint(object sender, RibbonElementPaintEventArgs e)
        {
            base.OnPaint(sender, e);

            if (Style != RibbonButtonStyle.Normal && Bounds.Width > 8)
            {
                var x = Bounds.Right - 8;
                var y = Bounds.Bottom - 8;
                e.Graphics.FillPolygon(SystemBrushes.ControlText, new[] { new Point(x, y), new Point(x + 5, y), new Point(x + 2, y + 3) });
            }
        }

        /// <summary>Opens the drop-down items below the button (to its right inside the orb menu).</summary>
        internal void ShowDropDown()
        {
            var canvas = Canvas ?? Owner;
            if (canvas == null || !canvas.IsHandleCreated)
            {
                return;
            }

            _dropDown?.Dispose();
            _dropDown = new ContextMenuStrip();
            AddMenuItems(_dropDown.Items, DropDownItems);

            var location = canvas is RibbonPopup
                ? new Point(Bounds.Right, Bounds.Top)
                : new Point(Bounds.Left, Bounds.Bottom);
            _dropDown.Show(canvas, location);
        }

        private static void AddMenuItems(ToolStripItemCollection target, RibbonItemCollection items)
        {
            foreach (var item in items)
            {
                if (item is RibbonSeparator)
                {
                    target.Add(new ToolStripSeparator());
                    continue;
                }

                var menuItem = new ToolStripMenuItem(item.Text, (item as RibbonButton)?.SmallImage ?? item.Image)
                {
                    Enabled = item.Enabled,
                    ToolTipText = item.ToolTip
                };

                if (item is RibbonButton button && button.DropDownItems.Count > 0)
                {
                    AddMenuItems(menuItem.DropDownItems, button.DropDownItems);
                }
                else
                {
                    var clicked = item;
                    menuItem.Click += (s, e) => clicked.OnClick(EventArgs.Empty);
                }

                target.Add(menuItem);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _dropDown?.Dispose();
                _dropDown = null;
            }

            base.Dispose(disposing);
        }
    }

    public class RibbonOrbMenuItem : RibbonButton
    {
        public RibbonOrbMenuItem()
        {
        }

        public RibbonOrbMenuItem(string text)
            : base(text)
        {
        }
    }

    public class RibbonSeparator : RibbonItem
    {
        public RibbonSeparator()
        {
        }

        public RibbonSeparator(string text)
        {
            Text = text;
        }

        public override void OnPaint(object sender, RibbonElementPaintEventArgs e)
        {
            var b = Bounds;
            if (string.IsNullOrEmpty(Text))
            {
                e.Graphics.DrawLine(SystemPens.ControlDark, b.Left + 2, b.Top + b.Height / 2, b.Right - 2, b.Top + b.Height / 2);
            }
            else
            {
                TextRenderer.DrawText(e.Graphics, Text, ItemFont, b, SystemColors.GrayText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
        }
    }
}

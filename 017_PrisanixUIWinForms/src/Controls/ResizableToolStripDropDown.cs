/*
 * A popup drop-down that hosts one control and lets the user resize it by dragging its right edge,
 * bottom edge or bottom-right corner. The popup is two pixels larger than the content in each
 * direction, and each size change re-fits the content inside a one-pixel border. Resizing works by
 * answering the non-client hit-test message with edge codes for 4-pixel strips along those edges.
 * AutoClose is off, so the drop-down does not close itself automatically.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    public class ResizableToolStripDropDown : ToolStripDropDown
    {
        private readonly ToolStripControlHost _host;
        public Control Content { get; private set; }

        /// <summary>
        /// Example: a 200×100 content gives a 200×100 host and a 202×102 popup. Content is assigned
        /// last, so the size changes made here reach OnSizeChanged while Content is still null and
        /// do not move or resize it.
        /// </summary>
        public ResizableToolStripDropDown(Control content)
        {
            _host = new ToolStripControlHost(content)
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            this.Items.Add(_host);
            this.Height = content.Height;
            this.AutoSize = false;
            this.Margin = new Padding(2);
            this.Padding = Padding.Empty;
            _host.Size = content.Size;
            this.Size = new Size(_host.Size.Width + 2, _host.Size.Height + 2);
            AutoClose = false;
            this.Content = content;
        }

        /// <summary>
        /// The Win32 hit-test message, and the result codes returned for the bottom, bottom-right
        /// and right edges.
        /// </summary>
        private static class NativeMethods
        {
            public const int WmNchittest = 0x84;
            public const int Htbottom = 0xf;
            public const int Htbottomright = 0x11;
            public const int Htright = 0xb;
        }

        /// <summary>
        /// The bottom 4 pixels of the client area at full width; a 202×102 client gives y 98 to
        /// 101.
        /// </summary>
        private Rectangle BottomGripBounds
        {
            get
            {
                var cr = this.ClientRectangle;
                cr.Y = cr.Bottom - 4;
                cr.Height = 4;
                return cr;
            }
        }

        /// <summary>
        /// The right-most 4 pixels of the bottom strip. X is taken from Width because the client
        /// rectangle starts at 0, so a 202-wide client gives x 198 to 201.
        /// </summary>
        private Rectangle BottomRightGripBounds
        {
            get
            {
                var cr = BottomGripBounds;
                cr.X = cr.Width - 4;
                cr.Width = 4;
                return cr;
            }
        }

        private Rectangle RightGripBounds
        {
            get
            {
                var cr = this.ClientRectangle;
                cr.X = cr.Right - 4;
                cr.Width = 4;
                return cr;
            }
        }

        /// <summary>
        /// Keeps the content 2 pixels smaller than the popup at offset (1,1), the inverse of the
        /// constructor's +2 sizing.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            if (Content != null)
            {
                Content.Size = new Size(this.Size.Width - 2, this.Size.Height - 2);
                Content.Location = new Point(1, 1);
            }

            base.OnSizeChanged(e);
        }

        /// <summary>
        /// The point comes from Cursor.Position, not the message parameters, and is converted to
        /// client coordinates. The corner is tested first because it lies inside both the bottom
        /// and the right strips. Returning an edge code lets the system run the resize drag; other
        /// points and messages go to the default handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WmNchittest)
            {
                int x = Cursor.Position.X;
                int y = Cursor.Position.Y;
                var p = this.PointToClient(new Point(x, y));
                if (BottomRightGripBounds.Contains(p))
                {
                    m.Result = new IntPtr(NativeMethods.Htbottomright);
                    return;
                }
                if (BottomGripBounds.Contains(p))
                {
                    m.Result = new IntPtr(NativeMethods.Htbottom);
                    return;
                }
                if (RightGripBounds.Contains(p))
                {
                    m.Result = new IntPtr(NativeMethods.Htright);
                    return;
                }
            }
            base.WndProc(ref m);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            BackColor = System.Drawing.SystemColors.ActiveBorder;
            Padding = new Padding(0);
            Size = new System.Drawing.Size(0, 0);
            ResumeLayout(false);
        }
    }
}

using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CellReport.WinForms
{
    /// <summary>
    /// User control that turns Windows touch gestures (WM_GESTURE) into pan, zoom and two-finger
    /// tap calls that a derived control overrides. Where no such messages arrive (a mouse-only
    /// desktop, Mono), none of the On* methods is ever called.
    /// </summary>
    public class GestureControl : UserControl
    {
        private const int WM_GESTURENOTIFY = 0x011A;
        private const int WM_GESTURE = 0x0119;

        private const int GID_ZOOM = 3;
        private const int GID_PAN = 4;
        private const int GID_TWOFINGERTAP = 6;

        private const int GF_BEGIN = 0x1;
        private const int GF_END = 0x4;

        private const int GC_ALLGESTURES = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct GESTURECONFIG
        {
            public int dwID;
            public int dwWant;
            public int dwBlock;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINTS
        {
            public short x;
            public short y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GESTUREINFO
        {
            public int cbSize;
            public int dwFlags;
            public int dwID;
            public IntPtr hwndTarget;
            public POINTS ptsLocation;
            public int dwInstanceID;
            public int dwSequenceID;
            public long ullArguments;
            public int cbExtraArgs;
        }

        [DllImport("user32", SetLastError = true)]
        private static extern bool SetGestureConfig(IntPtr hWnd, int dwReserved, int cIDs, [In] GESTURECONFIG[] pGestureConfig, int cbSize);

        [DllImport("user32", SetLastError = true)]
        private static extern bool GetGestureInfo(IntPtr hGestureInfo, ref GESTUREINFO pGestureInfo);

        [DllImport("user32", SetLastError = true)]
        private static extern bool CloseGestureInfoHandle(IntPtr hGestureInfo);

        /// <summary>
        /// Screen point of the previous pan message; the pan offset is the move since then.
        /// </summary>
        private Point _lastPanLocation;

        protected virtual void OnPan(PanEventArgs e)
        {
        }

        protected virtual void OnZoom(ZoomEventArgs e)
        {
        }

        protected virtual void OnTwoFingerTap(TwoFingerTapEventArgs e)
        {
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_GESTURENOTIFY:
                    // Windows pans with one finger only vertically unless told otherwise, so all
                    // gestures are asked for.
                    var config = new[] { new GESTURECONFIG { dwID = 0, dwWant = GC_ALLGESTURES, dwBlock = 0 } };
                    SetGestureConfig(Handle, 0, config.Length, config, Marshal.SizeOf(typeof(GESTURECONFIG)));
                    m.Result = IntPtr.Zero;
                    return;
                case WM_GESTURE:
                    if (ProcessGesture(m.LParam))
                    {
                        CloseGestureInfoHandle(m.LParam);
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    break;
            }

            base.WndProc(ref m);
        }

        private bool ProcessGesture(IntPtr handle)
        {
            var info = new GESTUREINFO { cbSize = Marshal.SizeOf(typeof(GESTUREINFO)) };
            if (!GetGestureInfo(handle, ref info))
            {
                return false;
            }

            var begin = (info.dwFlags & GF_BEGIN) != 0;
            var end = (info.dwFlags & GF_END) != 0;
            var location = new Point(info.ptsLocation.x, info.ptsLocation.y);
            switch (info.dwID)
            {
                case GID_PAN:
                    if (begin)
                    {
                        _lastPanLocation = location;
                    }

                    var offset = new Point(location.X - _lastPanLocation.X, location.Y - _lastPanLocation.Y);
                    _lastPanLocation = location;
                    OnPan(new PanEventArgs(offset, begin, end));
                    return true;
                case GID_ZOOM:
                    // The low 32 bits hold the distance between the two fingers.
                    OnZoom(new ZoomEventArgs(info.ullArguments & 0xFFFFFFFF, begin, end));
                    return true;
                case GID_TWOFINGERTAP:
                    OnTwoFingerTap(new TwoFingerTapEventArgs(begin, end));
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Begin and End mark the first and the last message of one gesture.
    /// </summary>
    public class GestureEventArgs : EventArgs
    {
        public GestureEventArgs(bool begin, bool end)
        {
            Begin = begin;
            End = end;
        }

        public bool Begin { get; private set; }

        public bool End { get; private set; }
    }

    public class PanEventArgs : GestureEventArgs
    {
        public PanEventArgs(Point panOffset, bool begin, bool end)
            : base(begin, end)
        {
            PanOffset = panOffset;
        }

        /// <summary>
        /// Move in pixels since the previous pan message.
        /// </summary>
        public Point PanOffset { get; private set; }
    }

    public class ZoomEventArgs : GestureEventArgs
    {
        public ZoomEventArgs(long distance, bool begin, bool end)
            : base(begin, end)
        {
            Distance = distance;
        }

        /// <summary>
        /// Distance in pixels between the two fingers.
        /// </summary>
        public long Distance { get; private set; }
    }

    public class TwoFingerTapEventArgs : GestureEventArgs
    {
        public TwoFingerTapEventArgs(bool begin, bool end)
            : base(begin, end)
        {
        }
    }
}

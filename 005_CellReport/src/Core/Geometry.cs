using System;

namespace CellReport.Core
{
    /// <summary>
    /// A point in report units (millimetres or device units, as the presenter works in).
    /// </summary>
    [Serializable]
    public struct Point
    {
        public Point(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public override string ToString() => $"{{X={X}, Y={Y}}}";
    }

    /// <summary>
    /// A width and height in report units.
    /// </summary>
    [Serializable]
    public struct Size
    {
        public static readonly Size Empty = new Size();

        public Size(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; set; }

        public float Height { get; set; }

        public bool IsEmpty => Width == 0 && Height == 0;

        public override string ToString() => $"{{Width={Width}, Height={Height}}}";
    }

    /// <summary>
    /// A rectangle given by its top-left corner and size; Right and Bottom follow from them.
    /// </summary>
    [Serializable]
    public struct Rectangle
    {
        public static readonly Rectangle Empty = new Rectangle();

        public Rectangle(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public float Left => X;

        public float Top => Y;

        public float Right => X + Width;

        public float Bottom => Y + Height;

        public Point Location => new Point(X, Y);

        public Size Size => new Size(Width, Height);

        public override string ToString() => $"{{X={X}, Y={Y}, Width={Width}, Height={Height}}}";
    }

    /// <summary>
    /// Page margins: left, right, top and bottom; a change of one side is told to the owner
    /// (PrintSettings) through PropertyChanged.
    /// </summary>
    [Serializable]
    public class Margins : NotifyPropertyChanged
    {
        private float _left;
        private float _right;
        private float _top;
        private float _bottom;

        public Margins()
        {
        }

        public Margins(float all)
            : this(all, all, all, all)
        {
        }

        public Margins(float left, float right, float top, float bottom)
        {
            _left = left;
            _right = right;
            _top = top;
            _bottom = bottom;
        }

        public float Left
        {
            get { return _left; }
            set { _left = value; OnPropertyChanged("Left"); }
        }

        public float Right
        {
            get { return _right; }
            set { _right = value; OnPropertyChanged("Right"); }
        }

        public float Top
        {
            get { return _top; }
            set { _top = value; OnPropertyChanged("Top"); }
        }

        public float Bottom
        {
            get { return _bottom; }
            set { _bottom = value; OnPropertyChanged("Bottom"); }
        }

        public override string ToString() => $"{{Left={Left}, Right={Right}, Top={Top}, Bottom={Bottom}}}";
    }
}

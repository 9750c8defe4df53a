// Stand-in for the WinForms ribbon library (RibbonWinForms package, not served): the enums, event
// arguments, renderers and collections that RibbonControl names. A renderer here only carries the
// ribbon it belongs to; the ribbon draws itself plainly.
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms
{
    /// <summary>
    /// The tab, panel and quick access toolbar types only hold what they are given, each starting
    /// with an empty list-based collection, and tab and panel bounds can be set only inside this
    /// assembly, staying empty rectangles until something there sets them.
    /// </summary>
    public enum RibbonOrbStyle
    {
        Office_2007,
        Office_2010,
        Office_2013
    }

    public enum RibbonTheme
    {
        Normal,
        Blue,
        Green,
        Purple,
        JellyBelly,
        Halloween
    }

    public enum RibbonElementSizeMode
    {
        None,
        Overflow,
        DropDown,
        Compact,
        Medium,
        Large
    }

    public enum RibbonButtonStyle
    {
        Normal,
        DropDown,
        SplitDropDown,
        DropDownListItem
    }

    public class RibbonElementMeasureSizeEventArgs : EventArgs
    {
        internal RibbonElementMeasureSizeEventArgs(Graphics graphics, RibbonElementSizeMode sizeMode)
        {
            Graphics = graphics;
            SizeMode = sizeMode;
        }

        public Graphics Graphics { get; }

        public RibbonElementSizeMode SizeMode { get; }
    }

    public class RibbonElementPaintEventArgs : EventArgs
    {
        internal RibbonElementPaintEventArgs(Rectangle clip, Graphics graphics, RibbonElementSizeMode mode)
        {
            Clip = clip;
            Graphics = graphics;
            Mode = mode;
        }

        public Rectangle Clip { get; }

        public Graphics Graphics { get; }

        public RibbonElementSizeMode Mode { get; }
    }

    public class RibbonRenderer
    {
    }

    public class Office2013OrbRenderer : RibbonRenderer
    {
        public Office2013OrbRenderer(Ribbon ownerRibbon)
        {
            OwnerRibbon = ownerRibbon;
        }

        public Ribbon OwnerRibbon { get; }
    }

    public class RibbonItemCollection : List<RibbonItem>
    {
    }

    public class RibbonTabCollection : List<RibbonTab>
    {
    }

    public class RibbonPanelCollection : List<RibbonPanel>
    {
    }

    public class RibbonQuickAccessToolbar
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonTab
    {
        public RibbonTab(string text)
        {
            Text = text;
        }

        public string Text { get; set; }

        public string AltKey { get; set; }

        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();

        public Rectangle TabBounds { get; internal set; }

        public Rectangle TabContentBounds { get; internal set; }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string text)
        {
            Text = text;
        }

        public string Text { get; set; }

        public RibbonItemCollection Items { get; } = new RibbonItemCollection();

        public bool ButtonMoreVisible { get; set; }

        public bool ButtonMoreEnabled { get; set; }

        public Rectangle Bounds { get; internal set; }
    }
}

/*
 * Base class for drawing backends. Every drawing primitive is a virtual no-op that a concrete
 * renderer overrides, and pager drawing is built on top of RenderText. RenderLine goes through
 * RenderLines, and CreateImage returns null unless overridden.
 */
using System;
using CellReport.Core;
using CellReport.Core.Contents;

namespace CellReport.Presenters
{
    public abstract class BaseRenderer
    {
        /// <summary>
        /// For a collection, its text items are joined into one string and drawn with the style and
        /// color of the last text item. A single text item draws its own text. Any other content,
        /// including null, draws nothing. The font size is multiplied by scale, so 10 at scale 0.8
        /// becomes 8.
        /// </summary>
        protected void RenderPagerContent(object context, BaseContent content, Rectangle bounds, HorizontalAlignment h, float scale)
        {
            TextBasedContent textBasedContent = null;
            string str = string.Empty;
            if (content is CollectionContent collection)
            {
                // If a single line collection contains several content, then all text is combined
                foreach (var item in collection.GetContents())
                {
                    if (item is TextBasedContent cont)
                    {
                        textBasedContent = cont;
                        str += cont.GetTextForRender();
                    }
                }
            }
            else if (content is TextBasedContent cont)
            {
                textBasedContent = cont;
                str = cont.GetTextForRender();
            }
            if (textBasedContent != null)
            {
                var defaultStyle = (TextContentStyle)textBasedContent.GetActualStyle();
                float fontSize = scale * defaultStyle.Font.Size;
                RenderText(context, bounds, str, textBasedContent.GetColor(), h, VerticalAlignment.Middle, defaultStyle.Angle, defaultStyle.Font.Family, fontSize, defaultStyle.Font.Style, defaultStyle.Direction);
            }
        }

        /// <summary>
        /// The three parts share the same bounds and differ only in horizontal alignment. With a
        /// null context nothing is drawn, which is what layout-only passes depend on.
        /// </summary>
        public void RenderPager(object context, Pager pager, Rectangle bounds, float scale)
        {
            if (pager == null || context == null)
            {
                return;
            }

            RenderPagerContent(context, pager.Left, bounds, HorizontalAlignment.Left, scale);
            RenderPagerContent(context, pager.Center, bounds, HorizontalAlignment.Center, scale);
            RenderPagerContent(context, pager.Right, bounds, HorizontalAlignment.Right, scale);
        }

        public virtual void RenderImage(object context, Rectangle cellRect, byte[] data) { }
        public virtual void RenderText(object context, Rectangle textRect, string text, string color, HorizontalAlignment h, VerticalAlignment v, float angle, string fontFamily, float fontSize, FontStyle fontStyle, Direction direction) { }
        public virtual void RenderBarCode(object context, Rectangle cellRect, BarCodeContent content, string color, string fontFamily, float fontSize, FontStyle fontStyle, Orientation orientation) { }
        public virtual void RenderLine(object context, string color, float lineWidth, float x1, float y1, float x2, float y2)
        {
            // A single segment is drawn as a solid two-point polyline.
            RenderLines(context, color, lineWidth, LineStyle.Solid, new[] { new Core.Point(x1, y1), new Core.Point(x2, y2) });
        }
        public virtual void RenderLines(object context, string color, float lineWidth, LineStyle style, params Core.Point[] points) { }
        public virtual void RenderRect(object context, Rectangle rect, string color, LineStyle style, float lineWidth) { }
        public virtual void RenderFillRect(object context, Rectangle rect, float angle, params string[] colors) { }
        public virtual void RenderChart(object context, Rectangle rect, ChartContent content) { }
        public virtual void SetClip(object context, Rectangle rect) { }
        public virtual byte[] CreateImage(int width, int height, Action<object> renderAction)
        {
            return null;
        }
    }
}

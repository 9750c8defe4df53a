/*
 * Builds one CSS rule as a dictionary from property names to values under a selector, and renders
 * that rule as text. The static factories turn a cell style, a text style or an image URI into a
 * class rule for a given id. They also supply the fixed rules for the page, table and img
 * elements. Because the class is a Dictionary, adding the same property twice throws, so each
 * builder sets each property at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CellReport.Core;
using CellReport.Core.Contents;

namespace CellReport.Export.Html
{
    class CssClass : Dictionary<string, string>
    {
        /// <summary>
        /// Selector text written out verbatim, such as a class selector with a leading dot or a
        /// list like html, body, td.
        /// </summary>
        public string Name { get; private set; }

        public CssClass(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            AppendTo(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a blank line, the selector, an opening brace, then one tab-indented "name:
        /// value;" line per property in the dictionary's enumeration order, and finally the closing
        /// brace.
        /// </summary>
        public void AppendTo(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine(Name);
            sb.AppendLine("{");
            foreach (var pair in this)
            {
                sb.Append("\t");
                sb.Append(pair.Key);
                sb.Append(": ");
                sb.Append(pair.Value);
                sb.Append(";");
                sb.AppendLine();
            }
            sb.AppendLine("}");
        }

        /// <summary>
        /// Maps the fill, borders and paddings of a cell. An empty border set or padding set adds
        /// nothing.
        /// </summary>
        private void AddCellStyle(CellStyle style)
        {
            if (style.HasColor)
            {
                Add("background-color", HtmlHelper.GetColor(style.Color));
            }
            if (!style.Borders.IsEmpty())
            {
                // When all four sides match, the top border stands for them all in the single
                // border shorthand.
                if (style.Borders.IsRectangle())
                {
                    Add("border", HtmlHelper.GetBorder(style.Borders.Top));
                }
                else
                {
                    Add("border-left", HtmlHelper.GetBorder(style.Borders.Left));
                    Add("border-right", HtmlHelper.GetBorder(style.Borders.Right));
                    Add("border-top", HtmlHelper.GetBorder(style.Borders.Top));
                    Add("border-bottom", HtmlHelper.GetBorder(style.Borders.Bottom));
                }
            }
            if (!style.Paddings.IsEmpty())
            {
                // Paddings are in millimetres and become pixel values through GetDimension.
                // Identical sides use the padding shorthand, taking the Top value.
                if (style.Paddings.IsIdentical())
                {
                    Add("padding", HtmlHelper.GetDimension(style.Paddings.Top, GraphicsUnit.Millimeter));
                }
                else
                {
                    Add("padding-left", HtmlHelper.GetDimension(style.Paddings.Left, GraphicsUnit.Millimeter));
                    Add("padding-right", HtmlHelper.GetDimension(style.Paddings.Right, GraphicsUnit.Millimeter));
                    Add("padding-top", HtmlHelper.GetDimension(style.Paddings.Top, GraphicsUnit.Millimeter));
                    Add("padding-bottom", HtmlHelper.GetDimension(style.Paddings.Bottom, GraphicsUnit.Millimeter));
                }
            }
        }

        private void AddTextStyle(TextContentStyle style)
        {
            // The lowercased enum name serves as the CSS keyword, so Left gives left and Justify
            // gives justify.
            Add("text-align", style.HAlignment.ToString().ToLower());
            if (!string.IsNullOrEmpty(style.Color))
            {
                Add("color", HtmlHelper.GetColor(style.Color));
            }
            Add("font-size", HtmlHelper.GetDimension(style.Font.Size, GraphicsUnit.Point));
            Add("font-family", style.Font.Family);
            // Underline and strikeout share the text-decoration property, so they are collected
            // first and joined with a space into one value.
            var decors = new List<string>();
            if ((style.Font.Style & FontStyle.Underline) == FontStyle.Underline)
            {
                decors.Add("underline");
            }
            if ((style.Font.Style & FontStyle.Strikeout) == FontStyle.Strikeout)
            {
                decors.Add("line-through");
            }
            if (decors.Any())
            {
                Add("text-decoration", string.Join(" ", decors.ToArray()));
            }
            if ((style.Font.Style & FontStyle.Bold) == FontStyle.Bold)
            {
                Add("font-weight", "bold");
            }
            if ((style.Font.Style & FontStyle.Italic) == FontStyle.Italic)
            {
                Add("font-style", "italic");
            }
            // Rotation pivots on the edge or corner named by the two alignments, so the text turns
            // about the side it is aligned to.
            if (style.Angle != 0)
            {
                var hAlign = style.HAlignment;
                // justify is not a position keyword for transform-origin, so it falls back to
                // left.
                if (hAlign == HorizontalAlignment.Justify)
                {
                    hAlign = HorizontalAlignment.Left;
                }
                string vAlign = style.VAlignment.ToString().ToLower();
                // CSS has no middle keyword for an origin, so center is used instead. Top and
                // Bottom work once lowercased.
                if (style.VAlignment == VerticalAlignment.Middle)
                {
                    vAlign = "center";
                }
                string transform = string.Format("rotate({0}deg)", style.Angle);
                string origin = string.Format("{0} {1}", hAlign.ToString().ToLower(), vAlign);
                Add("transform", transform);
                Add("transform-origin", origin);
                // The same transform is repeated under the -ms- and -webkit- prefixes for browsers
                // that read only the prefixed forms.
                Add("-ms-transform", transform);
                Add("-ms-transform-origin", origin);
                Add("-webkit-transform", transform);
                Add("-webkit-transform-origin", origin);
            }
        }

        /// <summary>
        /// CellStyle is tested first. A style that is neither type yields a rule that has a
        /// selector but no properties.
        /// </summary>
        public static CssClass GetFromStyle(string id, BaseStyle style)
        {
            CssClass css = new CssClass("." + id);
            if (style is CellStyle)
            {
                css.AddCellStyle((CellStyle)style);
            }
            else if (style is TextContentStyle)
            {
                css.AddTextStyle((TextContentStyle)style);
            }
            return css;
        }

        /// <summary>
        /// The prefix test ignores case. Resource and file URIs are read through the manager and
        /// inlined as a data URI. HTTP URIs are linked by their address. Any other scheme gets only
        /// background-size, so no image shows. A background-size of 100% 100% stretches the picture
        /// to the element's box.
        /// </summary>
        public static CssClass GetFromUri(string id, string uri, CellManager manager)
        {
            CssClass css = new CssClass("." + id);
            css.Add("background-size", "100% 100%");
            if (uri.ToUpper().StartsWith("RESOURCE") || uri.ToUpper().StartsWith("FILE"))
            {
                var imageData = manager.GetDataByUri(uri);
                css.Add("background-image", string.Format("url({0})", HtmlHelper.GetEmbeddedImage(imageData)));
            }
            else if (uri.ToUpper().StartsWith("HTTP"))
            {
                css.Add("background-image", string.Format("url('{0}')", uri));
            }
            return css;
        }

        public static CssClass GetBodyClass()
        {
            return new CssClass("html, body, td")
            {
                { "padding", "0" },
                { "margin", "0" },
            };
        }

        public static CssClass GetTableClass()
        {
            return new CssClass("table")
            {
                { "border-collapse", "collapse" },
                { "border-spacing", "0" },
            };
        }

        public static CssClass GetImgClass()
        {
            return new CssClass("img")
            {
                { "display", "block" },
            };
        }
    }
}

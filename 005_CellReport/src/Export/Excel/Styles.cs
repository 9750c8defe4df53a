/*
 * Builds the spreadsheet style table for an Excel package. Callers register groups of report
 * styles with AddStyles, which removes duplicates and returns the group's position as a string.
 * Save later writes /xl/styles.xml with one cellXfs entry per registered group, in that same
 * order, so those strings work as cell style indexes. Save works in two passes: the first collects
 * distinct fonts, fill colors, borders and number formats, and the second points each group at
 * their positions, offset past the built-in entries each table starts with. FillBorder turns a
 * border's line style and weight into a spreadsheet border style name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace CellReport.Export.Excel
{
    internal class Styles
    {
        /// <summary>
        /// Slot 0 holds an empty chain, so index 0 is a plain default format and AddStyles() with
        /// no arguments returns "0". Entries are only appended, so an index once returned stays
        /// valid.
        /// </summary>
        private readonly List<StylesChain> _chains = new List<StylesChain>{ new StylesChain() };

        /// <summary>
        /// Maps uppercase eight-digit color strings to names; FindColorName matches only these
        /// exact eight keys.
        /// </summary>
        private static readonly Dictionary<string, string> ExcelColors = new Dictionary<string, string>
        {
            { "#FF000000", "Black" },
            { "#FFFFFFFF", "White" },
            { "#FFFF0000", "Red" },
            { "#FF00FF00", "Green" },
            { "#FF0000FF", "Blue" },
            { "#FFFFFF00", "Yellow" },
            { "#FFFF00FF", "Magenta" },
            { "#FF00FFFF", "Cyan" }
        };

        /// <summary>
        /// Writes the four components from ParseColor as eight uppercase hex digits, two per
        /// component, in the order FillBorder names alpha, red, green, blue; X2 pads, so a
        /// component of 10 becomes "0A".
        /// </summary>
        public static string ConvertColor(string color)
        {
            Core.BaseStyle.ParseColor(color, out var a, out var b, out var c, out var e);
            return $"{a:X2}{b:X2}{c:X2}{e:X2}";
        }

        public static string FindColorName(string color)
        {
            // Uppercasing lets "#ff0000ff" match "#FF0000FF"; any other color yields null, and
            // color must not be null.
            color = color.ToUpper();
            return ExcelColors.ContainsKey(color) ? ExcelColors[color] : null;
        }

        public string AddStyles(params Core.BaseStyle[] styles)
        {
            var chain = new StylesChain(styles);
            // IndexOf uses StylesChain.Equals, so AddStyles(a, b) followed by AddStyles(b, a)
            // finds the first chain and returns the same index instead of adding another.
            var index = _chains.IndexOf(chain);
            if (index < 0)
            {
                index = _chains.Count;
                _chains.Add(chain);
            }
            // Invariant culture keeps the index free of locale-specific digits, since it is
            // written into sheet XML.
            return index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A group of styles applied together to one cell; equality ignores order so the chain list
        /// in Styles holds each combination once.
        /// </summary>
        private class StylesChain
        {
            private readonly Core.BaseStyle[] _styles;

            public StylesChain(params Core.BaseStyle[] styles)
            {
                _styles = styles;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                    return true;

                // Equal only with the same length and every style of this chain found somewhere in
                // the other, compared with the styles' own Equals.
                if (obj is StylesChain other && other._styles.Length == _styles.Length)
                {
                    foreach (var style in _styles)
                    {
                        bool found = false;
                        foreach (var otherStyle in other._styles)
                            found = found || style.Equals(otherStyle);
                        if (!found)
                            return false;
                    }
                    return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                // Summing does not depend on order, matching Equals: chains with the same styles
                // in a different order hash alike.
                int hashCode = 0;
                foreach (var style in _styles)
                    hashCode += style.GetHashCode();
                return hashCode;
            }

            public IEnumerable<Core.BaseStyle> GetStyles()
            {
                return _styles;
            }
        }

        /// <summary>
        /// Key for the fonts table: text styles with equal font and equal color share one font
        /// entry.
        /// </summary>
        private class ExcelFont
        {
            public Core.FontInfo Font { get; set; }
            public string Color { get; set; }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                    return true;

                return obj is ExcelFont other && other.Font.Equals(Font) && other.Color.Equals(Color);
            }

            public override int GetHashCode()
            {
                return Font.GetHashCode() + Color.GetHashCode();
            }
        }

        /// <summary>
        /// A decimal style counts as formatted only when its pattern contains '.', so "0.00" does
        /// and "0" does not; any other format style counts when its pattern is non-empty. Save runs
        /// this same test in both passes so every format it looks up was collected.
        /// </summary>
        private bool HasFormat(Core.Contents.FormatContentStyle formatStyle)
        {
            return formatStyle is Core.Contents.DecimalContentStyle ? formatStyle.Format.Contains('.') : !string.IsNullOrEmpty(formatStyle.Format);
        }

        internal void Save(Package package, PackagePart workbookPart)
        {
            var uri = new Uri("/xl/styles.xml", UriKind.Relative);
            // Creates the styles part and links it from the workbook part with the styles
            // relationship, which is how the workbook finds it.
            var part = package.CreatePart(uri, "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml", CompressionOption.Normal);
            workbookPart.CreateRelationship(uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles");
            var excelFonts = new List<ExcelFont>();
            var excelColors = new List<string>();
            var bordersList = new List<Core.Borders>();
            var formats = new List<string>();
            // First pass: collect each distinct font, fill color, border set and number format in
            // first-seen order; list positions become ids in the second pass.
            foreach (var chain in _chains)
            {
                foreach (var style in chain.GetStyles())
                {
                    if (style is Core.Contents.TextContentStyle)
                    {
                        var excelFont = new ExcelFont
                        {
                            Font = (style as Core.Contents.TextContentStyle).Font,
                            Color = (style as Core.Contents.TextContentStyle).Color
                        };
                        if (excelFonts.IndexOf(excelFont) < 0)
                            excelFonts.Add(excelFont);
                    }
                    if (style is Core.CellStyle cellStyle)
                    {
                        // Empty border sets are not collected; those cells keep the default border
                        // 0.
                        if (!cellStyle.Borders.IsEmpty() && bordersList.IndexOf(cellStyle.Borders) < 0)
                            bordersList.Add(cellStyle.Borders);
                        // Only cell styles with HasColor contribute a fill color.
                        if (cellStyle.HasColor && excelColors.IndexOf(cellStyle.Color) < 0)
                            excelColors.Add(cellStyle.Color);
                    }
                    if (style is Core.Contents.FormatContentStyle formatStyle && HasFormat(formatStyle) && formats.IndexOf(formatStyle.Format) < 0)
                        formats.Add(formatStyle.Format);
                }
            }
            var numFmtsElement = new XElement(ExcelExporter.schemaMain + "numFmts", new XAttribute("count", formats.Count));
            // Ids below 164 belong to the built-in number formats, so custom ones start there: the
            // first collected format gets 164, the next 165.
            var formatId = 164;
            foreach (var format in formats)
            {
                // Each '-' is escaped with a backslash so it shows as a literal character; "0-00"
                // is written as "0\-00".
                numFmtsElement.Add(new XElement(ExcelExporter.schemaMain + "numFmt", new XAttribute("numFmtId", formatId), new XAttribute("formatCode", format.Replace("-", "\\-"))));
                ++formatId;
            }
            // Font 0 is a fixed 11-point Calibri default, so the count is one more than the
            // collected fonts and each collected font's id is its list position plus one.
            var fontsElement = new XElement(ExcelExporter.schemaMain + "fonts", new XAttribute("count", excelFonts.Count + 1), new XElement(ExcelExporter.schemaMain + "font", new XElement(ExcelExporter.schemaMain + "sz", new XAttribute("val", 11)), new XElement(ExcelExporter.schemaMain + "name", new XAttribute("val", "Calibri"))));
            foreach (var excelFont in excelFonts)
            {
                // The size is written with the invariant culture so it always uses a '.' decimal
                // point.
                var fontElement = new XElement(ExcelExporter.schemaMain + "font", new XElement(ExcelExporter.schemaMain + "sz", new XAttribute("val", excelFont.Font.Size.ToString(CultureInfo.InvariantCulture))), new XElement(ExcelExporter.schemaMain + "name", new XAttribute("val", excelFont.Font.Family)));
                // Each flag set in the font's style bits adds its own empty element, so a bold
                // italic font gets both b and i.
                if ((excelFont.Font.Style & Core.FontStyle.Bold) == Core.FontStyle.Bold)
                    fontElement.Add(new XElement(ExcelExporter.schemaMain + "b"));
                if ((excelFont.Font.Style & Core.FontStyle.Italic) == Core.FontStyle.Italic)
                    fontElement.Add(new XElement(ExcelExporter.schemaMain + "i"));
                if ((excelFont.Font.Style & Core.FontStyle.Underline) == Core.FontStyle.Underline)
                    fontElement.Add(new XElement(ExcelExporter.schemaMain + "u"));
                if ((excelFont.Font.Style & Core.FontStyle.Strikeout) == Core.FontStyle.Strikeout)
                    fontElement.Add(new XElement(ExcelExporter.schemaMain + "strike"));
                fontElement.Add(new XElement(ExcelExporter.schemaMain + "color", new XAttribute("rgb", ConvertColor(excelFont.Color))));
                fontsElement.Add(fontElement);
            }
            // Fills 0 and 1 are the fixed none and gray125 patterns, so the collected color at
            // list position 0 becomes fill 2.
            var fillsElement = new XElement(ExcelExporter.schemaMain + "fills", new XAttribute("count", excelColors.Count + 2), new XElement(ExcelExporter.schemaMain + "fill", new XElement(ExcelExporter.schemaMain + "patternFill", new XAttribute("patternType", "none"))), new XElement(ExcelExporter.schemaMain + "fill", new XElement(ExcelExporter.schemaMain + "patternFill", new XAttribute("patternType", "gray125"))));
            foreach (var color in excelColors)
                fillsElement.Add(new XElement(ExcelExporter.schemaMain + "fill", new XElement(ExcelExporter.schemaMain + "patternFill", new XAttribute("patternType", "solid"), new XElement(ExcelExporter.schemaMain + "fgColor", new XAttribute("rgb", ConvertColor(color))), new XElement(ExcelExporter.schemaMain + "bgColor", new XAttribute("indexed", 64)))));
            // Border 0 has empty sides and means no border; collected border sets follow from id
            // 1.
            var bordersElement = new XElement(ExcelExporter.schemaMain + "borders", new XAttribute("count", bordersList.Count + 1), new XElement(ExcelExporter.schemaMain + "border", new XElement(ExcelExporter.schemaMain + "left"), new XElement(ExcelExporter.schemaMain + "right"), new XElement(ExcelExporter.schemaMain + "top"), new XElement(ExcelExporter.schemaMain + "bottom"), new XElement(ExcelExporter.schemaMain + "diagonal")));
            foreach (var borders in bordersList)
                bordersElement.Add(new XElement(ExcelExporter.schemaMain + "border", FillBorder(borders.Left, new XElement(ExcelExporter.schemaMain + "left")), FillBorder(borders.Right, new XElement(ExcelExporter.schemaMain + "right")), FillBorder(borders.Top, new XElement(ExcelExporter.schemaMain + "top")), FillBorder(borders.Bottom, new XElement(ExcelExporter.schemaMain + "bottom")), new XElement(ExcelExporter.schemaMain + "diagonal")));
            // The one base format that every cellXfs entry refers to through xfId 0.
            var cellStyleXfsElement = new XElement(ExcelExporter.schemaMain + "cellStyleXfs", new XAttribute("count", 1), new XElement(ExcelExporter.schemaMain + "xf", new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("numFmtId", 0), new XAttribute("applyNumberFormat", 0), new XAttribute("applyBorder", 0), new XAttribute("applyAlignment", 0), new XAttribute("applyProtection", 0)));
            var cellXfsElement = new XElement(ExcelExporter.schemaMain + "cellXfs");
            // Second pass: one xf per chain in _chains order, so the xf at position n is the one
            // AddStyles returned n for; the empty chain at 0 becomes an xf carrying only xfId.
            foreach (var chain in _chains)
            {
                var xfElement = new XElement(ExcelExporter.schemaMain + "xf", new XAttribute("xfId", 0));
                // All styles of a chain add attributes to one xf, and LINQ to XML throws when the
                // same attribute name is added twice, so a chain must not hold two styles that set
                // the same attribute, such as two text styles.
                foreach (var style in chain.GetStyles())
                {
                    if (style is Core.Contents.TextContentStyle)
                    {
                        var excelFont = new ExcelFont()
                        {
                            Font = (style as Core.Contents.TextContentStyle).Font,
                            Color = (style as Core.Contents.TextContentStyle).Color
                        };
                        // Plus one skips the default font; the font was collected in the first
                        // pass, so IndexOf finds it.
                        int index = excelFonts.IndexOf(excelFont) + 1;
                        xfElement.Add(new XAttribute("fontId", index), new XAttribute("applyFont", 1));
                        // Text always wraps; vertical Top and Bottom map to top and bottom,
                        // horizontal Right and Left to right and left, and any other value to
                        // center.
                        xfElement.Add(new XAttribute("applyAlignment", 1), new XElement(ExcelExporter.schemaMain + "alignment", new XAttribute("wrapText", 1), new XAttribute("vertical", (style as Core.Contents.TextContentStyle).VAlignment == Core.Contents.VerticalAlignment.Top ? "top" : (style as Core.Contents.TextContentStyle).VAlignment == Core.Contents.VerticalAlignment.Bottom ? "bottom" : "center"), new XAttribute("horizontal", (style as Core.Contents.TextContentStyle).HAlignment == Core.Contents.HorizontalAlignment.Right ? "right" : (style as Core.Contents.TextContentStyle).HAlignment == Core.Contents.HorizontalAlignment.Left ? "left" : "center")));
                    }

                    if (style is Core.CellStyle && !(style as Core.CellStyle).Borders.IsEmpty())
                    {
                        // Plus one skips the default empty border at id 0.
                        int borderIndex = bordersList.IndexOf((style as Core.CellStyle).Borders) + 1;
                        xfElement.Add(new XAttribute("borderId", borderIndex));
                    }

                    if (style is Core.CellStyle)
                    {
                        // A color missing from the list gives fill 0 (none); one at list position
                        // 1 gives fill 3. Found colors always give 2 or more, so applyFill is set
                        // only for a real fill.
                        int colorIndex = excelColors.IndexOf((style as Core.CellStyle).Color);
                        int fillId = colorIndex < 0 ? 0 : colorIndex + 2;
                        xfElement.Add(new XAttribute("fillId", fillId));
                        if (fillId > 0)
                            xfElement.Add(new XAttribute("applyFill", 1));
                    }

                    if (style is Core.Contents.FormatContentStyle && HasFormat(style as Core.Contents.FormatContentStyle))
                    {
                        // Custom numFmt ids are written starting at 164, matching formats.IndexOf +
                        // 164. The same HasFormat test as in the first pass keeps the lookup from
                        // returning -1.
                        int index = formats.IndexOf((style as Core.Contents.FormatContentStyle).Format) + 164;
                        xfElement.Add(new XAttribute("numFmtId", index), new XAttribute("applyNumberFormat", 1));
                    }
                }
                cellXfsElement.Add(xfElement);
            }
            // The count goes on after the entries and equals the number of chains, one xf each.
            cellXfsElement.Add(new XAttribute("count", _chains.Count));
            // The single named cell style points at the base format.
            var cellStylesElement = new XElement(ExcelExporter.schemaMain + "cellStyles", new XAttribute("count", 1), new XElement(ExcelExporter.schemaMain + "cellStyle", new XAttribute("name", "CellReportStyle"), new XAttribute("xfId", 0)));
            // Child elements are added in the fixed order the styleSheet schema requires.
            var styleSheetElement = new XElement(ExcelExporter.schemaMain + "styleSheet", numFmtsElement, fontsElement, fillsElement, bordersElement, cellStyleXfsElement, cellXfsElement, cellStylesElement, new XElement(ExcelExporter.schemaMain + "dxfs", new XAttribute("count", 0)), new XElement(ExcelExporter.schemaMain + "tableStyles", new XAttribute("count", 0), new XAttribute("defaultTableStyle", "TableStyleMedium9"), new XAttribute("defaultPivotStyle", "PivotStyleLight16")));
            styleSheetElement.Save(new StreamWriter(part.GetStream()));
        }

        /// <summary>
        /// Fills one side element of a border; an empty border or LineStyle.None leaves the element
        /// bare, which means no line on that side.
        /// </summary>
        private XElement FillBorder(Core.Border border, XElement element)
        {
            if (border.IsEmpty() || border.Style == Core.LineStyle.None)
                return element;

            string styleName;
            // For dot and dash styles, a weight above 0.5 picks the heavier name: Dash at 0.5
            // stays "dashed" and at 0.75 becomes "mediumDashed", and Dot goes from "hair" to
            // "dotted".
            switch (border.Style)
            {
                case Core.LineStyle.Dot:
                    styleName = "hair";
                    if (border.Weight > 0.5)
                    {
                        styleName = "dotted";
                        break;
                    }
                    break;
                case Core.LineStyle.Dash:
                    styleName = "dashed";
                    if (border.Weight > 0.5)
                    {
                        styleName = "mediumDashed";
                        break;
                    }
                    break;
                case Core.LineStyle.DashDot:
                    styleName = "dashDot";
                    if (border.Weight > 0.5)
                    {
                        styleName = "mediumDashDot";
                        break;
                    }
                    break;
                case Core.LineStyle.DashDotDot:
                    styleName = "dashDotDot";
                    if (border.Weight > 0.5)
                    {
                        styleName = "mediumDashDotDot";
                        break;
                    }
                    break;
                // Any other line style goes by weight alone: below 0.5 is thin, 0.5 up to below 1
                // is medium, 1 or more is thick, so 0.75 gives "medium".
                default:
                    styleName = "thick";
                    if (border.Weight < 0.5)
                    {
                        styleName = "thin";
                        break;
                    }
                    if (border.Weight < 1f)
                        styleName = "medium";
                    break;
            }
            // Same eight-digit hex form as ConvertColor.
            Core.BaseStyle.ParseColor(border.Color, out var alpha, out var red, out var green, out var blue);
            var rgb = $"{alpha:X2}{red:X2}{green:X2}{blue:X2}";
            element.Add(new XElement(ExcelExporter.schemaMain + "color", new XAttribute("rgb", rgb)));
            element.Add(new XAttribute("style", styleName));
            return element;
        }
    }
}

// Stand-in for Topten.RichTextKit's RichString (package not served): styled text laid out in lines
// (word wrapping within MaxWidth, lines cut at MaxHeight, per-character font fallback) and painted on
// an SKCanvas with SkiaSharp. Only the members that CellReport calls are here.
using System;
using System.Collections.Generic;
using System.Text;
using SkiaSharp;

namespace Topten.RichTextKit
{
    /// <summary>
    /// Collects styled pieces and splits them into one cluster per character, each with its own
    /// measured font. It breaks the clusters into lines within MaxWidth and MaxHeight, caches those
    /// lines until a setter or Add clears them, and paints each line as runs of one font in black.
    /// </summary>
    public class RichString
    {
        static readonly Dictionary<string, SKTypeface> _typefaces = new Dictionary<string, SKTypeface>();

        readonly List<Piece> _pieces = new List<Piece>();
        string _fontFamily;
        float _fontSize = 16;
        bool _fontItalic;
        int _fontWeight = 400;
        TextAlignment _alignment = TextAlignment.Auto;
        float? _maxWidth;
        float? _maxHeight;
        List<Line> _lines;

        public float? MaxWidth
        {
            get => _maxWidth;
            set { _maxWidth = value; _lines = null; }
        }

        public float? MaxHeight
        {
            get => _maxHeight;
            set { _maxHeight = value; _lines = null; }
        }

        public float MeasuredWidth
        {
            get
            {
                float width = 0;
                foreach (var line in Layout())
                {
                    width = Math.Max(width, line.Width);
                }

                return width;
            }
        }

        public float MeasuredHeight
        {
            get
            {
                float height = 0;
                foreach (var line in Layout())
                {
                    height += line.Height;
                }

                return height;
            }
        }

        public RichString FontFamily(string fontFamily)
        {
            _fontFamily = fontFamily;
            return this;
        }

        public RichString FontSize(float fontSize)
        {
            _fontSize = fontSize;
            return this;
        }

        public RichString FontItalic(bool fontItalic)
        {
            _fontItalic = fontItalic;
            return this;
        }

        public RichString FontWeight(int fontWeight)
        {
            _fontWeight = fontWeight;
            return this;
        }

        public RichString Alignment(TextAlignment alignment)
        {
            _alignment = alignment;
            _lines = null;
            return this;
        }

        /// <summary>
        /// Appends text in the style set so far.
        /// </summary>
        public RichString Add(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                var style = new SKFontStyle(_fontWeight, (int)SKFontStyleWidth.Normal, _fontItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                _pieces.Add(new Piece { Text = text, Family = _fontFamily, Style = style, Size = _fontSize });
                _lines = null;
            }

            return this;
        }

        /// <summary>
        /// Paints the laid-out text with its top-left corner at the given point.
        /// </summary>
        public void Paint(SKCanvas canvas, SKPoint position)
        {
            var lines = Layout();
            float alignWidth = _maxWidth ?? MeasuredWidth;

            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            float top = position.Y;
            foreach (var line in lines)
            {
                float x = position.X;
                // TextAlignment.Auto falls through to left alignment on every line here, because
                // the stub has no bidirectional text. RichTextKit supports bidirectional text and
                // aligns right-to-left text to the right under Auto.
                if (_alignment == TextAlignment.Center)
                {
                    x += (alignWidth - line.Width) / 2;
                }
                else if (_alignment == TextAlignment.Right)
                {
                    x += alignWidth - line.Width;
                }

                float baseline = top + line.Ascent;
                int i = line.Start;
                while (i < line.End)
                {
                    // Consecutive characters in one font are drawn as one run.
                    var font = _clusters[i].Font;
                    var run = new StringBuilder();
                    float runWidth = 0;
                    while (i < line.End && _clusters[i].Font == font)
                    {
                        run.Append(_clusters[i].Text);
                        runWidth += _clusters[i].Width;
                        i++;
                    }

                    // Each run is drawn as plain characters whose widths were measured one by one,
                    // with no shaping. RichTextKit shapes text, so kerning, ligatures and complex
                    // scripts may measure and look different there.
                    canvas.DrawText(run.ToString(), x, baseline, font, paint);
                    x += runWidth;
                }

                top += line.Height;
            }
        }

        List<Cluster> _clusters;

        List<Line> Layout()
        {
            if (_lines != null)
            {
                return _lines;
            }

            _clusters = BuildClusters();
            _lines = new List<Line>();

            float maxWidth = _maxWidth ?? float.MaxValue;
            int start = 0;
            float totalHeight = 0;
            while (start < _clusters.Count)
            {
                int end = start;
                float width = 0;
                int lastBreak = -1;
                bool hardBreak = false;
                // Lines wrap only after whitespace or at a line break. If a word has no space
                // before the point where it overflows, the line is cut at that character.
                // RichTextKit follows the Unicode line-breaking rules, which also allow breaks
                // such as after a hyphen or between CJK characters.
                while (end < _clusters.Count)
                {
                    var c = _clusters[end];
                    if (c.IsLineBreak)
                    {
                        hardBreak = true;
                        break;
                    }

                    // Spaces may hang past the right edge; other characters wrap.
                    if (!c.IsSpace && width + c.Width > maxWidth && end > start)
                    {
                        break;
                    }

                    width += c.Width;
                    end++;
                    if (c.IsSpace)
                    {
                        lastBreak = end;
                    }
                }

                int next = end;
                if (hardBreak)
                {
                    next = end + 1;
                }
                else if (end < _clusters.Count && lastBreak > start)
                {
                    // Wrap after the last space rather than inside a word.
                    end = lastBreak;
                    next = lastBreak;
                }

                var line = MakeLine(start, end);
                if (_maxHeight.HasValue && _lines.Count > 0 && totalHeight + line.Height > _maxHeight.Value)
                {
                    break;
                }

                _lines.Add(line);
                totalHeight += line.Height;
                start = next;

                if (hardBreak && start == _clusters.Count)
                {
                    // A closing line break starts one more, empty, line.
                    var empty = MakeLine(start, start);
                    if (!_maxHeight.HasValue || totalHeight + empty.Height <= _maxHeight.Value)
                    {
                        _lines.Add(empty);
                    }

                    break;
                }
            }

            return _lines;
        }

        Line MakeLine(int start, int end)
        {
            var line = new Line { Start = start, End = end };
            float width = 0;
            float trailing = 0;
            for (int i = start; i < end; i++)
            {
                var c = _clusters[i];
                width += c.Width;
                trailing = c.IsSpace ? trailing + c.Width : 0;
                ApplyMetrics(line, c.Font);
            }

            if (start == end)
            {
                // An empty line takes its height from the font of the neighbouring text.
                var font = start < _clusters.Count ? _clusters[start].Font
                    : start > 0 ? _clusters[start - 1].Font
                    : null;
                if (font != null)
                {
                    ApplyMetrics(line, font);
                }
            }

            line.Width = width - trailing;
            return line;
        }

        static void ApplyMetrics(Line line, SKFont font)
        {
            var metrics = font.Metrics;
            line.Ascent = Math.Max(line.Ascent, -metrics.Ascent);
            line.Height = Math.Max(line.Height, font.Spacing);
        }

        List<Cluster> BuildClusters()
        {
            var clusters = new List<Cluster>();
            var fonts = new Dictionary<string, SKFont>();
            foreach (var piece in _pieces)
            {
                var primary = GetTypeface(piece.Family, piece.Style);
                string text = piece.Text.Replace("\r\n", "\n");
                for (int i = 0; i < text.Length; i++)
                {
                    string ch = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                        ? text.Substring(i++, 2)
                        : text[i].ToString();

                    if (ch == "\n" || ch == "\r")
                    {
                        clusters.Add(new Cluster { Text = ch, IsLineBreak = true, Font = GetFont(fonts, primary, piece.Size) });
                        continue;
                    }

                    int codepoint = char.ConvertToUtf32(ch, 0);
                    var typeface = primary;
                    if (!primary.ContainsGlyph(codepoint))
                    {
                        // Characters the chosen font lacks are taken from a font that has them.
                        typeface = SKFontManager.Default.MatchCharacter(piece.Family, piece.Style, null, codepoint) ?? primary;
                    }

                    var font = GetFont(fonts, typeface, piece.Size);
                    clusters.Add(new Cluster
                    {
                        Text = ch,
                        Font = font,
                        Width = font.MeasureText(ch),
                        IsSpace = char.IsWhiteSpace(ch, 0),
                    });
                }
            }

            return clusters;
        }

        static SKFont GetFont(Dictionary<string, SKFont> fonts, SKTypeface typeface, float size)
        {
            string key = typeface.Handle + "|" + size;
            if (!fonts.TryGetValue(key, out var font))
            {
                font = new SKFont(typeface, size) { Subpixel = true };
                fonts[key] = font;
            }

            return font;
        }

        static SKTypeface GetTypeface(string family, SKFontStyle style)
        {
            string key = (family ?? string.Empty) + "|" + style.Weight + "|" + style.Slant;
            lock (_typefaces)
            {
                if (!_typefaces.TryGetValue(key, out var typeface))
                {
                    typeface = SKTypeface.FromFamilyName(family, style) ?? SKTypeface.Default;
                    _typefaces[key] = typeface;
                }

                return typeface;
            }
        }

        class Piece
        {
            public string Text;
            public string Family;
            public SKFontStyle Style;
            public float Size;
        }

        class Cluster
        {
            public string Text;
            public SKFont Font;
            public float Width;
            public bool IsSpace;
            public bool IsLineBreak;
        }

        class Line
        {
            public int Start;
            public int End;
            public float Width;
            public float Height;
            public float Ascent;
        }
    }
}

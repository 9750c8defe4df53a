/*
 * Draws report content with GDI+. Each Render method casts its context object to a Graphics and
 * draws a fill, border, lines, text, image, chart or barcode. Most of them return early when the
 * target rectangle is under one unit wide or high. Color strings become ARGB colors through
 * GetColor. Charts are drawn by SkiaChartRenderer onto an off-screen Skia surface and brought into
 * GDI+ as a PNG, while barcodes come from a ZXing writer as a bitmap. The static GetTextSize
 * measures wrapped text for layout using a shared small bitmap instead of a control's Graphics.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using CellReport.Core;
using CellReport.Core.Contents;
using HorizontalAlignment = CellReport.Core.Contents.HorizontalAlignment;
using VerticalAlignment = CellReport.Core.Contents.VerticalAlignment;
using CellReport.Presenters.Skia;

using ZXing.Common;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.QrCode;
using BarcodeWriter = ZXing.BarcodeWriter;

namespace CellReport.Presenters.WinForms
{
    public class GdiPlusRenderer : BaseRenderer
    {

        /// <summary>
        /// Shared bitmap that only supplies a Graphics for MeasureString; this class never draws on
        /// it.
        /// </summary>
        private static readonly Image TextSizeImage = new Bitmap(10, 10);

        /// <summary>
        /// Returns the size the text needs when wrapped to rect.Width. A width that rounds to zero
        /// or below returns rect's own size without measuring. When MeasureString reports more
        /// width than the rectangle has, for example a long word that cannot wrap, the height is
        /// found by drawing the text and scanning pixels, and the width is capped at rect.Width.
        /// </summary>
        public static CellReport.Core.Size GetTextSize(CellReport.Core.Rectangle rect, String text, String fontFamily, float fontSize, CellReport.Core.FontStyle fontStyle)
        {
            SizeF sizef = new SizeF(rect.Width, rect.Height);
            if (Convert.ToInt32(rect.Width) > 0)
            {
                var strFormmat = new StringFormat()
                {
                    FormatFlags = StringFormatFlags.MeasureTrailingSpaces,
                    Alignment = System.Drawing.StringAlignment.Near,
                    LineAlignment = System.Drawing.StringAlignment.Near
                };
                using (var font = new Font(fontFamily, fontSize, (System.Drawing.FontStyle)fontStyle))
                using (var mg = Graphics.FromImage(TextSizeImage))
                {
                    mg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    sizef = mg.MeasureString(text, font, Convert.ToInt32(rect.Width), strFormmat);
                }
                if (sizef.Width > rect.Width)
                {
                    int height = 0;
                    // The test area is ten times the cell height (at least ten units), so wrapped
                    // lines below the cell are still drawn. For example, a 50 by 20 cell gives a
                    // 50 by 200 test bitmap.
                    var rec = new RectangleF(0, 0, rect.Width, Math.Max(rect.Height, 1) * 10);
                    using (Bitmap testImage = new System.Drawing.Bitmap((int)rec.Width, (int)rec.Height))
                    {
                        using (Font bigFont = new Font(fontFamily, fontSize, (System.Drawing.FontStyle)fontStyle))
                        using (Graphics testGfx = Graphics.FromImage(testImage))
                        {
                            testGfx.DrawString(text, bigFont, Brushes.Black, rec, strFormmat);
                        }
                        // Each row holding a drawn pixel overwrites height, so after the scan
                        // height is the index of the lowest such row.
                        for (int y = 0; y < testImage.Height; y++)
                        {
                            for (int x = 0; x < testImage.Width; x++)
                            {
                                if (testImage.GetPixel(x, y).Name != "0")
                                {
                                    // The row holds a drawn pixel, remember it and go to the next row
                                    height = y;
                                    break;
                                }
                            }
                        }
                    }
                    // The row index plus one gives the pixel height: a lowest drawn row of 17
                    // gives 18, and no drawn pixel gives 0.
                    return new CellReport.Core.Size(rect.Width, height > 0 ? height + 1 : 0);
                }
            }
            return new CellReport.Core.Size(sizef.Width, sizef.Height);
        }

        /// <summary>
        /// Only the first entry of colors is used, and angle is not applied here.
        /// </summary>
        public override void RenderFillRect(object context, CellReport.Core.Rectangle rect, float angle, params String[] colors)
        {
            if (rect.Width < 1 || rect.Height < 1)
            {
                return;
            }
            var graphics = (Graphics)context;
            var cRect = rect.ToRectangleF();
            var color = GetColor(colors[0]);
            if (color != Color.Transparent)
            {
                using (var brush = new SolidBrush(color))
                {
                    graphics.FillRectangle(brush, cRect);
                }
            }
        }

        public override void RenderText(Object context, CellReport.Core.Rectangle textRect, String text, String color, HorizontalAlignment h, VerticalAlignment v, float angle, String fontFamily, float fontSize, CellReport.Core.FontStyle fontStyle, Direction direction)
        {
            if (textRect.Width < 1 || textRect.Height < 1)
            {
                return;
            }
            var graphics = (Graphics)context;
            // Both alignments default to centre. newPoint is the matching anchor, moved to the
            // left or right edge and to the top or bottom edge as the alignments require; it
            // serves as the pivot for rotation.
            var format = new StringFormat()
            { 
                FormatFlags = StringFormatFlags.MeasureTrailingSpaces,
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            var newPoint = new PointF(textRect.X + textRect.Width / 2, textRect.Y + textRect.Height / 2);

            switch (h)
            {
                case HorizontalAlignment.Left:
                    format.Alignment = System.Drawing.StringAlignment.Near;
                    newPoint.X = textRect.X;
                    break;
                case HorizontalAlignment.Right:
                    format.Alignment = System.Drawing.StringAlignment.Far;
                    newPoint.X = textRect.Right;
                    break;
            }
            switch (v)
            {
                case VerticalAlignment.Top:
                    format.LineAlignment = System.Drawing.StringAlignment.Near;
                    newPoint.Y = textRect.Y;
                    break;
                case VerticalAlignment.Bottom:
                    format.LineAlignment = System.Drawing.StringAlignment.Far;
                    newPoint.Y = textRect.Bottom;
                    break;
            }
            // Rotates about the anchor: the three appended transforms move the anchor to the
            // origin, rotate, and move it back, on top of any existing transform. For example, a
            // centred 100 by 40 rect at (10, 20) rotates about (60, 40). Save and Restore keep the
            // rotation out of later drawing.
            if (Math.Abs(angle - 0f) > float.Epsilon)
            {
                var gs = graphics.Save();
                graphics.TranslateTransform(-newPoint.X, -newPoint.Y, MatrixOrder.Append);
                graphics.RotateTransform(angle, MatrixOrder.Append);
                graphics.TranslateTransform(newPoint.X, newPoint.Y, MatrixOrder.Append);
                using (var font = new Font(fontFamily, fontSize, (System.Drawing.FontStyle)fontStyle))
                using (var brush = new SolidBrush(GetColor(color)))
                {
                    graphics.DrawString(text, font, brush, textRect.ToRectangleF(), format);
                }
                graphics.Restore(gs);
                return;
            }
            // Vertical text puts one character per line. Each line is as tall as one measured line
            // of the whole string, and the block height is that line height times the character
            // count.
            if (direction == Direction.TopToDown)
            {
                using (var font = new Font(fontFamily, fontSize, (System.Drawing.FontStyle)fontStyle))
                using (var brush = new SolidBrush(GetColor(color)))
                {
                    // draw each character vertically
                    var charHeight = graphics.MeasureString(text, font).Height;
                    var totalHeight = charHeight * text.Length; // this is an ilusion but good enough
                    var yLocation = textRect.Y;
                    // For example, a rect at Y 0 and height 100 with three characters of height 20
                    // gives a block of 60, which starts at 20 for middle and at 40 for bottom; top
                    // keeps the rect's Y.
                    switch (v)
                    {
                        case VerticalAlignment.Middle:
                            yLocation = (textRect.Height / 2) - (totalHeight / 2) + textRect.Y;
                            break;
                        case VerticalAlignment.Bottom:
                            yLocation = textRect.Bottom - totalHeight;
                            break;
                    }
                    // Drawing is limited to where the current clip and the text rect overlap. With
                    // no overlap nothing is drawn; otherwise the previous clip is put back
                    // afterwards.
                    RectangleF clip = graphics.ClipBounds;
                    var ClipRect = RectangleF.Intersect(graphics.ClipBounds, textRect.ToRectangleF());
                    if (ClipRect == RectangleF.Empty)
                        return;
                    graphics.SetClip(ClipRect);
                    foreach (char chr in text)
                    {
                        graphics.DrawString(chr.ToString(CultureInfo.InvariantCulture), font, brush, new RectangleF(textRect.X, yLocation, textRect.Width, charHeight), format);
                        yLocation += charHeight;
                    }
                    graphics.SetClip(clip);
                }
            }
            else
            {
                using (var font = new Font(fontFamily, fontSize, (System.Drawing.FontStyle)fontStyle))
                using (var brush = new SolidBrush(GetColor(color)))
                {
                    graphics.DrawString(text, font, brush, textRect.ToRectangleF(), format);
                }
            }
        }

        public override void RenderRect(object context, CellReport.Core.Rectangle rect, String color, LineStyle style, float lineWidth)
        {
            // None means no border, so nothing is drawn.
            if (rect.Width < 1 || rect.Height < 1 || style == LineStyle.None)
            {
                return;
            }
            var graphics = (Graphics)context;
            using (Pen pen = new Pen(GetColor(color), lineWidth))
            {
                // LineStyle is cast straight to DashStyle, so the two enums' numeric values must
                // line up.
                pen.DashStyle = (DashStyle)style;
                graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
            }
        }

        public override void RenderLines(object context, String color, float lineWidth, LineStyle style, CellReport.Core.Point[] points)
        {
            if (style != LineStyle.None)
            {
                var graphics = (Graphics)context;
                var pen = new Pen(GetColor(color), lineWidth);
                try
                {
                    pen.DashStyle = (DashStyle)style;
                    // Five points are drawn as a closed figure so the last corner joins like the
                    // others; any other count is drawn as an open polyline.
                    if (points.Length == 5) // Rectangle
                    {
                        GraphicsPath gp = new GraphicsPath();
                        gp.StartFigure();
                        gp.AddLines(Array.ConvertAll(points, p => new PointF(p.X, p.Y)));
                        gp.CloseFigure();
                        graphics.DrawPath(pen, gp);
                    }
                    else
                    {
                        graphics.DrawLines(pen, Array.ConvertAll(points, p => new PointF(p.X, p.Y)));
                    }
                }
                finally
                {
                    if (pen != null)
                    { pen.Dispose(); }
                }
            }
        }

        /// <summary>
        /// Null or empty data draws nothing. Otherwise the image is stretched into the cell rect
        /// after its edges are rounded to whole pixels.
        /// </summary>
        public override void RenderImage(object context, CellReport.Core.Rectangle cellRect, byte[] data)
        {
            if (cellRect.Width < 1 || cellRect.Height < 1)
            {
                return;
            }
            var graphics = (Graphics)context;
            if (data != null && data.Length > 0)
            {
                using (var memStream = new MemoryStream(data))
                using (var image = Image.FromStream(memStream))
                {
                    graphics.DrawImage(image, cellRect.ToRectangle());
                }
            }

        }

        public override void RenderChart(object context, Core.Rectangle rect, Core.Contents.ChartContent content)
        {
            if (context == null || content == null || rect.Width < 1 || rect.Height < 1)
            {
                return;
            }

            var graphics = (Graphics)context;
            // The surface is sized in whole pixels, rounded up and at least 1, so 100.2 by 50
            // becomes 101 by 50. The chart is drawn at the surface origin, then the PNG is scaled
            // into rect.
            int width = Math.Max(1, (int)Math.Ceiling(rect.Width));
            int height = Math.Max(1, (int)Math.Ceiling(rect.Height));
            var localRect = new Core.Rectangle(0, 0, width, height);

            using (var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height)))
            {
                SkiaChartRenderer.Render(surface.Canvas, localRect, content);
                using (var skImage = surface.Snapshot())
                using (var data = skImage.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                using (var memStream = new System.IO.MemoryStream(data.ToArray()))
                using (var image = Image.FromStream(memStream))
                {
                    graphics.DrawImage(image, rect.ToRectangle());
                }
            }
        }

        /// <summary>
        /// BaseStyle.ParseColor splits the string into alpha, red, green and blue bytes, which are
        /// rebuilt into a GDI+ color.
        /// </summary>
        protected Color GetColor(string color)
        {
            byte R, G, B, A;
            BaseStyle.ParseColor(color, out A, out R, out G, out B);
            return Color.FromArgb(A, R, G, B);
        }

        public override void SetClip(object context, Core.Rectangle rect)
        {
            // A null context is ignored.
            if (context == null) { return; }
            (context as Graphics).SetClip(rect.ToRectangleF());
        }



        /// <summary>
        /// Creates a width by height bitmap, passes its Graphics to renderAction as the context,
        /// and returns the result encoded as PNG bytes.
        /// </summary>
        public override byte[] CreateImage(int width, int height, Action<object> renderAction)
        {
            using (var img = new Bitmap(width, height))
            using (var gfx = Graphics.FromImage(img))
            using (var ms = new MemoryStream())
            {
                renderAction(gfx);
                img.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public override void RenderBarCode(object context, CellReport.Core.Rectangle cellRect, BarCodeContent barcode, String color, String fontFamily, float fontSize, CellReport.Core.FontStyle fontStyle, CellReport.Core.Contents.Orientation orientation)
        {
            if (cellRect.Width < 1 || cellRect.Height < 1)
            {
                return;
            }
            // Starts with generic options sized to the cell, with no margin and no human-readable
            // text. Formats with their own options type replace them, and QR and PDF417 also set
            // UTF-8 as the character set.
            var writer = new BarcodeWriter();
            EncodingOptions writeOption = new EncodingOptions
            {
                Width = Convert.ToInt32(cellRect.Width),
                Height = Convert.ToInt32(cellRect.Height),
                Margin = 0,
                PureBarcode = true
            };

            switch (barcode.GetBarCodeType())
            {
                case BarCodeType.EAN13:
                    writer.Format = ZXing.BarcodeFormat.EAN_13;
                    break;
                case BarCodeType.EAN8:
                    writer.Format = ZXing.BarcodeFormat.EAN_8;
                    break;
                case BarCodeType.Code128:
                    writer.Format = ZXing.BarcodeFormat.CODE_128;
                    writeOption = new Code128EncodingOptions
                    {
                        Width = Convert.ToInt32(cellRect.Width),
                        Height = Convert.ToInt32(cellRect.Height),
                        Margin = 0,
                        PureBarcode = true
                    };
                    break;
                case BarCodeType.QR:
                    writer.Format = ZXing.BarcodeFormat.QR_CODE;
                    writeOption = new QrCodeEncodingOptions
                    {
                        Width = Convert.ToInt32(cellRect.Width),
                        Height = Convert.ToInt32(cellRect.Height),
                        Margin = 0,
                        PureBarcode = true,
                        CharacterSet = "utf-8"
                    };
                    break;
                case BarCodeType.PDF417:
                    writer.Format = ZXing.BarcodeFormat.PDF_417;
                    writeOption = new PDF417EncodingOptions
                    {
                        Width = Convert.ToInt32(cellRect.Width),
                        Height = Convert.ToInt32(cellRect.Height),
                        Margin = 0,
                        PureBarcode = true,
                        CharacterSet = "utf-8"
                    };
                    break;
                case BarCodeType.UPCA:
                    writer.Format = ZXing.BarcodeFormat.UPC_A;
                    break;
                case BarCodeType.UPCE:
                    writer.Format = ZXing.BarcodeFormat.UPC_E;
                    break;
                case BarCodeType.Code39:
                    writer.Format = ZXing.BarcodeFormat.CODE_39;
                    break;
                case BarCodeType.UCC12:
                    writer.Format = ZXing.BarcodeFormat.QR_CODE;
                    break;
                // Auto chooses by code length: 8 characters gives EAN-8, 13 gives EAN-13, and any
                // other length a UTF-8 QR code. For example, "12345678" becomes EAN-8.
                case BarCodeType.Auto:
                    switch (barcode.GetCode().Length)
                    {
                        case 8:
                            writer.Format = ZXing.BarcodeFormat.EAN_8;
                            break;
                        case 13:
                            writer.Format = ZXing.BarcodeFormat.EAN_13;
                            break;
                        default:
                            writer.Format = ZXing.BarcodeFormat.QR_CODE;
                            writeOption = new QrCodeEncodingOptions
                            {
                                Width = Convert.ToInt32(cellRect.Width),
                                Height = Convert.ToInt32(cellRect.Height),
                                Margin = 0,
                                PureBarcode = true,
                                CharacterSet = "utf-8"
                            };
                            break;
                    }
                    break;
            }
            writer.Options = writeOption;
            // Any exception from encoding or drawing is caught and the cell is left without a
            // barcode, for example when the chosen format cannot encode the code.
            try
            {
                var bitmap = writer.Write(barcode.GetCode());
                var graphics = (Graphics)context;
                using (var img = new Bitmap(bitmap))
                {
                    graphics.DrawImage(img, cellRect.ToRectangle());
                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Implements the report renderer on SkiaSharp. Every drawing call receives the target as an object
 * and casts it to SKCanvas, which can be a bitmap surface canvas or a PDF page. Lines and
 * rectangles use stroke paints built by GetPaint. Barcodes are drawn through ZXing, text is laid
 * out with RichTextKit, and charts are passed to SkiaChartRenderer. InvertColors flips the RGB
 * channels of parsed colors and puts an invert color filter on barcode bitmaps and text.
 * CreateImage wraps a drawing callback in a bitmap surface and returns PNG bytes. The static
 * GetTextSize measures text with the same font setup that RenderText uses.
 */
namespace CellReport.Presenters.Skia;

using CellReport.Core;
using CellReport.Core.Contents;

using SkiaSharp;
using Topten.RichTextKit;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.QrCode;
using ZXing.SkiaSharp;
using BarcodeWriter = ZXing.SkiaSharp.BarcodeWriter;

public class SkiaReportRenderer : BaseRenderer
{
    /// <summary>
    /// The dash patterns are shared static instances. Each array alternates on and off lengths in
    /// stroke units, so 4, 2 draws 4 units and then leaves a gap of 2.
    /// </summary>
    static readonly SKPathEffect _dashEffect = SKPathEffect.CreateDash(new float[] { 4, 2 }, 0);
    static readonly SKPathEffect _dotEffect = SKPathEffect.CreateDash(new float[] { 1, 2 }, 0);
    static readonly SKPathEffect _dashDotEffect = SKPathEffect.CreateDash(new float[] { 4, 2, 1, 2 }, 0);
    static readonly SKPathEffect _dashDotDotEffect = SKPathEffect.CreateDash(new float[] { 4, 2, 1, 2, 1, 2 }, 0);

    public bool InvertColors { get; set; }

    SKColor GetColor(string color)
    {
        // ParseColor yields alpha first, while SKColor takes red, green, blue and then alpha.
        BaseStyle.ParseColor(color, out byte a, out byte r, out byte g, out byte b);
        var skiaColor = new SKColor(r, g, b, a);

        return TransformColor(skiaColor);
    }

    protected SKColor TransformColor(SKColor color)
    {
        // Only RGB is inverted: (200, 50, 0) becomes (55, 205, 255), and alpha is kept.
        return InvertColors
            ? new SKColor((byte)(255 - color.Red), (byte)(255 - color.Green), (byte)(255 - color.Blue), color.Alpha)
            : color;
    }

    static SKPathEffect? GetDashEffect(LineStyle style)
    {
        // Solid and any other style return no effect, which draws a continuous line.
        return style switch
        {
            LineStyle.Dash => _dashEffect,
            LineStyle.Dot => _dotEffect,
            LineStyle.DashDot => _dashDotEffect,
            LineStyle.DashDotDot => _dashDotDotEffect,
            _ => null
        };
    }

    SKPaint GetPaint(string color, float thickness, LineStyle style = LineStyle.Solid)
    {
        // The caller owns the returned paint and must dispose it.
        var paint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = GetColor(color),
        };
        // Widths are rounded away from zero, so 1.5 becomes 2 and 0.4 becomes 0. A width of 0, or
        // the default when thickness is not positive, is a Skia hairline.
        if (thickness > 0)
        {
            paint.StrokeWidth = (float)Math.Round(thickness, MidpointRounding.AwayFromZero);
        }

        var dashEffect = GetDashEffect(style);
        if (dashEffect != null)
        {
            paint.PathEffect = dashEffect;
        }

        return paint;
    }

    public override void RenderLines(object context, string color, float lineWidth, LineStyle style, Point[] points)
    {
        if (style == LineStyle.None)
        {
            return;
        }

        var canvas = (SKCanvas)context;
        using var paint = GetPaint(color, lineWidth, style);
        // Two points are drawn as one segment, because polygon mode joins consecutive points.
        if (points.Length == 2)
        {
            canvas.DrawPoints(SKPointMode.Polygon, points.Select(p => new SKPoint(p.X, p.Y)).ToArray(), paint);
        }
        else
        {
            // Starts at the first point and then adds a line to every point, the first one
            // included. An empty array fails at points[0].
            using var path = new SKPath();
            path.MoveTo(points[0].X, points[0].Y);
            foreach (var p in points)
            {
                path.LineTo(p.X, p.Y);
            }

            if (points.Length == 5) // close path
            {
                path.Close();
            }

            canvas.DrawPath(path, paint);
        }
    }

    public override void RenderFillRect(object context, Rectangle rect, float angle, params string[] colors)
    {
        // Nothing is drawn when there are no colors or the first color is the literal
        // "Transparent".
        if (colors.Length == 0 || colors.First() == "Transparent")
        {
            return;
        }

        // если несколько таких колонок, то отрисуется только первый цвет

        var canvas = (SKCanvas)context;
        using var paint = GetPaint(colors.First(), 0, LineStyle.Solid);
        paint.Style = SKPaintStyle.Fill;
        canvas.DrawRect(SkiaRectHelper.ToRect(rect), paint);
    }

    public override void RenderRect(object context, Rectangle rect, string color, LineStyle style, float lineWidth)
    {
        // Rectangles less than one unit wide or high are skipped.
        if (rect.Width < 1f || rect.Height < 1f || style == LineStyle.None)
        {
            return;
        }

        var canvas = (SKCanvas)context;
        using var paint = GetPaint(color, lineWidth, style);
        canvas.DrawRect(SkiaRectHelper.ToRect(rect), paint);
    }

    public override void RenderImage(object context, Rectangle cellRect, byte[] data)
    {
        if (cellRect.Width < 1 || cellRect.Height < 1 || data == null || data.Length == 0)
        {
            return;
        }

        var canvas = (SKCanvas)context;

        // SKBitmap.Decode returns null for data it cannot read, and then nothing is drawn. The
        // bitmap is stretched to fill the cell rectangle.
        using var bitmap = SKBitmap.Decode(data);
        if (bitmap == null)
        {
            return;
        }


        canvas.DrawBitmap(bitmap, SkiaRectHelper.ToRect(cellRect));
    }


    public override void RenderBarCode(object context, Rectangle cellRect, BarCodeContent barcode, string color, string fontFamily, float fontSize, FontStyle fontStyle, Orientation orientation)
    {
        if (cellRect.Width < 1 || cellRect.Height < 1)
        {
            return;
        }

        var writer = new BarcodeWriter();
        // Default options cover the formats that have no special setup. Convert.ToInt32 rounds to
        // the nearest integer, with halves going to the even one, so 10.5 becomes 10.
        EncodingOptions options = new EncodingOptions { Width = Convert.ToInt32(cellRect.Width), Height = Convert.ToInt32(cellRect.Height), Margin = 0, PureBarcode = true };

        switch (barcode.GetBarCodeType())
        {
            case BarCodeType.EAN13:
                writer.Format = BarcodeFormat.EAN_13;
                break;
            case BarCodeType.EAN8:
                writer.Format = BarcodeFormat.EAN_8;
                break;
            case BarCodeType.Code128:
                writer.Format = BarcodeFormat.CODE_128;
                options = new Code128EncodingOptions { Width = Convert.ToInt32(cellRect.Width), Height = Convert.ToInt32(cellRect.Height), Margin = 0, PureBarcode = true };
                break;
            case BarCodeType.QR:
                writer.Format = BarcodeFormat.QR_CODE;
                options = new QrCodeEncodingOptions { Width = Convert.ToInt32(cellRect.Width), Height = Convert.ToInt32(cellRect.Height), Margin = 0, PureBarcode = true, CharacterSet = "utf-8" };
                break;
            case BarCodeType.PDF417:
                writer.Format = BarcodeFormat.PDF_417;
                options = new PDF417EncodingOptions { Width = Convert.ToInt32(cellRect.Width), Height = Convert.ToInt32(cellRect.Height), Margin = 0, PureBarcode = true, CharacterSet = "utf-8" };
                break;
            case BarCodeType.UPCA:
                writer.Format = BarcodeFormat.UPC_A;
                break;
            case BarCodeType.UPCE:
                writer.Format = BarcodeFormat.UPC_E;
                break;
            case BarCodeType.Code39:
                writer.Format = BarcodeFormat.CODE_39;
                break;
            case BarCodeType.UCC12:
                writer.Format = BarcodeFormat.QR_CODE;
                break;
            case BarCodeType.Auto:
                // Auto picks the format from the code length: 8 characters gives EAN-8, 13 gives
                // EAN-13, and any other length gives a UTF-8 QR code.
                switch (barcode.GetCode().Length)
                {
                    case 8:
                        writer.Format = BarcodeFormat.EAN_8;
                        break;
                    case 13:
                        writer.Format = BarcodeFormat.EAN_13;
                        break;
                    default:
                        writer.Format = BarcodeFormat.QR_CODE;
                        options = new QrCodeEncodingOptions { Width = Convert.ToInt32(cellRect.Width), Height = Convert.ToInt32(cellRect.Height), Margin = 0, PureBarcode = true, CharacterSet = "utf-8" };
                        break;
                }

                break;
        }

        writer.Options = options;

        try
        {
            // Content the chosen format rejects makes Write throw, and the catch below then leaves
            // the cell empty.
            using var bitmap = writer.Write(barcode.GetCode());
            var canvas = (SKCanvas)context;

            if (InvertColors)
            {
                using var invertPaint = new SKPaint
                {
                    ColorFilter = SkiaColorFilters.CreateInvert()
                };

                canvas.DrawBitmap(bitmap, SkiaRectHelper.ToRect(cellRect), invertPaint);
            }
            else
            {
                canvas.DrawBitmap(bitmap, SkiaRectHelper.ToRect(cellRect));
            }
        }
        catch
        {
            // игнорируем ошибки генерации штрихкода
        }
    }

    public override void RenderText(object context, Rectangle textRect, string text, string color, CellReport.Core.Contents.HorizontalAlignment h, CellReport.Core.Contents.VerticalAlignment v, float angle, string fontFamily, float fontSize, FontStyle fontStyle, CellReport.Core.Contents.Direction direction)
    {
        if (string.IsNullOrEmpty(text) || textRect.Width < 1 || textRect.Height < 1)
        {
            return;
        }

        // The text box is inset by 3 units on each side and 1 unit at the top and bottom. A 100×20
        // rectangle becomes 94×18.
        textRect = new Rectangle(textRect.X + 3, textRect.Y + 1, textRect.Width - 6, textRect.Height - 2);

        var canvas = (SKCanvas)context;

        fontSize = UnitsConverter.ConvertValue(fontSize, GraphicsUnit.Point, GraphicsUnit.WpfPoint, 96f);

        // Save here pairs with the final Restore, so the clip does not remain on the canvas after
        // the text is drawn.
        canvas.Save();
        canvas.ClipRect(SkiaRectHelper.ToRect(textRect));

        var textAlign = h switch
        {
            CellReport.Core.Contents.HorizontalAlignment.Left => TextAlignment.Left,
            CellReport.Core.Contents.HorizontalAlignment.Center => TextAlignment.Center,
            CellReport.Core.Contents.HorizontalAlignment.Right => TextAlignment.Right,
            _ => TextAlignment.Auto,
        };

        var skiaText = new RichString()
            .FontFamily(fontFamily)
            .FontSize(fontSize)
            .FontItalic(fontStyle.HasFlag(FontStyle.Italic))
            .FontWeight(fontStyle.HasFlag(FontStyle.Bold) ? 700 : 400)
            .Alignment(textAlign);

        skiaText.Add(text);

        skiaText.MaxWidth = textRect.Width;
        skiaText.MaxHeight = textRect.Height + 5;

        // Vertical offsets are clamped at 0. With an 18-unit box and 12 units of measured text,
        // Middle moves the text down 3 and Bottom moves it down 6, and text taller than the box
        // starts at the top.
        var y = textRect.Y;
        if (v == CellReport.Core.Contents.VerticalAlignment.Middle)
        {
            y += Math.Max(0, (textRect.Height - skiaText.MeasuredHeight) / 2);
        }
        else if (v == CellReport.Core.Contents.VerticalAlignment.Bottom)
        {
            y += Math.Max(0, textRect.Height - skiaText.MeasuredHeight);
        }

        if (InvertColors)
        {
            using var invert = new SKPaint
            {
                ColorFilter = SkiaColorFilters.CreateInvert()
            };

            // The text is painted into a layer, and Restore composites that layer through the
            // invert filter.
            canvas.SaveLayer(SkiaRectHelper.ToRect(textRect), invert);
            skiaText.Paint(canvas, new SKPoint(textRect.X, y));
            canvas.Restore();
        }
        else
        {
            skiaText.Paint(canvas, new SKPoint(textRect.X, y));
        }

        canvas.Restore();
    }

    public override void RenderChart(object context, Rectangle rect, CellReport.Core.Contents.ChartContent content)
    {
        // Nothing is drawn for a non-canvas context, a rectangle under one unit, or null content.
        if (context is not SKCanvas canvas || rect.Width < 1 || rect.Height < 1 || content == null)
        {
            return;
        }

        SkiaChartRenderer.Render(canvas, rect, content, InvertColors);
    }

    public override void SetClip(object context, Rectangle rect)
    {
        if (context is not SKCanvas canvas)
        {
            return;
        }

        // ClipRect intersects with the current clip. There is no Save here, so the clip stays
        // until the caller restores the canvas.
        canvas.ClipRect(SkiaRectHelper.ToRect(rect));
    }

    public override byte[] CreateImage(int width, int height, Action<object> renderAction)
    {
        // A non-positive size returns an empty array without running the callback.
        if (width <= 0 || height <= 0)
        {
            return new byte[0];
        }

        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        // The surface is cleared to white before the callback runs, so transparent areas end up
        // white in the PNG.
        canvas.Clear(SKColors.White);
        renderAction(canvas);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // A failed encode also gives an empty array instead of null.
        return data is null ? new byte[0] : data.ToArray();
    }

    public static Size GetTextSize(Rectangle rect, string text, string fontFamily, float fontSize, FontStyle fontStyle)
    {
        // Empty text or a non-positive width returns the rectangle's own size unmeasured.
        if (string.IsNullOrEmpty(text) || rect.Width <= 0)
        {
            return new Size(rect.Width, rect.Height);
        }

        fontSize = UnitsConverter.ConvertValue(fontSize, GraphicsUnit.Point, GraphicsUnit.WpfPoint, 96f);

        var paragraph = new RichString()
            .FontFamily(fontFamily)
            .FontSize(fontSize)
            .FontItalic(fontStyle.HasFlag(FontStyle.Italic))
            .FontWeight(fontStyle.HasFlag(FontStyle.Bold) ? 700 : 400)
            .Add(text);

        // Lines wrap at the rectangle width, and the result is the measured width and height of
        // the wrapped paragraph.
        paragraph.MaxWidth = rect.Width;

        return new Size(paragraph.MeasuredWidth, paragraph.MeasuredHeight);
    }
}

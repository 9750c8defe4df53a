/*
 * Splits the report into A4 pages and paints each page with the renderer. Portrait or landscape
 * comes from the print settings. ExportVectorPdf draws every page straight onto an SKDocument PDF
 * page. BuildPages instead collects one PNG byte array per page in Pages. Both paths call
 * BeforePrinting, work out the printable bounds and page size in 96-DPI pixels, then call
 * RenderNextPage once per page until it reports that no pages remain. RenderNextPage relies on
 * base-class paging state that advances with every page it draws.
 */
namespace CellReport.Export.Pdf;

using CellReport.Core;
using CellReport.Presenters;
using CellReport.Presenters.Skia;
using SkiaSharp;

public sealed class PrintPageImageBuilder : BasePrintPresenter
{
    private const float A4WidthMm = 210f;
    private const float A4HeightMm = 297f;
    private const float PdfDpi = 72f;
    private const float RenderDpi = 96f;
    private const string PageBackground = "#FFFFFFFF";

    /// <summary>
    /// Filled only by BuildPages and cleared at its start, so calling it again does not add to the
    /// earlier pages.
    /// </summary>
    private readonly List<byte[]> _pages = new();
    private readonly Func<Rectangle, string, string, float, FontStyle, Size> _getTextSize;

    public PrintPageImageBuilder(CellManager manager, BaseRenderer renderer, Func<Rectangle, string, string, float, FontStyle, Size>? getTextSize = null)
        : base(manager)
    {
        Renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _getTextSize = getTextSize;
        DeviceDpiX = RenderDpi;
        DeviceDpiY = RenderDpi;
        CurrentUnit = GraphicsUnit.Pixel;
    }

    public IReadOnlyList<byte[]> Pages => _pages;

    public int PageWidthPx { get; private set; }

    public int PageHeightPx { get; private set; }

    public void ExportVectorPdf(Stream stream)
    {
        BeforePrinting();

        var bounds = GetPrintableBounds();
        var pageSize = GetPagePixelSize();
        PageWidthPx = pageSize.Width;
        PageHeightPx = pageSize.Height;

        // PDF sizes are in 72-per-inch points. If the page is 794 pixels wide, the PDF page is 794
        // × 72 / 96 = 595.5 points wide.
        float pdfWidth = pageSize.Width * PdfDpi / RenderDpi;
        float pdfHeight = pageSize.Height * PdfDpi / RenderDpi;
        // Scaling the page canvas by 0.75 lets every drawing call keep using 96-DPI pixel
        // coordinates.
        const float renderScale = PdfDpi / RenderDpi;

        // The page canvas is passed as the render context, so the renderer must accept an SKCanvas
        // as its context.
        using var document = SKDocument.CreatePdf(stream);
        bool hasMorePages = true;
        // At least one page is always started. Each later page is started only if the previous
        // RenderNextPage returned true.
        while (hasMorePages)
        {
            using (var page = document.BeginPage(pdfWidth, pdfHeight))
            {
                page.Scale(renderScale, renderScale);
                Renderer.RenderFillRect(page, new Rectangle(0, 0, pageSize.Width, pageSize.Height), 0, PageBackground);
                hasMorePages = RenderNextPage(page, bounds);
            }

            document.EndPage();
        }

        // Close finishes the PDF in the stream. The stream itself stays with the caller.
        document.Close();
    }

    public void BuildPages()
    {
        _pages.Clear();

        BeforePrinting();

        var bounds = GetPrintableBounds();
        var pageSize = GetPagePixelSize();
        PageWidthPx = pageSize.Width;
        PageHeightPx = pageSize.Height;

        bool hasMorePages = true;
        while (hasMorePages)
        {
            bool morePages = false;
            // morePages is set inside the callback and read after CreateImage returns. If the
            // renderer never calls the callback, it stays false and the loop stops.
            var image = Renderer.CreateImage(pageSize.Width, pageSize.Height, context =>
            {
                Renderer.RenderFillRect(context, new Rectangle(0, 0, pageSize.Width, pageSize.Height), 0, PageBackground);
                morePages = RenderNextPage(context, bounds);
            });
            // An empty result, such as from a renderer that refuses a non-positive size, is left
            // out of Pages, but paging still follows morePages.
            if (image.Length > 0)
            {
                _pages.Add(image);
            }

            hasMorePages = morePages;
        }
    }

    private bool RenderNextPage(object context, Rectangle bounds)
    {
        // Expression print mode and the render session are switched off in finally, even when
        // rendering throws.
        BeginRender();
        SetExpressionPrintMode(true);
        try
        {
            // Only before the first page is printed: scale is computed, the page count is
            // calculated, BeforePrinting is run again and scale is computed again.
            if (CountOfPrintedPages == 0)
            {
                RecalcScale(bounds);
                CalcCountOfPages = CalcPages(bounds);
                BeforePrinting();
                RecalcScale(bounds);
            }

            // CalcPageEndCheckHasMorePage can move TopRow and LeftColumn. They are put back
            // afterwards so expressions run, and the page is drawn, from this page's top-left
            // cell.
            int topRow = TopRow;
            int leftColumn = LeftColumn;
            CalcPageEndCheckHasMorePage(bounds, out CellLocation endLocation);
            TopRow = topRow;
            LeftColumn = leftColumn;
            // Expressions are executed only for the cells from the page start to endLocation,
            // before the page is drawn.
            ExecuteExpressions(new CellLocation { Row = TopRow, Column = LeftColumn }, endLocation);

            return RenderPageAndCheckHasMorePage(context, bounds);
        }
        finally
        {
            SetExpressionPrintMode(false);
            EndRender();
        }
    }

    /// <summary>
    /// The bounds stay fractional. With a 210 mm wide page converting to 793.7 pixels and 10 mm
    /// left and right margins of 37.8 pixels each, the printable width is 718.1. Nothing limits the
    /// margins, so margins wider than the page give a negative size.
    /// </summary>
    internal Rectangle GetPrintableBounds()
    {
        GetPageSizeMm(out float pageWidthMm, out float pageHeightMm);

        var m = Manager.PrintSettings.Margins;
        float left = UnitsConverter.ConvertValue(m.Left, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX);
        float top = UnitsConverter.ConvertValue(m.Top, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY);
        float right = UnitsConverter.ConvertValue(m.Right, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX);
        float bottom = UnitsConverter.ConvertValue(m.Bottom, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY);
        float pageWidth = UnitsConverter.ConvertValue(pageWidthMm, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX);
        float pageHeight = UnitsConverter.ConvertValue(pageHeightMm, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY);

        return new Rectangle(
            left,
            top,
            pageWidth - left - right,
            pageHeight - top - bottom);
    }

    internal PagePixelSize GetPagePixelSize()
    {
        GetPageSizeMm(out float pageWidthMm, out float pageHeightMm);

        // Unlike the printable bounds, the page size is rounded up to whole pixels, for example
        // 793.7 becomes 794.
        var width = (int)Math.Ceiling(UnitsConverter.ConvertValue(pageWidthMm, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX));
        var height = (int)Math.Ceiling(UnitsConverter.ConvertValue(pageHeightMm, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY));

        return new PagePixelSize(width, height);
    }

    /// <summary>
    /// Holds a page size in whole pixels. It is set only through the constructor.
    /// </summary>
    internal readonly struct PagePixelSize
    {
        public PagePixelSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    private void GetPageSizeMm(out float pageWidthMm, out float pageHeightMm)
    {
        // Landscape swaps the A4 sides, giving 297 mm wide by 210 mm high.
        if (Manager.PrintSettings.Landscape)
        {
            pageWidthMm = A4HeightMm;
            pageHeightMm = A4WidthMm;
        }
        else
        {
            pageWidthMm = A4WidthMm;
            pageHeightMm = A4HeightMm;
        }
    }

    protected override Size GetTextSize(Rectangle rect, string text, string fontFamily, float fontSize, FontStyle fontStyle)
    {
        // Uses the function given at construction. Without one, every text measures as an empty
        // size.
        return _getTextSize == null
            ? Size.Empty
            : _getTextSize(rect, text, fontFamily, fontSize, fontStyle);
    }

    /// <summary>
    /// Printing to a printer and showing dialogs do nothing here. Output goes only through
    /// ExportVectorPdf or BuildPages.
    /// </summary>
    protected override void OnPrint(bool useCustom, string printerName = null)
    {
    }

    public override void ShowCustomPage()
    {
    }

    public override void ShowPreviewDialog()
    {
    }
}

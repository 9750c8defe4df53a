/*
 * Exports the report as a PDF. It hands the cell manager, a renderer and an optional
 * text-measuring function to PrintPageImageBuilder, which paginates the report and writes the
 * vector pages.
 */
namespace CellReport.Export.Pdf;

using CellReport.Core;
using CellReport.Presenters;
using CellReport.Presenters.Skia;

public class PdfExporter : global::CellReport.Export.BaseExporter
{
    private readonly BaseRenderer _renderer;
    private readonly Func<Rectangle, string, string, float, FontStyle, Size> _getTextSize;

    public PdfExporter(CellManager manager, BaseRenderer renderer, Func<Rectangle, string, string, float, FontStyle, Size>? getTextSize = null)
        : base(manager)
    {
        // A renderer is required. When getTextSize is null, the builder measures every text as an
        // empty size.
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _getTextSize = getTextSize;
    }

    public PdfExporter(global::CellReport.ReportDocument document, BaseRenderer renderer, Func<Rectangle, string, string, float, FontStyle, Size>? getTextSize = null)
        : this(document.Manager, renderer, getTextSize)
    {
    }

    public override string Name => "PDF";

    public override string Extension => "pdf";

    /// <summary>
    /// Uses the SkiaSharp renderer together with its static text measurer, so drawing and measuring
    /// share the same font handling.
    /// </summary>
    public static PdfExporter CreateVectorExporter(CellManager manager)
    {
        return new PdfExporter(
            manager,
            new SkiaReportRenderer(),
            SkiaReportRenderer.GetTextSize);
    }

    public override void ExportTo(Stream stream)
    {
        // A new builder is created for every call, so page counters and positions never carry over
        // from an earlier export.
        var builder = new PrintPageImageBuilder(Manager, _renderer, _getTextSize);

        builder.ExportVectorPdf(stream);
    }
}

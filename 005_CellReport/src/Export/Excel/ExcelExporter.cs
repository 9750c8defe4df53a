/*
 * Exports the manager's cells as an xlsx package holding a single worksheet. It also holds the XML
 * namespaces and relationship type URIs that the Excel writer classes use when they build parts.
 */
using System.IO;
using System.IO.Packaging;
using System.Xml.Linq;
using CellReport.Core;
using Contents = CellReport.Core.Contents;

namespace CellReport.Export.Excel
{
    public class ExcelExporter : BaseExporter
    {
        public const GraphicsUnit ImageUnit = GraphicsUnit.Pixel;
        public const float ImageDpi = 96f;

        internal Presenters.BaseRenderer Renderer { get; private set; }

        /// <summary>
        /// Uses the given renderer if there is one. Otherwise it asks RendererFactory for one when
        /// a factory is set, and leaves Renderer null when there is no factory.
        /// </summary>
        public ExcelExporter(CellManager manager, Presenters.BaseRenderer renderer)
            : base(manager)
        {
            Renderer = renderer ?? (RendererFactory != null ? RendererFactory.Create() : null);
        }

        public ExcelExporter(CellManager manager)
            : this(manager, null)
        {
        }

        public ExcelExporter(ReportDocument document)
            : this(document.Manager, null)
        {

        }

        public override string Name
        {
            get { return "Excel"; }
        }

        public override string Extension
        {
            get { return "xlsx"; }
        }

        public override void ExportTo(Stream stream)
        {
            Workbook workbook = new Workbook();
            Worksheet sheet = new Worksheet(Manager, this);
            workbook.Worksheets.Add(sheet);
            // FileMode.Create starts a new package in the stream. Disposing the package at the end
            // of the using block writes the parts out, so the workbook has to be saved inside this
            // block.
            using (System.IO.Packaging.Package package =
                System.IO.Packaging.Package.Open(stream, FileMode.Create))
            {
                workbook.Save(package);
            }
        }

        internal static readonly XNamespace schemaMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        internal static readonly XNamespace schemaRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        internal static readonly XNamespace schemaDrawing = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        internal static readonly XNamespace schemaDrawingMain = "http://schemas.openxmlformats.org/drawingml/2006/main";
        /// <summary>
        /// The last two entries are relationship type URIs rather than element namespaces. Drawing
        /// passes them through ToString when it creates relationships.
        /// </summary>
        internal static readonly XNamespace schemaDrawingRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing";
        internal static readonly XNamespace schemaImageRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";
    }
}

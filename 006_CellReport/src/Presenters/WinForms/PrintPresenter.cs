/*
 * Prints and previews a CellManager report through System.Drawing.Printing with a GDI+ renderer.
 * GetDocument builds a PrintDocument from the manager's print settings and wires two handlers.
 * BeginPrint records whether output goes to a printer or a preview, and PrintPage renders one page
 * per event. OnPrint, ShowCustomPage and ShowPreviewDialog all start from GetDocument, and the
 * page setup dialog writes orientation and margins back into the settings. The PrintPage event
 * that runs while CountOfPrintedPages is 0 captures hard margins and sets the scale and page
 * count; later events reuse that state.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using CellReport.Core;
using CellReport.WinForms;
using GP = System.Drawing.Printing;
using Rectangle = CellReport.Core.Rectangle;
using Size = CellReport.Core.Size;
using FontStyle = CellReport.Core.FontStyle;
using GraphicsUnit = CellReport.Core.GraphicsUnit;
using Margins = CellReport.Core.Margins;

namespace CellReport.Presenters.WinForms
{
    public class PrintPresenter : BasePrintPresenter
    {
        #region Fields

        /// <summary>
        /// Stays PrintToPrinter until BeginPrint records the real action; preview runs report
        /// PrintToPreview.
        /// </summary>
        private GP.PrintAction _action = GP.PrintAction.PrintToPrinter;
        /// <summary>
        /// Printer hard margins are read while CountOfPrintedPages is 0 and reused for later pages.
        /// </summary>
        private float _hardMarginX;
        private float _hardMarginY;

        #endregion

        #region Constructors

        public PrintPresenter(CellManager manager)
            : base(manager)
        {
            Renderer = new GdiPlusRenderer();
            // Display matches the hundredths of an inch that System.Drawing.Printing uses for
            // margins and page bounds.
            CurrentUnit = GraphicsUnit.Display;
        }

        #endregion

        /// <summary>
        /// Returns a new document on each call. Stored margins are in millimetres; they are
        /// converted to hundredths of an inch and rounded to the whole numbers GP.Margins takes.
        /// </summary>
        public GP.PrintDocument GetDocument()
        {
            BeforePrinting();
            var doc = new GP.PrintDocument();
            doc.BeginPrint += new PrintEventHandler(DocBeginPrint);
            doc.DefaultPageSettings.PrinterSettings.Copies = Manager.PrintSettings.Copies;
            doc.DefaultPageSettings.Landscape = Manager.PrintSettings.Landscape;
            // Convert.ToInt32 rounds to the nearest whole number, with halves going to the even
            // neighbour.
            doc.DefaultPageSettings.Margins = new GP.Margins
            {
                Left = Convert.ToInt32(UnitsConverter.ConvertValue(Manager.PrintSettings.Margins.Left, GraphicsUnit.Millimeter, GraphicsUnit.Display)),
                Top = Convert.ToInt32(UnitsConverter.ConvertValue(Manager.PrintSettings.Margins.Top, GraphicsUnit.Millimeter, GraphicsUnit.Display)),
                Right = Convert.ToInt32(UnitsConverter.ConvertValue(Manager.PrintSettings.Margins.Right, GraphicsUnit.Millimeter, GraphicsUnit.Display)),
                Bottom = Convert.ToInt32(UnitsConverter.ConvertValue(Manager.PrintSettings.Margins.Bottom, GraphicsUnit.Millimeter, GraphicsUnit.Display))
            };
            doc.DocumentName = Manager.Properties.DocumentName;
            doc.PrintPage += new PrintPageEventHandler(DocPrintPage);
            return doc;
        }

        private void DocBeginPrint(object sender, PrintEventArgs e)
        {
            _action = e.PrintAction;
        }

        // реализация метода печати
        protected override void OnPrint(bool useCustom, string printerName = null)
        {
            var doc = GetDocument();
            if (useCustom)
            {
                // AllowSomePages lets the user pick a page range, which DocPrintPage reads from
                // PrinterSettings.PrintRange. Cancelling the dialog returns without printing.
                using (var printForm = new PrintDialog())
                {
                    printForm.AllowSomePages = true;
                    printForm.UseEXDialog = true;
                    printForm.Document = doc;
                    if (printForm.ShowDialog() != DialogResult.OK)
                        return;
                }
            }
            else if (printerName != null && PrinterSettings.InstalledPrinters.OfType<string>().Any(p => p == printerName))
            {
                // A name not found among the installed printers is ignored, leaving the document's
                // default printer.
                doc.PrinterSettings.PrinterName = printerName;
            }

            doc.Print();
        }

        // настройка макета
        public override void ShowCustomPage()
        {
            using (var setup = new PageSetupDialog())
            {
                var doc = GetDocument();
                // EnableMetric makes the dialog convert its hundredths-of-inch margins when it
                // shows them in millimetres.
                setup.EnableMetric = true;
                setup.Document = doc;
                // Only orientation and margins are copied back, converted to millimetres. This
                // Margins constructor takes Left, Right, Top, Bottom.
                if (setup.ShowDialog() == DialogResult.OK)
                {
                    Manager.PrintSettings.Landscape = doc.DefaultPageSettings.Landscape;
                    Manager.PrintSettings.Margins = new Margins(UnitsConverter.ConvertValue(doc.DefaultPageSettings.Margins.Left, GraphicsUnit.Display, GraphicsUnit.Millimeter),
                    UnitsConverter.ConvertValue(doc.DefaultPageSettings.Margins.Right, GraphicsUnit.Display, GraphicsUnit.Millimeter),
                    UnitsConverter.ConvertValue(doc.DefaultPageSettings.Margins.Top, GraphicsUnit.Display, GraphicsUnit.Millimeter),
                    UnitsConverter.ConvertValue(doc.DefaultPageSettings.Margins.Bottom, GraphicsUnit.Display, GraphicsUnit.Millimeter));
                }
            }
        }

        // реализация предпросмотра
        public override void ShowPreviewDialog()
        {
            // SetPresenter builds the preview before the modal dialog opens, and the using block
            // disposes the form after it closes.
            using (var preview = new PreviewForm())
            {
                preview.SetPresenter(this);
                preview.ShowDialog();
            }
        }

        private void DocPrintPage(object sender, PrintPageEventArgs e)
        {
            BeginRender();
            // Starts true and is later ANDed with the render result, so the range checks below can
            // only turn it off.
            e.HasMorePages = true;
            var doc = sender as PrintDocument;
            if (doc == null)
                throw new ArgumentException("sender");
            SetExpressionPrintMode(true);
            CellLocation end = default(CellLocation);
            try
            {
                DeviceDpiX = e.Graphics.DpiX;
                DeviceDpiY = e.Graphics.DpiY;
                // Starts from the margin bounds; on a real printer the block below recomputes it
                // against the printable area.
                var rect = RectHelper.ToCellRecttangle(e.MarginBounds);

                if (_action == PrintAction.PrintToPrinter)
                {
                    if (CountOfPrintedPages == 0)
                    {
                        _hardMarginX = e.PageSettings.HardMarginX;
                        _hardMarginY = e.PageSettings.HardMarginY;
                    }

                    // PrintableArea is reported for portrait orientation, so X/Y and width/height
                    // are swapped in landscape.
                    var recP = e.PageSettings.PrintableArea;
                    var recPage = new RectangleF
                    (
                        e.PageSettings.Landscape ? recP.Y : recP.X,
                        e.PageSettings.Landscape ? recP.X : recP.Y,
                        e.PageSettings.Landscape ? recP.Height : recP.Width,
                        e.PageSettings.Landscape ? recP.Width : recP.Height
                    );

                    // The printer Graphics origin sits at the hard-margin corner, so margins are
                    // measured from there. Left 79 with a hard margin of 25 gives X 54, then 55
                    // after the increment. A margin smaller than the hard margin gives 0 and
                    // narrows the width by the difference.
                    rect.X = Math.Max(0f, e.PageSettings.Margins.Left - _hardMarginX);
                    if (rect.X > 0f)
                        rect.X++;
                    rect.Y = Math.Max(0f, e.PageSettings.Margins.Top - _hardMarginY);
                    if (rect.Y > 0f)
                        rect.Y++;
                    if (e.PageSettings.Margins.Left < _hardMarginX)
                        rect.Width -= (_hardMarginX - e.PageSettings.Margins.Left);
                    // Same as clamping Width to the printable width; 800 against 780 leaves 780.
                    if (rect.Width > recPage.Width)
                        rect.Width -= rect.Width - recPage.Width;
                    if (e.PageSettings.Margins.Top < _hardMarginY)
                        rect.Height -= (_hardMarginY - e.PageSettings.Margins.Top);
                    if (rect.Height > recPage.Height)
                        rect.Height -= rect.Height - recPage.Height;
                }

                // First page only: RecalcScale and CalcPages give the total, shown in the document
                // name as "Name (5)". BeforePrinting and RecalcScale then run again before the
                // page is rendered.
                if (CountOfPrintedPages == 0)
                {
                    RecalcScale(rect);
                    CalcCountOfPages = CalcPages(rect);
                    doc.DocumentName = string.Format("{0} ({1})", Manager.Properties.DocumentName, CalcCountOfPages);
                    BeforePrinting();
                    RecalcScale(rect);
                }

                // CalcPageEndCheckHasMorePage finds this page's end cell and may move TopRow and
                // LeftColumn, so they are restored before the page's expressions run from the same
                // start.
                var currentRow = TopRow;
                var currentCol = LeftColumn;
                CalcPageEndCheckHasMorePage(rect, out end);
                TopRow = currentRow;
                LeftColumn = currentCol;
                ExecuteExpressions(new CellLocation { Row = TopRow, Column = LeftColumn }, end);
                // For a chosen range, pages before FromPage are passed over without drawing, only
                // running their expressions, until CountOfPrintedPages reaches FromPage. Once the
                // count reaches ToPage, this page is the last.
                if (doc.PrinterSettings.PrintRange == PrintRange.SomePages)
                {
                    if (CountOfPrintedPages < doc.PrinterSettings.FromPage)
                    {
                        do
                        {
                            e.HasMorePages = CalcPageEndCheckHasMorePage(rect, out end);
                            ExecuteExpressions(new CellLocation { Row = TopRow, Column = LeftColumn }, end);
                        }
                        while (CountOfPrintedPages < doc.PrinterSettings.FromPage);
                    }

                    if (CountOfPrintedPages >= doc.PrinterSettings.ToPage)
                        e.HasMorePages = false;
                }
                e.HasMorePages = RenderPageAndCheckHasMorePage(e.Graphics, rect) && e.HasMorePages;
            }
            finally
            {
                // Print mode and rendering are ended even when rendering throws.
                SetExpressionPrintMode(false);
                EndRender();
            }
        }

        protected override Size GetTextSize(Rectangle rect, string text, string fontFamily, float fontSize, FontStyle fontStyle)
        {
            // Text is measured with the same GDI+ renderer class that draws it.
            return GdiPlusRenderer.GetTextSize(rect, text, fontFamily, fontSize, fontStyle);
        }
    }
}

/*
 * Prints a report as page images. BuildPages rasterizes every page through PrintPageImageBuilder
 * and stores the results in _pageImages. OnPrint rebuilds the pages and then prints all of them.
 * PrintPages prints only a range of the pages already built, so BuildPages must run before it.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using CellReport.Avalonia.Services;
using CellReport.Core;
using CellReport.Export.Pdf;
using CellReport.Presenters;

namespace CellReport.Avalonia
{
    /// <summary>
    /// Печать на Avalonia: страницы отчёта растеризуются через <see cref="PrintPageImageBuilder"/>
    /// и передаются в платформенную печать.
    /// </summary>
    public class AvaloniaPrintPresenter : BasePrintPresenter
    {
        /// <summary>
        /// Rasterized pages in order, with index 0 holding page 1.
        /// </summary>
        private readonly List<byte[]> _pageImages = new();

        public AvaloniaPrintPresenter(CellManager manager) : base(manager)
        {
            Renderer = new AvaloniaRenderer();
            DeviceDpiX = 96f;
            DeviceDpiY = 96f;
            CurrentUnit = GraphicsUnit.Pixel;
        }

        public IReadOnlyList<byte[]> PageImages => _pageImages;
        public int PageCount => _pageImages.Count;

        public void BuildPages()
        {
            // Clearing first keeps repeated builds from appending duplicate pages.
            _pageImages.Clear();
            var builder = new PrintPageImageBuilder(Manager, Renderer, AvaloniaRenderer.GetTextSize);
            builder.BuildPages();
            _pageImages.AddRange(builder.Pages);
        }

        protected override void OnPrint(bool useCustom, string? printerName = null)
        {
            BuildPages();
            // A range of 1 to int.MaxValue prints every page.
            ReportPrintPlatform.PrintPages(Manager, _pageImages, useCustom, printerName, fromPage: 1, toPage: int.MaxValue);
        }

        public void PrintPages(int fromPage, int toPage, string? printerName, short copies)
        {
            // The copy count is stored on the manager's print settings, so it also applies to
            // later prints.
            Manager.PrintSettings.Copies = copies;
            // Nothing is rebuilt here; it uses the images from the last BuildPages call.
            ReportPrintPlatform.PrintPages(Manager, _pageImages, useCustom: true, printerName, fromPage, toPage);
        }

        public override void ShowCustomPage()
        {
        }

        public override void ShowPreviewDialog()
        {
        }

        protected override Size GetTextSize(Rectangle rect, string text, string fontFamily, float fontSize, FontStyle fontStyle)
        {
            return AvaloniaRenderer.GetTextSize(rect, text, fontFamily, fontSize, fontStyle);
        }
    }
}

/*
 * Builds a WinForms form around a DisplayPresenter for a two-cell report. It renders the paint
 * panel offscreen to check that the first text cell is drawn. It then drives a FindForm by typing
 * into its combo box and clicking Find Next. Finally it checks that the presenter's current cell
 * moved to the only cell holding "4711" and that this row is scrolled fully into view.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Presenters.WinForms;
using CellReport.WinForms.Presenters.WinForms;
using Xunit;

namespace CellReport.WinForms.Tests
{
    public class ReportViewerTests
    {
        private static CellManager MakeReport()
        {
            var manager = new CellManager(30, 6);
            manager.CreateCell(1, 1).Content = new TextContent(manager) { Text = "Итого по складу" };
            manager.CreateCell(17, 4).Content = new TextContent(manager) { Text = "Накладная 4711" };
            return manager;
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all nested children by name. Single throws when no control or more than one
            // control has that name, so a renamed or duplicated designer field fails the test
            // here.
            return (T)parent.Controls.Find(name, true).Single();
        }

        [Fact]
        public void ViewerDrawsTheReportAndFindNextMovesToTheMatch()
        {
            var manager = MakeReport();
            using (var form = new Form { Width = 900, Height = 700 })
            {
                var presenter = new DisplayPresenter(manager, form);
                form.Show();
                // Pumps pending window messages so the form is created and laid out before the
                // panel's size is read.
                Application.DoEvents();

                // The text cell is painted: dark pixels inside its rectangle on a white sheet.
                var control = Find<Control>(presenter.PresentControl, "_paintPanel");
                // Rather than reading the screen, the bitmap is cleared white and the presenter's
                // Render is called directly with a clip covering the whole panel. Pixels the
                // presenter leaves untouched therefore stay light.
                using (var bitmap = new Bitmap(control.Width, control.Height))
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    presenter.Render(control, new PaintEventArgs(graphics, new System.Drawing.Rectangle(0, 0, control.Width, control.Height)));
                    // No offset is added here, unlike the origin shift in the Avalonia test: the
                    // cell rectangle is used directly as panel coordinates in the bitmap.
                    var cell = presenter.GetCellRect(new CellLocation { Row = 1, Column = 1 }).ToRectangle();
                    var dark = 0;
                    for (var x = cell.Left; x < cell.Right; x++)
                        for (var y = cell.Top; y < cell.Bottom; y++)
                            if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f)
                                dark++;
                    Assert.True(dark > 10, "no text drawn in the report cell");
                }

                // The FindForm is disposed before the assertions, so they read only the
                // presenter's own state.
                using (var find = new FindForm { Presenter = presenter })
                {
                    find.Show();
                    Find<ComboBox>(find, "_findComboBox").Text = "4711";
                    Find<Button>(find, "_findNextButton").PerformClick();
                }

                Assert.Equal(17, presenter.CurrentCell.Row);
                Assert.Equal(4, presenter.CurrentCell.Column);
                // The view has scrolled so that the found row is wholly on screen.
                var panel = Find<Control>(presenter.PresentControl, "_paintPanel");
                // Both ends of the row must lie inside the panel. For example, with a panel height
                // of 600 and a row height of 20, the row's top offset must be between 0 and 580.
                Assert.InRange(presenter.GetTopOffset(17), 0, panel.Height - presenter.GetRowHeight(17));
            }
        }
    }
}

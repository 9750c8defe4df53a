using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PresentControl = CellReport.Presenters.WinForms.PresentControl;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    public partial class ScreenTests
    {
        private static void AddGood(DesktopDriver driver, MainForm mainForm, string name, decimal price)
        {
            driver.Read(mainForm, () =>
            {
                DictionaryObject good = KApp.Context.Repository.CreateDictionaryItem("Goods");
                good.Name = name;
                good["Price"] = price;
                KApp.Context.Repository.SaveChanges(good);
                return true;
            });
        }

        /// <summary>Opens the list of forms of the link and chooses the form of the given name.</summary>
        private static void ChooseFromList(DesktopDriver driver, MainForm mainForm, string link, string formName)
        {
            Link(driver, mainForm, link);
            var list = driver.WaitForm<Prisanix.UI.WinForms.Controls.Dialogs.SelectFromTableForm>();
            driver.Post(list, () =>
            {
                list.SelectedIndex = list.Rows.ToList().FindIndex(r => (string)r["Name"] == formName);
                DesktopDriver.Field<Button>(list, "_okButton").PerformClick();
            });
        }

        /// <summary>
        /// The configuration's report of goods prices: its form runs the report into the viewer,
        /// which shows a row per good and their total, and the viewer exports it to a file.
        /// </summary>
        [Fact]
        public void ReportRunsIntoTheViewerAndIsExported() => RunJob(nameof(ReportJob));

        private static void ReportJob(DesktopDriver driver, MainForm mainForm)
        {
            AddGood(driver, mainForm, "Apple", 12.5m);
            AddGood(driver, mainForm, "Pear", 7m);
            ChooseFromList(driver, mainForm, "prisanix://ReportList", "GoodsPrices");
            var form = driver.WaitForm<ReportForm>();
            driver.Post(form, () => ((Button)form.AcceptButton).PerformClick());
            var viewer = driver.WaitForm<ViewReportForm>();
            var texts = driver.Read(viewer, () => DesktopDriver.ReportTexts(viewer));
            Assert.Contains("Name=Apple", texts);
            Assert.Contains("Цена=12.5", texts);
            Assert.Contains("Name=Pear", texts);
            Assert.Contains("Цена=19.5", texts);

            // Export to Excel: the file is written where the save dialog points. Opening it
            // afterwards fails here (no program for it), which the viewer reports in a message.
            string file = Path.Combine(Path.GetTempPath(), "prices-" + Guid.NewGuid().ToString("N") + ".xlsx");
            Assert.Equal("Экспорт в Excel", driver.Read(viewer, () => DesktopDriver.Field<ToolStripButton>(Find<PresentControl>(viewer), "_excelExportButton").Text));
            driver.Post(viewer, () => DesktopDriver.Field<ToolStripButton>(Find<PresentControl>(viewer), "_excelExportButton").PerformClick());
            driver.SaveInFileDialog(file);
            WaitUntil(() => File.Exists(file) && new FileInfo(file).Length > 0, "the report was not exported");
            driver.Answer(driver.WaitMessageBox(), DialogResult.OK);
            var cells = new System.Collections.Generic.List<string>();
            using (var stream = File.OpenRead(file))
            using (var reader = ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(stream))
                while (reader.Read())
                    for (int i = 0; i < reader.FieldCount; i++)
                        cells.Add(Convert.ToString(reader.GetValue(i)));
            Assert.Contains("Name=Apple", cells);
            Assert.Contains("Цена=19.5", cells);
            driver.Post(viewer, () => viewer.Close());
        }
    
        /// <summary>
        /// A dictionary list prints its grid through the grid printout template into the viewer:
        /// a header cell per column, a row per item.
        /// </summary>
        [Fact]
        public void DictionaryListPrintsItsGridIntoTheViewer() => RunJob(nameof(GridReportJob));

        private static void GridReportJob(DesktopDriver driver, MainForm mainForm)
        {
            AddGood(driver, mainForm, "Plum", 3.25m);
            Link(driver, mainForm, "prisanix://Dictionary/Goods/List");
            var listForm = driver.WaitForm<DictionaryListForm>();
            var list = driver.Read(listForm, () => Find<Prisanix.UI.WinForms.Controls.CommonControls.DictionaryList>(listForm));
            driver.Post(list, () => DesktopDriver.Call(list, "DictReport"));
            var viewer = driver.WaitForm<ViewReportForm>();
            var texts = driver.Read(viewer, () => DesktopDriver.ReportTexts(viewer));
            Assert.Equal("Goods", texts[0]);
            Assert.Contains("Price", texts);
            Assert.Contains("Plum", texts);
            Assert.Contains("3.25", texts);
            driver.Post(viewer, () => viewer.Close());
        }
    
        /// <summary>
        /// The configuration's processing form: the script of its button computes the sale price
        /// from the price and the markup into the form's field.
        /// </summary>
        [Fact]
        public void ProcessingFormScriptComputesAValue() => RunJob(nameof(ProcessingJob));

        private static void ProcessingJob(DesktopDriver driver, MainForm mainForm)
        {
            ChooseFromList(driver, mainForm, "prisanix://ProcessingList", "Markup");
            var form = driver.WaitForm<ServiceForm>();
            driver.Post(form, () =>
            {
                var numbers = DesktopDriver.AllControls(form.Content).OfType<NumericUpDown>().ToArray();
                numbers[0].Value = 80m;
                numbers[1].Value = 25m;
                // Leaving the fields hands their values to the form.
                form.ValidateChildren();
                ((Button)form.AcceptButton).PerformClick();
            });
            WaitUntil(() => driver.Read(form, () => DesktopDriver.AllControls(form.Content).OfType<TextBox>().First(t => !(t.Parent is UpDownBase)).Text) == "100", "the sale price was not computed");
            Assert.Equal(100m, driver.Read(form, () => Convert.ToDecimal(form.Context["Total"].GetValue())));
        }

        /// <summary>
        /// An error thrown by a form's script is reported: the error question comes up and the
        /// form's console shows the script's message.
        /// </summary>
        [Fact]
        public void ConsoleShowsAnErrorRaisedByAScript() => RunJob(nameof(ScriptErrorJob));

        private static void ScriptErrorJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://Processing/Markup");
            var form = driver.WaitForm<ServiceForm>();
            driver.Post(form, () =>
            {
                var numbers = DesktopDriver.AllControls(form.Content).OfType<NumericUpDown>().ToArray();
                numbers[0].Value = 80m;
                numbers[1].Value = -5m;
                form.ValidateChildren();
                ((Button)form.AcceptButton).PerformClick();
            });
            var question = driver.WaitForm<ErrorForm>();
            driver.Post(question, () => question.Close());
            var console = driver.Read(form, () => Find<ConsoleControl>(form));
            Assert.True(driver.Read(form, () => console.Visible), "the console was not shown");
            Assert.Contains(driver.Read(form, () => DesktopDriver.ConsoleMessages(console)), m => m.Contains("The markup must not be negative"));
            Assert.Equal(0m, driver.Read(form, () => Convert.ToDecimal(form.Context["Total"].GetValue())));
        }
    }
}

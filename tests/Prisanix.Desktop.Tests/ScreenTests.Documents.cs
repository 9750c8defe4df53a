using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Export.Excel;
using CellReport.Presenters;
using Grid = Prisanix.UI.WinForms.GridView.GridView;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The Income document of the configuration: entered in its window (its table part also from
    /// an Excel file through the import wizard), saved and posted, then seen in the Income journal
    /// with a period and a filter.
    /// </summary>
    public partial class ScreenTests
    {
        /// <summary>Waits as WaitUntil does and tells what the program reported when it gives up.</summary>
        private static void WaitShowingMessages(DesktopDriver driver, Func<bool> condition, string what)
        {
            try
            {
                WaitUntil(condition, what);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException(what + "; messages: " + string.Join(" | ", driver.Messages));
            }
        }

        /// <summary>Test data: a good of the Goods dictionary.</summary>
        private static int AddIncomeGood(DesktopDriver driver, MainForm mainForm, string name) => driver.Read(mainForm, () =>
        {
            var good = KApp.Context.Repository.CreateDictionaryItem("Goods");
            good.Name = name;
            KApp.Context.Repository.SaveChanges(good);
            return good.Code;
        });

        /// <summary>The comments of the documents that the journal's grid shows.</summary>
        private static string[] JournalComments(DesktopDriver driver, Journal journal)
        {
            var grid = DesktopDriver.Field<Grid>(journal, "_gridView");
            return driver.Read(journal, () => Enumerable.Range(0, grid.GetCount())
                .Select(i => Convert.ToString(((QueryResult)grid.InternalDataSource.GetRow(i))["Comment"])).ToArray());
        }

        private static void SetJournalPeriod(DesktopDriver driver, Journal journal, DateTime start, DateTime end)
        {
            driver.Post(journal, () => DesktopDriver.Field<ToolStripMenuItem>(journal, "_intervalMenu").PerformClick());
            var period = driver.WaitForm<JournalPeriodForm>();
            driver.Post(period, () =>
            {
                period.StartDateTime = start;
                period.EndDateTime = end;
                DesktopDriver.Field<Button>(period, "_okButton").PerformClick();
            });
            WaitShowingMessages(driver, () => period.IsDisposed || !period.Visible, "the period window did not close");
        }

        [Fact]
        public void IncomeIsEnteredPostedAndShownInItsJournalWithPeriodAndFilter() => RunJob(nameof(IncomeJournalJob));

        private static void IncomeJournalJob(DesktopDriver driver, MainForm mainForm)
        {
            int nuts = AddIncomeGood(driver, mainForm, "Nuts");
            AddIncomeGood(driver, mainForm, "Raisins");

            // A new Income: the comment, and a line added by the table part's Add: the good picked
            // in its list, the quantity entered.
            Link(driver, mainForm, "prisanix://Document/Income/New");
            var docForm = driver.WaitForm<DocumentForm>();
            var table = driver.Read(docForm, () => Find<DocTablePart>(docForm.Content));
            driver.Post(docForm, () => Find<TextBox>(docForm.Content).Text = "Journal first");
            driver.Post(table, () => DesktopDriver.Field<ToolStripSplitButton>(table, "_addSplitButton").DefaultItem.PerformClick());
            var goods = driver.WaitForm<DictionaryListForm>();
            var list = driver.Read(goods, () => Find<DictionaryList>(goods));
            driver.Post(list, () => list.Search("Nuts"));
            WaitShowingMessages(driver, () => driver.Read(list, () => (int)DesktopDriver.Call(list, "GetCurrentCode")) == nuts, "the good was not found");
            driver.Post(list, () => DesktopDriver.Call(list, "SelectElement"));
            var quantity = driver.WaitForm("Form");
            driver.Post(quantity, () =>
            {
                Find<NumericUpDown>(quantity).Value = 5m;
                ((Button)quantity.AcceptButton).PerformClick();
            });
            WaitShowingMessages(driver, () => driver.Read(docForm, () => docForm.Object.Tables[0].Count) == 1, "the line was not added");
            Guid code = driver.Read(docForm, () => docForm.Object.Code);

            // Save keeps it a draft; posting (at the document's own time) registers it.
            WaitShowingMessages(driver, () => driver.Read(docForm, () => DesktopDriver.Field<Button>(docForm, "_saveButton").Enabled), "save was not offered");
            driver.Post(docForm, () => DesktopDriver.Field<Button>(docForm, "_saveButton").PerformClick());
            WaitShowingMessages(driver, () => driver.Read(mainForm, () => KApp.Context.Repository.GetDocument(code)) != null, "the document was not saved");
            DocumentObject saved = driver.Read(mainForm, () => KApp.Context.Repository.GetDocument(code));
            Assert.Equal(DocumentStatus.Unregistered, saved.Status);
            Assert.Equal("Journal first", (string)saved["Comment"]);
            Assert.Equal(1, saved.Tables[0].Count);

            // The form's and its table part's buttons and the posting question show texts, not their keys.
            Assert.Equal(new[] { "Провести и закрыть", "Провести", "Сохранить", "Отмена", "Печать", "Добавить", "Удалить", "Очистить" }, driver.Read(docForm, () =>
                new[] { "_okButton", "_processButton", "_saveButton", "_cancelButton", "_printButton" }.Select(n => DesktopDriver.Field<Button>(docForm, n).Text)
                    .Concat(new[] { "_addSplitButton", "_delButton", "_clearButton" }.Select(n => DesktopDriver.Field<ToolStripItem>(table, n).Text)).ToArray()));

            // Post and close.
            driver.Post(docForm, () => DesktopDriver.Field<Button>(docForm, "_okButton").PerformClick());
            var question = driver.WaitMessageBox();
            Assert.Equal("Провести документ текущим временем?", DesktopDriver.MessageText(question));
            Assert.Equal("Время документа", driver.Read(question, () => question.Text));
            driver.Answer(question, DialogResult.No);
            WaitShowingMessages(driver, () => driver.Read(mainForm, () => KApp.Context.Repository.GetDocument(code).Status) == DocumentStatus.Registered, "the document was not posted");
            WaitShowingMessages(driver, () => docForm.IsDisposed || !docForm.Visible, "the posted document's window did not close");
            saved = driver.Read(mainForm, () => KApp.Context.Repository.GetDocument(code));
            Assert.Equal(nuts, Convert.ToInt32(saved.Tables[0].CreateIterator().AsEnumerable().Single()["Good"]));
            Assert.Equal(5m, Convert.ToDecimal(saved.Tables[0].CreateIterator().AsEnumerable().Single()["Quantity"]));

            // Test data: a second Income of today.
            driver.Read(mainForm, () =>
            {
                var other = KApp.Context.Repository.CreateDocument("Income");
                other["Comment"] = "Journal second";
                return KApp.Context.Repository.SaveChanges(other).Canceled;
            });

            // The journal opens on today and shows both.
            Link(driver, mainForm, "prisanix://Journal/IncomeJournal");
            var journalForm = driver.WaitForm<JournalForm>();
            var journal = driver.Read(journalForm, () => Find<Journal>(journalForm.Content));
            WaitShowingMessages(driver, () => JournalComments(driver, journal).Length == 2, "the journal did not show today's documents");
            Assert.Contains("Journal first", JournalComments(driver, journal));

            // A period before today shows none; today again shows both.
            SetJournalPeriod(driver, journal, DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-1));
            WaitShowingMessages(driver, () => JournalComments(driver, journal).Length == 0, "the earlier period still showed documents");
            SetJournalPeriod(driver, journal, DateTime.Today, DateTime.Today.AddDays(1).AddSeconds(-1));
            WaitShowingMessages(driver, () => JournalComments(driver, journal).Length == 2, "today's period did not show both documents");

            // The filter: comment contains "first".
            driver.Post(journal, () => DesktopDriver.Field<ToolStripMenuItem>(journal, "_filterMenu").PerformClick());
            var filter = driver.WaitForm<JournalFilterForm>();
            driver.Read(filter, () =>
            {
                var fields = DesktopDriver.Field<Grid>(filter, "_fieldsGrid");
                fields.SelectedRow = Enumerable.Range(0, fields.GetCount()).First(i => Convert.ToString(((KDataRow)fields.InternalDataSource.GetRow(i))["Name"]) == "Comment");
                DesktopDriver.Field<Button>(filter, "_addFieldButton").PerformClick();
                // The value is typed into the editor that the new condition opens.
                Find<TextBox>(DesktopDriver.Field<Grid>(filter, "_fieldCondGrid")).Text = "first";
                return true;
            });
            driver.Post(filter, () => DesktopDriver.Field<Button>(filter, "_acceptButton").PerformClick());
            WaitShowingMessages(driver, () => filter.IsDisposed || !filter.Visible, "the filter window did not close");
            WaitShowingMessages(driver, () => JournalComments(driver, journal).SequenceEqual(new[] { "Journal first" }), "the filter did not leave the first document alone");
        }

        /// <summary>
        /// The Income form's Print runs the document's print form: the service fills Income.tcr
        /// with the open document and its lines, and the report opens in the viewer.
        /// </summary>
        [Fact]
        public void IncomeIsPrintedFromItsForm() => RunJob(nameof(IncomePrintJob));

        private static void IncomePrintJob(DesktopDriver driver, MainForm mainForm)
        {
            int nuts = AddIncomeGood(driver, mainForm, "Nuts");
            // Test data: a saved Income with a line of 5 of the good.
            Guid code = driver.Read(mainForm, () =>
            {
                var doc = KApp.Context.Repository.CreateDocument("Income");
                doc["Comment"] = "Printed";
                doc.Tables[0].Add();
                doc.Tables[0]["Good"] = nuts;
                doc.Tables[0]["Quantity"] = 5m;
                KApp.Context.Repository.SaveChanges(doc);
                return doc.Code;
            });

            Link(driver, mainForm, "prisanix://Document/Income/Open/" + code);
            var docForm = driver.WaitForm<DocumentForm>();
            driver.Press(docForm, DesktopDriver.Field<Button>(docForm, "_printButton"));
            var viewer = driver.WaitForm<Prisanix.UI.WinForms.Controls.ViewReportForm>();
            var texts = driver.Read(viewer, () => DesktopDriver.ReportTexts(viewer));
            Assert.Contains("Printed", texts);
            Assert.Contains("Nuts", texts);
            Assert.Contains("5.000", texts);

            // Closed, the viewer gives the document's window back as it was: its lines' columns once.
            driver.Post(viewer, () => viewer.Close());
            WaitShowingMessages(driver, () => driver.Read(docForm, () => docForm.Visible), "the document's window did not come back");
            Assert.Equal(3, driver.Read(docForm, () => Find<Grid>(Find<DocTablePart>(docForm.Content)).Columns.Count));
        }

        /// <summary>
        /// Test data: an Excel sheet, written by the program's own Excel export, with a header row
        /// (Good, Quantity) and a row per good.
        /// </summary>
        private static string MakeExcelFile(params Tuple<string, decimal>[] rows)
        {
            var manager = new CellManager(rows.Length + 1, 2);
            manager.CreateCell(0, 0).Content = new TextContent(manager) { Text = "Good" };
            manager.CreateCell(0, 1).Content = new TextContent(manager) { Text = "Quantity" };
            for (int i = 0; i < rows.Length; i++)
            {
                manager.CreateCell(i + 1, 0).Content = new TextContent(manager) { Text = rows[i].Item1 };
                manager.CreateCell(i + 1, 1).Content = new DecimalContent(manager) { Value = rows[i].Item2 };
            }
            string path = Path.Combine(Path.GetTempPath(), "prisanix-income-" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var stream = File.Create(path))
                new ExcelExporter(manager).ExportTo(stream);
            return path;
        }

        [Fact]
        public void IncomeTablePartIsFilledFromAnExcelFile() => RunJob(nameof(ExcelImportJob));

        private static void ExcelImportJob(DesktopDriver driver, MainForm mainForm)
        {
            int nuts = AddIncomeGood(driver, mainForm, "Nuts");
            int raisins = AddIncomeGood(driver, mainForm, "Raisins");
            string file = MakeExcelFile(Tuple.Create("Nuts", 3m), Tuple.Create("Raisins", 4.5m));

            Link(driver, mainForm, "prisanix://Document/Income/New");
            var docForm = driver.WaitForm<DocumentForm>();
            var table = driver.Read(docForm, () => Find<DocTablePart>(docForm.Content));

            // The file is dropped on the table part: its Excel sequence runs the import wizard.
            driver.Post(table, () =>
            {
                var fromExcel = DesktopDriver.Field<ToolStripSplitButton>(table, "_addSplitButton").DropDownItems.Cast<ToolStripItem>()
                    .Select(i => i.Tag).OfType<Prisanix.UI.AddSequenceMetadata>().Single(s => s.FromExcel);
                DesktopDriver.Call(table, "ProcessSequence", fromExcel, file);
            });

            // The region: the whole sheet, its first row the header.
            var region = driver.WaitForm("ExcelImportRegionForm");
            driver.Post(region, () =>
            {
                var presenter = DesktopDriver.Field<BaseDisplayPresenter>(region, "_presenter");
                presenter.StartSelection = new CellLocation { Row = 0, Column = 0 };
                presenter.EndSelection = new CellLocation { Row = 2, Column = 1 };
                DesktopDriver.Field<Button>(region, "_nextButton").PerformClick();
            });
            // The columns are matched to the table part's fields by their headers.
            var mapping = driver.WaitForm("ExcelImportMappingForm");
            driver.Post(mapping, () => DesktopDriver.Field<Button>(mapping, "_nextButton").PerformClick());
            var summary = driver.WaitForm("ExcelImportSummaryForm");
            driver.Post(summary, () => DesktopDriver.Field<Button>(summary, "_okButton").PerformClick());
            WaitShowingMessages(driver, () => summary.IsDisposed || !summary.Visible, "the import summary did not close");

            Assert.Equal(2, driver.Read(docForm, () => Find<Grid>(table).GetCount()));

            // Saved and closed, the document holds the sheet's lines.
            Guid code = driver.Read(docForm, () => docForm.Object.Code);
            WaitShowingMessages(driver, () => driver.Read(docForm, () => DesktopDriver.Field<Button>(docForm, "_saveButton").Enabled), "save was not offered");
            driver.Post(docForm, () => DesktopDriver.Field<Button>(docForm, "_saveButton").PerformClick());
            WaitShowingMessages(driver, () => driver.Read(mainForm, () => KApp.Context.Repository.GetDocument(code)) != null, "the document was not saved");
            driver.Post(docForm, () => DesktopDriver.Field<Button>(docForm, "_cancelButton").PerformClick());
            WaitShowingMessages(driver, () => docForm.IsDisposed || !docForm.Visible, "the document's window did not close");
            var lines = driver.Read(mainForm, () => KApp.Context.Repository.GetDocument(code).Tables[0].CreateIterator().AsEnumerable()
                .Select(r => Tuple.Create(Convert.ToInt32(r["Good"]), Convert.ToDecimal(r["Quantity"]))).ToArray());
            Assert.Equal(new[] { Tuple.Create(nuts, 3m), Tuple.Create(raisins, 4.5m) }, lines);
        }

        /// <summary>Runs the journal's group posting, answered Yes, and waits until its run has stopped.</summary>
        private static void GroupPost(DesktopDriver driver, Journal journal)
        {
            driver.Post(journal, () => DesktopDriver.Call(journal, "GroupReg"));
            driver.Answer(driver.WaitMessageBox(), DialogResult.Yes);
            WaitShowingMessages(driver, () => driver.Read(journal, () => DesktopDriver.Field<Control>(journal, "_progress").IsDisposed), "the group run did not stop");
            Thread.Sleep(500);
        }

        private static bool InGroupRun(DesktopDriver driver, Journal journal) => driver.Read(journal, () => DesktopDriver.Field<bool>(journal, "_inGroupProcessing"));

        /// <summary>Opens the Income journal on the given number of new drafts without lines.</summary>
        private static Journal OpenJournalOnDrafts(DesktopDriver driver, MainForm mainForm, int count)
        {
            for (int i = 0; i < count; i++)
                driver.Read(mainForm, () => KApp.Context.Repository.SaveChanges(KApp.Context.Repository.CreateDocument("Income")).Canceled);
            Link(driver, mainForm, "prisanix://Journal/IncomeJournal");
            var journalForm = driver.WaitForm<JournalForm>();
            var journal = driver.Read(journalForm, () => Find<Journal>(journalForm.Content));
            WaitShowingMessages(driver, () => JournalComments(driver, journal).Length == count, "the journal did not show the drafts");
            return journal;
        }

        /// <summary>Group posting whose last document is refused stays paused, to be continued or broken.</summary>
        [Fact]
        public void JournalGroupRunPausesOnARefusedLastDocument() => RunJob(nameof(GroupRunLastRefusedJob));

        private static void GroupRunLastRefusedJob(DesktopDriver driver, MainForm mainForm)
        {
            var journal = OpenJournalOnDrafts(driver, mainForm, 1);
            GroupPost(driver, journal);
            Assert.True(InGroupRun(driver, journal), "the refused last document ended the run");
        }

        /// <summary>After a paused group run is broken, a new run takes the rows the journal shows now (none).</summary>
        [Fact]
        public void JournalGroupRunAfterABreakTakesTheShownRows() => RunJob(nameof(GroupRunAfterBreakJob));

        private static void GroupRunAfterBreakJob(DesktopDriver driver, MainForm mainForm)
        {
            var journal = OpenJournalOnDrafts(driver, mainForm, 2);
            GroupPost(driver, journal);
            driver.Post(journal, () => DesktopDriver.Call(journal, "BreakGroupProcessing"));
            SetJournalPeriod(driver, journal, DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-1));
            WaitShowingMessages(driver, () => JournalComments(driver, journal).Length == 0, "the earlier period still showed the drafts");
            GroupPost(driver, journal);
            Assert.False(InGroupRun(driver, journal), "the new run took the drafts of the broken one");
        }

        /// <summary>A group run over a document that is gone by then (removed at another workplace) ends instead of hanging.</summary>
        [Fact]
        public void JournalGroupRunOverAGoneDocumentEnds() => RunJob(nameof(GroupRunGoneDocumentJob));

        private static void GroupRunGoneDocumentJob(DesktopDriver driver, MainForm mainForm)
        {
            var journal = OpenJournalOnDrafts(driver, mainForm, 1);
            Guid code = driver.Read(journal, () => ((System.Collections.Generic.List<Guid>)DesktopDriver.Call(journal, "GetGroupCodes")).Single());
            driver.Read(mainForm, () => new[] { KApp.Context.Metadata.Documents.Single(d => d.ObjectName == "Income").TableName, KApp.Context.Metadata.CommonDocuments.TableName }
                .Sum(table => KApp.Context.Data.Execute($"DELETE FROM {table} WHERE {KApp.Context.Metadata.CommonDocuments.DocCodeField}=@Code", code)));
            GroupPost(driver, journal);
            Assert.False(InGroupRun(driver, journal), "the failed run stayed on");
            // The failure is announced by the console's error window, answered OK.
            var errorForm = driver.WaitForm("ErrorForm");
            driver.Post(errorForm, () => ((Button)errorForm.AcceptButton).PerformClick());
        }

        /// <summary>
        /// The document's service refuses to post an Income without lines: the window stays open
        /// with the reason in its console, and the document stays a saved draft.
        /// </summary>
        [Fact]
        public void IncomeWithoutLinesIsNotPosted() => RunJob(nameof(EmptyIncomeJob));

        private static void EmptyIncomeJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://Document/Income/New");
            var docForm = driver.WaitForm<DocumentForm>();
            Guid code = driver.Read(docForm, () => docForm.Object.Code);
            WaitShowingMessages(driver, () => driver.Read(docForm, () => DesktopDriver.Field<Button>(docForm, "_okButton").Enabled), "posting was not offered");
            driver.Post(docForm, () => DesktopDriver.Field<Button>(docForm, "_okButton").PerformClick());
            driver.Answer(driver.WaitMessageBox(), DialogResult.No);
            // The error is announced by the question whether to show errors, answered OK.
            var errorForm = driver.WaitForm("ErrorForm");
            driver.Post(errorForm, () => ((Button)errorForm.AcceptButton).PerformClick());

            var console = DesktopDriver.Field<Prisanix.UI.WinForms.Controls.ConsoleControl>(docForm, "_consoleControl");
            WaitShowingMessages(driver, () => driver.Read(docForm, () => DesktopDriver.Field<System.Collections.Generic.List<Prisanix.UI.Console.ConsoleMessage>>(console, "_messages")
                .Any(m => m.Message == "The document has no lines.")), "the refusal was not shown");
            Assert.True(driver.Read(docForm, () => docForm.Visible), "the refused document's window closed");
            Assert.Equal(DocumentStatus.Unregistered, driver.Read(mainForm, () => KApp.Context.Repository.GetDocument(code).Status));

            driver.Post(docForm, () => DesktopDriver.Field<Button>(docForm, "_cancelButton").PerformClick());
            WaitShowingMessages(driver, () => docForm.IsDisposed || !docForm.Visible, "the document's window did not close");
        }

        /// <summary>
        /// Two Income drafts deleted together: No to the question asked for the first leaves both
        /// unmarked.
        /// </summary>
        [Fact]
        public void TwoDocumentsDeletedTogetherAnsweredNoStayUnmarked() => RunJob(nameof(DeleteTwoAnsweredNoJob));

        private static void DeleteTwoAnsweredNoJob(DesktopDriver driver, MainForm mainForm)
        {
            Guid[] codes = driver.Read(mainForm, () => Enumerable.Range(0, 2).Select(i =>
            {
                var doc = KApp.Context.Repository.CreateDocument("Income");
                KApp.Context.Repository.SaveChanges(doc);
                return doc.Code;
            }).ToArray());
            bool done = false;
            driver.Post(mainForm, () =>
            {
                Prisanix.UI.WinForms.Controls.DocumentUtils.Delete(codes, null);
                done = true;
            });
            driver.Answer(driver.WaitMessageBox(), DialogResult.No);
            WaitShowingMessages(driver, () => done, "the deletion did not end");
            Assert.Equal(new[] { DocumentStatus.Unregistered, DocumentStatus.Unregistered },
                driver.Read(mainForm, () => codes.Select(c => KApp.Context.Repository.GetDocument(c).Status).ToArray()));
        }

        /// <summary>
        /// The ribbon collapsed by its toggle keeps only its tab strip, so it does not cover the
        /// windows below it.
        /// </summary>
        [Fact]
        public void CollapsedRibbonIsAsHighAsItsTabStrip() => RunJob(nameof(CollapsedRibbonJob));

        private static void CollapsedRibbonJob(DesktopDriver driver, MainForm mainForm)
        {
            driver.Post(mainForm, () => mainForm.Ribbon.ToggleRibbonMinimized());
            Assert.True(driver.Read(mainForm, () => mainForm.Ribbon.Minimized), "the ribbon did not collapse");
            Assert.Equal(driver.Read(mainForm, () => mainForm.Ribbon.MinimizedHeight), driver.Read(mainForm, () => mainForm.Ribbon.Height));
        }

        /// <summary>
        /// The quantity of a good whose unit has Точность 0: a whole number typed into the digit
        /// entry is what it returns.
        /// </summary>
        [Fact]
        public void DigitEntryWithScaleZeroTakesAWholeNumber() => RunJob(nameof(WholeNumberJob));

        private static void WholeNumberJob(DesktopDriver driver, MainForm mainForm)
        {
            decimal? entered = null;
            driver.Post(mainForm, () => entered = ActionDialogs.EnterDigit("Количество", 0m, 0));
            var box = driver.WaitForm("Form");
            driver.Post(box, () =>
            {
                Find<NumericUpDown>(box).Text = "2";
                ((Button)box.AcceptButton).PerformClick();
            });
            WaitShowingMessages(driver, () => entered != null, "the number was not taken");
            Assert.Equal(2m, entered);
        }
    }
}

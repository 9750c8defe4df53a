/*
 * Drives the goods documents through their own forms and checks the saved figures they end with.
 * AddGoodsDocument creates the test data inside driver.Read, on the main form's thread, and
 * returns the new document's code. Each job opens that code by a prisanix link and waits for the
 * DocumentForm. It then presses a form button or edits a grid cell, and polls the form's object
 * until the service has written its result. The three jobs run through RunJob with module set, so
 * the business module's services are present.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;
using Grid = Prisanix.UI.WinForms.GridView.GridView;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The module's goods documents (config/CommonServices/Forms/Documents.form) run their services
    /// from their forms: the outgoing invoice's discount button, the table end edit of the income and the outgoing invoice.
    /// </summary>
    public partial class ScreenTests
    {
        /// <summary>Test data: a saved document of the module, a new good per line (name, quantity, price).</summary>
        private static Guid AddGoodsDocument(string document, params Tuple<string, decimal, decimal>[] lines)
        {
            // Each good is created and saved before its line so that its Code exists to put in the
            // line's Товар. The line's Сумма is quantity × price, and the header Amount is the sum
            // over all lines. For example, 3 × 42 + 2 × 67 gives 126 + 134 = 260.
            var repository = KApp.Context.Repository;
            var doc = repository.CreateDocument(document);
            foreach (var line in lines)
            {
                var good = repository.CreateDictionaryItem("Товары");
                good.Name = line.Item1;
                repository.SaveChanges(good);
                // The assignments that follow fill the row that Add has just appended, so each
                // tuple becomes one line.
                doc.Tables[0].Add();
                doc.Tables[0]["Товар"] = good.Code;
                doc.Tables[0]["Количество"] = line.Item2;
                doc.Tables[0]["Цена"] = line.Item3;
                doc.Tables[0]["Сумма"] = line.Item2 * line.Item3;
            }
            doc.Amount = lines.Sum(l => l.Item2 * l.Item3);
            repository.SaveChanges(doc);
            return doc.Code;
        }

        [Fact]
        public void OutgoingInvoiceGetsAPercentDiscountFromItsFormsButton() => RunJob(nameof(OutcomeDiscountJob), true);

        private static void OutcomeDiscountJob(DesktopDriver driver, MainForm mainForm)
        {
            Guid code = driver.Read(mainForm, () => AddGoodsDocument("Расход товаров", Tuple.Create("Хлеб", 3m, 42m), Tuple.Create("Молоко", 2m, 67m)));
            Link(driver, mainForm, "prisanix://Document/Расход товаров/Open/" + code);
            var docForm = driver.WaitForm<DocumentForm>();
            // The discount button is looked up by its caption among all of the form's content
            // controls; First throws if none carries that text.
            driver.Press(docForm, driver.Read(docForm, () => DesktopDriver.AllControls(docForm.Content).OfType<Button>().First(b => b.Text == "Скидка, %")));
            // The percent box is the next window that opens, waited for by its name "Form".
            var percent = driver.WaitForm("Form");
            driver.Post(percent, () =>
            {
                Find<NumericUpDown>(percent).Value = 10m;
                ((Button)percent.AcceptButton).PerformClick();
            });
            // 3 × 37.80 + 2 × 60.30 = 234.00 of 260.00: the 26.00 taken off is the header's Скидка.
            WaitShowingMessages(driver, () => driver.Read(docForm, () => docForm.Object.Amount) == 234m, "the discount was not applied");
            // The discount is read from the header field Скидка, not from the lines.
            Assert.Equal(26m, driver.Read(docForm, () => (decimal)docForm.Object["Скидка"]));
        }

        [Fact]
        public void IncomeLineQuantityEditedInTheGridRecalculatesItsAmount() => RunJob(nameof(IncomeEndEditJob), true);

        private static void IncomeEndEditJob(DesktopDriver driver, MainForm mainForm) => GoodsEndEdit(driver, mainForm, "Приход товаров");

        [Fact]
        public void OutcomeLineQuantityEditedInTheGridRecalculatesItsAmountAndTheTotal() => RunJob(nameof(OutcomeEndEditJob), true);

        private static void OutcomeEndEditJob(DesktopDriver driver, MainForm mainForm) => GoodsEndEdit(driver, mainForm, "Расход товаров");

        private static void GoodsEndEdit(DesktopDriver driver, MainForm mainForm, string document)
        {
            // One line of 2 × 25 gives Сумма 50 and an Amount of 50 before the edit.
            Guid code = driver.Read(mainForm, () => AddGoodsDocument(document, Tuple.Create("Хлеб", 2m, 25m)));
            Link(driver, mainForm, "prisanix://Document/" + document + "/Open/" + code);
            var docForm = driver.WaitForm<DocumentForm>();
            var grid = driver.Read(docForm, () => Find<Grid>(Find<DocTablePart>(docForm.Content)));
            // The line's quantity (the column after № and Товар) is edited from 2 to 4.
            driver.Post(grid, () => grid.StartEdit(0, 2));
            driver.Post(grid, () =>
            {
                Find<Calculator>(grid).Value = 4m;
                grid.EndEdit();
            });
            // After the edit the line is 4 × 25 = 100.
            WaitShowingMessages(driver, () => driver.Read(docForm, () => (decimal)docForm.Object.Tables[0]["Сумма"]) == 100m, "the line's amount was not recalculated");
            // With a single line, the header total has to equal that line's 100 as well.
            Assert.Equal(100m, driver.Read(docForm, () => docForm.Object.Amount));
        }
    }
}

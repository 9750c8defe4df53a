/*
 * Checks the pricing document's two toolbar buttons through its form. The test data is a retail
 * price type and a saved pricing document with two lines whose sale price starts equal to the
 * purchase price. Press finds a button in the table part's tool strips and fills the number box
 * that the button opens. Column rereads one column of every row on each call, so the waits see
 * each button's result.
 */
using System.Linq;
using System.Windows.Forms;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The module's stock documents in their forms (config/CommonServices/Forms/Documents.form).
    /// </summary>
    public partial class ScreenTests
    {
        /// <summary>
        /// A pricing document's buttons: "Наценка" prices every line at its purchase price plus the
        /// markup entered, "Округлить цены" rounds the sale prices to the step entered and the markups
        /// follow the rounded prices.
        /// </summary>
        [Fact]
        public void PricingFormSetsAMarkupAndRoundsThePrices() => RunJob(nameof(PricingMarkupJob), true);

        private static void PricingMarkupJob(DesktopDriver driver, MainForm mainForm)
        {
            // Test data: a pricing document with two goods bought at 100.00 and 50.00.
            var code = driver.Read(mainForm, () =>
            {
                // The price type is saved first so that its code can go into the document's Тип
                // цен.
                var repository = KApp.Context.Repository;
                var retail = repository.CreateDictionaryItem("Типы цен продажи");
                retail.Name = "Retail";
                repository.SaveChanges(retail);
                var pricing = repository.CreateDocument("Ценообразование");
                pricing["Тип цен"] = retail.Code;
                foreach (var price in new[] { 100m, 50m })
                {
                    var good = repository.CreateDictionaryItem("Товары");
                    good.Name = "Good " + price;
                    repository.SaveChanges(good);
                    pricing.Tables[0].Add();
                    pricing.Tables[0]["Товар"] = good.Code;
                    pricing.Tables[0]["Цена закупки"] = price;
                    pricing.Tables[0]["Цена продажи"] = price;
                }
                // A canceled save fails the job here, before any window opens.
                Assert.False(repository.SaveChanges(pricing).Canceled);
                return pricing.Code;
            });
            Link(driver, mainForm, "prisanix://Document/Ценообразование/Open/" + code);
            var docForm = driver.WaitForm<DocumentForm>();
            var table = driver.Read(docForm, () => Find<DocTablePart>(docForm.Content));
            // Column reads the values on the form's thread in row order, each as a decimal, from
            // the form's own object.
            decimal[] Column(string name) => driver.Read(docForm, () => docForm.Object.Tables[0].CreateIterator().AsEnumerable().Select(r => (decimal)r[name]).ToArray());

            void Press(string button, decimal value)
            {
                // Only ToolStrip items are searched, found by caption; First throws if no item has
                // that text.
                driver.Press(table, driver.Read(table, () => DesktopDriver.AllControls(table).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(i => i.Text == button)));
                var box = driver.WaitForm("Form");
                driver.Post(box, () =>
                {
                    Find<NumericUpDown>(box).Value = value;
                    ((Button)box.AcceptButton).PerformClick();
                });
            }

            // A 23.5% markup gives 100 × 1.235 = 123.5 and 50 × 1.235 = 61.75.
            Press("Наценка", 23.5m);
            WaitShowingMessages(driver, () => Column("Цена продажи").SequenceEqual(new[] { 123.5m, 61.75m }), "the markup did not price the lines");
            // With a step of 5, 123.5 goes to 125 (1.5 away, against 3.5 to 120) and 61.75 goes to
            // 60 (1.75 away, against 3.25 to 65).
            Press("Округлить цены", 5m);
            WaitShowingMessages(driver, () => Column("Цена продажи").SequenceEqual(new[] { 125m, 60m }), "the prices were not rounded to 5");
            // The markups are recomputed from the rounded prices: 125 against 100 is 25%, and 60
            // against 50 is 20%.
            Assert.Equal(new[] { 25m, 20m }, Column("Процент наценки"));
        }
    }
}

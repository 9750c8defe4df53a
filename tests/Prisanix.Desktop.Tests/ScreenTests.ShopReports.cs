/*
 * Runs the business module's reports against data written straight to the repository. The rests
 * job creates a warehouse and a posted income of two goods before opening the report. The
 * discounts job records a sale first. Each report is picked by name from the report list and run
 * with its form's accept button. Its viewer's texts are then searched for name=value pairs.
 */
using System;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>The business module's reports (config/CommonServices/Forms), run from the Reports list.</summary>
    public partial class ScreenTests
    {
        [Fact]
        public void GoodsRestsReportShowsTheRestsOfTwoGoods() => RunJob(nameof(GoodsRestsJob), true);

        private static void GoodsRestsJob(DesktopDriver driver, MainForm mainForm)
        {
            // Test data: two goods brought to a warehouse by a posted income.
            driver.Read(mainForm, () =>
            {
                // The warehouse is saved first so that its code exists to put in the income's
                // Склад.
                var repository = KApp.Context.Repository;
                var store = repository.CreateDictionaryItem("Склады");
                store.Name = "Main";
                repository.SaveChanges(store);
                var income = repository.CreateDocument("Приход товаров");
                // The income is dated a minute back, so its date lies before the moment the report
                // is run.
                income.DocDateTime = DateTime.Now.AddMinutes(-1);
                income["Склад"] = store.Code;
                // Both goods cost 10, giving line sums of 70 and 120.
                foreach (var (name, quantity) in new[] { ("Сахар", 7m), ("Соль", 12m) })
                {
                    var good = repository.CreateDictionaryItem("Товары");
                    good.Name = name;
                    repository.SaveChanges(good);
                    income.Tables[0].Add();
                    income.Tables[0]["Товар"] = good.Code;
                    income.Tables[0]["Количество"] = quantity;
                    income.Tables[0]["Цена"] = 10m;
                    income.Tables[0]["Сумма"] = quantity * 10m;
                }
                repository.SaveChanges(income);
                // The income is moved to Registered here, so a canceled posting fails the job
                // before any window opens.
                Assert.False(repository.ProcessDocumentTo(income, DocumentStatus.Registered).Canceled);
                // The returned value only satisfies Read, which needs a result.
                return true;
            });

            ChooseFromList(driver, mainForm, "prisanix://ReportList", "GoodsRestsReport");
            var form = driver.WaitForm<ReportForm>();
            // The accept button runs the report with the parameters its form opens with.
            driver.Post(form, () => ((System.Windows.Forms.Button)form.AcceptButton).PerformClick());
            var viewer = driver.WaitForm<ViewReportForm>();
            var texts = driver.Read(viewer, () => DesktopDriver.ReportTexts(viewer));
            Assert.Contains("Name=Сахар", texts);
            Assert.Contains("Кол=7", texts);
            Assert.Contains("Name=Соль", texts);
            Assert.Contains("Кол=12", texts);
            // The total is 7 + 12 = 19.
            Assert.Contains("Кол=19", texts);
        }

        [Fact]
        public void DiscountsReportShowsTheDiscountOfASale() => RunJob(nameof(DiscountsReportJob), true);

        private static void DiscountsReportJob(DesktopDriver driver, MainForm mainForm)
        {
            // A sale with a 10% discount on 109.80, made before the report's form opens on its own period.
            CashierSale(driver, mainForm, 10m);
            // The report is chosen after the sale, so the sale already exists when the form opens
            // on its own period.
            ChooseFromList(driver, mainForm, "prisanix://ReportList", "DiscountsReport");
            var form = driver.WaitForm<ReportForm>();
            driver.Post(form, () => ((System.Windows.Forms.Button)form.AcceptButton).PerformClick());
            var viewer = driver.WaitForm<ViewReportForm>();
            var texts = driver.Read(viewer, () => DesktopDriver.ReportTexts(viewer));
            Assert.Contains("Наим=Скидка 10", texts);
            Assert.Contains("Наим=Хлеб", texts);
            // The separator is turned into a dot so the check holds in any culture; 10% of 109.80
            // is 10.98.
            Assert.Contains(texts, t => t.Replace(',', '.') == "Сум=10.98");
        }
    }
}

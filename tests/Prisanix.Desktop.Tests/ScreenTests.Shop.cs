/*
 * Tests the cashier workplace end to end. Each test builds its data inside driver.Read on the main
 * form: OpenShop first, because AddShopGood needs the unit and retail price type codes it returns.
 * The test then opens the workplace from the ribbon, drives it by scans, buttons and list picks,
 * and pays through PayCash. WaitForReceipt then polls the repository for the written receipt,
 * whose amount, lines and discounts are asserted. Expected sums are computed by hand from the
 * prices and discount percents.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The business module's screens (config/CommonServices/Forms) over the module deployed into the
    /// work folder: the cashier workplace opened from the ribbon makes a sale.
    /// </summary>
    public partial class ScreenTests
    {
        [Fact]
        public void CashierWorkplaceFromTheRibbonSellsTwoGoodsForCashWithChange() => RunJob(nameof(CashierSaleJob), true);

        /// <summary>
        /// The same sale as the cash-with-change test, with a 10% discount picked on the form.
        /// </summary>
        [Fact]
        public void CashierWorkplaceDiscountAddedOnTheFormLowersTheReceipt() => RunJob(nameof(CashierDiscountSaleJob), true);

        [Fact]
        public void CashierWorkplaceScannedGoodTakesTheAutomaticDiscount() => RunJob(nameof(CashierScanDiscountJob), true);

        [Fact]
        public void CashierWorkplaceScannedClientCardSetsTheClientAndItsDiscount() => RunJob(nameof(CashierScanClientCardJob), true);

        /// <summary>Test data: a shop whose register is this machine's, with its shift open; returns the unit and the retail price type.</summary>
        private static (int Unit, int Retail) OpenShop()
        {
            var repository = KApp.Context.Repository;
            var store = repository.CreateDictionaryItem("Склады");
            store.Name = "Shop";
            repository.SaveChanges(store);
            // The register is owned by the store and carries Environment.MachineName, which makes
            // it the register of the machine running the test.
            var pos = repository.CreateDictionaryItem("ККМ");
            pos.Name = "POS 1";
            // Each item is saved before its Code is used by the next item that refers to it.
            pos["Owner"] = store.Code;
            pos["Имя компьютера"] = Environment.MachineName;
            repository.SaveChanges(pos);
            var unit = repository.CreateDictionaryItem("Единицы измерения");
            unit.Name = "шт";
            repository.SaveChanges(unit);
            var retail = repository.CreateDictionaryItem("Типы цен продажи");
            retail.Name = "Retail";
            // Goods priced by AddShopGood use this price type, flagged for the workplace.
            retail["Использовать в РМК"] = true;
            repository.SaveChanges(retail);
            // The shift is opened through the "РМК администратор" service's OpenShift context for
            // this register. Asserting that it was not canceled makes a failed opening fail here
            // rather than later in the workplace.
            var admin = KApp.Context.Services.GetService("РМК администратор");
            var open = admin.CreateContext("OpenShift");
            open["Pos"].SetValue(pos.Code);
            Assert.False(admin.Invoke(open).Canceled);
            // The codes are handed to AddShopGood for each good's unit and price type.
            return (unit.Code, retail.Code);
        }

        /// <summary>The module's receipts.</summary>
        private static DocumentObject[] Receipts()
        {
            // Only the "Код" column of "Чек" documents is queried; each row's Guid is then loaded
            // as a full document, and an empty array results when there are none.
            var found = KApp.Context.Repository.ExecuteQuery(new Prisanix.Query.DocumentsQueryTemplate(KApp.Context).AddDocument("Чек").Select("Код"));
            return found.AsEnumerable().Select(r => KApp.Context.Repository.GetDocument((Guid)r["Код"])).ToArray();
        }

        /// <summary>Waits until the first receipt of the module is written; returns it.</summary>
        private static DocumentObject WaitForReceipt(DesktopDriver driver, MainForm mainForm)
        {
            DocumentObject receipt = null;
            // The lambda assigns receipt as a side effect, so the value left after polling is the
            // first receipt found. This is meant for jobs that write a single receipt.
            WaitShowingMessages(driver, () => (receipt = driver.Read(mainForm, Receipts).FirstOrDefault()) != null, "no receipt was written");
            return receipt;
        }

        /// <summary>Whether a read-only box of the workplace shows exactly this text (with a point for the decimal comma).</summary>
        private static bool Shown(DesktopDriver driver, Form rmk, string text) =>
            driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<TextBox>().Any(t => t.ReadOnly && t.Text.Replace(',', '.') == text));

        /// <summary>The workplace's Оплата, with the sum entered in the cash dialog.</summary>
        private static void PayCash(DesktopDriver driver, Form rmk, decimal sum)
        {
            // First throws if no button reads "Оплата", which fails the test at once.
            driver.Press(rmk, driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<Button>().First(b => b.Text == "Оплата")));
            // The cash dialog is awaited by its form name rather than by type.
            var cash = driver.WaitForm("Form");
            driver.Post(cash, () =>
            {
                // The dialog's only numeric box takes the sum before its accept button is clicked.
                Find<NumericUpDown>(cash).Value = sum;
                ((Button)cash.AcceptButton).PerformClick();
            });
        }

        /// <summary>Test data: a good with its barcode and its retail price (posted by a pricing document).</summary>
        private static int AddShopGood(string name, string barcode, decimal price, int unit, int retail)
        {
            var repository = KApp.Context.Repository;
            var good = repository.CreateDictionaryItem("Товары");
            good.Name = name;
            good["Единица измерения"] = unit;
            repository.SaveChanges(good);
            var code = repository.CreateDictionaryItem("Штрихкоды");
            code.Name = barcode;
            code["Owner"] = good.Code;
            repository.SaveChanges(code);
            var pricing = repository.CreateDocument("Ценообразование");
            // Dating the pricing a minute back puts it before the sale made right after.
            pricing.DocDateTime = DateTime.Now.AddMinutes(-1);
            pricing["Тип цен"] = retail;
            // Add appends a row to the first table, and the indexer writes below it fill that row.
            pricing.Tables[0].Add();
            pricing.Tables[0]["Товар"] = good.Code;
            pricing.Tables[0]["Цена продажи"] = price;
            repository.SaveChanges(pricing);
            // The price counts only once the document is registered, so a canceled registration
            // fails the test here.
            Assert.False(repository.ProcessDocumentTo(pricing, DocumentStatus.Registered).Canceled);
            return good.Code;
        }

        /// <summary>The ribbon's РМК button opens the cashier workplace; returns its form.</summary>
        private static Form OpenRmk(DesktopDriver driver, MainForm mainForm)
        {
            // Every ribbon tab and panel is searched for the item titled "РМК", and its OnClick is
            // called directly on the main form's thread.
            driver.Post(mainForm, () => mainForm.Ribbon.Tabs.SelectMany(t => t.Panels).SelectMany(p => p.Items).First(i => i.Text == "РМК").OnClick(EventArgs.Empty));
            return driver.WaitForm("ServiceForm");
        }

        /// <summary>An automatic 3% discount; cheese (37.19) scanned into the workplace and paid 50 in cash is posted at 36.07, the sum of its lines.</summary>
        private static void CashierScanDiscountJob(DesktopDriver driver, MainForm mainForm)
        {
            // The good's returned code is not needed here, so the result of Read is dropped.
            driver.Read(mainForm, () =>
            {
                var (unit, retail) = OpenShop();
                var discount = KApp.Context.Repository.CreateDictionaryItem("Скидки");
                discount.Name = "Авто 3%";
                // An automatic discount applies without being picked, which is why no discount
                // button is pressed below.
                discount["Процент"] = 3m;
                discount["Автоматическая"] = true;
                KApp.Context.Repository.SaveChanges(discount);
                return AddShopGood("Сыр", "4601234567817", 37.19m, unit, retail);
            });
            var rmk = OpenRmk(driver, mainForm);
            // The last editable text box takes the focus, so the scan lands on this form.
            driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<TextBox>().Last(t => !t.ReadOnly).Focus());

            // The scanners' listeners hand the code to the form that holds the focus.
            Prisanix.UI.WinForms.Controls.BarCodeScaner.ScanerUtils.RaiseBarcodeScaner("4601234567817");
            // 37.19 less 3% is 37.19 × 0.97 = 36.0743, shown as 36.07.
            WaitShowingMessages(driver, () => Shown(driver, rmk, "36.07"), "36.07 is not shown");
            PayCash(driver, rmk, 50m);

            var receipt = WaitForReceipt(driver, mainForm);
            // The receipt's amount must equal the sum of its lines' "Сумма", here both 36.07.
            Assert.Equal(36.07m, receipt.Amount);
            Assert.Equal(36.07m, receipt.Tables[0].CreateIterator().AsEnumerable().Sum(r => (decimal)r["Сумма"]));
        }

        /// <summary>A client with a card and a 5% discount; cheese (37.19) scanned, then the card: the client is shown and the receipt, paid 50 in cash, is posted at 35.33 with the client and its discount.</summary>
        private static void CashierScanClientCardJob(DesktopDriver driver, MainForm mainForm)
        {
            var (client, discount) = driver.Read(mainForm, () =>
            {
                var (unit, retail) = OpenShop();
                var repository = KApp.Context.Repository;
                var clientDiscount = repository.CreateDictionaryItem("Скидки");
                clientDiscount.Name = "Клиентская 5%";
                clientDiscount["Процент"] = 5m;
                repository.SaveChanges(clientDiscount);
                var contractor = repository.CreateDictionaryItem("Контрагенты");
                contractor.Name = "Иванов";
                // This card number is scanned later to set the client on the sale.
                contractor["Номер карты"] = "2800000000017";
                // This discount is not marked automatic, so it applies only through the client.
                contractor["Скидка"] = clientDiscount.Code;
                repository.SaveChanges(contractor);
                AddShopGood("Сыр", "4601234567817", 37.19m, unit, retail);
                return (contractor.Code, clientDiscount.Code);
            });
            var rmk = OpenRmk(driver, mainForm);
            driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<TextBox>().Last(t => !t.ReadOnly).Focus());

            Prisanix.UI.WinForms.Controls.BarCodeScaner.ScanerUtils.RaiseBarcodeScaner("4601234567817");
            // Before the card is scanned, no discount applies and the good shows its full 37.19.
            WaitShowingMessages(driver, () => Shown(driver, rmk, "37.19"), "37.19 is not shown");
            Prisanix.UI.WinForms.Controls.BarCodeScaner.ScanerUtils.RaiseBarcodeScaner("2800000000017");
            // Once the card is scanned, 37.19 less 5% is 37.19 × 0.95 = 35.3305, shown as 35.33.
            WaitShowingMessages(driver, () => Shown(driver, rmk, "Иванов") && Shown(driver, rmk, "35.33"), "the client and 35.33 are not shown");
            PayCash(driver, rmk, 50m);

            var receipt = WaitForReceipt(driver, mainForm);
            Assert.Equal(client, Convert.ToInt32(receipt["Контрагент"]));
            Assert.Equal(35.33m, receipt.Amount);
            // Every row of the third table must name the client's discount and no other.
            Assert.Equal(new[] { discount }, receipt.Tables[2].CreateIterator().AsEnumerable().Select(r => Convert.ToInt32(r["Скидка"])).Distinct().ToArray());
        }

        /// <summary>
        /// A percent of 0 makes CashierSale skip the discount step.
        /// </summary>
        private static void CashierSaleJob(DesktopDriver driver, MainForm mainForm) => CashierSale(driver, mainForm, 0m);

        private static void CashierDiscountSaleJob(DesktopDriver driver, MainForm mainForm) => CashierSale(driver, mainForm, 10m);

        /// <summary>A sale of two goods (42.50 + 67.30), with a percentage discount picked on the form when one is given, paid 200 in cash.</summary>
        private static void CashierSale(DesktopDriver driver, MainForm mainForm, decimal discountPercent)
        {
            // Test data: a shop whose register is this machine's, with its shift open.
            int[] goods = driver.Read(mainForm, () =>
            {
                var (unit, retail) = OpenShop();
                var repository = KApp.Context.Repository;
                var discount = repository.CreateDictionaryItem("Скидки");
                // The discount is created even at 0%; its name is the one searched for when it is
                // picked.
                discount.Name = "Скидка 10";
                discount["Процент"] = discountPercent;
                repository.SaveChanges(discount);
                return new[] { AddShopGood("Хлеб", "4601234567893", 42.50m, unit, retail), AddShopGood("Молоко", "4601234567800", 67.30m, unit, retail) };
            });

            var rmk = OpenRmk(driver, mainForm);
            Func<string, Button> button = text => driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<Button>().First(b => b.Text == text));

            // Bread by its barcode, milk picked from the goods list.
            driver.Post(rmk, () => DesktopDriver.AllControls(rmk).OfType<TextBox>().Last(t => !t.ReadOnly).Text = "4601234567893");
            // "Найти" looks up the barcode typed into the last editable box, which adds bread.
            driver.Press(rmk, button("Найти"));
            driver.Press(rmk, button("Товар"));
            var list = driver.WaitForm<DictionaryListForm>();
            var dictionary = driver.Read(list, () => Find<DictionaryList>(list));
            driver.Post(dictionary, () => dictionary.Search("Молоко"));
            // Selecting before the search lands on milk would add the wrong row, so the current
            // code is polled first.
            WaitShowingMessages(driver, () => driver.Read(dictionary, () => (int)DesktopDriver.Call(dictionary, "GetCurrentCode")) == goods[1], "the good was not found");
            driver.Post(dictionary, () => DesktopDriver.Call(dictionary, "SelectElement"));

            // Commas become points and the match is a prefix, so "109.8" matches "109,80" as well
            // as "109.80".
            Action<string> shown = text => WaitShowingMessages(driver, () => driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<TextBox>().Any(t => t.ReadOnly && t.Text.Replace(',', '.').StartsWith(text))), text + " is not shown");
            shown("109.8");
            // 42.50 + 67.30 = 109.80.
            var amount = 109.80m;
            if (discountPercent > 0)
            {
                // The discount picked from its list: 10% of 109.80.
                driver.Press(rmk, button("Скидка"));
                var discounts = driver.WaitForm<DictionaryListForm>();
                var discountList = driver.Read(discounts, () => Find<DictionaryList>(discounts));
                driver.Post(discountList, () => discountList.Search("Скидка 10"));
                // This waits only for some current row, trusting the search to land on the
                // discount.
                WaitShowingMessages(driver, () => driver.Read(discountList, () => (int)DesktopDriver.Call(discountList, "GetCurrentCode")) > 0, "the discount was not found");
                driver.Post(discountList, () => DesktopDriver.Call(discountList, "SelectElement"));
                // 109.80 less 10% is 109.80 × 0.9 = 98.82.
                amount = 98.82m;
                shown("98.82");
            }

            // Payment: 200.00 in cash.
            PayCash(driver, rmk, 200m);

            var receipt = WaitForReceipt(driver, mainForm);
            Assert.Equal(DocumentStatus.Registered, receipt.Status);
            Assert.Equal(amount, receipt.Amount);
            // The receipt's good codes are sorted before the comparison, so the order of its lines
            // does not matter.
            Assert.Equal(goods, receipt.Tables[0].CreateIterator().AsEnumerable().Select(r => Convert.ToInt32(r["Товар"])).OrderBy(c => c).ToArray());
            // The change from 200 is shown: 200 − 98.82 = 101.18 with the discount, else 200 −
            // 109.80 = 90.20, matched by the prefix "90.2".
            shown(discountPercent > 0 ? "101.18" : "90.2");
        }
    }
}

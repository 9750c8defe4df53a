using System;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The cashier workplace's return: the good's sold receipt is picked, its goods come back as the
    /// return cart, and paying it out posts a return receipt based on the sale.
    /// </summary>
    public partial class ScreenTests
    {
        [Fact]
        public void CashierWorkplaceReturnsASoldReceipt() => RunJob(nameof(CashierReturnJob), true);

        private static void CashierReturnJob(DesktopDriver driver, MainForm mainForm)
        {
            // Test data: a shop whose register is this machine's, with its shift open, and a good.
            int bread = driver.Read(mainForm, () =>
            {
                var (unit, retail) = OpenShop();
                return AddShopGood("Хлеб", "4601234567893", 30m, unit, retail);
            });

            var rmk = OpenRmk(driver, mainForm);
            Func<string, Button> button = text => driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<Button>().First(b => b.Text == text));
            Func<DocumentObject[]> receipts = () => driver.Read(mainForm, Receipts);

            // The sale: bread by its barcode, paid in cash.
            driver.Post(rmk, () => DesktopDriver.AllControls(rmk).OfType<TextBox>().Last(t => !t.ReadOnly).Text = "4601234567893");
            driver.Press(rmk, button("Найти"));
            WaitShowingMessages(driver, () => driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<TextBox>().Any(t => t.ReadOnly && t.Text.StartsWith("30"))), "the receipt's total is not 30");
            PayCash(driver, rmk, 30m);
            WaitShowingMessages(driver, () => receipts().Length == 1, "no sale receipt was written");
            var sale = receipts().Single();

            // The return: the good is picked, then its sale in the list of receipts.
            driver.Press(rmk, button("Возврат"));
            var goods = driver.WaitForm<DictionaryListForm>();
            var dictionary = driver.Read(goods, () => Find<DictionaryList>(goods));
            driver.Post(dictionary, () => dictionary.Search("Хлеб"));
            WaitShowingMessages(driver, () => driver.Read(dictionary, () => (int)DesktopDriver.Call(dictionary, "GetCurrentCode")) == bread, "the good was not found");
            driver.Post(dictionary, () => DesktopDriver.Call(dictionary, "SelectElement"));
            var sales = driver.WaitForm<SelectFromTableForm>();
            driver.Post(sales, () =>
            {
                sales.SelectedIndex = sales.Rows.ToList().FindIndex(r => (string)r["Name"] == sale.Number);
                DesktopDriver.Field<Button>(sales, "_okButton").PerformClick();
            });
            WaitShowingMessages(driver, () => driver.Read(rmk, () => DesktopDriver.AllControls(rmk).OfType<TextBox>().Any(t => t.ReadOnly && t.Text.StartsWith("30"))), "the return's total is not 30");
            PayCash(driver, rmk, 30m);

            WaitShowingMessages(driver, () => receipts().Length == 2, "no return receipt was written");
            var refund = receipts().Single(r => r.Code != sale.Code);
            Assert.Equal(DocumentStatus.Registered, refund.Status);
            Assert.Equal(1, (int)refund["Тип чека"]);
            Assert.Equal(sale.Code, (Guid)refund["Чек продажи"]);
            Assert.Equal(30m, refund.Amount);
            Assert.Equal(new[] { bread }, refund.Tables[0].CreateIterator().AsEnumerable().Select(r => Convert.ToInt32(r["Товар"])).ToArray());
        }
    }
}

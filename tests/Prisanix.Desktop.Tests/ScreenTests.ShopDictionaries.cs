using System.Linq;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>The business module's dictionary forms (config/CommonServices/Forms) over the module deployed into the work folder.</summary>
    public partial class ScreenTests
    {
        [Fact]
        public void GoodsFormMakesTheGoodsInternalBarcode() => RunJob(nameof(InternalBarcodeJob), true);

        private static void InternalBarcodeJob(DesktopDriver driver, MainForm mainForm)
        {
            // Test data: the first good of a new database (code 1).
            int good = driver.Read(mainForm, () =>
            {
                var item = KApp.Context.Repository.CreateDictionaryItem("Товары");
                item.Name = "Хлеб";
                KApp.Context.Repository.SaveChanges(item);
                return item.Code;
            });
            Assert.Equal(1, good);

            // The good opens from the goods list; its form's button makes the barcode: prefix 21, the code in ten digits, the check digit.
            Link(driver, mainForm, "prisanix://Dictionary/Товары/List");
            var listForm = driver.WaitForm<DictionaryListForm>();
            var list = driver.Read(listForm, () => Find<DictionaryList>(listForm));
            WaitUntil(() => driver.Read(list, () => (int)DesktopDriver.Call(list, "GetCurrentCode")) == good, "the good is not the list's current row");
            driver.Post(list, () => DesktopDriver.Call(list, "Edit"));
            var itemForm = driver.WaitForm<DictionaryForm>();
            driver.Press(itemForm, driver.Read(itemForm, () => DesktopDriver.AllControls(itemForm).OfType<Button>().First(b => b.Text == "Внутренний штрихкод")));
            string barcode = null;
            WaitUntil(() => (barcode = driver.Read(mainForm, () => (string)KApp.Context.Services.Invoke("Товары", "GetBarCode", c => c["Code"].SetValue(good))["Result"].GetValue())) != null,
                      "no barcode was made; " + driver.Describe());
            Assert.Equal("2100000000012", barcode);
        }

        [Fact]
        public void DiscountWhoseCardNumberHasASpaceIsNotSaved() => RunJob(nameof(DiscountCardVetoJob), true);

        /// <summary>A new discount with the card number "27 123": its BeforeSave refuses it before the save, so none is written.</summary>
        private static void DiscountCardVetoJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://Dictionary/Скидки/List");
            var listForm = driver.WaitForm<DictionaryListForm>();
            var list = driver.Read(listForm, () => Find<DictionaryList>(listForm));
            driver.Post(list, () => DesktopDriver.Call(list, "NewElement"));
            var itemForm = driver.WaitForm<DictionaryForm>();
            driver.Post(itemForm, () => Find<TextBox>(DesktopDriver.AllControls(itemForm).OfType<FieldControl>().First(f => f.Label == "Номер карты")).Text = "27 123");
            driver.Post(itemForm, () => DesktopDriver.Field<Button>(itemForm, "_saveButton").PerformClick());
            var alert = driver.WaitMessageBox();
            Assert.Contains("пробелы", DesktopDriver.MessageText(alert));
            driver.Answer(alert, DialogResult.OK);
            Assert.Equal(0, driver.Read(mainForm, () => KApp.Context.Repository.ExecuteQuery(new Prisanix.Query.QueryCriteria("Скидки").Select("Code")).AsEnumerable().Count()));
        }
    }
}

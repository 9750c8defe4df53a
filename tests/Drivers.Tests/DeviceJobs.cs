using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using Xunit;

namespace Drivers.Tests
{
    /// <summary>
    /// Each job goes through DeviceManager.Instance as the clients call it: the device is added by
    /// its config (Id = driver identifier) and the manager creates the driver found in Drivers/.
    /// The manager is one per process, so the tests run one at a time and each starts from an
    /// empty device list.
    /// </summary>
    [Collection("DeviceManager")]
    public partial class DeviceJobs
    {
        private static DeviceManager Use(string id, DeviceType type, Dictionary<string, object> parameters = null)
        {
            var manager = DeviceManager.Instance;
            var devices = (IList)typeof(DeviceManager).GetField("_devices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            devices.Clear();
            parameters = parameters ?? new Dictionary<string, object>();
            parameters["Id"] = id;
            parameters["Type"] = type;
            manager.AddDevices(new[] { new DeviceConfig(parameters) });
            return manager;
        }

        private static PrintableDocument Sale()
        {
            var document = new PrintableDocument(DocumentType.Sale) { CashierName = "Иванов" };
            document.AddTextForNoFiscal("ООО Ромашка", Align.Center);
            document.AddRegistration("Хлеб", 2m, 30m);
            document.AddRegistration("Молоко", 1m, 45.50m);
            document.AddPayment(PaymentType.Card, 5.50m);
            document.AddPayment(PaymentType.Cash, 100m);
            return document;
        }

        [Fact]
        public void DriversFolderHoldsEveryDriverBuiltWithItsConfigForm()
        {
            var drivers = DeviceManager.Instance.Drivers.Where(d => d.DriverType != null).ToArray();
            Assert.Subset(new HashSet<string>(drivers.Select(d => d.Identifier)), new HashSet<string>
            {
                "Atol", "Atol10", "BTA60Scale", "CASScale", "EscPosCompatiblePrinter", "SberbankPinPad", "KKMServerFiscal", "KKMServerPinPad",
                "MercuryInecrman", "Pirit", "Shtrih", "TestPinPad", "UnitServer", "WebCheck", "WebCheckPinPad"
            });
            Assert.All(drivers, d => Assert.Equal(d.DriverType.GetCustomAttribute<DeviceDriverAttribute>().ConfigFormName, d.ConfigForm?.Name));
            // The clients' EnsureDrivers takes a folder for a Drivers folder only when it holds a form and a driver.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Drivers"), DeviceManager.ResolveDriversDirectory(new[] { AppContext.BaseDirectory }));
        }

        [Fact]
        public void AtolV8PrintsSaleAndXAndZReports()
        {
            var manager = Use("Atol", DeviceType.FiscalPrinter);
            var before = AddIn.FPrnM45.Journal.Count;

            manager.PrintDocument(Sale());
            manager.PrintDocument(new PrintableDocument(DocumentType.XReport));
            manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));

            var printed = AddIn.FPrnM45.Journal.Skip(before).ToArray();
            Assert.Equal(3, printed.Length);
            Assert.Contains("Хлеб 2 x 30.00 = 60.00", printed[0]);
            Assert.Contains("ИТОГ 105.50", printed[0]);
            Assert.Contains("X-ОТЧЕТ", printed[1]);
            Assert.Contains("Z-ОТЧЕТ", printed[2]);
        }

        [Fact]
        public void AtolV10OpensShiftPrintsSaleReportsAndClosesShift()
        {
            var manager = Use("Atol10", DeviceType.FiscalPrinter);
            var before = Atol.Drivers10.Fptr.Fptr.Journal.Count;

            manager.PrintDocument(new PrintableDocument(DocumentType.OpenShift) { CashierName = "Иванов" });
            var sale = Sale();
            manager.PrintDocument(sale);
            manager.PrintDocument(new PrintableDocument(DocumentType.XReport));
            manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));

            var printed = Atol.Drivers10.Fptr.Fptr.Journal.Skip(before).ToArray();
            Assert.Equal(4, printed.Length);
            Assert.Contains("ОТКРЫТИЕ СМЕНЫ Иванов", printed[0]);
            Assert.Contains("Молоко 1 x 45.50 = 45.50", printed[1]);
            Assert.Contains("ИТОГ 105.50", printed[1]);
            Assert.NotNull(sale.FiscalNumber);
            Assert.Contains("X-ОТЧЕТ наличные", printed[2]);
            Assert.Contains("Z-ОТЧЕТ", printed[3]);
        }

        [Fact]
        public void AtolV10RefusesSaleWhenPaymentsFallShort()
        {
            var manager = Use("Atol10", DeviceType.FiscalPrinter);
            manager.PrintDocument(new PrintableDocument(DocumentType.OpenShift));
            var document = new PrintableDocument(DocumentType.Sale);
            document.AddRegistration("Хлеб", 1m, 30m);
            document.AddPayment(PaymentType.Cash, 10m);

            var error = Assert.Throws<DeviceException>(() => manager.PrintDocument(document));
            Assert.Contains("Ошибка закрытия чека", error.Message);
            manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));
        }

        [Fact]
        public void WebCheckOpensShiftPrintsSaleReportsAndClosesShift()
        {
            var manager = Use("WebCheck", DeviceType.FiscalPrinter, new Dictionary<string, object> { ["FN"] = "4000000001", ["INN"] = "1234567890" });
            var before = WebCheckCom.ClassFiscal.Journal.Count;

            manager.PrintDocument(new PrintableDocument(DocumentType.OpenShift));
            var sale = Sale();
            manager.PrintDocument(sale);
            manager.PrintDocument(new PrintableDocument(DocumentType.XReport));
            manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));

            var printed = WebCheckCom.ClassFiscal.Journal.Skip(before).ToArray();
            Assert.Equal(new[] { "ВІДКРИТТЯ ЗМІНИ 1234567890", $"ПРОДАЖ {sale.FiscalNumber} 105.50 Хлеб; Молоко" }, printed.Take(2));
            Assert.StartsWith("X-ЗВІТ", printed[2]);
            Assert.StartsWith("Z-ЗВІТ", printed[3]);
        }

        [Fact]
        public void WebCheckSendsEachReceiptOfOneDriverWithOnlyItsOwnGoods()
        {
            // One driver for several documents, as the settings form makes it for a test print.
            var driver = DeviceManager.Instance.Drivers.Single(d => d.Identifier == "WebCheck").DriverType;
            var config = new DeviceConfig(new Dictionary<string, object> { ["FN"] = "4000000001", ["INN"] = "1234567890" });
            var before = WebCheckCom.ClassFiscal.Journal.Count;
            var second = Sale();

            using (var printer = (Prisanix.Devices.Printers.PrinterDevice)Activator.CreateInstance(driver, config))
            {
                printer.ProcessDocument(Sale());
                printer.ProcessDocument(second);
                printer.ProcessDocument(new PrintableDocument(DocumentType.ZReport));
            }

            Assert.Contains($"ПРОДАЖ {second.FiscalNumber} 105.50 Хлеб; Молоко", WebCheckCom.ClassFiscal.Journal.Skip(before));
        }

        [Fact]
        public void Bta60ReturnsTheWeightOnThePlatform()
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "BTA60Scale");
            var program = Path.Combine(folder, "bta60.sh");
#if !NETFRAMEWORK
            File.SetUnixFileMode(program, File.GetUnixFileMode(program) | UnixFileMode.UserExecute);
#endif
            File.WriteAllText(Path.Combine(folder, "platform"), "1.235");
            var manager = Use("BTA60Scale", DeviceType.Scale, new Dictionary<string, object> { ["ExePath"] = program, ["Params"] = "\"$message\" $price" });

            Assert.Equal(1.235m, manager.GetWeight("Яблоки", 99.90m));
            Assert.Equal(new[] { "0", "Яблоки", "99.90", "1.235" }, File.ReadAllLines(Path.Combine(folder, "result.txt")));
        }

        [Fact]
        public void TestPinPadPaysRefundsAndClosesDay()
        {
            var manager = Use("TestPinPad", DeviceType.PinPad);

            var pay = manager.ProcessPinPad(PinPadOperation.Pay, 150m, null);
            var refund = manager.ProcessPinPad(PinPadOperation.Refund, 150m, pay.RRN);
            var day = manager.ProcessPinPad(PinPadOperation.CloseDay, 0m, null);

            Assert.False(string.IsNullOrEmpty(pay.RRN));
            Assert.Equal(pay.RRN, refund.RRN);
            Assert.Equal("Close day", day.PrintLines);
            Assert.Same(OperationResult.Abort, manager.ProcessPinPad(PinPadOperation.Pay, 999m, null));
        }

        [Fact]
        public void SberbankPinPadPaysRefundsAndClosesDay()
        {
            var manager = Use("SberbankPinPad", DeviceType.PinPad);

            var pay = manager.ProcessPinPad(PinPadOperation.Pay, 123.45m, null);
            manager.ProcessPinPad(PinPadOperation.CommitTransaction, 123.45m, pay.RRN);
            var refund = manager.ProcessPinPad(PinPadOperation.Refund, 23.45m, pay.RRN);
            var day = manager.ProcessPinPad(PinPadOperation.CloseDay, 0m, null);

            Assert.Contains("Сумма: 123.45", pay.PrintLines);
            Assert.Contains("исх. RRN: " + pay.RRN, refund.PrintLines);
            Assert.NotEqual(pay.RRN, refund.RRN);
            Assert.Contains("ОПЛАТА 123.45 RRN " + pay.RRN, day.PrintLines);
            Assert.Contains("ВОЗВРАТ 23.45", day.PrintLines);
        }

        [Fact]
        public void WebCheckPinPadPaysCancelsRefundsAndClosesDay()
        {
            var manager = Use("WebCheckPinPad", DeviceType.PinPad, new Dictionary<string, object> { ["MerchantId"] = 1 });

            var pay = manager.ProcessPinPad(PinPadOperation.Pay, 50m, null);
            var refund = manager.ProcessPinPad(PinPadOperation.Refund, 50m, pay.RRN);
            var day = manager.ProcessPinPad(PinPadOperation.CloseDay, 0m, null);

            Assert.Contains("Сплата", pay.PrintLines);
            Assert.Contains("Повернення", refund.PrintLines);
            Assert.NotNull(day);
            Assert.Throws<DeviceException>(() => manager.ProcessPinPad(PinPadOperation.Pay, 0m, null));
        }

        [Fact]
        public void WebCheckPinPadCancelsTheLastPaymentOnlyByItsRrnAndOnce()
        {
            var manager = Use("WebCheckPinPad", DeviceType.PinPad, new Dictionary<string, object> { ["MerchantId"] = 1 });

            var pay = manager.ProcessPinPad(PinPadOperation.Pay, 50m, null);
            Assert.Throws<DeviceException>(() => manager.ProcessPinPad(PinPadOperation.CancelTransaction, 50m, "RRN000000"));
            var cancel = manager.ProcessPinPad(PinPadOperation.CancelTransaction, 50m, pay.RRN);

            Assert.Contains("Відміна", cancel.PrintLines);
            Assert.Throws<DeviceException>(() => manager.ProcessPinPad(PinPadOperation.CancelTransaction, 50m, pay.RRN));
        }
    }
}

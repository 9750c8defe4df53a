/*
 * Drives the Shtrih fiscal printer through the device manager, starting from a closed shift. It
 * prints a sale, an X report and a Z report, then checks the printed journal, the sale's fiscal
 * number and the error text of a second Z report.
 */
using System.Linq;
using Prisanix.Devices;
using Xunit;

namespace Drivers.Tests
{
    public partial class DeviceJobs
    {
        [Fact]
        public void ShtrihOpensClosedShiftForSaleThenPrintsReportsAndRefusesSecondZ()
        {
            var manager = Use("Shtrih", DeviceType.FiscalPrinter);
            // Only journal entries written after this count are checked.
            var before = AddIn.DrvFR.Journal.Count;

            var sale = Sale();
            manager.PrintDocument(sale);
            manager.PrintDocument(new PrintableDocument(DocumentType.XReport));
            manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));
            var error = Assert.Throws<DeviceException>(() => manager.PrintDocument(new PrintableDocument(DocumentType.ZReport)));

            var printed = AddIn.DrvFR.Journal.Skip(before).ToArray();
            Assert.Equal(new[] { "#1 ОТКРЫТИЕ СМЕНЫ [1021] Иванов", "#3 X-ОТЧЕТ наличные 100.00", "#4 Z-ОТЧЕТ наличные 100.00" }, new[] { printed[0], printed[2], printed[3] });
            Assert.Equal("#2 ПРИХОД\n[1021] Иванов\nХлеб 2 x 30.00 = 60.00\nМолоко 1 x 45.50 = 45.50\nИТОГ 105.50", printed[1]);
            // The sale is document #2 in the journal, after the shift opening it caused, so its
            // fiscal number is "2".
            Assert.Equal("2", sale.FiscalNumber);
            Assert.Equal("Ошибка печати Z-отчета: 22 Смена не открыта", error.Message);
        }
    }
}

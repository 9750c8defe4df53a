/*
 * Runs the serial drivers through the device manager against peers on port 7. The peers record the
 * bytes, paper lines, commands or journal they receive, and each test checks these after its job.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Devices;
using SerialPeers;
using Xunit;

namespace Drivers.Tests
{
    /// <summary>The serial drivers, each against its stand-in on a pseudo-terminal linked as COM7.</summary>
    public partial class DeviceJobs
    {
        /// <summary>
        /// Settings for a serial driver: the port number and a speed of 9600.
        /// </summary>
        private static Dictionary<string, object> Serial(int port) => new Dictionary<string, object> { ["Port"] = port, ["Speed"] = 9600 };

        [Fact]
        public void CasScaleReturnsTheWeightOnThePlatform()
        {
            // The peer reports the weight set here, and GetWeight must return it unchanged.
            using (var peer = new CasScalePeer(7) { Weight = 2.345m })
            {
                var manager = Use("CASScale", DeviceType.Scale, Serial(7));

                Assert.Equal(2.345m, manager.GetWeight("Яблоки", 99.90m));
                // These are the exact request bytes the driver sent for one weighing.
                Assert.Equal(new byte[] { 0x05, 0x11 }, peer.Requests);
            }
        }

        [Fact]
        public void EscPosPrintsLinesAndCuts()
        {
            using (var peer = new EscPosPeer(7))
            {
                var manager = Use("EscPosCompatiblePrinter", DeviceType.ReceiptPrinter, Serial(7));

                manager.PrintDocument(Sale());
                // Paper and drawer openings are read only after Settle.
                peer.Settle();

                // Expected paper: the centered header marked with |, each item name with <, and
                // its quantity, price and sum with >, then a cut. The payments and the total print
                // no lines.
                Assert.Equal(new[] { "|ООО Ромашка", "<Хлеб", ">2 x 30.00 =       60.00", "<Молоко", ">1 x 45.50 =       45.50", "--- cut ---" }, peer.Paper);
                Assert.Equal(1, peer.DrawerOpenings);
            }
        }

        [Fact]
        public void PiritOpensShiftCancelsRefusedSaleThenPrintsSaleAndReports()
        {
            using (var peer = new PiritPeer(7))
            {
                var manager = Use("Pirit", DeviceType.FiscalPrinter, Serial(7));
                manager.PrintDocument(new PrintableDocument(DocumentType.OpenShift) { CashierName = "Иванов" });
                var shortPaid = new PrintableDocument(DocumentType.Sale);
                shortPaid.AddRegistration("Хлеб", 1m, 30m);
                shortPaid.AddPayment(PaymentType.Cash, 10m);
                // Paid 10 against a total of 30, so the device refuses the receipt with its status
                // message.
                var error = Assert.Throws<DeviceException>(() => manager.PrintDocument(shortPaid));
                Assert.Equal("Функция невыполнима при данном статусе ККМ", error.Message);

                var sale = Sale();
                manager.PrintDocument(sale);
                manager.PrintDocument(new PrintableDocument(DocumentType.XReport));
                manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));

                Assert.Equal(1, peer.Commands.Count(c => c == 0x32));
                // The refused sale leaves no journal entry. The later sale lists its payments in
                // the order added: card 5.50, then cash 100.00.
                Assert.Equal(new[] { "ОТКРЫТИЕ СМЕНЫ 1 Иванов", "Хлеб 2 x 30.00 = 60.00\nМолоко 1 x 45.50 = 45.50\nОПЛАТА 13 5.50\nОПЛАТА 0 100.00\nИТОГ 105.50", "X-ОТЧЕТ СМЕНА 1", "Z-ОТЧЕТ СМЕНА 1" }, peer.Journal);
                Assert.Equal("1", sale.FiscalNumber);
            }
        }

        [Fact]
        public void PiritPrintsOfdReportWithNoDocumentToClose()
        {
            using (var peer = new PiritPeer(7))
            {
                var manager = Use("Pirit", DeviceType.FiscalPrinter, Serial(7));
                manager.PrintDocument(new PrintableDocument(DocumentType.OfdReport) { CashierName = "Иванов" });

                // The report is printed alone, with no shift opening before it.
                Assert.Equal(new[] { "ОТЧЕТ О СОСТОЯНИИ РАСЧЕТОВ" }, peer.Journal);
            }
        }
    }
}

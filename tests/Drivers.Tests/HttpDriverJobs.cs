/*
 * Drives fiscal and pin-pad drivers against peers listening on 127.0.0.1. Each test owns its peer
 * in a using block, which closes the peer when the test ends. KkmSettings builds the settings the
 * KKMServer tests share; the UnitServer tests reuse them, with Address reduced to the host and the
 * port given separately. Assertions read the peer's Journal, which holds one entry per printed
 * document, and its Commands. They also check the FiscalNumber that the driver writes back into
 * the sale document.
 */
using System.Collections.Generic;
using System.Linq;
using KKMServerPeer;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using Xunit;

namespace Drivers.Tests
{
    /// <summary>The drivers that talk HTTP to a local service, each against its stand-in on 127.0.0.1.</summary>
    public partial class DeviceJobs
    {
        /// <summary>
        /// The address carries the peer's port, the user and password match the credentials the
        /// peer is built with, and InnKkm is the peer's own value.
        /// </summary>
        private static Dictionary<string, object> KkmSettings(KkmServerPeer peer) => new Dictionary<string, object>
        {
            ["Address"] = $"http://127.0.0.1:{peer.Port}/", ["User"] = "kassa", ["Password"] = "1", ["DeviceNum"] = 1, ["InnKkm"] = peer.Inn
        };

        [Fact]
        public void KkmServerOpensShiftPrintsSaleReportsAndRefusesSaleOnClosedShift()
        {
            using (var peer = new KkmServerPeer("kassa", "1"))
            {
                var manager = Use("KKMServerFiscal", DeviceType.FiscalPrinter, KkmSettings(peer));

                manager.PrintDocument(new PrintableDocument(DocumentType.OpenShift) { CashierName = "Иванов" });
                var sale = Sale();
                manager.PrintDocument(sale);
                manager.PrintDocument(new PrintableDocument(DocumentType.XReport));
                manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));

                Assert.Equal("1", sale.FiscalNumber);
                // The Journal holds one entry per document in print order: 0 is the shift opening,
                // 1 the sale, 2 the X report and 3 the Z report.
                Assert.Equal(new[] { "ОТКРЫТИЕ СМЕНЫ 1 Иванов", "X-ОТЧЕТ СМЕНА 1", "Z-ОТЧЕТ СМЕНА 1" }, new[] { peer.Journal[0], peer.Journal[2], peer.Journal[3] });
                Assert.Contains("Хлеб 2 x 30.00 = 60.00\nМолоко 1 x 45.50 = 45.50\nИТОГ 105.50\nНАЛИЧНЫМИ 100.00\nЭЛЕКТРОННЫМИ 5.50", peer.Journal[1]);
                // After the Z report the shift is closed. A further sale must fail with the peer's
                // message, which shows that this driver does not open a shift by itself, unlike
                // the UnitServer and Mercury drivers below.
                var error = Assert.Throws<DeviceException>(() => manager.PrintDocument(Sale()));
                Assert.Equal("Смена не открыта", error.Message);
            }
        }

        [Fact]
        public void KkmServerSendsEachReceiptOfOneDriverWithOnlyItsOwnPayments()
        {
            using (var peer = new KkmServerPeer("kassa", "1"))
            {
                // One driver for several documents, as the settings form makes it for a test print.
                var driver = DeviceManager.Instance.Drivers.Single(d => d.Identifier == "KKMServerFiscal").DriverType;
                var card = new PrintableDocument(DocumentType.Sale);
                card.AddRegistration("Соль", 1m, 20m);
                card.AddPayment(PaymentType.Card, 20m);

                using (var printer = (Prisanix.Devices.Printers.PrinterDevice)System.Activator.CreateInstance(driver, new DeviceConfig(KkmSettings(peer))))
                {
                    printer.ProcessDocument(new PrintableDocument(DocumentType.OpenShift));
                    printer.ProcessDocument(Sale());
                    printer.ProcessDocument(card);
                    printer.ProcessDocument(new PrintableDocument(DocumentType.ZReport));
                }

                // Journal[2] is the card receipt. It must end with its own total and 20 paid
                // electronically, with no payment line carried over from the sale processed before
                // it.
                Assert.EndsWith("ИТОГ 20.00\nЭЛЕКТРОННЫМИ 20.00", peer.Journal[2]);
            }
        }

        [Fact]
        public void KkmServerTakesCheckNumberOfAPolledReceiptFromItsResult()
        {
            // ShiftOpen spares the opening document, and Pending makes the receipt one whose
            // result is polled. The fiscal number must still come back as "1".
            using (var peer = new KkmServerPeer("kassa", "1") { ShiftOpen = true, Pending = true })
            {
                var sale = Sale();
                Use("KKMServerFiscal", DeviceType.FiscalPrinter, KkmSettings(peer)).PrintDocument(sale);

                Assert.Equal("1", sale.FiscalNumber);
            }
        }

        [Fact]
        public void UnitServerOpensClosedShiftForSaleThenPrintsReports()
        {
            using (var peer = new KkmServerPeer("kassa", "1"))
            {
                var settings = KkmSettings(peer);
                // The UnitServer driver takes the host in Address and the port as a separate
                // setting.
                settings["Address"] = "127.0.0.1";
                settings["Port"] = peer.Port;
                var manager = Use("UnitServer", DeviceType.FiscalPrinter, settings);

                var sale = Sale();
                manager.PrintDocument(sale);
                manager.PrintDocument(new PrintableDocument(DocumentType.XReport));
                manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));

                // The shift was closed when the sale arrived, so the driver opened it first. That
                // gives exactly 4 entries: opening, sale, X report and Z report.
                Assert.Equal("ОТКРЫТИЕ СМЕНЫ 1 Иванов", peer.Journal[0]);
                Assert.Contains("ИТОГ 105.50", peer.Journal[1]);
                Assert.Equal(new[] { "X-ОТЧЕТ СМЕНА 1", "Z-ОТЧЕТ СМЕНА 1" }, peer.Journal.GetRange(2, 2));
                Assert.Equal(4, peer.Journal.Count);
                Assert.Equal("1", sale.FiscalNumber);
            }
        }

        [Fact]
        public void UnitServerTakesCheckNumberOfAPolledReceiptFromItsResult()
        {
            using (var peer = new KkmServerPeer("kassa", "1") { ShiftOpen = true, Pending = true })
            {
                var settings = KkmSettings(peer);
                settings["Address"] = "127.0.0.1";
                settings["Port"] = peer.Port;
                var sale = Sale();
                Use("UnitServer", DeviceType.FiscalPrinter, settings).PrintDocument(sale);

                Assert.Equal("1", sale.FiscalNumber);
            }
        }

        [Fact]
        public void KkmServerPinPadPaysRefundsAndClosesDay()
        {
            using (var peer = new KkmServerPeer("kassa", "1"))
            {
                var manager = Use("KKMServerPinPad", DeviceType.PinPad, KkmSettings(peer));

                // Paying 150 returns the RRN that the refund and the commit refer to. The commit
                // returns the Ignore instance and sends no command to the peer.
                var pay = manager.ProcessPinPad(PinPadOperation.Pay, 150m, null);
                Assert.Same(OperationResult.Ignore, manager.ProcessPinPad(PinPadOperation.CommitTransaction, 150m, pay.RRN));
                var refund = manager.ProcessPinPad(PinPadOperation.Refund, 50m, pay.RRN);
                // After 150 − 50 = 100 is left, a refund of 101 is refused. It still reaches the
                // peer, which is why Commands holds ReturnPaymentByPaymentCard twice.
                Assert.Throws<DeviceException>(() => manager.ProcessPinPad(PinPadOperation.Refund, 101m, pay.RRN));
                manager.ProcessPinPad(PinPadOperation.CloseDay, 0m, null);

                Assert.Equal("ОПЛАТА 150.00 RRN " + pay.RRN, pay.PrintLines);
                Assert.Equal("ВОЗВРАТ 50.00 RRN " + refund.RRN + "\nИСХ. RRN " + pay.RRN, refund.PrintLines);
                Assert.Equal(new[] { "PayByPaymentCard", "ReturnPaymentByPaymentCard", "ReturnPaymentByPaymentCard", "Settlement" }, peer.Commands);
            }
        }

        [Fact]
        public void MercuryOpensClosedShiftForSaleThenPrintsReports()
        {
            using (var peer = new MercuryPeer.MercuryPeer())
            {
                // ServerHost and ServerPort point at the peer, while Port 3 names the device's
                // serial port, which the peer records as "COM3" for the session.
                var manager = Use("MercuryInecrman", DeviceType.FiscalPrinter, new Dictionary<string, object>
                {
                    ["ServerHost"] = "127.0.0.1", ["ServerPort"] = peer.Port, ["Port"] = 3, ["BaudRate"] = 115200, ["Model"] = 2
                });

                var sale = Sale();
                manager.PrintDocument(sale);
                manager.PrintDocument(new PrintableDocument(DocumentType.XReport));
                manager.PrintDocument(new PrintableDocument(DocumentType.ZReport));

                Assert.Equal("COM3", peer.SessionPorts[0]);
                Assert.Equal("ОТКРЫТИЕ СМЕНЫ 1 Иванов", peer.Journal[0]);
                // Equal rather than Contains: this peer records the sale's lines and total with no
                // payment lines.
                Assert.Equal("Хлеб 2 x 30.00 = 60.00\nМолоко 1 x 45.50 = 45.50\nИТОГ 105.50", peer.Journal[1]);
                Assert.Equal(new[] { "X-ОТЧЕТ СМЕНА 1", "Z-ОТЧЕТ СМЕНА 1" }, peer.Journal.GetRange(2, 2));
                Assert.Equal("1", sale.FiscalNumber);
                // Only a sale opens a closed shift. A second Z report after the first finds the
                // shift closed and fails with the peer's message.
                var error = Assert.Throws<DeviceException>(() => manager.PrintDocument(new PrintableDocument(DocumentType.ZReport)));
                Assert.Equal("Смена в ККТ закрыта.", error.Message);
            }
        }
    }
}

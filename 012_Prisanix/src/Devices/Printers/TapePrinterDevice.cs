/*
 * Base for tape printers that print a PrintableDocument line by line. ProcessDocument stores the
 * document in CurrentDocument, calls OpenDocument, and hands each line to the matching abstract
 * printing method. It then calls CloseDocument, which by default cuts the tape and opens the
 * drawer. Test builds a fixed sample document for a DocumentType and prints it through the same
 * path.
 */
using System;

namespace Prisanix.Devices.Printers
{
    public abstract class TapePrinterDevice: PrinterDevice
    {
        /// <summary>
        /// Shared default width; separator lines are sized by the abstract TapeWidth, not by this
        /// field.
        /// </summary>
        public static int DefaultTapeWidth = 42;

        public abstract int TapeWidth { get; }

        /// <summary>
        /// Set by ProcessDocument before OpenDocument, so subclasses can read the document while
        /// printing; it is not reset afterwards, even on failure.
        /// </summary>
        public PrintableDocument CurrentDocument { get; protected set; }

        public abstract void OpenDocument();

        public abstract void OpenDrawer();

        /// <summary>
        /// Default finish: cut the tape, then open the drawer; override to change either step.
        /// </summary>
        public virtual void CloseDocument()
        {
            Cut();
            OpenDrawer();
        }

        public abstract void Cut();

        public abstract void PrintBarcode(string barcode, Align align);

        public abstract void PrintLine(TextDocumentLine line);

        public abstract void RegistrationLine(RegistrationDocumentLine line);

        public abstract void CorrectionLine(CorrectionDocumentLine line);

        public abstract void PaymentLine(PaymentDocumentLine line);

        /// <summary>
        /// Called for a FinishRegistrationDocumentLine; does nothing unless overridden.
        /// </summary>
        public virtual void FinishRegistrationLine() { }

        public abstract void PrintImage(byte[] image, Align align);

        public virtual bool IsFiscalized() => false;

        /// <summary>
        /// Builds a sample document for the given type and prints it through ProcessDocument; types
        /// with no case here return without printing anything.
        /// </summary>
        public void Test(DocumentType type)
        {
            PrintableDocument document;

            switch (type)
            {
                // Other prints only a title framed by two separators.
                case DocumentType.Other:
                    {
                        document = new PrintableDocument(DocumentType.Other);
                        document.AddSeparator('*');
                        document.AddText("Тестовая печать", Align.Center, FontStyle.DoubleAll);
                        document.AddSeparator('*');
                    }
                    break;
                case DocumentType.Refund:
                    {
                        document = new PrintableDocument(DocumentType.Refund);
                        document.AddText("Тестовая печать", Align.Center, FontStyle.DoubleAll);
                        document.AddSeparator('*');

                        document.AddTextForNoFiscal("Возврат", Align.Center, FontStyle.DoubleAll);
                        // The date and time lines use the current clock.
                        document.AddTextForNoFiscal($"Дата: {DateTime.Now:dd.MM.yyyy} Время: {DateTime.Now:HH:mm:ss}", Align.Left, FontStyle.Regular);
                        document.AddTextForNoFiscal("Кассовый чек №1", Align.Left, FontStyle.Regular);

                        document.AddRegistration("Lego City Гоночный автомобиль №1 ТОЙ", 1m, 1m);
                        document.AddRegistration("My Little Pony Замок Твайлайт ТОЙ", 1m, 2m);
                        document.AddRegistration("Игровой набор пластелина 10 цветов УЛЫБКА", 2m, 6.50m);
                        document.AddRegistration("Игрушка Винни Пух", 1m, 3.0m);
                        document.AddRegistration("Мыльные пузыри 20мл УЛЫБКА", 1m, 5.0m);
                        document.AddRegistration("Служба спасения - полиция Игровой набор ВЕЛЛИ", 1m, 1.50m);
                        // The payments, 1 and 24.5, sum to 25.50, the figure in the final text
                        // line. The sum of second times third argument over the registrations also
                        // gives 25.5: 1+2+13+3+5+1.5.
                        document.AddPayment(PaymentType.Card, 1m);
                        document.AddPayment(PaymentType.Cash, 24.5m);
                        document.AddTextForNoFiscal("Скидка 0% 0,00", Align.Right, FontStyle.Regular);
                        document.AddTextForNoFiscal("К ВЫПЛАТЕ: 25,50", Align.Right, FontStyle.DoubleAll);
                    }
                    break;
                // The OpenShift, XReport, OfdReport and ZReport test documents carry only their
                // type and the cashier fields set below.
                case DocumentType.OpenShift:
                    {
                        document = new PrintableDocument(DocumentType.OpenShift);
                    }
                    break;
                case DocumentType.XReport:
                    {
                        document = new PrintableDocument(DocumentType.XReport);
                    }
                    break;
                case DocumentType.OfdReport:
                    {
                        document = new PrintableDocument(DocumentType.OfdReport);
                    }
                    break;
                case DocumentType.ZReport:
                    {
                        document = new PrintableDocument(DocumentType.ZReport);
                    }
                    break;
                case DocumentType.Sale:
                    {
                        // Same sample as Refund, with only the heading and total line text
                        // differing.
                        document = new PrintableDocument(DocumentType.Sale);
                        document.AddText("Тестовая печать", Align.Center, FontStyle.DoubleAll);
                        document.AddSeparator('*');

                        document.AddTextForNoFiscal("Продажа", Align.Center, FontStyle.DoubleAll);
                        document.AddTextForNoFiscal($"Дата: {DateTime.Now:dd.MM.yyyy} Время: {DateTime.Now:HH:mm:ss}", Align.Left, FontStyle.Regular);
                        document.AddTextForNoFiscal("Кассовый чек №1", Align.Left, FontStyle.Regular);

                        document.AddRegistration("Lego City Гоночный автомобиль №1 ТОЙ", 1m, 1m);
                        document.AddRegistration("My Little Pony Замок Твайлайт ТОЙ", 1m, 2m);
                        document.AddRegistration("Игровой набор пластелина 10 цветов УЛЫБКА", 2m, 6.50m);
                        document.AddRegistration("Игрушка Винни Пух", 1m, 3.0m);
                        document.AddRegistration("Мыльные пузыри 20мл УЛЫБКА", 1m, 5.0m);
                        document.AddRegistration("Служба спасения - полиция Игровой набор ВЕЛЛИ", 1m, 1.50m);
                        document.AddPayment(PaymentType.Card, 1m);
                        document.AddPayment(PaymentType.Cash, 24.5m);
                        document.AddTextForNoFiscal("Скидка 0% 0,00", Align.Right, FontStyle.Regular);
                        document.AddTextForNoFiscal("К ОПЛАТЕ: 25,50", Align.Right, FontStyle.DoubleAll);
                    }
                    break;
                default:
                    return;
            }

            // Reached only for the types handled above, so every printed test document carries the
            // same cashier name and client address.
            document.CashierName = "Тестовый кассир";
            document.ClientAddress = "test@test.com";

            ProcessDocument(document);
        }

        /// <summary>
        /// Lines go out in document order. The first matching type check wins, so a line type
        /// deriving from another listed type must be tested before it, and a line of no listed type
        /// is skipped.
        /// </summary>
        public override void ProcessDocument(PrintableDocument document)
        {
            try
            {
                CurrentDocument = document;
                OpenDocument();

                foreach (var line in document.Lines)
                {
                    if (line is PaymentDocumentLine paymentDocumentLine)
                    {
                        PaymentLine(paymentDocumentLine);
                    }
                    else if (line is CorrectionDocumentLine correctionDocumentLine)
                    {
                        CorrectionLine(correctionDocumentLine);
                    }
                    else if (line is RegistrationDocumentLine registrationDocumentLine)
                    {
                        RegistrationLine(registrationDocumentLine);
                    }
                    else if (line is FinishRegistrationDocumentLine)
                    {
                        FinishRegistrationLine();
                    }
                    else if (line is TextDocumentLine textDocumentLine)
                    {
                        PrintLine(textDocumentLine);
                    }
                    else if (line is BarcodeDocumentLine barcodeDocumentLine)
                    {
                        PrintBarcode(barcodeDocumentLine.Code, Align.Center);
                    }
                    else if (line is SeparatorDocumentLine separatorDocumentLine)
                    {
                        // A separator becomes a text line of TapeWidth copies of its symbol with
                        // the same target, e.g. 42 '*' characters when TapeWidth is 42.
                        PrintLine(new TextDocumentLine(string.Empty.PadLeft(TapeWidth, separatorDocumentLine.Symbol)) { TargetDevice = separatorDocumentLine.TargetDevice });
                    }
                }

                CloseDocument();
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged; CloseDocument is not called after a
                // failure.
                throw;
            }
        }
    }
}

// Stand-in for the Shtrih-M fiscal register driver COM object (ProgID AddIn.DrvFR). It keeps the
// register's state (ECR mode, open receipt, shift, cash, document numbers) across instances, as
// the device does, and records each printed document in Journal. ResultCode and its description
// tell how the last call went. Only the members that the Shtrih driver calls are here.
using System;
using System.Collections.Generic;

namespace AddIn
{
    public class DrvFR
    {
        // ECR modes as the driver reads them: 2 shift open, 3 shift over 24 hours, 4 shift closed,
        // 8 document open.
        private const int ModeShiftOpen = 2;
        private const int ModeShiftClosed = 4;
        private const int ModeDocument = 8;

        private static readonly object Sync = new object();
        private static int _mode = ModeShiftClosed;
        private static int _documentNumber;
        private static decimal _cash;
        private static decimal _checkTotal;
        private static bool _nonFiscal;
        private static readonly List<string> _lines = new List<string>();

        /// <summary>Documents printed so far, one text per closed document or report.</summary>
        public static readonly List<string> Journal = new List<string>();

        public string Password { get; set; }
        public int FontType { get; set; }
        public int PrintWidth => 576;
        public int CharWidth => 12;
        public int ResultCode { get; private set; }
        public string ResultCodeDescription { get; private set; } = "Ошибок нет";
        public string INN => "7700000000";
        public string DriverVersion => "4.15 stand-in";
        public string UDescription => "ШТРИХ-М stand-in";
        public string SerialNumber => "0000000001";
        public int ECRMode => _mode;
        /// <summary>
        /// Mode 3 is never produced in this stub, so a shift never expires as it does on a real
        /// register after 24 hours. Every mode other than 2 and 8 is described as a closed shift.
        /// </summary>
        public string ECRModeDescription => _mode == ModeShiftOpen ? "Открытая смена" : _mode == ModeDocument ? "Открытый документ" : "Закрытая смена";
        public bool ReceiptRibbonIsPresent => true;
        public int CheckType { get; set; }
        public object Summ1 { get; set; } = 0m;
        public object Summ2 { get; set; } = 0m;
        public object Summ3 { get; set; } = 0m;
        public object Summ4 { get; set; } = 0m;
        public object Summ5 { get; set; } = 0m;
        public object Summ6 { get; set; } = 0m;
        public object Summ10 { get; set; } = 0m;
        public object Summ14 { get; set; } = 0m;
        public object Summ15 { get; set; } = 0m;
        public object Summ16 { get; set; } = 0m;
        public string CustomerEmail { get; set; }
        public int TagNumber { get; set; }
        public int TagType { get; set; }
        public string TagValueStr { get; set; }
        public DateTime TagValueDateTime { get; set; }
        public string TagValueBinHex { get; set; }
        public string StringForPrinting { get; set; }
        public int DocumentNumber => _documentNumber;
        public int DrawerNumber { get; set; }
        public int CutType { get; set; }
        public int UseReceiptRibbon { get; set; }
        public object Quantity { get; set; }
        public object Price { get; set; }
        public int Department { get; set; }
        public int Tax1 { get; set; }
        public int PaymentItemSign { get; set; }
        public int PaymentTypeSign { get; set; }
        public int CalculationSign { get; set; }
        public int CorrectionType { get; set; }
        public string BarCode { get; set; }

        private int Ok()
        {
            ResultCode = 0;
            ResultCodeDescription = "Ошибок нет";
            return 0;
        }

        private int Fail(int code, string description)
        {
            ResultCode = code;
            ResultCodeDescription = description;
            return code;
        }

        private int Print(string document)
        {
            Journal.Add($"#{++_documentNumber} {document}");
            return Ok();
        }

        public int GetFontMetrics() => Ok();
        /// <summary>
        /// In this stub this only reports success: ECRMode and its description always come from the
        /// static state the other calls keep, whereas the real driver refreshes them from the
        /// device on this call.
        /// </summary>
        public int GetECRStatus() => Ok();
        public int GetDeviceMetrics() => Ok();
        public int WaitForPrinting() => Ok();

        public int ResetECR()
        {
            lock (Sync)
            {
                if (_mode == ModeDocument) _mode = ModeShiftOpen;
                _lines.Clear();
                return Ok();
            }
        }

        public int FNBeginOpenSession() => _mode == ModeShiftClosed ? Ok() : Fail(0x16, "Смена открыта – операция невозможна");

        public int FNOpenSession()
        {
            lock (Sync)
            {
                if (_mode != ModeShiftClosed) return Fail(0x16, "Смена открыта – операция невозможна");
                _mode = ModeShiftOpen;
                return Print("ОТКРЫТИЕ СМЕНЫ " + string.Join(" ", _lines));
            }
        }

        public int FNBeginCloseSession() => _mode == ModeShiftOpen ? Ok() : Fail(0x16, "Смена не открыта");

        public int FNCloseSession()
        {
            lock (Sync)
            {
                if (_mode != ModeShiftOpen) return Fail(0x16, "Смена не открыта");
                _mode = ModeShiftClosed;
                _lines.Clear();
                return Print($"Z-ОТЧЕТ наличные {_cash:0.00}");
            }
        }

        public int PrintReportWithoutCleaning() => Print($"X-ОТЧЕТ наличные {_cash:0.00}");

        public int FNBuildCalculationStateReport() => Print("ОТЧЕТ О СОСТОЯНИИ РАСЧЕТОВ");

        public int OpenCheck()
        {
            lock (Sync)
            {
                if (_mode != ModeShiftOpen) return Fail(0x4A, "Открыт чек – операция невозможна");
                _mode = ModeDocument;
                _checkTotal = 0;
                _lines.Clear();
                _lines.Add(CheckType == 2 ? "ВОЗВРАТ ПРИХОДА" : "ПРИХОД");
                return Ok();
            }
        }

        public int OpenNonFiscalDocument()
        {
            lock (Sync)
            {
                _nonFiscal = true;
                _lines.Clear();
                return Ok();
            }
        }

        public int CloseNonFiscalDocument()
        {
            lock (Sync)
            {
                _nonFiscal = false;
                var text = string.Join("\n", _lines);
                _lines.Clear();
                return Print(text);
            }
        }

        public int FNSendTag()
        {
            lock (Sync)
            {
                _lines.Add($"[{TagNumber}] {(TagType == 6 ? TagValueDateTime.ToString("dd.MM.yyyy") : TagValueStr)}");
                return Ok();
            }
        }

        public int FNSendCustomerEmail() => Ok();

        public int FNSendTagOperation() => Ok();

        public int PrintString() => AddLine(StringForPrinting);

        public int PrintWideString() => AddLine(StringForPrinting);

        public int PrintBarCode() => AddLine("|||" + BarCode + "|||");

        private int AddLine(string text)
        {
            lock (Sync)
            {
                _lines.Add(text);
                return Ok();
            }
        }

        public int FNOperation()
        {
            lock (Sync)
            {
                if (_mode != ModeDocument) return Fail(0x58, "Ожидание команды продолжения печати");
                var quantity = Convert.ToDecimal(Quantity);
                var price = Convert.ToDecimal(Price);
                _checkTotal += quantity * price;
                _lines.Add($"{StringForPrinting} {quantity} x {price:0.00} = {quantity * price:0.00}");
                return Ok();
            }
        }

        public int FNCloseCheckEx()
        {
            lock (Sync)
            {
                if (_mode != ModeDocument) return Fail(0x58, "Чек не открыт");
                var paid = Convert.ToDecimal(Summ1) + Convert.ToDecimal(Summ2) + Convert.ToDecimal(Summ14)
                           + Convert.ToDecimal(Summ15) + Convert.ToDecimal(Summ16);
                if (paid < _checkTotal) return Fail(0x45, "Cумма всех типов оплаты меньше итога чека");
                _cash += (CheckType == 2 ? -1 : 1) * (Convert.ToDecimal(Summ1) - (paid - _checkTotal));
                _mode = ModeShiftOpen;
                _lines.Add($"ИТОГ {_checkTotal:0.00}");
                var text = string.Join("\n", _lines);
                _lines.Clear();
                return Print(text);
            }
        }

        public int CancelCheck()
        {
            lock (Sync)
            {
                if (_mode == ModeDocument) _mode = ModeShiftOpen;
                _lines.Clear();
                return Ok();
            }
        }

        public int FNBeginCorrectionReceipt() => _mode == ModeShiftOpen ? Ok() : Fail(0x16, "Смена не открыта");

        public int FNBuildCorrectionReceipt2() => Print($"ЧЕК КОРРЕКЦИИ {CalculationSign} {Convert.ToDecimal(Summ1):0.00}");

        public int FNCancelDocument() => Ok();

        public int CashIncome() => CashMove(Convert.ToDecimal(Summ1));

        public int CashOutcome() => CashMove(-Convert.ToDecimal(Summ1));

        private int CashMove(decimal delta)
        {
            lock (Sync)
            {
                if (_mode != ModeShiftOpen) return Fail(0x16, "Смена не открыта");
                if (_cash + delta < 0) return Fail(0x46, "Не хватает наличности в кассе");
                _cash += delta;
                return Print($"{(delta >= 0 ? "ВНЕСЕНИЕ" : "ВЫПЛАТА")} {Math.Abs(delta):0.00}");
            }
        }

        /// <summary>
        /// OpenDrawer and CutCheck only report success here. The real driver sends these commands
        /// to the device; this stub records nothing, not even in Journal.
        /// </summary>
        public int OpenDrawer() => Ok();

        public int CutCheck() => Ok();
    }
}

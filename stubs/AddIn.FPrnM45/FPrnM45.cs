// Stand-in for the Atol fiscal register driver 8 COM object (ProgID AddIn.FPrnM45). It keeps the
// register's state (mode, open receipt, shift, cash, document counter) across instances, as the
// device does, and records each printed document in Journal. Only the members that the Atol
// driver calls are here.
using System;
using System.Collections.Generic;

namespace AddIn
{
    public class FPrnM45
    {
        private const int ErrorNoCash = -3800;
        private const int ErrorImproperMode = -16;

        private static readonly object Sync = new object();
        private static bool _checkOpen;
        private static bool _shiftOpen;
        private static decimal _cash;
        private static int _documentNumber;
        private static decimal _checkTotal;
        private static decimal _checkPaid;
        private static decimal _checkCash;
        private static readonly List<string> _lines = new List<string>();

        /// <summary>Documents printed so far, one text per closed document or report.</summary>
        public static readonly List<string> Journal = new List<string>();

        public int CheckState => _checkOpen ? 1 : 0;
        public bool DeviceEnabled { get; set; }
        public int CharLineLength => 48;
        public int AttrPrint { get; set; }
        public string Password { get; set; }
        public bool Fiscal => true;
        public string DeviceDescription => "Atol stand-in";
        public string Version => "8.0";
        public string DeviceSettings => "DeviceName=FPrint-22" + Environment.NewLine + "Port=stand-in";
        public int RegisterNumber { get; set; }
        public string ROMVersion => RegisterNumber == 54 ? "2.2.2" : "1.0.0";
        public int Mode { get; set; }
        public int CheckType { get; set; }
        public object Summ { get; set; }
        public object Price { get; set; }
        public object Quantity { get; set; }
        public int ReportType { get; set; }
        public int TypeClose { get; set; }
        public string Caption { get; set; }
        public int Alignment { get; set; }
        public int TextWrap { get; set; }
        public int AttrNumber { get; set; }
        public string AttrValue { get; set; }
        public string Name { get; set; }
        public int ItemType { get; set; }
        public int PaymentMode { get; set; }
        public int TaxMode { get; set; }
        public int TaxTypeNumber { get; set; }

        private int _currentMode;

        /// <summary>
        /// GetStatus here only reflects DeviceEnabled and sets no status properties. The real
        /// driver queries the device and fills them.
        /// </summary>
        public int GetStatus() => DeviceEnabled ? 0 : -1;

        /// <summary>
        /// GetRegister returns 0 without setting any result property. The real driver fills its
        /// properties, such as Summ, with the value of the register chosen by RegisterNumber.
        /// </summary>
        public int GetRegister() => 0;

        public int SetMode()
        {
            _currentMode = Mode;
            return 0;
        }

        public int ResetMode()
        {
            _currentMode = 0;
            return 0;
        }

        public int CancelCheck()
        {
            lock (Sync)
            {
                _checkOpen = false;
                _lines.Clear();
                return 0;
            }
        }

        public int OpenCheck()
        {
            lock (Sync)
            {
                if (_currentMode != 1) return ErrorImproperMode;
                _checkOpen = true;
                _shiftOpen = true;
                _checkTotal = 0;
                _checkPaid = 0;
                _checkCash = 0;
                _lines.Clear();
                _lines.Add(CheckType == 2 ? "ВОЗВРАТ ПРИХОДА" : "ПРИХОД");
                return 0;
            }
        }

        public int Registration() => Register(1);

        public int Return() => Register(-1);

        private int Register(int sign)
        {
            lock (Sync)
            {
                if (!_checkOpen) return ErrorImproperMode;
                var sum = Convert.ToDecimal(Summ);
                _checkTotal += sum;
                _lines.Add($"{Name} {Convert.ToDecimal(Quantity)} x {Convert.ToDecimal(Price):0.00} = {sum:0.00}");
                return 0;
            }
        }

        public int Payment()
        {
            lock (Sync)
            {
                if (!_checkOpen) return ErrorImproperMode;
                var sum = Convert.ToDecimal(Summ);
                _checkPaid += sum;
                if (TypeClose == 0) _checkCash += sum;
                _lines.Add($"ОПЛАТА {TypeClose} {sum:0.00}");
                return 0;
            }
        }

        public int CloseCheck()
        {
            lock (Sync)
            {
                if (!_checkOpen) return ErrorImproperMode;
                if (_checkPaid < _checkTotal) return ErrorImproperMode;
                // Only cash payments (close type 0) move the drawer; the change is given from them.
                var cash = _checkCash - (_checkPaid - _checkTotal);
                var cashDelta = CheckType == 2 ? -cash : cash;
                if (_cash + cashDelta < 0) return ErrorNoCash;
                _cash += cashDelta;
                _checkOpen = false;
                _lines.Add($"ИТОГ {_checkTotal:0.00}");
                Journal.Add($"#{++_documentNumber} " + string.Join("\n", _lines));
                _lines.Clear();
                return 0;
            }
        }

        public int Report()
        {
            lock (Sync)
            {
                // Report type 1 (in mode 3) closes the shift; type 2 (in mode 2) leaves it open.
                if (ReportType == 1 && _currentMode == 3)
                {
                    Journal.Add($"#{++_documentNumber} Z-ОТЧЕТ наличные {_cash:0.00}");
                    _shiftOpen = false;
                    return 0;
                }
                if (ReportType == 2 && _currentMode == 2)
                {
                    Journal.Add($"#{++_documentNumber} X-ОТЧЕТ наличные {_cash:0.00}");
                    return 0;
                }
                return ErrorImproperMode;
            }
        }

        public int CashIncome() => CashMove(Convert.ToDecimal(Summ));

        public int CashOutcome() => CashMove(-Convert.ToDecimal(Summ));

        private int CashMove(decimal delta)
        {
            lock (Sync)
            {
                if (_cash + delta < 0) return ErrorNoCash;
                _cash += delta;
                Journal.Add($"#{++_documentNumber} {(delta >= 0 ? "ВНЕСЕНИЕ" : "ВЫПЛАТА")} {Math.Abs(delta):0.00}");
                return 0;
            }
        }

        public int PrintString()
        {
            lock (Sync)
            {
                _lines.Add(Caption);
                return 0;
            }
        }

        public int WriteAttribute()
        {
            lock (Sync)
            {
                _lines.Add($"[{AttrNumber}] {AttrValue}");
                return 0;
            }
        }

        public int BeginDocument() => 0;
        public int EndDocument()
        {
            lock (Sync)
            {
                // A plain document (no receipt open) ends here and goes to the journal.
                if (!_checkOpen && _lines.Count > 0)
                {
                    Journal.Add($"#{++_documentNumber} " + string.Join("\n", _lines));
                    _lines.Clear();
                }
                return 0;
            }
        }
        public int BeginFiscDocument() => 0;
        public int EndFiscDocument() => 0;
        public int BeginItem() => 0;
        public int EndItem() => 0;
        /// <summary>
        /// SummTax, FullCut and OpenDrawer return 0 and do nothing. The real driver cuts the paper
        /// and opens the cash drawer on the device.
        /// </summary>
        public int SummTax() => 0;
        public int FullCut() => 0;
        public int OpenDrawer() => 0;
    }
}

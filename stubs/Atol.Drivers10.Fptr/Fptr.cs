// Stand-in for the Atol driver 10 .NET wrapper (Atol.Drivers10.Fptr over the native fptr10
// library), which no registry serves. Parameters are set with setParam, a method runs with them
// and leaves its results for getParam*, as in the wrapper. The register keeps its shift, receipt,
// cash and document counter across instances and records each document in Journal. Members the
// driver names carry the numbers its comments give; the raw numbers it passes itself are read as
// it means them. Only what the Atol 10 driver calls is here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Atol.Drivers10.Fptr
{
    public enum LIBFPTR_PARAMETERS
    {
        LIBFPTR_PARAM_TEXT = 65536,
        LIBFPTR_PARAM_TEXT_WRAP = 65537,
        LIBFPTR_PARAM_ALIGNMENT = 65538,
        LIBFPTR_PARAM_REPORT_TYPE = 65546,
        LIBFPTR_PARAM_MODEL_NAME = 65549,
        LIBFPTR_PARAM_RECEIPT_TYPE = 65545,
        LIBFPTR_PARAM_CUT_TYPE = 65554,
        LIBFPTR_PARAM_TAX_TYPE = 65569,
        LIBFPTR_PARAM_SERIAL_NUMBER = 65559,
        LIBFPTR_PARAM_UNIT_VERSION = 65583,
        LIBFPTR_PARAM_MODE = 65578,
        LIBFPTR_PARAM_SUBMODE = 65579,
        LIBFPTR_PARAM_BLOCKED = 65590,
        LIBFPTR_PARAM_FISCAL = 65591,
        LIBFPTR_PARAM_SHIFT_STATE = 65575,
        LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT = 65596,
        LIBFPTR_PARAM_NUMBER_OF_CHARS_PER_LINE = 65601,
        LIBFPTR_PARAM_DATA_TYPE = 65622,
        LIBFPTR_PARAM_FN_DATA_TYPE = 65625,
        LIBFPTR_PARAM_COMMODITY_NAME = 65631,
        LIBFPTR_PARAM_PRICE = 65632,
        LIBFPTR_PARAM_QUANTITY = 65633,
        LIBFPTR_PARAM_POSITION_SUM = 65634,
        LIBFPTR_PARAM_PAYMENT_TYPE = 65564,
        LIBFPTR_PARAM_PAYMENT_SUM = 65565,
        LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 65572,
    }

    public enum LIBFPTR_DATA_TYPE { LIBFPTR_DT_STATUS = 0 }

    public enum LIBFPTR_FN_DATA_TYPE { LIBFPTR_FNDT_LAST_DOCUMENT = 4, LIBFPTR_FNDT_FFD_VERSIONS = 10 }

    public enum LIBFPTR_REPORT_TYPE { LIBFPTR_RT_CLOSE_SHIFT = 0, LIBFPTR_RT_X = 2, LIBFPTR_RT_OFD_EXCHANGE_STATUS = 4 }

    public enum LIBFPTR_RECEIPT_TYPE { LIBFPTR_RT_SELL = 1, LIBFPTR_RT_SELL_RETURN = 2 }

    public enum LIBFPTR_TAX_TYPE { LIBFPTR_TAX_NO = 6 }

    public enum LIBFPTR_TEXT_WRAP { LIBFPTR_TW_WORDS = 1 }

    public enum LIBFPTR_CUT_TYPE { LIBFPTR_CT_FULL = 0 }

    public interface IFptr
    {
        int open();
        int close();
        string version();
        int errorCode();
        string errorDescription();
        void setParam(int paramId, uint value);
        void setParam(int paramId, int value);
        void setParam(int paramId, bool value);
        void setParam(int paramId, double value);
        void setParam(int paramId, string value);
        void setParam(int paramId, DateTime value);
        void setParam(int paramId, byte[] value);
        uint getParamInt(int paramId);
        bool getParamBool(int paramId);
        string getParamString(int paramId);
        byte[] getParamByteArray(int paramId);
        void setSingleSetting(string key, string value);
        int applySingleSettings();
        int queryData();
        int fnQueryData();
        int operatorLogin();
        int openShift();
        int report();
        int checkDocumentClosed();
        int continuePrint();
        int cancelReceipt();
        int openReceipt();
        int registration();
        int payment();
        int closeReceipt();
        int cashIncome();
        int cashOutcome();
        int beginNonfiscalDocument();
        int endNonfiscalDocument();
        int printText();
        int openDrawer();
        int cut();
        int utilFormTlv();
        int beginMarkingCodeValidation();
        int getMarkingCodeValidationStatus();
        int acceptMarkingCode();
    }

    public class Fptr : IFptr
    {
        // Raw parameter numbers that the driver passes directly.
        private const int ParamSum = 65613;
        private const int ParamDocumentClosed = 65644;
        private const int ParamDocumentPrinted = 65709;
        private const int ParamDocumentNumber = 65598;
        private const int ParamTlv = 65624;
        private const int ParamFfdKkt = 65627, ParamFfdFn = 65628, ParamFfd = 65629;
        private const int ParamMarkingChecked = 65850;

        private const int ErrorDenied = 81;
        private const int ErrorShiftClosed = 68;
        private const int ErrorNotPaid = 44;

        private static readonly object Sync = new object();
        private static bool _shiftOpen;
        private static bool _receiptOpen;
        private static bool _nonFiscalOpen;
        private static int _documentNumber;
        private static decimal _cash;
        private static decimal _receiptTotal;
        private static decimal _receiptPaid;
        private static decimal _receiptCash;
        private static uint _receiptType;
        private static readonly List<string> _lines = new List<string>();

        /// <summary>Documents printed so far.</summary>
        public static readonly List<string> Journal = new List<string>();

        private readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private bool _opened;
        private int _error;

        private int Result(int error)
        {
            _error = error;
            return error == 0 ? 0 : -1;
        }

        private T In<T>(int id, T fallback = default(T)) => _params.TryGetValue(id, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : fallback;

        private void Out(int id, object value) => _params[id] = value;

        private void Out(LIBFPTR_PARAMETERS id, object value) => _params[(int)id] = value;

        private int Print(string text)
        {
            Journal.Add($"#{++_documentNumber} {text}");
            Out(ParamDocumentClosed, true);
            Out(ParamDocumentPrinted, true);
            return Result(0);
        }

        /// <summary>
        /// open only marks this instance opened and makes no connection; the settings given through
        /// setSingleSetting are stored but never used. The real library connects to the register
        /// with those settings.
        /// </summary>
        public int open() { _opened = true; return Result(0); }
        public int close() { _opened = false; return Result(0); }
        public string version() => "10.0 stand-in";
        public int errorCode() => _error;
        public string errorDescription() => _error == 0 ? "Ошибок нет" : $"Ошибка {_error}";

        public void setParam(int paramId, uint value) => _params[paramId] = value;
        public void setParam(int paramId, int value) => _params[paramId] = value;
        public void setParam(int paramId, bool value) => _params[paramId] = value;
        public void setParam(int paramId, double value) => _params[paramId] = value;
        public void setParam(int paramId, string value) => _params[paramId] = value;
        public void setParam(int paramId, DateTime value) => _params[paramId] = value;
        public void setParam(int paramId, byte[] value) => _params[paramId] = value;

        public uint getParamInt(int paramId) => In<uint>(paramId);
        public bool getParamBool(int paramId) => In<bool>(paramId);
        public string getParamString(int paramId) => _params.TryGetValue(paramId, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : string.Empty;
        public byte[] getParamByteArray(int paramId) => _params.TryGetValue(paramId, out var v) ? v as byte[] : new byte[0];

        public void setSingleSetting(string key, string value) => _settings[key] = value;
        /// <summary>
        /// applySingleSettings reports success without applying anything. In the real library this
        /// step passes the stored settings to the driver.
        /// </summary>
        public int applySingleSettings() => Result(0);

        public int queryData()
        {
            // queryData ignores LIBFPTR_PARAM_DATA_TYPE and always fills this one status set with
            // fixed model, serial and version values. The real library returns the data of the
            // type asked for, read from the device.
            if (!_opened) return Result(ErrorDenied);
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_NUMBER_OF_CHARS_PER_LINE, 48u);
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_FISCAL, true);
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_MODEL_NAME, "АТОЛ stand-in");
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_SERIAL_NUMBER, "00000000000001");
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_UNIT_VERSION, "5.8");
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_MODE, _receiptOpen ? 1u : 0u);
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_SUBMODE, 0u);
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_BLOCKED, false);
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_SHIFT_STATE, _shiftOpen ? 1u : 0u);
            Out(LIBFPTR_PARAMETERS.LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT, true);
            return Result(0);
        }

        public int fnQueryData()
        {
            if (!_opened) return Result(ErrorDenied);
            var type = In<uint>((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_FN_DATA_TYPE);
            if (type == (uint)LIBFPTR_FN_DATA_TYPE.LIBFPTR_FNDT_FFD_VERSIONS)
            {
                Out(ParamFfdKkt, 120u);
                Out(ParamFfdFn, 120u);
                Out(ParamFfd, 120u);
            }
            else if (type == (uint)LIBFPTR_FN_DATA_TYPE.LIBFPTR_FNDT_LAST_DOCUMENT)
            {
                Out(ParamDocumentNumber, (uint)_documentNumber);
            }
            return Result(0);
        }

        /// <summary>
        /// operatorLogin sends nothing and reads no cashier parameters. The real library registers
        /// the cashier on the device.
        /// </summary>
        public int operatorLogin() => Result(0);

        public int openShift()
        {
            lock (Sync)
            {
                if (_shiftOpen) return Result(ErrorDenied);
                _shiftOpen = true;
                return Print($"ОТКРЫТИЕ СМЕНЫ {getParamString(1021)}");
            }
        }

        public int report()
        {
            lock (Sync)
            {
                var type = In<uint>((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_REPORT_TYPE);
                if (type == (uint)LIBFPTR_REPORT_TYPE.LIBFPTR_RT_CLOSE_SHIFT)
                {
                    if (!_shiftOpen) return Result(ErrorShiftClosed);
                    _shiftOpen = false;
                    return Print($"Z-ОТЧЕТ наличные {_cash:0.00}");
                }
                if (type == (uint)LIBFPTR_REPORT_TYPE.LIBFPTR_RT_X)
                    return Print($"X-ОТЧЕТ наличные {_cash:0.00}");
                return Print("ОТЧЕТ О СОСТОЯНИИ РАСЧЕТОВ");
            }
        }

        /// <summary>
        /// checkDocumentClosed queries nothing and leaves the closed and printed flags as the last
        /// Print set them, or unset before any document. The real library reads both from the
        /// device.
        /// </summary>
        public int checkDocumentClosed() => Result(0);
        public int continuePrint() => Result(0);

        public int cancelReceipt()
        {
            lock (Sync)
            {
                if (!_receiptOpen) return Result(ErrorDenied);
                _receiptOpen = false;
                _lines.Clear();
                return Result(0);
            }
        }

        public int openReceipt()
        {
            lock (Sync)
            {
                if (_receiptOpen) return Result(ErrorDenied);
                if (!_shiftOpen) return Result(ErrorShiftClosed);
                _receiptOpen = true;
                _receiptType = In<uint>((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_RECEIPT_TYPE);
                _receiptTotal = _receiptPaid = _receiptCash = 0;
                _lines.Clear();
                _lines.Add(_receiptType == (uint)LIBFPTR_RECEIPT_TYPE.LIBFPTR_RT_SELL_RETURN ? "ВОЗВРАТ ПРИХОДА" : "ПРИХОД");
                return Result(0);
            }
        }

        public int registration()
        {
            lock (Sync)
            {
                if (!_receiptOpen) return Result(ErrorDenied);
                var name = getParamString((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_COMMODITY_NAME);
                var price = In<decimal>((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_PRICE);
                var quantity = In<decimal>((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_QUANTITY);
                var sum = In((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_POSITION_SUM, price * quantity);
                _receiptTotal += sum;
                _lines.Add($"{name} {quantity} x {price:0.00} = {sum:0.00}");
                return Result(0);
            }
        }

        public int payment()
        {
            lock (Sync)
            {
                if (!_receiptOpen) return Result(ErrorDenied);
                var sum = In<decimal>((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_PAYMENT_SUM);
                var type = In<int>((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_PAYMENT_TYPE);
                _receiptPaid += sum;
                if (type == 0) _receiptCash += sum;
                _lines.Add($"ОПЛАТА {type} {sum:0.00}");
                return Result(0);
            }
        }

        public int closeReceipt()
        {
            lock (Sync)
            {
                if (!_receiptOpen) return Result(ErrorDenied);
                if (_receiptPaid < _receiptTotal) return Result(ErrorNotPaid);
                var cash = _receiptCash - (_receiptPaid - _receiptTotal);
                _cash += _receiptType == (uint)LIBFPTR_RECEIPT_TYPE.LIBFPTR_RT_SELL_RETURN ? -cash : cash;
                _receiptOpen = false;
                _lines.Add($"ИТОГ {_receiptTotal:0.00}");
                var text = string.Join("\n", _lines);
                _lines.Clear();
                return Print(text);
            }
        }

        public int cashIncome() => CashMove(In<decimal>(ParamSum));

        public int cashOutcome() => CashMove(-In<decimal>(ParamSum));

        private int CashMove(decimal delta)
        {
            lock (Sync)
            {
                if (!_shiftOpen) return Result(ErrorShiftClosed);
                if (_cash + delta < 0) return Result(ErrorDenied);
                _cash += delta;
                return Print($"{(delta >= 0 ? "ВНЕСЕНИЕ" : "ВЫПЛАТА")} {Math.Abs(delta):0.00}");
            }
        }

        public int beginNonfiscalDocument()
        {
            lock (Sync)
            {
                _nonFiscalOpen = true;
                _lines.Clear();
                return Result(0);
            }
        }

        public int endNonfiscalDocument()
        {
            lock (Sync)
            {
                if (!_nonFiscalOpen) return Result(ErrorDenied);
                _nonFiscalOpen = false;
                var text = string.Join("\n", _lines);
                _lines.Clear();
                return Print(text);
            }
        }

        public int printText()
        {
            lock (Sync)
            {
                _lines.Add(getParamString((int)LIBFPTR_PARAMETERS.LIBFPTR_PARAM_TEXT));
                return Result(0);
            }
        }

        /// <summary>
        /// openDrawer and cut do nothing. The real library opens the cash drawer and cuts the
        /// paper.
        /// </summary>
        public int openDrawer() => Result(0);
        public int cut() => Result(0);

        public int utilFormTlv()
        {
            var bytes = new List<byte>();
            foreach (var tag in new[] { 1177, 1178, 1179 })
            {
                var value = System.Text.Encoding.UTF8.GetBytes(getParamString(tag));
                bytes.AddRange(BitConverter.GetBytes((ushort)tag));
                bytes.AddRange(BitConverter.GetBytes((ushort)value.Length));
                bytes.AddRange(value);
            }
            Out(ParamTlv, bytes.ToArray());
            return Result(0);
        }

        /// <summary>
        /// No marking code is checked. Validation never contacts the fiscal storage, and the status
        /// always reports the code as checked, unlike the real library.
        /// </summary>
        public int beginMarkingCodeValidation() => Result(0);

        public int getMarkingCodeValidationStatus()
        {
            Out(ParamMarkingChecked, true);
            return Result(0);
        }

        public int acceptMarkingCode() => Result(0);
    }
}

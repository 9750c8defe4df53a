/*
 * Drives an Atol fiscal register through the Atol.Drivers10 Fptr library as a TapePrinterDevice.
 * The host calls OpenDocument first. It connects on first use, cancels any receipt left open, logs
 * the cashier in, and then either runs a whole operation (opening a shift, the Z, X and OFD
 * reports) or opens a receipt or non-fiscal document. RegistrationLine, CorrectionLine,
 * PaymentLine and PrintLine then add content, and CloseDocument finishes the document, checks it,
 * reads back its fiscal number, or sends cash in and cash out. Every request follows one pattern:
 * setParam stores inputs on the shared driver object, and the next method call uses them. A
 * negative return means failure and goes to ThrowException. The driver object, the open flag, the
 * tape width and the fiscal flag are static, so all instances share one connection.
 */
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.Printers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Atol10
{

    /// <summary>
    /// Registers the class with the host as a fiscal-printer driver with the identifier "Atol10"
    /// and names the form used to configure it.
    /// </summary>
    [DeviceDriver(Name = "Атол драйвер версии 10",
        Identifier = "Atol10",
        Type = DeviceType.FiscalPrinter,
        ConfigFormName = "Atol10Form")]
    public class AtolDriverV10FiscalPrinter : TapePrinterDevice
    {
        /// <summary>
        /// Created by the first constructor only; every later instance reuses this object and
        /// whatever parameters the previous call left set on it.
        /// </summary>
        private static Atol.Drivers10.Fptr.IFptr _driverObj = null;

        /// <summary>
        /// Set once, in the constructor that creates the driver object, from GetDeviceFfdVersion.
        /// </summary>
        private static int _ffdVersion = 0;

        /// <summary>
        /// Static, so the connect-and-query sequence in DriverOpen runs once per process, using the
        /// configuration of whichever instance triggered it.
        /// </summary>
        private static bool _driverOpened = false;

        /// <summary>
        /// Cached from the status query in DriverOpen and not re-read later, so IsFiscalized
        /// reports the state at connection time.
        /// </summary>
        private static bool _isFiscal = false;

        /// <summary>
        /// Stays 32 until DriverOpen replaces it with the device's characters-per-line value.
        /// </summary>
        private static int _tapeWidth = 32;

        public override int TapeWidth
        {
            get { return _tapeWidth; }
        }

        /// <summary>
        /// Numeric parameter ids passed directly to setParam, next to the library's named
        /// LIBFPTR_PARAMETERS values. The cashier ids are used by SetCashier and the client ids by
        /// OpenDocument.
        /// </summary>
        private const int ParamCashierName = 1021;

        private const int ParamCashierInn = 1203;

        private const int ParamClientName = 1227;

        private const int ParamClientInn = 1228;

        private const int ParamClientAddress = 1008;

        /// <summary>
        /// Set from each RegistrationDocumentLine, and set to fixed values for the single
        /// correction position in CorrectionLine.
        /// </summary>
        private const int ParamPaymentObject = 1212;

        private const int ParamPaymentMethod = 1214;

        private const int ParamGoodCode = 1162;

        /// <summary>
        /// OpenDocument packs ParamCorrectDescription, ParamCorrectBasisDate and
        /// ParamCorrectBasisNumber into one TLV byte array and sends it under ParamCorrectBasis.
        /// </summary>
        private const int ParamCorrectType = 1173;

        private const int ParamCorrectBasis = 1174;

        private const int ParamCorrectDescription = 1177;

        private const int ParamCorrectBasisDate = 1178;

        private const int ParamCorrectBasisNumber = 1179;

        private DeviceConfig _deviceConfig;

        /// <summary>
        /// Read from the "ElectronicShift" config value and passed to the library when a shift is
        /// opened.
        /// </summary>
        private bool _electronicShift = false;

        public AtolDriverV10FiscalPrinter(DeviceConfig deviceConfig)
        {
            // Must be assigned before anything else, because the first construction goes on to
            // DriverOpen, and TrySetRemoteServer reads this config.
            _deviceConfig = deviceConfig;
            _electronicShift = deviceConfig.GetParam<bool>("ElectronicShift");
            // Only the first instance connects and queries the FFD version. Later instances, even
            // with a different RemoteServer, share the connection already made.
            if (_driverObj == null)
            {
                _driverObj = new Atol.Drivers10.Fptr.Fptr();
                _ffdVersion = GetDeviceFfdVersion();
            }
        }

        /// <summary>
        /// Connects lazily. It applies the remote-server settings, closes and reopens the library
        /// connection, then takes the tape width and fiscal flag from a status query. Every public
        /// operation that needs the device goes through here first.
        /// </summary>
        private void DriverOpen()
        {
            if (!_driverOpened)
            {
                TrySetRemoteServer();
                // Closes before opening so that open always starts from a closed state.
                _driverObj.close();
                if (_driverObj.open() < 0)
                    ThrowException("Ошибка подключения к ККТ");
                // The flag is set as soon as open succeeds and before the status query, so a
                // failed query still counts as opened on later calls.
                _driverOpened = true;
                _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_DATA_TYPE, (uint)Atol.Drivers10.Fptr.LIBFPTR_DATA_TYPE.LIBFPTR_DT_STATUS);
                if (_driverObj.queryData() < 0)
                    ThrowException("Ошибка запроса состояния ККТ");
                _tapeWidth = (int)_driverObj.getParamInt((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_NUMBER_OF_CHARS_PER_LINE); // 65601
                _isFiscal = _driverObj.getParamBool((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_FISCAL); // 65591
            }
        }

        /// <summary>
        /// Applies the optional "RemoteServer" and "RemoteTimeout" config values before connecting.
        /// A null or whitespace-only server leaves the settings untouched.
        /// </summary>
        private void TrySetRemoteServer()
        {
            var remote = (_deviceConfig.GetParam<string>("RemoteServer") ?? "").Trim();
            if (!String.IsNullOrEmpty(remote))
            {
                // The timeout is configured in seconds and sent in milliseconds, with a floor of
                // 10 seconds. For example, 5 gives 5000, which is raised to 10000; 30 gives 30000.
                var remoteTimeout = Math.Max(_deviceConfig.GetParam<int>("RemoteTimeout") * 1000, 10_000);
                // Exceptions from the settings calls are swallowed, so the connection attempt in
                // DriverOpen still goes ahead with the library's current settings.
                try
                {
                    _driverObj.setSingleSetting("RemoteServerAddr", remote);
                    _driverObj.setSingleSetting("RemoteServerConnectionTimeout",
                        remoteTimeout.ToString(CultureInfo.InvariantCulture));
                    _driverObj.applySingleSettings();
                }
                catch
                {
                }
            }
        }

        public override bool IsFiscalized()
        {
            DriverOpen();
            return _isFiscal;
        }

        /// <summary>
        /// Requests the FFD-versions data from the fiscal storage and returns only the third of the
        /// three values read. Throws through ThrowException if the request fails.
        /// </summary>
        public int GetDeviceFfdVersion()
        {
            DriverOpen();
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_FN_DATA_TYPE,
                (uint)Atol.Drivers10.Fptr.LIBFPTR_FN_DATA_TYPE.LIBFPTR_FNDT_FFD_VERSIONS);
            if (_driverObj.fnQueryData() < 0)
            {
                ThrowException("Ошибка запроса версий ФФД");
            }
            var ffdKkt = (int)_driverObj.getParamInt(65627);
            var ffdFn = (int)_driverObj.getParamInt(65628);
            var ffd = (int)_driverObj.getParamInt(65629);
            return ffd;
        }

        /// <summary>
        /// Builds a multi-line, CRLF-separated status text from one general status query plus one
        /// FFD-version query.
        /// </summary>
        public override string GetDeviceInfo()
        {
            DriverOpen();
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_DATA_TYPE,
                (uint)Atol.Drivers10.Fptr.LIBFPTR_DATA_TYPE.LIBFPTR_DT_STATUS);
            if (_driverObj.queryData() < 0)
            {
                ThrowException("Ошибка запроса параметров ККТ");
            }

            var deviceName = _driverObj.getParamString((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_MODEL_NAME);
            var serial = _driverObj.getParamString((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_SERIAL_NUMBER);
            var firmwareVersion = _driverObj.getParamString((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_UNIT_VERSION);
            var mode = _driverObj.getParamInt((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_MODE);
            var submode = _driverObj.getParamInt((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_SUBMODE);
            var lockByErrors = _driverObj.getParamBool((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_BLOCKED);
            var shiftState = _driverObj.getParamInt((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_SHIFT_STATE);
            // A shift state of 1 reads as open and 2 as open for more than 24 hours; any other
            // value is shown as closed.
            var isShiftOpen = "закрыта";
            if (shiftState == 1) { isShiftOpen = "открыта"; }
            if (shiftState == 2) { isShiftOpen = "открыта (превысила 24 часа)"; }
            var paperOk = _driverObj.getParamBool((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT);
            // IsFiscalized does not query again here; it returns the flag cached when the
            // connection was first opened.
            var fiscalized = IsFiscalized() ? "фискализирован" : "";

            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_FN_DATA_TYPE,
                (uint)Atol.Drivers10.Fptr.LIBFPTR_FN_DATA_TYPE.LIBFPTR_FNDT_FFD_VERSIONS);
            if (_driverObj.fnQueryData() < 0)
                ThrowException("Ошибка запроса версий ФФД");
            var ffdKkt = (int)_driverObj.getParamInt(65627);
            var ffdFn = (int)_driverObj.getParamInt(65628);
            var ffd = (int)_driverObj.getParamInt(65629);


            // The width printed is the cached TapeWidth, which matches the device once DriverOpen
            // has run.
            return
                $"Драйвер ККТ {_driverObj.version()}\r\n" +
                $"Устройство: {deviceName}, №{serial} {fiscalized}\r\n" +
                $"Версия ПО ККТ: {firmwareVersion}\r\n" +
                $"{GetFfdVersion(ffdKkt, ffdFn, ffd)}\r\n" +
                $"Смена: {isShiftOpen}; режим: {mode}; подрежим: {submode}\r\n" +
                $"Ширина печати: {TapeWidth} символа; Бумага: {(paperOk ? "есть" : "отсутствует")}" +
                (lockByErrors ? "\r\nККТ заблокирована из-за ошибок" : "");
        }

        /// <summary>
        /// Turns the three integer FFD codes into display text through a fixed table. For example,
        /// 105, 105, 110 gives "1.05", "1.05", "1.1", and 0 gives an empty string.
        /// </summary>
        private string GetFfdVersion(int verFfdKkt, int verFfdFn, int verFfd)
        {
            // Преобразование ИНТ версии в STRING
            var names = new Dictionary<int, string>()
            {
                {0, ""},
                {100, "1.0"},
                {105, "1.05"},
                {110, "1.1"},
                {120, "1.2"}
            };
            // Any code missing from the table throws KeyNotFoundException from the indexer. The
            // catch then replaces all three values with "_", even if only one was unknown; 105,
            // 105, 999 prints three underscores.
            try
            {
                return $"ФФД ККТ: {names[verFfdKkt]}, ФФД ФН: {names[verFfdFn]}, Версия ФФД: {names[verFfd]}";
            }
            catch
            {
                return $"ФФД ККТ: _, ФФД ФН: _, Версия ФФД: _";
            }
        }

        /// <summary>
        /// Starts a document of CurrentDocument.Type. Report and shift operations finish entirely
        /// inside this method. Receipt types only set parameters in the switch and then fall
        /// through to the client fields and openReceipt below.
        /// </summary>
        public override void OpenDocument()
        {
            // Cleared first so that a failed document never keeps the fiscal number of the
            // previous one.
            CurrentDocument.FiscalNumber = null;

            DriverOpen();
            // Cancels any receipt still open on the register. Error code 81 from the cancel is
            // tolerated; any other error aborts before a new document is started.
            if (_driverObj.cancelReceipt() < 0)
            {
                var err = _driverObj.errorCode();
                if (err != 81)
                {
                    ThrowException("Ошибка отмены предыдущего чека");
                };
            };
            // The cashier is logged in for every document type, including reports and cash in and
            // out.
            SetCashier();
            switch (CurrentDocument.Type)
            {
                case DocumentType.OpenShift: // Открыть смену
                    _driverObj.setParam(65749, _electronicShift);
                    if (_driverObj.openShift() < 0)
                    {
                        ThrowException("Ошибка открытия смены");
                    }
                    return;
                case DocumentType.ZReport: // Закрыть смену
                    _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_REPORT_TYPE,
                        (uint)Atol.Drivers10.Fptr.LIBFPTR_REPORT_TYPE.LIBFPTR_RT_CLOSE_SHIFT);
                    if (_driverObj.report() < 0)
                    {
                        ThrowException("Ошибка закрытия смены");
                    }
                    // Closing the shift is confirmed by checking document closure and a returned
                    // flag before the register is asked to finish printing.
                    if (_driverObj.checkDocumentClosed() < 0)
                        ThrowException("Ошибка при проверке закрытия смены");
                    if (!_driverObj.getParamBool(65644))
                        ThrowException("Не удалось закрыть смену");
                    if (!_driverObj.getParamBool(65709)) // если чек не напечатался сразу
                    {
                        if (_driverObj.continuePrint() < 0)
                            ThrowException("Смена закрыта. Не удалось напечатать Z-отчет");
                    };
                    return;
                case DocumentType.XReport: // Печать X-отчета
                    _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_REPORT_TYPE,
                        (uint)Atol.Drivers10.Fptr.LIBFPTR_REPORT_TYPE.LIBFPTR_RT_X);
                    if (_driverObj.report() < 0)
                    {
                        ThrowException("Ошибка печати X-отчета");
                    }
                    return;
                case DocumentType.OfdReport:
                    _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_REPORT_TYPE,
                        (uint)Atol.Drivers10.Fptr.LIBFPTR_REPORT_TYPE.LIBFPTR_RT_OFD_EXCHANGE_STATUS);
                    if (_driverObj.report() < 0)
                    {
                        ThrowException("Ошибка печати отчета ОФД");
                    }
                    return;
                // Cash in and cash out open nothing here; CloseDocument sends their total.
                case DocumentType.PayingIn: // Внесение
                case DocumentType.PayingOut: // Выплата
                    return;
                case DocumentType.Other: // Нефискальный чек
                    if (_driverObj.beginNonfiscalDocument() < 0)
                    {
                        ThrowException("Ошибка открытия нефискального документа");
                    }
                    return;
                case DocumentType.Sale: // Продажа
                    // Only Sale sets the electronic flag explicitly, possibly to false. The shared
                    // check after the switch also sets it to true for the other receipt types.
                    _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, CurrentDocument.IsElectronic);
                    _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_RECEIPT_TYPE, (uint)Atol.Drivers10.Fptr.LIBFPTR_RECEIPT_TYPE.LIBFPTR_RT_SELL);
                    break;
                case DocumentType.Refund: // Возврат
                    _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_RECEIPT_TYPE, (uint)Atol.Drivers10.Fptr.LIBFPTR_RECEIPT_TYPE.LIBFPTR_RT_SELL_RETURN);
                    break;
                case DocumentType.CorrectionSale: // чек коррекции
                case DocumentType.CorrectionRefund: // чек возврата коррекции
                    // 7 and 8 are passed as the receipt type for sale correction and refund
                    // correction respectively.
                    var type = CurrentDocument.Type == DocumentType.CorrectionSale ? 7 : 8;
                    // First throws InvalidOperationException if the document has no
                    // CorrectionDocumentLine. The line's Description is changed in place, so later
                    // readers of the line see the trimmed text.
                    var cl = CurrentDocument.Lines.OfType<CorrectionDocumentLine>().First();
                    cl.Description = cl.Description.TrimStart('#'); // Решение разногласий с 54ФЗ в Законе об ЭДО (т.12 п.6) "Коды и все реквизиты должны быть видимыми в печатной/любой другой форме УКД"
                    _driverObj.setParam(ParamCorrectDescription, cl.Description);
                    _driverObj.setParam(ParamCorrectBasisDate, cl.DocDate);
                    _driverObj.setParam(ParamCorrectBasisNumber, cl.DocNumber ?? "");
                    // The three basis parameters must be set before utilFormTlv. Its byte-array
                    // result, read right after, is what goes to the register as the correction
                    // basis.
                    _driverObj.utilFormTlv(); // Форматирование тегов в стандарте TLV.
                    var correctionBasis = _driverObj.getParamByteArray(65624);
                    _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_RECEIPT_TYPE, type);
                    _driverObj.setParam(ParamCorrectType, (int)cl.Type);
                    _driverObj.setParam(ParamCorrectBasis, correctionBasis);
                    break;
                default:
                    // Unsupported types throw before openReceipt, but after the earlier receipt
                    // cancel and cashier login have already run.
                    throw new ApplicationException("Операция не поддерживается");
            }
            if (CurrentDocument.IsElectronic)
            {
                _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, true);
            }
            // The client INN is sent only together with a non-empty client name. The address is
            // sent on its own whenever it is non-empty.
            if (!String.IsNullOrEmpty(CurrentDocument.ClientName))
            {
                _driverObj.setParam(ParamClientName, CurrentDocument.ClientName);
                _driverObj.setParam(ParamClientInn, CurrentDocument.ClientInn);
            }
            if (!String.IsNullOrEmpty(CurrentDocument.ClientAddress))
            {
                _driverObj.setParam(ParamClientAddress, CurrentDocument.ClientAddress);
            }
            if (_driverObj.openReceipt() < 0)
            {
                ThrowException("Ошибка открытия чека");
            }
        }

        /// <summary>
        /// Sends the cashier name on every call and the INN only when it is non-empty. The return
        /// code of operatorLogin is not checked.
        /// </summary>
        private void SetCashier()
        {
            _driverObj.setParam(ParamCashierName, CurrentDocument.CashierName);
            if (!String.IsNullOrEmpty(CurrentDocument.CashierInn))
                _driverObj.setParam(ParamCashierInn, CurrentDocument.CashierInn);
            _driverObj.operatorLogin();
        }

        /// <summary>
        /// Always throws. It appends the library's current error code and description to the
        /// message; the null-conditional calls leave those blank if there is no driver object.
        /// </summary>
        private void ThrowException(string message)
        {
            throw new ApplicationException($"{message}: {_driverObj?.errorCode()} {_driverObj?.errorDescription()}");
        }

        /// <summary>
        /// Finishes the document that OpenDocument started. Types with no case here (the Z, X and
        /// OFD reports) return without calling base.CloseDocument; every listed type calls it after
        /// its own steps succeed.
        /// </summary>
        public override void CloseDocument()
        {
            switch (CurrentDocument.Type)
            {
                case DocumentType.OpenShift:
                    if (_driverObj.checkDocumentClosed() < 0)
                    {
                        ThrowException("Не удалось проверить статус открытия смены");
                    }

                    break;
                case DocumentType.Other:
                    // A flag is set before endNonfiscalDocument because the library reads its
                    // parameters when the method is called.
                    _driverObj.setParam(65721, true);
                    if (_driverObj.endNonfiscalDocument() < 0)
                    {
                        ThrowException("Ошибка закрытия нефискального документа");
                    }
                    break;
                case DocumentType.Sale:
                case DocumentType.Refund:
                case DocumentType.CorrectionSale:
                case DocumentType.CorrectionRefund:
                    // If closing fails, the open receipt is cancelled before throwing, so the
                    // register is not left with a half-built receipt.
                    if (_driverObj.closeReceipt() < 0)
                    {
                        _driverObj.cancelReceipt();
                        ThrowException("Ошибка закрытия чека");
                    }
                    if (_driverObj.checkDocumentClosed() < 0)
                    {
                        ThrowException("Не удалось проверить статус закрытия чека");
                    }
                    // Once the closure check passes, a false flag still means the receipt did not
                    // close; it is then cancelled and an exception reports the cancellation.
                    if (!_driverObj.getParamBool(65644))
                    {
                        _driverObj.cancelReceipt();
                        ThrowException("Чек отменен, т.к. не удалось закрыть чек");
                    }
                    if (!_driverObj.getParamBool(65709)) // если чек не напечатался сразу
                    {
                        if (_driverObj.continuePrint() < 0)
                        {
                            ThrowException("Чек зарегистрирован, но его не удалось напечатать");
                        }
                    }
                    // Queries the last-document data from the fiscal storage to fill FiscalNumber.
                    // The return code of this query is not checked, so on failure the value read
                    // is whatever the library returns.
                    _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_FN_DATA_TYPE, (uint)Atol.Drivers10.Fptr.LIBFPTR_FN_DATA_TYPE.LIBFPTR_FNDT_LAST_DOCUMENT);
                    _driverObj.fnQueryData();
                    CurrentDocument.FiscalNumber = _driverObj.getParamInt(65598).ToString(); // Открыть состояние ФН и получить из него последний ФПД
                    break;
                case DocumentType.PayingIn: // Внесение
                    // The amounts of every PaymentDocumentLine are summed and converted to double.
                    // With no payment lines the sum is 0, and that 0 is still sent.
                    var moneyIn = Convert.ToDouble(CurrentDocument.Lines.OfType<PaymentDocumentLine>().Sum(l => l.Amount));
                    _driverObj.setParam(65613, moneyIn);
                    if (_driverObj.cashIncome() < 0)
                    {
                        ThrowException("Ошибка при внесении");
                    }
                    break;
                case DocumentType.PayingOut: // Выплата
                    var moneyOut = Convert.ToDouble(CurrentDocument.Lines.OfType<PaymentDocumentLine>().Sum(l => l.Amount));
                    _driverObj.setParam(65613, moneyOut);
                    if (_driverObj.cashOutcome() < 0)
                    {
                        ThrowException("Ошибка при изъятии");
                    }
                    break;
                default:
                    return;
            }
            base.CloseDocument();
        }

        /// <summary>
        /// Registers one goods position. If the line carries a mark code, that code is validated
        /// with the register first, and the same marking parameters are sent again with the
        /// position together with the validation result.
        /// </summary>
        public override void RegistrationLine(RegistrationDocumentLine line)
        {
            // Each character of the raw mark code becomes one byte. Convert.ToByte(char) throws
            // OverflowException for characters above 255. Null, empty or whitespace-only codes
            // skip marking entirely.
            byte[] mc = !string.IsNullOrWhiteSpace(line.RawMarkCode)
                ? line.RawMarkCode.Select(c => Convert.ToByte(c)).ToArray()
                : null;

            const int MarkingStatus_PieceSold = 1;
            const int MarkingStatus_PieceReturn = 3;

            // Only Sale uses the sold status; Refund and every other type use the return status.
            var markingType = CurrentDocument.Type == DocumentType.Sale
                ? MarkingStatus_PieceSold
                : MarkingStatus_PieceReturn;

            // Stays 0 when there is no mark code and is then never sent.
            uint ack = 0;// переменная для хранения кода подтверждения проверки
            if (mc != null)
            {
                _driverObj.setParam(65826, 256u);
                _driverObj.setParam(65760, mc);
                _driverObj.setParam(65846, markingType); // планируемый статус товара
                _driverObj.setParam(65852, 0u);
                _driverObj.beginMarkingCodeValidation();
                Stopwatch s = Stopwatch.StartNew();
                // Polls the validation status with no pause until the completion flag is set or 5
                // seconds pass. On timeout it still reads the result code and accepts the mark
                // code.
                while (true)
                {
                    _driverObj.getMarkingCodeValidationStatus(); // запрос статуса проверки КМ
                    if (_driverObj.getParamBool(65850)) // если выполнилась проверка кода маркировки
                    {
                        break;
                    }
                    if (s.ElapsedMilliseconds > 5000) // проверка на таймаут, 5 секунд
                    {
                        s.Stop();
                        break;
                    }
                }
                ack = _driverObj.getParamInt(65886); // код подтверждения проверки
                _driverObj.acceptMarkingCode(); // подтверждение 
            }
            _driverObj.setParam(
                (int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_COMMODITY_NAME, //65631
                line.Text);
            _driverObj.setParam(
                (int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_PRICE, // 65632
                Convert.ToDouble(line.Price));
            _driverObj.setParam(
                (int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_QUANTITY, // 65633
                Convert.ToDouble(line.Quantity));
            _driverObj.setParam(65851, (double)line.Unit);
            _driverObj.setParam(
                (int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_POSITION_SUM, // 65634
                Convert.ToDouble(line.Amount));
            // The tax type is always the no-VAT value, whatever the line contains.
            _driverObj.setParam(
                (int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_TAX_TYPE, //65569
                (uint)Atol.Drivers10.Fptr.LIBFPTR_TAX_TYPE.LIBFPTR_TAX_NO);

            // These values repeat those sent before validation, adding the result code, because
            // the register takes them again with the position itself.
            if (mc != null)
            {
                _driverObj.setParam(65826, 256u);
                _driverObj.setParam(65760, mc);

                _driverObj.setParam(65846, markingType); // планируемый статус товара
                _driverObj.setParam(65886, ack);
                _driverObj.setParam(65852, 0u);
            }

            _driverObj.setParam(ParamPaymentObject, (int)line.PaymentObject);
            _driverObj.setParam(ParamPaymentMethod, (int)line.PaymentMethod);

            // Correction documents set all these parameters but register nothing here; their
            // single position comes from CorrectionLine.
            if (CurrentDocument.Type == DocumentType.Sale
                || CurrentDocument.Type == DocumentType.Refund)
            {
                if (_driverObj.registration() < 0)
                {
                    ThrowException("Ошибка регистрации позиции");
                }
            }
        }

        public override void PaymentLine(PaymentDocumentLine line)
        {
            // Card maps to 1, Prepaid to 2, Credit to 3, and any unlisted payment type falls back
            // to 4.
            int pt;
            switch (line.Type)
            {
                case PaymentType.Cash:
                    pt = 0;
                    break;
                case PaymentType.Card:
                    pt = 1;
                    break;
                case PaymentType.Prepaid:
                    pt = 2;
                    break;
                case PaymentType.Credit:
                    pt = 3;
                    break;
                default:
                    pt = 4;
                    break;
            }
            // The mapped number is passed as the payment type and the amount is sent as a double.
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_PAYMENT_TYPE, pt);
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_PAYMENT_SUM, Convert.ToDouble(line.Amount));
            // The return code of payment() is checked only in receipts; cash in and out open no
            // receipt, so the register refuses their payment lines and their sum goes out in
            // CloseDocument.
            if (_driverObj.payment() < 0
                && (CurrentDocument.Type == DocumentType.Sale || CurrentDocument.Type == DocumentType.Refund
                    || CurrentDocument.Type == DocumentType.CorrectionSale || CurrentDocument.Type == DocumentType.CorrectionRefund))
            {
                ThrowException("Ошибка регистрации оплаты");
            }
        }

        /// <summary>
        /// Text meant for the non-fiscal printer is ignored. Other lines are printed with word
        /// wrapping at the cached tape width.
        /// </summary>
        public override void PrintLine(TextDocumentLine line)
        {
            if (line.TargetDevice == TargetDeviceType.NoFiscal)
            {
                return;
            }
            // Any alignment other than Center or Right is sent as 0.
            int align = 0;
            if (line.Align == Prisanix.Devices.Align.Center)
                align = 1; // LIBFPTR_ALIGNMENT.LIBFPTR_ALIGNMENT_CENTER;
            else if (line.Align == Prisanix.Devices.Align.Right)
                align = 2; // LIBFPTR_ALIGNMENT.LIBFPTR_ALIGNMENT_RIGHT;
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_TEXT, line.Text);
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_ALIGNMENT, align);
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_TEXT_WRAP,
                (uint)Atol.Drivers10.Fptr.LIBFPTR_TEXT_WRAP.LIBFPTR_TW_WORDS);
            // Double width and double height are only ever set to true here, and DoubleAll sets both.
            if (line.Style == FontStyle.DoubleWidth || line.Style == FontStyle.DoubleAll)
            {
                _driverObj.setParam(65540, true);
            }
            if (line.Style == FontStyle.DoubleHeight || line.Style == FontStyle.DoubleAll)
            {
                _driverObj.setParam(65541, true);
            }
            // The return code of printText is not checked, so a failed print line raises no error.
            _driverObj.printText();
        }

        public override void PrintBarcode(string barcode, Prisanix.Devices.Align align)
        {
            // Barcode printing always throws NotSupportedException, so callers must avoid it for
            // this driver.
            throw new NotSupportedException();
        }

        public override void PrintImage(byte[] image, Prisanix.Devices.Align align)
        {
        }

        /// <summary>
        /// Adds the single correction position for correction documents and does nothing for any
        /// other type. The price is the line amount and the quantity is 1, so the position total
        /// equals the amount; for example, an amount of 150 is sent as price 150, quantity 1.
        /// </summary>
        public override void CorrectionLine(CorrectionDocumentLine line)
        {
            if (CurrentDocument.Type != DocumentType.CorrectionSale
                && CurrentDocument.Type != DocumentType.CorrectionRefund)
            {
                return;
            }
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_COMMODITY_NAME, "Коррекция");
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_PRICE, Convert.ToDouble(line.Amount));
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_QUANTITY, Convert.ToDouble(1));
            // As in RegistrationLine, no VAT is applied.
            _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_TAX_TYPE,
                (uint)Atol.Drivers10.Fptr.LIBFPTR_TAX_TYPE.LIBFPTR_TAX_NO);
            _driverObj.setParam(ParamPaymentObject, 1u); // товар
            _driverObj.setParam(ParamPaymentMethod, 4u); // полный расчёт
            if (_driverObj.registration() < 0)
            {
                ThrowException("Ошибка регистрации позиции");
            }
        }

        /// <summary>
        /// The drawer is opened for every document type except non-fiscal ones. The call's return
        /// code is not checked.
        /// </summary>
        public override void OpenDrawer()
        {
            if (CurrentDocument.Type != DocumentType.Other)
            {
                _driverObj.openDrawer();
            }
        }

        /// <summary>
        /// A full cut is requested only for non-fiscal documents; for every other type this method
        /// does nothing.
        /// </summary>
        public override void Cut()
        {
            if (CurrentDocument.Type == DocumentType.Other)
            {
                _driverObj.setParam((int)Atol.Drivers10.Fptr.LIBFPTR_PARAMETERS.LIBFPTR_PARAM_CUT_TYPE,
                    (uint)Atol.Drivers10.Fptr.LIBFPTR_CUT_TYPE.LIBFPTR_CT_FULL);
                _driverObj.cut();
            }
        }

        protected override void Disposing()
        {
        }

    }

}

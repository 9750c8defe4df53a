/*
 * Drives a Mercury fiscal printer through the ECR Manager HTTP service. MercuryClient posts each
 * command as JSON to the service's api.json endpoint and keeps the session key and the latest
 * reply. MercuryFiscalPrinter maps the host's document lifecycle onto those commands. A printer
 * instance opens its session lazily, on the first IsFiscalized, GetDeviceInfo or OpenDocument
 * call, and reads tape width and tax system into static fields that stay set for the rest of the
 * process. OpenDocument opens a shift, check or report, RegistrationLine adds goods, and
 * CloseDocument sends payments or cash operations. CheckCommandResult raises device errors from
 * the last stored reply, so it must directly follow the command it checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Prisanix;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.Printers;
using MercuryInecrman.Models;
using Newtonsoft.Json;

namespace MercuryInecrman
{
    /// <summary>
    /// Owns one ECR Manager session. Every command object is sent through ExecuteCommand, which
    /// overwrites CommandResult with the newest reply, so callers read the result before sending
    /// anything else.
    /// </summary>
    public class MercuryClient : IDisposable
    {
        // ReSharper disable InconsistentNaming
        public const string OpenSession = nameof(OpenSession);
        public const string CloseSession = nameof(CloseSession);
        public const string GetCommonInfo = nameof(GetCommonInfo);
        public const string GetDriverInfo = nameof(GetDriverInfo);
        public const string GetRegistrationInfo = nameof(GetRegistrationInfo);
        public const string GetStatus = nameof(GetStatus);
        public const string OpenShift = nameof(OpenShift);
        public const string CloseShift = nameof(CloseShift);
        public const string OpenCheck = nameof(OpenCheck);
        public const string CloseCheck = nameof(CloseCheck);
        public const string AddGoods = nameof(AddGoods);
        public const string PrintReport = nameof(PrintReport);
        /// <summary>
        /// This is the only constant whose wire name differs from its member name.
        /// </summary>
        public const string PrintOfdReport = "ReportStatusOfSettlements";
        public const string BringMoney = nameof(BringMoney);
        public const string WithdrawMoney = nameof(WithdrawMoney);
        public const string PrintText = nameof(PrintText);
        public const string OpenBox = nameof(OpenBox);
        // ReSharper restore InconsistentNaming

        private string Host { get; }
        private int Port { get; }

        /// <summary>
        /// Set from the OpenSession reply and cleared by Dispose; null marks a client with no open
        /// session.
        /// </summary>
        public string SessionKey { get; private set; }

        /// <summary>
        /// Holds the reply of the most recent ExecuteCommand call, deserialized as the type that
        /// call requested.
        /// </summary>
        public CommandResult CommandResult { get; private set; }

        private MercuryClient(string host, int port)
        {
            Host = host;
            Port = port;
        }

        /// <summary>
        /// Runs OpenSession with a null session key and returns a client only when the service
        /// handed back a non-empty key. On any other reply it throws with the service's description
        /// and result code.
        /// </summary>
        public static MercuryClient CreateSession(MercuryParams mercury)
        {
            var client = new MercuryClient(mercury.ServerHost, mercury.ServerPort);
            var openSessionCommandParams = new
            {
                sessionKey = (string) null,
                command = OpenSession,
                portName = mercury.KktPortName,
                baudRate = mercury.BaudRate,
                model = mercury.Model
            };
            // ExecuteCommand throws on an HTTP failure, so when this returns, CommandResult is the
            // OpenSession reply.
            client.ExecuteCommand<CommandResult>(openSessionCommandParams);
            client.SessionKey = client.CommandResult.sessionKey;
            if (string.IsNullOrEmpty(client.SessionKey))
                throw new PrisanixException($"Сессия не открыта: {client.CommandResult.description} ({client.CommandResult.result})");
            return client;
        }

        /// <summary>
        /// Закрывает сессию с Mercury ECR Manager
        /// </summary>
        public void Dispose()
        {
            // A client that was never opened or is already closed does nothing, so calling Dispose
            // twice is harmless.
            if (SessionKey == null) return;
            var command = new { sessionKey = SessionKey, command = CloseSession };
            try
            {
                // Any failure while closing is swallowed, and the key is still cleared afterwards.
                ExecuteCommand<CommandResult>(command);
            }
            catch // Нас не волнует результат, мы просто закрываем сессию
            {
            }
            SessionKey = null;
        }

        /// <summary>
        /// Serializes the command with Newtonsoft, so property names become JSON keys exactly as
        /// written. It then blocks on an HTTP POST with a one-minute timeout. A non-success HTTP
        /// status throws PrisanixException with the numeric and named code. A device-level error in
        /// the reply's result field does not throw here; callers use CheckCommandResult for that.
        /// </summary>
        public T ExecuteCommand<T>(object command) where T : CommandResult
        {
            var commandJson = JsonConvert.SerializeObject(command);
            var content = new StringContent(commandJson, Encoding.UTF8, "application/json");
            var httpClient = new HttpClient {Timeout = TimeSpan.FromMinutes(1)};
            var responseMessage = httpClient.PostAsync($"http://{Host}:{Port}/api.json", content).Result;
            if (responseMessage.IsSuccessStatusCode)
            {
                var responseContent = responseMessage.Content.ReadAsStringAsync().Result;
                // The reply is stored before it is returned, which is what lets CheckCommandResult
                // inspect it later without a return value.
                CommandResult = JsonConvert.DeserializeObject<T>(responseContent);
                return (T) CommandResult;
            }
            else
                throw new PrisanixException($"Запрос не выполнен с кодом: {(int)responseMessage.StatusCode} ({responseMessage.StatusCode})");
        }
    }

    /// <summary>
    /// Implements the host's tape-printer device contract for this service. Callers must make
    /// OpenDocument the first call for each document, because RegistrationLine and the other
    /// per-line methods use _mercuryClient without creating it.
    /// </summary>
    [DeviceDriver(Name = "Меркурий Incotex ECR Manager", Identifier = "MercuryInecrman", Type = DeviceType.FiscalPrinter, ConfigFormName = "MercuryInecrmanForm")]
    public class MercuryFiscalPrinter : TapePrinterDevice
    {
        private const string DeviceName = "Меркурий Incotex ECR Manager";
        
        /// <summary>
        /// Tape width used when the device reports no positive characters-per-line value.
        /// </summary>
        private const int DefaultMercuryTapeWidth = 40; 
        
        /// <summary>
        /// Quantities are sent as integers in ten-thousandths and money as integers in hundredths.
        /// For example, 1.5 becomes 15000 and 12.34 becomes 1234.
        /// </summary>
        private const int QuantityCoef = 10000;
        private const int SumCoef = 100;

        private readonly MercuryParams _mercuryParams;

        /// <summary>
        /// Static, so the first instance that opens a session fills these for every later instance
        /// in the process. A value of -1 means not yet read.
        /// </summary>
        private static int _tapeWidth = -1;
        private static int _sno = -1;

        private MercuryClient _mercuryClient;

        public MercuryFiscalPrinter(DeviceConfig deviceConfig)
        {
            _mercuryParams = new MercuryParams(deviceConfig);
        }

        public override int TapeWidth => _tapeWidth;

        /// <summary>
        /// Creates the session only once per instance. Tape width falls back to 40 unless cpl has a
        /// positive first element. A missing or empty tax-system list aborts with an exception
        /// after the session has already been stored in _mercuryClient.
        /// </summary>
        private void CreateMercuryClient()
        {
            if (_mercuryClient == null)
            {
                _mercuryClient = MercuryClient.CreateSession(_mercuryParams);
                if (_tapeWidth < 0)
                {
                    var kktCommonInfo = GetKktCommonInfo();
                    CheckCommandResult("Запрос общей информации");
                    // For example, cpl of [48, 32] gives a width of 48, while null, an empty array
                    // or [0] gives 40.
                    if (kktCommonInfo.cpl is {Length: > 0} && kktCommonInfo.cpl[0] > 0) 
                        _tapeWidth = kktCommonInfo.cpl[0];
                    else                    
                        _tapeWidth = DefaultMercuryTapeWidth;
                }
                
                if (_sno < 0)
                {
                    var registrationInfo = GetRegistrationInfo();
                    CheckCommandResult("Запрос информации о регистрации");
                    if (registrationInfo.registrationInfo.taxSystem?.Any() != true)
                    {
                        throw new ApplicationException("Не удалось определить СНО");
                    }
                    // Only the first registered tax system is kept as the default for checks.
                    _sno = registrationInfo.registrationInfo.taxSystem[0];
                }
            }
        }

        /// <summary>
        /// Built fresh from the current document, so cashier data always reflects the document
        /// being processed.
        /// </summary>
        private CashierInfo GetCashierInfo() =>
            new CashierInfo
            {
                cashierName = CurrentDocument.CashierName,
                cashierINN = CurrentDocument.CashierInn
            };

        public override bool IsFiscalized()
        {
            CreateMercuryClient();
            var status = GetKktStatus();
            CheckCommandResult("Запрос фискализации");
            // A fiscal-storage status of 1 is treated as fiscalized; every other value returns
            // false.
            return status.fnInfo.status == 1;
        }

        public override string GetDeviceInfo()
        {
            CreateMercuryClient();
            var commonInfo = GetKktCommonInfo();
            CheckCommandResult("Запрос информации о ККТ");
            var status = GetKktStatus();
            CheckCommandResult("Запрос статуса");
            // The GetDriverInfo request carries no session key, and its result is not checked
            // before formatting.
            var driverInfo = GetDriverInfo();
            return $"{commonInfo.model} № {commonInfo.kktNum} версия ФФД {commonInfo.ffdTotalVer}\r\n" +
                   $"ФН № {commonInfo.fnNum} версия ФФД {commonInfo.ffdFnVer} ({commonInfo.ffdKktVer})\r\n" +
                   $"Смена: {(status.shiftInfo.isOpen ? "открыта" : "закрыта")}{(status.shiftInfo.is24Expired ? " (превысила 24 часа)" : "")}\r\n" +
                   $"Наличие бумаги: {(status.paperPresence ? "да" : "нет")}. Фискальный режим: {(status.fnInfo.status == 1 ? "да" : "нет")}\r\n" +
                   $"Ширина печати: {string.Join(",", commonInfo.cpl)} символов\r\n" +
                   $"Версия драйвера: {driverInfo.driverVer}";
        }

        /// <summary>
        /// Inspects the reply stored by the last ExecuteCommand call. It does nothing when there is
        /// no client or no reply. A result other than 0 throws ApplicationException with the
        /// message, description and code. addData is written to the application log first, but only
        /// when it is non-empty and a log context exists.
        /// </summary>
        private void CheckCommandResult(string message, string addData = null)
        {
            var commandResult = _mercuryClient?.CommandResult;
            if (commandResult == null) return;
            if (commandResult.result != 0)
            {
                if (!string.IsNullOrEmpty(addData) && KApp.Context != null)
                {
                    KApp.Context.Log.Write(Prisanix.Log.LogType.Error, "Драйвер ФР Меркурий Incotex ECR Manager", message, new Prisanix.Log.StringData(addData));
                }
                throw new ApplicationException($"{message}: {commandResult.description} ({commandResult.result})");
            }
        }

        public override void OpenDocument()
        {
            // Cleared first so that a document that fails before closing never keeps a stale
            // fiscal number.
            CurrentDocument.FiscalNumber = null;
            CreateMercuryClient();
            // This status snapshot is taken before any shift is opened below, so the checks that
            // follow refer to the state before this call.
            var status = GetKktStatus();
            CheckCommandResult("Ошибка проверки статуса ККТ");
            switch (CurrentDocument.Type)
            {
                case DocumentType.OpenShift: // Открытие смены
                    OpenShift();
                    break;
                case DocumentType.Sale:
                case DocumentType.Refund:
                    if (!status.shiftInfo.isOpen) OpenShift();
                    // Checked after the conditional OpenShift, using the earlier snapshot, so only
                    // a shift that was already open and over 24 hours old is rejected.
                    if (status.shiftInfo.is24Expired) throw new ApplicationException("Открытая смена превысила 24 часа. Закройте смену.");
                    OpenCheck(CurrentDocument.Type == DocumentType.Sale ? CheckTypes.Sale : CheckTypes.Refund);
                    break;
                case DocumentType.ZReport: // Закрытие смены
                    if (!status.shiftInfo.isOpen) throw new ApplicationException("Смена в ККТ закрыта.");
                    // When configured, the X report is printed while the shift is still open,
                    // before it is closed.
                    if (_mercuryParams.PrintXOnClose)
                        PrintReport(ReportCodes.CommonShiftReport);
                    CloseShift();
                    break;
                case DocumentType.XReport: // X-отчет
                    // The X report is the common shift report; a shift is opened by OpenShift or on
                    // demand by the first sale or cash operation.
                    PrintReport(ReportCodes.CommonShiftReport);
                    break;
                case DocumentType.OfdReport:
                    // The settlement-status report is sent under its own wire name, with cashier
                    // data attached.
                    PrintOfdReport();
                    break;
                case DocumentType.PayingIn:
                case DocumentType.PayingOut:
                    // Cash in and out only make sure a shift is open here; the money operation
                    // itself is sent in CloseDocument.
                    if (!status.shiftInfo.isOpen) OpenShift();
                    break;
                case DocumentType.Other:
                    // Non-fiscal text documents are printed entirely during OpenDocument.
                    PrintOtherDocument();
                    break;
                default:
                    throw new ApplicationException("Операция не поддерживается");
            }
        }

        /// <summary>
        /// Opening and closing a shift both send printDoc true, so the device is asked to print the
        /// shift document each time.
        /// </summary>
        private void OpenShift()
        {
            var command = new PrintDocumentCommand
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.OpenShift,
                printDoc = true,
                cashierInfo = GetCashierInfo()
            };
            _mercuryClient.ExecuteCommand<CommandResult>(command);
            CheckCommandResult("Ошибка открытия смены");
        }

        private void CloseShift()
        {
            var command = new PrintDocumentCommand
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.CloseShift,
                printDoc = true,
                cashierInfo = GetCashierInfo()
            };
            _mercuryClient.ExecuteCommand<CommandResult>(command);
            CheckCommandResult("Ошибка закрытия смены");
        }
        
        /// <summary>
        /// The enum value is sent as an integer reportCode, and its name is used in the error
        /// message.
        /// </summary>
        private void PrintReport(ReportCodes report)
        {
            var printReportCommand = new
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.PrintReport,
                reportCode = (int) report
            };
            _mercuryClient.ExecuteCommand<CommandResult>(printReportCommand);
            CheckCommandResult($"Ошибка печати отчета ({Enum.GetName(report.GetType(), report)})");
        }

        private void PrintOfdReport()
        {
            var reportCommand = new
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.PrintOfdReport,
                cashierInfo = GetCashierInfo()
            };
            _mercuryClient.ExecuteCommand<CommandResult>(reportCommand);
            CheckCommandResult("Ошибка печати отчета о состоянии расчетов");
        }

        private void OpenCheck(CheckTypes checkType)
        {
            // A negative document code means unset, keeping the tax system read from the device; a
            // set code applies to this check only.
            var sno = _sno;
            if (CurrentDocument.TaxSystemCode >= 0) //Если задана - то используем, либо используем из ККМ
            {
                sno = CurrentDocument.TaxSystemCode;
            }
            var command = new OpenCheckCommand
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.OpenCheck,
                checkType = (int) checkType,
                taxSystem = sno,
                printDoc = !CurrentDocument.IsElectronic,
                cashierInfo = GetCashierInfo()
            };
            
            // Buyer data is attached only when a client name exists; the INN is passed as is, even
            // if it is empty.
            if (!string.IsNullOrEmpty(CurrentDocument.ClientName))
            {
                command.buyerInfo = new BuyerInfo
                {
                    buyerName = CurrentDocument.ClientName,
                    buyerINN = CurrentDocument.ClientInn
                };
            }

            _mercuryClient.ExecuteCommand<CommandResult>(command);
            CheckCommandResult("Ошибка открытия чека");
        }

        /// <summary>
        /// Empty or null content is rejected before anything reaches the device. Only the last line
        /// is sent with forcePrint true, and every line's result is checked.
        /// </summary>
        private void PrintOtherDocument()
        {
            var lines = GetTextDocumentLines();
            if (lines == null || lines.Any() == false) throw new ApplicationException("Невозможно напечатать пустой документ");
            foreach (string text in lines.Take(lines.Length - 1))
            {
                PrintText(text, false, true);
            }
            PrintText(lines.Last(), true, true);
        }

        /// <summary>
        /// Turns document lines into plain text. A registration line yields two rows: its trimmed
        /// text, then the quantity, price and amount right-aligned to the tape width. For example,
        /// 2 x 10.00 with amount 20.00 becomes "2 x 10.00 =" followed by "20.00" padded to 12
        /// characters, and then the whole row is left-padded to 40. A separator line repeats its
        /// symbol across the full width. Any other line type adds nothing.
        /// </summary>
        private string[] GetTextDocumentLines()
        {
            var lines = new List<string>();
            foreach (var l in CurrentDocument.Lines)
            {
                if (l is RegistrationDocumentLine regLine)
                {
                    lines.Add(regLine.Text.Trim());
                    // Number formatting uses the current culture, so the decimal separator follows
                    // the machine settings.
                    var amount = $"{regLine.Amount:0.00}".PadLeft(12);
                    lines.Add($"{regLine.Quantity} x {regLine.Price:0.00} ={amount}".PadLeft(TapeWidth));
                }
                else if (l is TextDocumentLine textLine)
                {
                    lines.Add(textLine.Text.Trim());
                }
                else if (l is SeparatorDocumentLine separatorLine)
                {
                    lines.Add(new string(separatorLine.Symbol, TapeWidth));
                }
                else if (l is BarcodeDocumentLine)
                {
                }
            }
            return lines.ToArray();
        }

        public override void CloseDocument()
        {
            // Only check and cash documents send anything here; every other type goes straight to
            // the base close.
            switch (CurrentDocument.Type)
            {
                case DocumentType.Sale:
                case DocumentType.Refund:
                case DocumentType.CorrectionSale:
                case DocumentType.CorrectionRefund:
                {
                    var paymentSums = CalcPaymentSums();
                    var result = CloseCheck(paymentSums);
                    CheckCommandResult("Ошибка закрытия чека");
                    // The fiscal document number from the close-check reply becomes the document's
                    // fiscal number, formatted culture-independently.
                    CurrentDocument.FiscalNumber = result.fiscalDocNum.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;
                }
                case DocumentType.PayingIn:
                case DocumentType.PayingOut:
                {
                    var cashIn = CurrentDocument.Type == DocumentType.PayingIn;
                    // The sign selects the command in SendMoneyOperation. For example, payment
                    // lines of 100 and 50 on a paying-out document give -150.
                    var amount = (cashIn ? 1 : -1) * CurrentDocument.Lines.OfType<PaymentDocumentLine>().Sum(l => l.Amount);
                    SendMoneyOperation(amount);
                    CheckCommandResult($"Ошибка при {(cashIn ? "внесении" : "изъятии")}");
                    break;
                }
            }

            base.CloseDocument();
        }
        
        /// <summary>
        /// Groups payment lines by type and converts each group's total to hundredths. Cash, card,
        /// prepaid and credit each fill their own field. Any other type is added into consideration
        /// with +=, because several such types can each form a separate group. For example, two
        /// cash lines of 100 and 50.25 give cash = 15025.
        /// </summary>
        private PaymentSums CalcPaymentSums()
        {
            var paymentSums = new PaymentSums();

            foreach (var paymentGroup in CurrentDocument.Lines.OfType<PaymentDocumentLine>().GroupBy(l => l.Type))
            {
                var amount = Convert.ToInt32(paymentGroup.Sum(l => l.Amount) * SumCoef);
                switch (paymentGroup.Key)
                {
                    case PaymentType.Cash:
                        paymentSums.cash = amount;
                        break;
                    case PaymentType.Card:
                        paymentSums.ecash = amount;
                        break;
                    case PaymentType.Prepaid:
                        paymentSums.prepayment = amount;
                        break;
                    case PaymentType.Credit:
                        paymentSums.credit = amount;
                        break;
                    default:
                        paymentSums.consideration += amount;
                        break;
                }
            }

            return paymentSums;
        }
                
        private CloseCheckResult CloseCheck(PaymentSums paymentSums)
        {
            var closeCheckCommandParams = new
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.CloseCheck,
                sendCheckTo = CurrentDocument.ClientAddress,
                payment = paymentSums
            };
            return _mercuryClient.ExecuteCommand<CloseCheckResult>(closeCheckCommandParams);
        }
        
        /// <summary>
        /// A positive amount sends BringMoney, while zero or a negative amount sends WithdrawMoney.
        /// The absolute value is sent in hundredths, so -150 becomes cash 15000. The caller checks
        /// the result.
        /// </summary>
        private void SendMoneyOperation(decimal amount)
        {
            var moneyOperationCommandParams = new CashMoneyCommand
            {
                sessionKey = _mercuryClient.SessionKey,
                command = amount > 0 ? MercuryClient.BringMoney : MercuryClient.WithdrawMoney,
                cash = Math.Abs(Convert.ToInt32(amount * SumCoef)),
                cashierInfo = GetCashierInfo()
            };
            _mercuryClient.ExecuteCommand<CommandResult>(moneyOperationCommandParams);
        }

        public override void RegistrationLine(RegistrationDocumentLine line)
        {
            // The quantity may be replaced so that it matches price and amount before it is scaled
            // to ten-thousandths.
            var quantity = TryRecalcQuantity(line.Quantity, line.Price, line.Amount);
            var goodsCommandParams = new
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.AddGoods,
                productName = line.Text,
                qty = Convert.ToInt32(quantity * QuantityCoef),
                measureUnit = line.Unit,
                taxCode = line.VatRateCode,
                paymentFormCode = (int) line.PaymentMethod,
                productTypeCode = (int) line.PaymentObject,
                price = Convert.ToInt32(line.Price * SumCoef),
                markingCode = line.RawMarkCode ?? string.Empty,
                nomenclatureCode = string.Empty
            };
            _mercuryClient.ExecuteCommand<CommandResult>(goodsCommandParams);
            CheckCommandResult("Ошибка добавления товара");
        }

        /// <summary>
        /// Whole quantities are returned untouched. Otherwise the price is rounded to cents, and
        /// when quantity times price differs from the amount by more than 0.01 the quantity is
        /// derived from the amount instead. For example, 0.5 at 3.00 for 2.00 gives a difference of
        /// -0.5, so the quantity becomes 2 / 3 = 0.6667. By contrast, 0.333 at 3.00 for 1.00 rounds
        /// to a difference of 0 and is kept.
        /// </summary>
        private static decimal TryRecalcQuantity(decimal quantity, decimal price, decimal amount)
        {
            //Это оптимизация
            if (quantity - decimal.Truncate(quantity) == 0) return quantity;

            price = decimal.Round(price, 2, MidpointRounding.AwayFromZero);
            var roundDiff = decimal.Round(quantity * price - amount, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(roundDiff) > 0.01m)
            {
                //Значит цена не соответствует количеству
                quantity = amount / price;
            }

            return quantity;
        }

        public override void PaymentLine(PaymentDocumentLine line)
        {
            //Ничего не делаем - оплаты проставляются в момент закрытия документа
        }

        public override void PrintLine(TextDocumentLine line)
        {
            if(line.TargetDevice == TargetDeviceType.NoFiscal)
            {
            }
        }

        private void PrintText(string text, bool forcePrint, bool checkCmdResult)
        {
            var printTextCommandParams = new
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.PrintText,
                text = $"{text}\n",
                forcePrint
            };
            _mercuryClient.ExecuteCommand<CommandResult>(printTextCommandParams); 
            if (checkCmdResult) CheckCommandResult("Ошибка печати текста");
        }

        public override void CorrectionLine(CorrectionDocumentLine line)
        {
            //Не применимо
        }

        public override void PrintBarcode(string barcode, Align align)
        {
            //Не поддерживается драйвером Меркурия
        }

        public override void PrintImage(byte[] image, Align align)
        {
            //Не поддерживается драйвером Меркурия
        }

        public override void OpenDrawer()
        {
            // Drawer opening is skipped only for Other documents; every other type sends OpenBox
            // without checking the result.
            if (CurrentDocument.Type != DocumentType.Other) //Печать нефискального документа - не проводится, не нужно открывать ящик.
            {
                var openDrawerCommandParams = new BaseCommand
                {
                    sessionKey = _mercuryClient.SessionKey,
                    command = MercuryClient.OpenBox
                };
                _mercuryClient.ExecuteCommand<KktCommonInfo>(openDrawerCommandParams);
            }
        }

        public override void Cut()
        {
            //Не требуется драйверу
        }

        /// <summary>
        /// Closes the session and drops the client, so the next OpenDocument call on this instance
        /// starts a new session. The static tape width and tax system stay cached.
        /// </summary>
        protected override void Disposing()
        {
            _mercuryClient?.Dispose();
            _mercuryClient = null;
        }

        #region Device commands
        
        /// <summary>
        /// The device-command helpers only send requests and return the typed reply; each caller
        /// decides whether to run CheckCommandResult.
        /// </summary>
        private KktStatus GetKktStatus()
        {
            var getKktCommonInfoParams = new BaseCommand
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.GetStatus
            };
            return _mercuryClient.ExecuteCommand<KktStatus>(getKktCommonInfoParams);
        }

        private KktCommonInfo GetKktCommonInfo()
        {
            var getKktCommonInfoParams = new BaseCommand
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.GetCommonInfo
            };
            return _mercuryClient.ExecuteCommand<KktCommonInfo>(getKktCommonInfoParams);
        }
        
        private DriverInfo GetDriverInfo()
        {
            // This request carries no session key, unlike the other device commands.
            var getDriverInfoParams = new { command = MercuryClient.GetDriverInfo };
            return _mercuryClient.ExecuteCommand<DriverInfo>(getDriverInfoParams);
        }

        private RegistrationInfo GetRegistrationInfo()
        {
            var getRegistrationInfoParams = new
            {
                sessionKey = _mercuryClient.SessionKey,
                command = MercuryClient.GetRegistrationInfo
            };
            return _mercuryClient.ExecuteCommand<RegistrationInfo>(getRegistrationInfoParams);
        }

        #endregion
    }
}

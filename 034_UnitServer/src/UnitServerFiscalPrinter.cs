/*
 * Drives a fiscal printer through a remote server that takes JSON commands over HTTP. The
 * constructor reads the connection settings and asks the server for the tape's line length.
 * OpenDocument builds one command object in _dynamicDoc for the current document type. The print,
 * registration, correction and payment methods then add to that object, and CloseDocument posts it
 * and stores the returned check number. The line methods append to CheckStrings, so they need
 * OpenDocument to have set it for the document first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.Printers;
using Newtonsoft.Json;

namespace UnitServer
{

    /// <summary>
    /// Keeps the connection settings, which are read once in the constructor, and one command
    /// object that is rebuilt for each document.
    /// </summary>
    [DeviceDriver(Name = "UnitServer/KKMServer", Identifier = "UnitServer", Type = DeviceType.FiscalPrinter, ConfigFormName = "UnitServerForm", IsObsolete = true)]
    public class UnitServerFiscalPrinter : TapePrinterDevice
    {

        private readonly string _address;
        private readonly int _port;
        private readonly string _user;
        private readonly string _password;
        /// <summary>
        /// Sent as NumDevice in device commands; in IsFiscalized a value of 0 matches any unit.
        /// </summary>
        private readonly int _deviceNum;

        /// <summary>
        /// Because this is an ExpandoObject, a property exists only once it has been assigned, so
        /// the JSON carries only the fields set for this document type.
        /// </summary>
        private dynamic _dynamicDoc = new System.Dynamic.ExpandoObject();

        public override string GetDeviceInfo()
        {
            // The List command asks for every unit on the server; the anonymous object passed in
            // only gives the shape for deserializing the reply, and its values are discarded.
            var result = ExecuteCommand(new { Command = "List", NumDevice = 0, IdCommand = Guid.NewGuid().ToString() }, new { ListUnit = new[] { new { NumDevice = 0, IdDevice = "", OnOff = false, Active = false, ParamsETH = "", DriverVersion = "", FN_SerialNumber = "", KKTSerialNumber = "", RNM = "", OFDName = "", OFDSite = "", OFDINN = "", KKTModel = "", DeviceType = 0, Model = "", INN = "", FN_IsFiscal = false, FN_IsConnection = false, FN_IsError = false } } });
            // An unknown device number returns a text message instead of throwing.
            var device = result.ListUnit.FirstOrDefault(d => d.NumDevice == _deviceNum);
            if (device != null)
            {
                return "Фискализирован: " + (device.FN_IsFiscal ? "Да" : "Нет");
            }
            return "Устройство не найдено";
        }

        /// <summary>
        /// Each call uses a new HttpClient with a one-minute timeout, blocks until the reply
        /// arrives, and deserializes the body into the same anonymous type as result; a non-success
        /// status throws a PrisanixException that includes the status code.
        /// </summary>
        private T ExecuteCommand<T>(object command, T result)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) })
            {
                var authHeader = new UTF8Encoding().GetBytes(_user + ":" + _password);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authHeader));
                var msgBody = JsonConvert.SerializeObject(command);

                HttpResponseMessage response = null;
                // The post runs inside Task.Run and is waited on, so the continuation does not
                // need the caller's synchronization context while the caller is blocked.
                System.Threading.Tasks.Task.Run(async () => { response = await client.PostAsync($"http://{_address}:{_port}/Execute/sync", new StringContent(msgBody)).ConfigureAwait(false); }).Wait();

                if (response?.IsSuccessStatusCode ?? false)
                {
                    var jsonResult = response.Content.ReadAsStringAsync().Result;
                    // Reply fields absent from the JSON keep their defaults in the returned
                    // object, and extra fields are ignored.
                    return JsonConvert.DeserializeAnonymousType(jsonResult, result);
                }
                throw new PrisanixException("Ошибочный код статуса: " + response.StatusCode);
            }
        }
        /// <summary>
        /// The GetDataKKT request runs in the constructor, so a failed request throws while the
        /// driver is being created.
        /// </summary>
        public UnitServerFiscalPrinter(DeviceConfig deviceConfig)
        {
            _address = deviceConfig.GetParam<string>("Address");
            _port = deviceConfig.GetParam<int>("Port");
            _user = deviceConfig.GetParam<string>("User");
            _password = deviceConfig.GetParam<string>("Password");
            _deviceNum = deviceConfig.GetParam<int>("DeviceNum");

            var rez = ExecuteCommand(new { Command = "GetDataKKT", NumDevice = _deviceNum, IdCommand = Guid.NewGuid().ToString() }, new { LineLength = 0 });
            TapeWidth = rez.LineLength;
        }

        /// <summary>
        /// Set only in the constructor, from the server's LineLength.
        /// </summary>
        public override int TapeWidth { get; }

        /// <summary>
        /// Every document gets a new IdCommand, which CloseDocument reuses when polling for the
        /// result; the Timeout of 30 is sent to the server with the command.
        /// </summary>
        public override void OpenDocument()
        {
            dynamic document = new System.Dynamic.ExpandoObject();

            document.IdCommand = Guid.NewGuid().ToString();
            document.NumDevice = _deviceNum;
            document.Timeout = 30;

            switch (CurrentDocument.Type)
            {
                case DocumentType.Refund:
                case DocumentType.Sale:
                case DocumentType.Other:
                    {
                        document.Command = "RegisterCheck";
                        // A sale or other document with no registration lines is sent as a
                        // non-fiscal check.
                        document.IsFiscalCheck = CurrentDocument.Lines.Any(l => l is RegistrationDocumentLine);
                        // Only Refund maps to TypeCheck 1; Sale and Other are sent
                        // as 0.
                        document.TypeCheck = CurrentDocument.Type == DocumentType.Refund ? 1 : 0;
                        document.CancelOpenedCheck = true;
                        document.CashierName = CurrentDocument.CashierName ?? string.Empty;
                        document.CashierVATIN = CurrentDocument.CashierInn;
                        document.ClientAddress = CurrentDocument.ClientAddress ?? string.Empty;
                        document.ClientInfo = CurrentDocument.ClientName ?? string.Empty;
                        document.ClientINN = CurrentDocument.ClientInn ?? string.Empty;
                        // CheckStrings collects print, barcode and registration entries in the
                        // order the line methods are called.
                        document.CheckStrings = new List<dynamic>();
                        break;
                    }
                // Report commands carry only the shared id, device and timeout fields besides
                // their command name.
                case DocumentType.XReport:
                    {
                        document.Command = "XReport";
                        break;
                    }
                case DocumentType.ZReport:
                    {
                        document.Command = "ZReport";
                        break;
                    }
                case DocumentType.OfdReport:
                    {
                        document.Command = "OfdReport";
                        break;
                    }
                case DocumentType.CorrectionSale:
                case DocumentType.CorrectionRefund:
                    {
                        document.Command = "RegisterCheck";
                        document.IsFiscalCheck = true;
                        // CorrectionSale maps to TypeCheck 2 and CorrectionRefund to 12.
                        document.TypeCheck = CurrentDocument.Type == DocumentType.CorrectionSale ? 2 : 12;
                        document.CancelOpenedCheck = true;
                        document.CashierName = CurrentDocument.CashierName ?? string.Empty;
                        document.CashierVATIN = CurrentDocument.CashierInn;
                        document.ClientAddress = CurrentDocument.ClientAddress ?? string.Empty;
                        document.ClientInfo = CurrentDocument.ClientName ?? string.Empty;
                        document.ClientINN = CurrentDocument.ClientInn ?? string.Empty;
                        document.CheckStrings = new List<dynamic>();
                        break;
                    }
                // Cash in and cash out get CheckStrings but no TypeCheck or cashier fields; a
                // payment line sets its amount field on them as it does for checks.
                case DocumentType.PayingIn:
                    {
                        document.Command = "DepositingCash";
                        document.CheckStrings = new List<dynamic>();
                        break;
                    }
                case DocumentType.PayingOut:
                    {
                        document.Command = "PaymentCash";
                        document.CheckStrings = new List<dynamic>();
                        break;
                    }
            }

            // Assigning here discards whatever the previous document had built.
            _dynamicDoc = document;
        }

        public override void CloseDocument()
        {
            // Because _dynamicDoc is dynamic, this call is bound at run time and rez is dynamic.
            // Status then decides the path: 2 is an error, 1 or 4 means the command is still
            // pending, and any other value is read as the final result.
            var rez = ExecuteCommand(_dynamicDoc, new { CheckNumber = 0, SessionNumber = 0, LineLength = 0, IdCommand = "", Command = "", URL = "", Error = "", Status = 0 });

            if (rez.Status == 2)
            {
                // A shift is opened only when the server's error text contains this phrase; any
                // other error throws.
                if (rez.Error.Contains("Смена не открыта"))
                {
                    // When the shift opens with Status 0, the command object is reset and the
                    // current document is replayed through ProcessDocument, and this call returns
                    // without setting FiscalNumber or calling base.CloseDocument itself.
                    var openShiftResult = ExecuteCommand(new { Command = "OpenShift", NumDevice = _deviceNum, IdCommand = Guid.NewGuid().ToString(), InfoUserOfd = CurrentDocument.CashierName ?? "" }, new { Error = "", Status = 0 });
                    if (openShiftResult.Status == 0)
                    {
                        _dynamicDoc = new System.Dynamic.ExpandoObject();
                        ProcessDocument(CurrentDocument);
                        return;
                    }
                    // If opening the shift fails with no error text, the original error is
                    // reported instead.
                    throw new PrisanixException(openShiftResult.Error ?? rez.Error);
                }
                throw new PrisanixException(rez.Error);
            }

            // Status 1 or 4 means the server has not finished; GetRezult is polled with the same
            // IdCommand until it reports 0 (done) or 2 (error), and the command's own result, with
            // its check number, then comes in Rezult. There is no upper limit on the number of polls.
            if (rez.Status == 1 || rez.Status == 4)
            {
                var getResult = ExecuteCommand(new { Command = "GetRezult", NumDevice = _deviceNum, IdCommand = _dynamicDoc.IdCommand, Timeout = 5 }, new { Error = "", Status = 0, Rezult = new { CheckNumber = 0 } });
                while (getResult.Status != 0)
                {
                    if (getResult.Status == 2)
                    {
                        throw new PrisanixException(getResult.Error);
                    }
                    getResult = ExecuteCommand(new { Command = "GetRezult", NumDevice = _deviceNum, IdCommand = _dynamicDoc.IdCommand, Timeout = 5 }, new { Error = "", Status = 0, Rezult = new { CheckNumber = 0 } });
                }
                // rez is dynamic, so it can take the Rezult object even though its shape differs;
                // only CheckNumber is read from it afterwards.
                rez = getResult.Rezult;
            }
            try
            {
                // Any failure reading CheckNumber is swallowed, leaving FiscalNumber unchanged,
                // and the document is still closed. For example, a final reply with CheckNumber 57
                // sets FiscalNumber to "57".
                CurrentDocument.FiscalNumber = rez.CheckNumber.ToString();
            }
            catch (Exception) { }
            
            // Reached only after a successful send or poll, never after the shift-open replay.
            base.CloseDocument();
        }

        /// <summary>
        /// HttpClient instances are created and disposed per request, so nothing is held between
        /// calls.
        /// </summary>
        protected override void Disposing() { }

        private void CancelDocument()
        {
        }

        /// <summary>
        /// The drawer is not opened by this driver.
        /// </summary>
        public override void OpenDrawer()
        {
        }

        /// <summary>
        /// No cut command is sent.
        /// </summary>
        public override void Cut()
        {
        }

        /// <summary>
        /// The barcode is always sent as type EAN13 whatever its content, and the alignment is
        /// ignored.
        /// </summary>
        public override void PrintBarcode(string barcode, Align align)
        {
            _dynamicDoc.CheckStrings.Add(new { PrintBarcode = new { Barcode = barcode, Type = "EAN13" } });
        }

        public override void PrintLine(TextDocumentLine line)
        {
            // Lines meant only for non-fiscal printers are not printed by this device.
            if (line.TargetDevice == TargetDeviceType.NoFiscal)
                return;

            // Regular style omits FontType so the server uses its own default font.
            if (line.Style == FontStyle.Regular)
            {
                _dynamicDoc.CheckStrings.Add(new { PrintText = new { Text = line.Text } });
                return;
            }
           
            // For example, a DoubleWidth line is sent with FontType 1.
            _dynamicDoc.CheckStrings.Add(new { PrintText = new { Text = line.Text, FontType = GetFont(line.Style) } });
        }

        /// <summary>
        /// TypeOperation is always 1 and Department carries the line's VatRate value.
        /// CodeNomenclature is sent only for a barcode of exactly 13 characters, so a 12-character
        /// code goes as null. The payment method and payment object enums are sent as their integer
        /// values.
        /// </summary>
        public override void RegistrationLine(RegistrationDocumentLine line)
        {
            _dynamicDoc.CheckStrings.Add(new
            {
                Registration = new
                {
                    Name = line.Text,
                    Quantity = line.Quantity,
                    Price = line.Price,
                    Amount = line.Amount,
                    TypeOperation = 1,
                    Department = line.VatRate,
                    CodeNomenclature = line.BarCode?.Length == 13 ? line.BarCode : null,
                    TypeCalculation = (int)line.PaymentMethod,
                    CalculationObjectOfPaymentProperty = (int)line.PaymentObject
                }
            });
        }

        /// <summary>
        /// Correction fields are set at the top level of the command, so with several correction
        /// lines the last one wins. The description is also printed as text with FontType 0.
        /// </summary>
        public override void CorrectionLine(CorrectionDocumentLine line)
        {
            _dynamicDoc.CorrectionType = (int)line.Type;
            _dynamicDoc.CorrectionBaseDate = line.DocDate;
            _dynamicDoc.CorrectionBaseNumber = line.DocNumber;
            _dynamicDoc.CorrectionBaseName = line.Description;
            _dynamicDoc.Amount = line.Amount;

            _dynamicDoc.CheckStrings.Add(new
            {
                PrintText = new { Text = line.Description, FontType = 0 }
            }); 
        }

        /// <summary>
        /// Each payment type sets one field, so a second line of the same type overwrites the first
        /// instead of adding to it, and any type not listed here is ignored.
        /// </summary>
        public override void PaymentLine(PaymentDocumentLine line)
        {
            switch (line.Type)
            {
                case PaymentType.Cash:
                    _dynamicDoc.Cash = line.Amount;
                    break;
                case PaymentType.Card:
                    _dynamicDoc.ElectronicPayment = line.Amount;
                    break;
                case PaymentType.Prepaid:
                    _dynamicDoc.AdvancePayment = line.Amount;
                    break;
                case PaymentType.Credit:
                    _dynamicDoc.Credit = line.Amount;
                    break;
            }
        }

        /// <summary>
        /// Regular gets font 3 and the double styles share font 1; other styles fall back
        /// to 3.
        /// </summary>
        private int GetFont(FontStyle style)
        {
            switch (style)
            {
                case FontStyle.Regular:
                    return 3;
                case FontStyle.DoubleHeight:
                case FontStyle.DoubleWidth:
                case FontStyle.DoubleAll:
                    return 1;
                default:
                    return 3;
            }
        }

        /// <summary>
        /// Returns true when a listed unit with the configured number, or any unit if that number
        /// is 0, has its fiscal flag set; an empty list gives false.
        /// </summary>
        public bool IsFiscalized()
        {
            var rezult = ExecuteCommand(new { Command = "List", NumDevice = 0, IdCommand = Guid.NewGuid().ToString() }, new { ListUnit = new[] { new { NumDevice = 0, FN_IsFiscal = false } } });
            return rezult.ListUnit.Any(d => (d.NumDevice == _deviceNum || _deviceNum == 0) && d.FN_IsFiscal);
        }

        /// <summary>
        /// Images are not sent to the server.
        /// </summary>
        public override void PrintImage(byte[] image, Align align)
        {
        }
    }
}

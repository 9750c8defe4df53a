/*
 * Drives a card payment terminal through the WebCheck.ClassCardserv COM object. Pay, Refund and
 * CancelTransaction each build an InputParameters/Parameters XML request and pass it to Cardserv.
 * CheckResult then reads the service's StatusBarXML reply and throws on failure, and GetPrintLines
 * turns the reply's attributes into receipt lines. Protocol type, destination and merchant id come
 * from the device config in the constructor. The COM object and the last invoice number and rrn
 * live in static fields, so all instances share them, and a cancel works only after a Pay or
 * Refund has stored them. CloseDay and CommitTransaction make no service call.
 */
namespace WebCheck
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using Prisanix;
    using Prisanix.Core;
    using Prisanix.Devices;
    using Prisanix.Devices.PinPad;

    [DeviceDriver(Name = "Пин-пад WebCheck", Identifier = "WebCheckPinPad", Type = DeviceType.PinPad, ConfigFormName = "WebCheckPinPadForm")]
    public class WebCheckPinPadDriver : PinPadDevice
    {
        /// <summary>
        /// Static and reassigned by every constructor, so all instances use the COM object created
        /// last.
        /// </summary>
        private static dynamic _driver;
        /// <summary>
        /// Defaults used when the matching config flags are off.
        /// </summary>
        private readonly string _protocol = "privat";
        private readonly string _dest = "demo";
        private readonly int _merchantid = 0;
        /// <summary>
        /// Static, so it is shared by every driver instance. Pay and Refund overwrite it with the
        /// last invoice number, and CancelTransaction voids only that one operation, and only
        /// when given its rrn.
        /// </summary>
        private static string _lastInvoiceNumber;
        private static string _lastRrn;

        public WebCheckPinPadDriver(DeviceConfig deviceConfig)
        {
            // Later checks win: with both PrivatOld and BPos set the protocol is bpos, and with
            // both UseCom and UseIP set the destination is the IP string. With only UseCom and Com
            // 3, dest becomes "com3".
            _merchantid = deviceConfig.GetParam<int>("MerchantId");
            if (deviceConfig.GetParam<bool>("PrivatOld"))
            {
                _protocol = "privatold";
            }
            if (deviceConfig.GetParam<bool>("BPos"))
            {
                _protocol = "bpos";
            }
            if (deviceConfig.GetParam<bool>("UseCom"))
            {
                _dest = "com" + deviceConfig.GetParam<int>("Com").ToString();
            }
            if (deviceConfig.GetParam<bool>("UseIP"))
            {
                _dest = deviceConfig.GetParam<string>("IP");
            }
            // Construction throws if the COM class is not registered or cannot be created.
            _driver = GetComObject();

        }

        /// <summary>
        /// The status XML is read whatever the call returned, because the successful reply's data
        /// (rrn, invoicenumber and so on) is taken from it.
        /// </summary>
        private XElement CheckResult(bool result)
        {
            string xml = _driver.StatusBarXML();
            var document = XElement.Parse(xml);
            if (!result)
            {
                // Single throws if the status holds no Parameters element or more than one.
                XElement parameters = document.Descendants("Parameters").Single();
                if (parameters.Attribute("Err") != null)
                {
                    string error = parameters.Attribute("Err").Value;
                    if (error != "0")
                    {
                        string errorhelp = parameters.Attribute("ErrHelp").Value;
                        throw new ApplicationException(errorhelp);
                    }
                }

                if (parameters.Attribute("error") != null)
                {
                    string error = parameters.Attribute("error").Value;
                    if (error != "false")
                    {
                        string errorhelp = parameters.Attribute("errordescription").Value;
                        throw new ApplicationException(errorhelp);
                    }
                }

                // Reached when neither error attribute reports a fault, so the raw status XML
                // becomes the message.
                throw new ApplicationException(xml);
            }

            // On success the whole status document is returned; each caller then takes its single
            // Parameters element.
            return document;
        }

        private object GetComObject()
        {
            // A null type means the ProgID is not registered on this machine.
            var type = Type.GetTypeFromProgID("WebCheck.ClassCardserv");
            if (type != null)
            {
                try
                {
                    var instance = Activator.CreateInstance(type);
                    return instance;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    throw new ApplicationException("Ошибка при создании WebCheck.ClassCardserv.");
                }
            }

            throw new ApplicationException("Не найден WebCheck.ClassCardserv");
        }

        /// <summary>
        /// No service call; the result carries empty print lines and the current time.
        /// </summary>
        public override OperationResult CloseDay()
        {
            return new OperationResult()
            {
                PrintLines = "",
                TransactionDate = DateTime.Now
            };
        }

        /// <summary>
        /// Amount and rrn are ignored and no service call is made; PrintLines is null here, unlike
        /// CloseDay's empty string.
        /// </summary>
        public override OperationResult CommitTransaction(decimal amount, string rrn)
        {
            return new OperationResult()
            {
                PrintLines = null,
                TransactionDate = DateTime.Now
            };
        }

        /// <summary>
        /// Lines come out in a fixed order (acquirer, terminal, operation, pan, approval code,
        /// payment system, rrn), each ending in a newline.
        /// </summary>
        private string GetPrintLines(XElement parameters, string operation)
        {
            StringBuilder sb = new StringBuilder();
            // rrn is required: if the attribute is missing, Value on null throws. The other
            // attributes fall back to empty lines, so there are always seven lines.
            string rrn = parameters.Attribute("rrn").Value;
            string bankacquirer = parameters.Attribute("bankacquirer")?.Value ?? "";
            string terminalid = parameters.Attribute("terminalid")?.Value ?? "";
            string pan = parameters.Attribute("pan")?.Value ?? "";
            string paymentsystem = parameters.Attribute("paymentsystem")?.Value ?? "";
            string approvalcode = parameters.Attribute("approvalcode")?.Value ?? "";
            sb.AppendLine(bankacquirer);
            sb.AppendLine(terminalid);
            sb.AppendLine(operation);
            sb.AppendLine(pan);
            sb.AppendLine(approvalcode);
            sb.AppendLine(paymentsystem);
            sb.AppendLine(rrn);
            return sb.ToString();
        }

        public override OperationResult CancelTransaction(decimal amount, string rrn)
        {
            // Without a matching earlier Pay or Refund in this process, the service is not called
            // and an exception is thrown. An empty rrn from the terminal can't be matched, as the
            // callers then keep their own value.
            if (_lastInvoiceNumber == null || !string.IsNullOrEmpty(_lastRrn) && _lastRrn != rrn)
            {
                throw new ApplicationException("Операция для отмены не найдена.");
            }
            // The void targets the stored invoice number; the amount argument is not sent.
            XElement inputParameters = new XElement("InputParameters",
                new XElement("Parameters",
                    new XAttribute("type", _protocol),
                    new XAttribute("dest", _dest),
                    new XAttribute("method", "withdrawal"),
                    new XAttribute("invoicenumber", _lastInvoiceNumber)));
            XElement result = CheckResult(_driver.Cardserv(inputParameters.ToString()));
            XElement parameters = result.Descendants("Parameters").Single();
            // The caller's rrn is replaced by the one the service returns for the void.
            rrn = parameters.Attribute("rrn").Value;
            string printLines = GetPrintLines(parameters, "Відміна");
            // Cleared only after a successful reply, so a failed cancel can be retried, while a
            // second cancel after success throws.
            _lastInvoiceNumber = null;
            _lastRrn = null;
            return new OperationResult()
            {
                PrintLines = printLines,
                RRN = rrn,
                TransactionDate = DateTime.Now
            };
        }

        public override OperationResult Pay(decimal amount)
        {
            XElement inputParameters = new XElement("InputParameters",
                new XElement("Parameters",
                    new XAttribute("type", _protocol),
                    new XAttribute("dest", _dest),
                    new XAttribute("method", "purchase"),
                    new XAttribute("amount", amount.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("merchantid", _merchantid)));
            XElement result = CheckResult(_driver.Cardserv(inputParameters.ToString()));
            XElement parameters = result.Descendants("Parameters").Single();
            string rrn = parameters.Attribute("rrn").Value;
            // invoicenumber is required in the reply; without it Value on null throws before the
            // rrn is stored.
            _lastInvoiceNumber = parameters.Attribute("invoicenumber").Value;
            _lastRrn = rrn;
            string printLines = GetPrintLines(parameters, "Сплата");
            return new OperationResult()
            {
                PrintLines = printLines,
                RRN = rrn,
                TransactionDate = DateTime.Now
            };
        }

        public override OperationResult Refund(decimal amount, string rrn)
        {
            XElement inputParameters = new XElement("InputParameters",
                new XElement("Parameters",
                new XAttribute("type", _protocol),
                new XAttribute("dest", _dest),
                new XAttribute("method", "refund"),
                new XAttribute("amount", amount.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("merchantid", _merchantid),
                new XAttribute("rrn", rrn)));
            XElement result = CheckResult(_driver.Cardserv(inputParameters.ToString()));
            XElement parameters = result.Descendants("Parameters").Single();
            rrn = parameters.Attribute("rrn").Value;
            // Overwriting with the refund's values means a later cancel voids this refund, not the
            // earlier purchase.
            _lastInvoiceNumber = parameters.Attribute("invoicenumber").Value;
            _lastRrn = rrn;
            string printLines = GetPrintLines(parameters, "Повернення");
            return new OperationResult()
            {
                PrintLines = printLines,
                RRN = rrn,
                TransactionDate = DateTime.Now
            };
        }
        /// <summary>
        /// Nothing is released here; the static COM object stays alive for other instances.
        /// </summary>
        protected override void Disposing()
        {
        }
    }
}

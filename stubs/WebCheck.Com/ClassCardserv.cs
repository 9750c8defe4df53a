// Stand-in for the WebCheck card terminal COM object (ProgID WebCheck.ClassCardserv). Cardserv
// takes the operation as XML (<Parameters method=purchase|refund|withdrawal amount=..>) and leaves
// its answer in StatusBarXML, with an rrn and an invoice number for each approved operation.
// Only the members that the pin pad driver calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace WebCheckCom
{
    /// <summary>
    /// Handles each XML request under a static lock. Purchase and refund need a positive amount,
    /// and refund also needs an rrn; withdrawal cancels a stored purchase by its invoice number.
    /// Every success takes the next six-digit invoice from a process-wide counter and fills a fixed
    /// card answer, while any failure replaces the status with an error description.
    /// </summary>
    public class ClassCardserv
    {
        private static readonly object Sync = new object();
        private static int _invoice;
        private static readonly Dictionary<string, decimal> _invoices = new Dictionary<string, decimal>();

        private XElement _status = Answer(false, "");

        private static XElement Answer(bool error, string description, params XAttribute[] attributes)
        {
            return new XElement("OutputParameters",
                new XElement("Parameters", new XAttribute("error", error ? "true" : "false"),
                    new XAttribute("errordescription", description), attributes));
        }

        public string StatusBarXML() => _status.ToString();

        public bool Cardserv(string xml)
        {
            lock (Sync)
            {
                var p = XElement.Parse(xml).Descendants("Parameters").First();
                var method = (string)p.Attribute("method");
                decimal amount;
                switch (method)
                {
                    case "purchase":
                    case "refund":
                        if (!decimal.TryParse((string)p.Attribute("amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
                            return Fail("Невірна сума");
                        if (method == "refund" && string.IsNullOrEmpty((string)p.Attribute("rrn")))
                            return Fail("Не вказано RRN");
                        break;
                    case "withdrawal":
                        if (!_invoices.TryGetValue((string)p.Attribute("invoicenumber") ?? "", out amount))
                            return Fail("Чек не знайдено");
                        _invoices.Remove((string)p.Attribute("invoicenumber"));
                        break;
                    default:
                        return Fail("Невідома операція");
                }
                var invoice = (++_invoice).ToString("D6");
                if (method == "purchase") _invoices[invoice] = amount;
                _status = Answer(false, "",
                    new XAttribute("rrn", "RRN" + invoice),
                    new XAttribute("invoicenumber", invoice),
                    new XAttribute("bankacquirer", "Stand-in bank"),
                    new XAttribute("terminalid", (string)p.Attribute("dest") ?? ""),
                    new XAttribute("pan", "XXXXXXXXXXXX1234"),
                    new XAttribute("paymentsystem", "VISA"),
                    new XAttribute("approvalcode", invoice),
                    new XAttribute("amount", amount.ToString(CultureInfo.InvariantCulture)));
                return true;
            }
        }

        private bool Fail(string description)
        {
            _status = Answer(true, description);
            return false;
        }
    }
}

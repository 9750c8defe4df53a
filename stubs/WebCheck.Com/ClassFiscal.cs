// Stand-in for the WebCheck software cash register COM object (ProgID WebCheck.ClassFiscal). It
// takes and answers XML as the fiscal driver sends it: each call returns true or false and leaves
// its answer in StatusBarXML (<Parameters Err=.. ErrHelp=.. />). The register keeps its shift,
// cash and receipt numbers across instances and records every fiscal document in Journal. Only
// the members that the driver calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace WebCheckCom
{
    public class ClassFiscal
    {
        private static readonly object Sync = new object();
        private static string _fn;
        private static DateTime? _shiftStart;
        private static decimal _cash;
        private static int _checkId;

        /// <summary>Fiscal documents registered so far.</summary>
        public static readonly List<string> Journal = new List<string>();

        private XElement _status = Answer(0, "");

        private static XElement Answer(int err, string help, params XAttribute[] attributes)
        {
            return new XElement("OutputParameters",
                new XElement("Parameters", new XAttribute("Err", err), new XAttribute("ErrHelp", help), attributes));
        }

        private bool Done(XElement status)
        {
            _status = status;
            return status.Element("Parameters").Attribute("Err").Value == "0";
        }

        private static XElement Input(string xml) => XElement.Parse(xml).Descendants("Parameters").First();

        private bool CheckFn(XElement parameters, Func<bool> action)
        {
            if (_fn == null || (string)parameters.Attribute("FN") != _fn)
                return Done(Answer(2, "Невідомий фіскальний номер ПРРО"));
            return action();
        }

        public string StatusBarXML() => _status.ToString();

        public bool Initialization(string xml)
        {
            lock (Sync)
            {
                var fn = (string)Input(xml).Attribute("FN");
                if (string.IsNullOrEmpty(fn)) return Done(Answer(1, "Не задано фіскальний номер ПРРО"));
                _fn = fn;
                return Done(Answer(0, ""));
            }
        }

        public bool GetCurrentStatus(string xml)
        {
            lock (Sync)
            {
                var p = Input(xml);
                return CheckFn(p, () => Done(Answer(0, "",
                    new XAttribute("FN", _fn),
                    new XAttribute("FiscalMode", 1),
                    new XAttribute("Offline", 0),
                    new XAttribute("ShiftStart", _shiftStart?.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) ?? "Зміну не відкрито"))));
            }
        }

        public bool OpenShift(string xml)
        {
            lock (Sync)
            {
                var p = Input(xml);
                return CheckFn(p, () =>
                {
                    if (_shiftStart != null) return Done(Answer(3, "Зміну вже відкрито"));
                    _shiftStart = DateTime.Now;
                    Journal.Add($"ВІДКРИТТЯ ЗМІНИ {p.Attribute("OperatorID")?.Value}");
                    return Done(Answer(0, ""));
                });
            }
        }

        public bool FiscalReceipt(string xml)
        {
            lock (Sync)
            {
                var check = XElement.Parse(xml);
                return CheckFn(check, () =>
                {
                    if (_shiftStart == null) return Done(Answer(4, "Зміну не відкрито"));
                    var total = check.Descendants("Good").Sum(g => decimal.Parse(g.Attribute("Sum").Value, CultureInfo.InvariantCulture));
                    var paid = check.Descendants("Payment").Sum(p => decimal.Parse(p.Attribute("Sum").Value, CultureInfo.InvariantCulture));
                    if (paid < total) return Done(Answer(5, "Сума оплат менша за суму чека"));
                    var refund = (string)check.Attribute("OperationType") == "1";
                    var cash = check.Descendants("Payment").Where(p => p.Attribute("ID").Value == "1")
                        .Sum(p => decimal.Parse(p.Attribute("Sum").Value, CultureInfo.InvariantCulture)) - (paid - total);
                    _cash += refund ? -cash : cash;
                    _checkId++;
                    Journal.Add($"{(refund ? "ПОВЕРНЕННЯ" : "ПРОДАЖ")} {_checkId} {total:0.00} " +
                                string.Join("; ", check.Descendants("Good").Select(g => g.Attribute("Name")?.Value)));
                    return Done(Answer(0, "", new XAttribute("CheckID", _checkId)));
                });
            }
        }

        public bool CashInOut(string xml)
        {
            lock (Sync)
            {
                var p = Input(xml);
                return CheckFn(p, () =>
                {
                    var sumIn = decimal.Parse((string)p.Attribute("SumIn") ?? "0", CultureInfo.InvariantCulture);
                    var sumOut = decimal.Parse((string)p.Attribute("SumOut") ?? "0", CultureInfo.InvariantCulture);
                    if (_cash + sumIn - sumOut < 0) return Done(Answer(6, "Недостатньо готівки"));
                    _cash += sumIn - sumOut;
                    Journal.Add(sumIn > 0 ? $"СЛУЖБОВЕ ВНЕСЕННЯ {sumIn:0.00}" : $"СЛУЖБОВА ВИДАЧА {sumOut:0.00}");
                    return Done(Answer(0, ""));
                });
            }
        }

        public bool ReportX(string xml) => Report(xml, false);

        public bool ReportZ(string xml) => Report(xml, true);

        private bool Report(string xml, bool close)
        {
            lock (Sync)
            {
                var p = Input(xml);
                return CheckFn(p, () =>
                {
                    if (_shiftStart == null) return Done(Answer(4, "Зміну не відкрито"));
                    Journal.Add($"{(close ? "Z-ЗВІТ" : "X-ЗВІТ")} готівка {_cash:0.00}");
                    if (close) _shiftStart = null;
                    return Done(Answer(0, ""));
                });
            }
        }
    }
}

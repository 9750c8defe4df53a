// Stand-in for the KKMServer local HTTP service with a fiscal register and a pin pad behind it
// (POST /Execute/sync, Basic auth, JSON commands), as the KKMServer and UnitServer drivers call it.
// It listens on 127.0.0.1 only, keeps the register's shift, receipt counter and card payments, and
// answers each command from what was sent. Journal holds the text of each printed document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace KKMServerPeer
{
    /// <summary>
    /// Picks a free loopback port by briefly opening a TcpListener on port 0, then serves requests
    /// one at a time on a background thread until Dispose closes the listener. Under a lock, a
    /// request whose Authorization header differs from the expected one gets 401; otherwise the
    /// body is parsed and Execute dispatches on its Command, turning any error text into Status 2.
    /// The shift flag, session and receipt counters, and the card payments are shared by all
    /// commands. Card payments are keyed by a generated RRN and reduced or removed by later card
    /// commands. Slip lines pile up until Settlement reports and clears them.
    /// </summary>
    public class KkmServerPeer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _authorization;
        private readonly Dictionary<string, decimal> _payments = new Dictionary<string, decimal>();
        private readonly List<string> _settlement = new List<string>();
        private readonly Dictionary<string, JObject> _results = new Dictionary<string, JObject>();
        private int _checkNumber;
        private int _sessionNumber;
        private int _rrn = 100000;

        public int Port { get; }
        public int NumDevice { get; set; } = 1;
        public string Inn { get; set; } = "7700000000";
        public int LineLength { get; set; } = 48;
        public bool ShiftOpen { get; set; }

        /// <summary>When set, a receipt is answered as still running (status 1); GetRezult then gives its result in Rezult.</summary>
        public bool Pending { get; set; }

        /// <summary>Documents printed by the register, one text per document.</summary>
        public List<string> Journal { get; } = new List<string>();

        /// <summary>Command names in the order they came.</summary>
        public List<string> Commands { get; } = new List<string>();

        public KkmServerPeer(string user, string password)
        {
            _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string reply;
                lock (this)
                {
                    if (context.Request.Headers["Authorization"] != _authorization)
                    {
                        context.Response.StatusCode = 401;
                        context.Response.Close();
                        continue;
                    }
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    reply = Execute(JObject.Parse(body)).ToString();
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Execute(JObject command)
        {
            var name = (string)command["Command"];
            Commands.Add(name);
            var answer = new JObject { ["Command"] = name, ["IdCommand"] = command["IdCommand"], ["Status"] = 0, ["Error"] = "" };
            string error = null;
            switch (name)
            {
                case "GetDataKKT":
                    answer["LineLength"] = LineLength;
                    break;
                case "List":
                    answer["ListUnit"] = new JArray(new JObject { ["NumDevice"] = NumDevice, ["NameDevice"] = "ККТ (заглушка)", ["Firmware_Version"] = "1.0", ["FN_IsFiscal"] = true, ["INN"] = Inn });
                    break;
                case "GetRezult":
                    if (_results.TryGetValue((string)command["IdCommand"], out var result))
                        answer["Rezult"] = result;
                    break;
                case "OpenShift":
                    if (ShiftOpen) { error = "Смена уже открыта"; break; }
                    ShiftOpen = true;
                    _sessionNumber++;
                    Journal.Add($"ОТКРЫТИЕ СМЕНЫ {_sessionNumber} {(string)command["CashierName"] ?? (string)command["InfoUserOfd"]}".TrimEnd());
                    break;
                case "XReport":
                    if (!ShiftOpen) { error = "Смена не открыта"; break; }
                    Journal.Add($"X-ОТЧЕТ СМЕНА {_sessionNumber}");
                    break;
                case "CloseShift":
                case "ZReport":
                    if (!ShiftOpen) { error = "Смена не открыта"; break; }
                    ShiftOpen = false;
                    Journal.Add($"Z-ОТЧЕТ СМЕНА {_sessionNumber}");
                    break;
                case "RegisterCheck":
                    error = RegisterCheck(command, answer);
                    break;
                case "PayByPaymentCard":
                case "AuthorisationByPaymentCard":
                    var amount = (decimal)command["Amount"];
                    if (amount <= 0) { error = "Неверная сумма операции"; break; }
                    var rrn = (++_rrn).ToString(CultureInfo.InvariantCulture);
                    _payments[rrn] = amount;
                    answer["UniversalID"] = rrn;
                    answer["Slip"] = Slip("ОПЛАТА", amount, rrn);
                    break;
                case "AuthConfirmationByPaymentCard":
                case "CancelPaymentByPaymentCard":
                case "CancelAuthorisationByPaymentCard":
                case "ReturnPaymentByPaymentCard":
                    error = CardOperation(name, command, answer);
                    break;
                case "Settlement":
                    answer["Slip"] = "СВЕРКА ИТОГОВ\n" + string.Join("\n", _settlement) + $"\nОПЕРАЦИЙ: {_settlement.Count}";
                    _settlement.Clear();
                    break;
                default:
                    error = "Неизвестная команда " + name;
                    break;
            }
            if (error != null)
            {
                answer["Status"] = 2;
                answer["Error"] = error;
            }
            else if (Pending && name == "RegisterCheck")
            {
                _results[(string)command["IdCommand"]] = answer;
                return new JObject { ["Command"] = name, ["IdCommand"] = command["IdCommand"], ["Status"] = 1, ["Error"] = "" };
            }
            return answer;
        }

        private string RegisterCheck(JObject command, JObject answer)
        {
            var fiscal = (bool?)command["IsFiscalCheck"] ?? true;
            if (fiscal && !ShiftOpen)
                return "Смена не открыта";
            var text = new StringBuilder();
            decimal total = 0;
            foreach (var line in command["CheckStrings"] ?? new JArray())
            {
                var item = line["Register"] ?? line["Registration"];
                if (item != null)
                {
                    var amount = (decimal)item["Amount"];
                    total += amount;
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.###} x {2:0.00} = {3:0.00}", (string)item["Text"] ?? (string)item["Name"], (decimal)item["Quantity"], (decimal)item["Price"], amount));
                }
                else if (line["PrintText"] != null)
                    text.AppendLine((string)line["PrintText"]["Text"]);
                else if (line["BarCode"] != null || line["PrintBarcode"] != null)
                    text.AppendLine("[ШК " + (string)(line["BarCode"] ?? line["PrintBarcode"])["Barcode"] + "]");
            }
            var paid = new[] { "Cash", "ElectronicPayment", "AdvancePayment", "Credit" }.Sum(p => (decimal?)command[p] ?? 0m);
            if (fiscal)
            {
                if (paid < total)
                    return "Сумма оплаты меньше суммы чека";
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "ИТОГ {0:0.00}", total));
                foreach (var p in new[] { "Cash", "ElectronicPayment" })
                    if (command[p] != null)
                        text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00}", p == "Cash" ? "НАЛИЧНЫМИ" : "ЭЛЕКТРОННЫМИ", (decimal)command[p]));
                answer["CheckNumber"] = ++_checkNumber;
                answer["SessionNumber"] = _sessionNumber;
            }
            answer["LineLength"] = LineLength;
            Journal.Add(((int?)command["TypeCheck"] == 1 ? "ВОЗВРАТ ПРИХОДА\n" : "") + text.ToString().TrimEnd());
            return null;
        }

        private string CardOperation(string name, JObject command, JObject answer)
        {
            var rrn = (string)command["UniversalID"];
            var amount = (decimal)command["Amount"];
            if (rrn == null || !_payments.TryGetValue(rrn, out var left))
                return "Операция " + rrn + " не найдена";
            if (amount <= 0 || amount > left)
                return "Сумма больше суммы операции";
            switch (name)
            {
                case "ReturnPaymentByPaymentCard":
                    _payments[rrn] = left - amount;
                    var refund = (++_rrn).ToString(CultureInfo.InvariantCulture);
                    answer["UniversalID"] = refund;
                    answer["Slip"] = Slip("ВОЗВРАТ", amount, refund) + "\nИСХ. RRN " + rrn;
                    break;
                case "AuthConfirmationByPaymentCard":
                    answer["UniversalID"] = rrn;
                    answer["Slip"] = Slip("ПОДТВЕРЖДЕНИЕ", amount, rrn);
                    break;
                default:
                    _payments.Remove(rrn);
                    answer["UniversalID"] = rrn;
                    answer["Slip"] = Slip("ОТМЕНА", amount, rrn);
                    break;
            }
            return null;
        }

        private string Slip(string operation, decimal amount, string rrn)
        {
            var line = string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00} RRN {2}", operation, amount, rrn);
            _settlement.Add(line);
            return line;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

// Stand-in for the local ECR manager HTTP service with a fiscal register behind it
// (POST /api.json, JSON commands with a session key), as the MercuryInecrman driver calls it.
// It listens on 127.0.0.1 only, keeps sessions, the shift, the open receipt and the document
// counter, and answers each command from what was sent (amounts in kopecks, quantities in
// 1/10000). Journal holds the text of each printed document.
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

namespace MercuryPeer
{
    public class MercuryPeer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly List<string> _check = new List<string>();
        private bool _checkOpen;
        private long _checkTotal;
        private int _checkType;
        private int _shiftNumber;
        private int _documentNumber;

        public int Port { get; }
        public bool ShiftOpen { get; set; }
        public int LineLength { get; set; } = 48;
        public int TaxSystem { get; set; } = 1;

        /// <summary>Documents printed by the register, one text per document.</summary>
        public List<string> Journal { get; } = new List<string>();

        /// <summary>Port names that sessions were opened on.</summary>
        public List<string> SessionPorts { get; } = new List<string>();

        public MercuryPeer()
        {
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
                if (context.Request.Url.AbsolutePath != "/api.json")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string reply;
                lock (this)
                    reply = Execute(JObject.Parse(body)).ToString();
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static JObject Fail(int code, string description) => new JObject { ["result"] = code, ["description"] = description };

        private JObject Execute(JObject command)
        {
            var name = (string)command["command"];
            var key = (string)command["sessionKey"];
            var answer = new JObject { ["result"] = 0, ["description"] = "", ["protocolVer"] = "1.0" };
            if (name == "OpenSession")
            {
                key = Guid.NewGuid().ToString("N");
                _sessions.Add(key);
                SessionPorts.Add((string)command["portName"]);
                answer["sessionKey"] = key;
                return answer;
            }
            if (name == "GetDriverInfo")
            {
                answer["driverVer"] = "1.0";
                return answer;
            }
            if (key == null || !_sessions.Contains(key))
                return Fail(1, "Сессия не найдена");
            switch (name)
            {
                case "CloseSession":
                    _sessions.Remove(key);
                    break;
                case "GetCommonInfo":
                    answer["model"] = "ККТ (заглушка)";
                    answer["kktNum"] = "0001";
                    answer["fnNum"] = "9999000000000001";
                    answer["cpl"] = new JArray(LineLength, LineLength + 16);
                    break;
                case "GetRegistrationInfo":
                    answer["isRegistered"] = true;
                    answer["registrationInfo"] = new JObject { ["taxSystem"] = new JArray(TaxSystem) };
                    break;
                case "GetStatus":
                    answer["paperPresence"] = true;
                    answer["shiftInfo"] = new JObject { ["isOpen"] = ShiftOpen, ["is24Expired"] = false, ["num"] = _shiftNumber };
                    answer["checkInfo"] = new JObject { ["isOpen"] = _checkOpen };
                    answer["fnInfo"] = new JObject { ["status"] = 1 };
                    break;
                case "OpenShift":
                    if (ShiftOpen) return Fail(4, "Смена уже открыта");
                    ShiftOpen = true;
                    _shiftNumber++;
                    Journal.Add($"ОТКРЫТИЕ СМЕНЫ {_shiftNumber} {command["cashierInfo"]?["cashierName"]}".TrimEnd());
                    break;
                case "CloseShift":
                    if (!ShiftOpen) return Fail(5, "Смена закрыта");
                    ShiftOpen = false;
                    Journal.Add($"Z-ОТЧЕТ СМЕНА {_shiftNumber}");
                    break;
                case "PrintReport":
                    Journal.Add($"X-ОТЧЕТ СМЕНА {_shiftNumber}");
                    break;
                case "OpenCheck":
                    if (!ShiftOpen) return Fail(5, "Смена закрыта");
                    if (_checkOpen) return Fail(6, "Чек уже открыт");
                    _checkOpen = true;
                    _checkType = (int)command["checkType"];
                    _checkTotal = 0;
                    _check.Clear();
                    break;
                case "AddGoods":
                    if (!_checkOpen) return Fail(7, "Чек не открыт");
                    var qty = (long)command["qty"];
                    var price = (long)command["price"];
                    var sum = (long)Math.Round(qty * price / 10000m, MidpointRounding.AwayFromZero);
                    _checkTotal += sum;
                    _check.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.###} x {2:0.00} = {3:0.00}", command["productName"], qty / 10000m, price / 100m, sum / 100m));
                    break;
                case "CloseCheck":
                    if (!_checkOpen) return Fail(7, "Чек не открыт");
                    var payment = command["payment"];
                    var paid = new[] { "cash", "ecash", "prepayment", "credit", "consideration" }.Sum(p => (long?)payment?[p] ?? 0);
                    if (paid < _checkTotal) return Fail(8, "Сумма оплаты меньше суммы чека");
                    _checkOpen = false;
                    _documentNumber++;
                    Journal.Add((_checkType == 1 ? "ВОЗВРАТ ПРИХОДА\n" : "") + string.Join("\n", _check) + string.Format(CultureInfo.InvariantCulture, "\nИТОГ {0:0.00}", _checkTotal / 100m));
                    answer["shiftNum"] = _shiftNumber;
                    answer["checkNum"] = _documentNumber;
                    answer["fiscalDocNum"] = _documentNumber;
                    break;
                case "BringMoney":
                case "WithdrawMoney":
                    if (!ShiftOpen) return Fail(5, "Смена закрыта");
                    Journal.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00}", name == "BringMoney" ? "ВНЕСЕНИЕ" : "ВЫПЛАТА", (long)command["cash"] / 100m));
                    break;
                case "PrintText":
                    _check.Add(((string)command["text"]).TrimEnd('\n'));
                    if ((bool?)command["forcePrint"] == true)
                    {
                        Journal.Add(string.Join("\n", _check));
                        _check.Clear();
                    }
                    break;
                case "OpenBox":
                case "ReportStatusOfSettlements":
                    break;
                default:
                    return Fail(2, "Неизвестная команда " + name);
            }
            return answer;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

// Stand-in for the bank's card terminal COM server (ProgID SBRFSRV.Server). Parameters are set
// with SParam, an operation runs with NFun and its results are read with GParamString, as the pin
// pad driver does. The terminal keeps its operations of the day across instances and prints them
// on closing the day. Only the members that the driver calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SBRFSRV
{
    /// <summary>
    /// Simulates the terminal in memory. SParam fills the input parameters, and NFun runs an
    /// operation under a shared lock, writing the results that GParamString reads. Static state
    /// keeps the RRN counter, the purchase amounts that can still be cancelled, and the day's
    /// operation lines. Closing the day prints those lines and clears them, while the X report
    /// prints them without clearing.
    /// </summary>
    public class Server
    {
        private const int Purchase = 4000;
        private const int Refund = 4002;
        private const int CloseDay = 6000;
        private const int CommitTransaction = 6001;
        private const int XReport = 6002;
        private const int BeginTransaction = 6003;
        private const int CancelTransaction = 6004;
        private const int PinpadReady = 13;

        private const int ErrorNoAmount = 4335;
        private const int ErrorNothingToPrint = 4309;
        private const int ErrorUnknownOperation = 4301;

        private static readonly object Sync = new object();
        private static int _rrnCounter = 100000;
        private static readonly List<string> _dayOperations = new List<string>();
        private static readonly Dictionary<string, decimal> _payments = new Dictionary<string, decimal>();

        private readonly Dictionary<string, string> _in = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _out = new Dictionary<string, string>();

        public void Clear()
        {
            _in.Clear();
            _out.Clear();
        }

        public void SParam(string name, object value)
        {
            _in[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public string GParamString(string name)
        {
            return _out.TryGetValue(name, out var value) ? value : string.Empty;
        }

        public int NFun(int function)
        {
            lock (Sync)
            {
                switch (function)
                {
                    case Purchase:
                    case Refund:
                        return Operation(function == Purchase);
                    case CloseDay:
                    case XReport:
                        if (_dayOperations.Count == 0 && function == CloseDay)
                            return ErrorNothingToPrint;
                        var report = new StringBuilder(function == CloseDay ? "СВЕРКА ИТОГОВ" : "КОНТРОЛЬНАЯ ЛЕНТА").AppendLine();
                        foreach (var operation in _dayOperations) report.AppendLine(operation);
                        _out["Cheque"] = report.ToString();
                        if (function == CloseDay) _dayOperations.Clear();
                        return 0;
                    case BeginTransaction:
                    case PinpadReady:
                        return 0;
                    case CommitTransaction:
                    case CancelTransaction:
                        if (function == CancelTransaction && _out.TryGetValue("RRN", out var rrn) && _payments.TryGetValue(rrn, out var amount))
                        {
                            _payments.Remove(rrn);
                            _dayOperations.Add($"ОТМЕНА {amount:0.00} RRN {rrn}");
                        }
                        return 0;
                    default:
                        return ErrorUnknownOperation;
                }
            }
        }

        private int Operation(bool purchase)
        {
            if (!_in.TryGetValue("Amount", out var kopecks) || !int.TryParse(kopecks, out var value) || value <= 0)
                return ErrorNoAmount;
            var amount = value / 100m;
            var rrn = (++_rrnCounter).ToString("D12");
            var now = DateTime.Now;
            var title = purchase ? "ОПЛАТА" : "ВОЗВРАТ";
            _out["RRN"] = rrn;
            _out["TrxDate"] = now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            _out["TrxTime"] = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            _out["AuthCode"] = (rrn.GetHashCode() & 0xFFFFF).ToString("D6");
            _out["CardName"] = "VISA";
            _out["TermNum"] = "00000001";
            _out["ClientCard"] = "************1234";
            _out["ClientExpiryDate"] = "12/30";
            _out["Cheque"] = $"{title}\r\nСумма: {amount:0.00} руб\r\nRRN: {rrn}" +
                             (!purchase && _in.TryGetValue("RRN", out var original) ? $"\r\nисх. RRN: {original}" : "") +
                             "\r\nОДОБРЕНО";
            if (purchase) _payments[rrn] = amount;
            _dayOperations.Add($"{title} {amount:0.00} RRN {rrn}");
            return 0;
        }
    }
}

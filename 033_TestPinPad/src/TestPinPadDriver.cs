/*
 * Simulates a pin-pad without any device. Each operation appends a timestamped line to a text log
 * next to the driver assembly, then returns a fixed result stamped with the current time. Pay
 * makes a new GUID to use as the RRN, while Refund passes the caller's RRN back. Both abort when
 * the amount is exactly 999.
 */
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using System;
using System.IO;

namespace TestPinPad
{
    [DeviceDriver(Name = "Пин-пад Тестовый", Identifier = nameof(TestPinPad), Type = DeviceType.PinPad, ConfigFormName = "TestPinPadForm")]
    public class TestPinPadDriver : PinPadDevice
    {
        /// <summary>
        /// The config is ignored and no state is kept, so each call stands alone.
        /// </summary>
        public TestPinPadDriver(DeviceConfig deviceConfig) { }

        private void Log(string text)
        {
            // The path is rebuilt on each call, giving TestPinPadLog.txt in the assembly's folder.
            string logFileName = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), nameof(TestPinPad) + "Log.txt");

            // An empty file is created first so the append below always has a target.
            if (!File.Exists(logFileName))
                File.CreateText(logFileName).Close();

            using (StreamWriter sw = File.AppendText(logFileName))
            {
                sw.WriteLine($"{DateTime.Now} {text}");
            }
        }
        public override OperationResult CancelTransaction(decimal amount, string rrn)
        {
            Log("Cancel transaction");
            return new OperationResult { TransactionDate = DateTime.Now };
        }

        public override OperationResult CloseDay()
        {
            Log("Close day");
            return new OperationResult
            {
                PrintLines = "Close day",
                TransactionDate = DateTime.Now
            };
        }

        public override OperationResult CommitTransaction(decimal amount, string rrn)
        {
            Log($"Commit transaction {amount} {rrn}");
            return new OperationResult { TransactionDate = DateTime.Now };
        }

        /// <summary>
        /// Пин-пад недоступен, если сумма amount = 999
        /// </summary>
        public override OperationResult Pay(decimal amount)
        {
            var rrn = Guid.NewGuid().ToString();
            Log($"Pay {amount} {rrn}");

            // This is a decimal comparison, so 999.00 also matches. The RRN was already logged,
            // even for an aborted payment.
            if (amount == 999)
                return OperationResult.Abort;

            return new OperationResult
            {
                PrintLines = "Pay",
                RRN = rrn,
                TransactionDate = DateTime.Now
            };
        }

        public override OperationResult Refund(decimal amount, string rrn)
        {
            Log($"Refund {amount} {rrn}");

            if (amount == 999)
                return OperationResult.Abort;

            return new OperationResult
            {
                PrintLines = "Refund",
                RRN = rrn,
                TransactionDate = DateTime.Now
            };
        }

        /// <summary>
        /// Nothing to release, because Log opens and closes the file on each call.
        /// </summary>
        protected override void Disposing()
        {
        }
    }
}

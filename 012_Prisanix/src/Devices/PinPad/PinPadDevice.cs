/*
 * Abstract contract for a payment terminal: pay, refund, close the day, and commit or cancel a
 * transaction. Each returns an OperationResult with print text, RRN and transaction date, and
 * Dispose forwards to the subclass's Disposing.
 */
using System;

namespace Prisanix.Devices.PinPad
{
    public class OperationResult
    {
        /// <summary>
        /// Shared instances with no data, distinct objects from any result a device builds.
        /// </summary>
        public static OperationResult Abort = new();
        public static OperationResult Ignore = new();

        public string PrintLines { get; set; }
        public string RRN { get; set; }
        public DateTime TransactionDate { get; set; }
    }

    public abstract class PinPadDevice: IDisposable
    {
        public abstract OperationResult Pay(decimal amount);

        public abstract OperationResult Refund(decimal amount, string rrn);

        public abstract OperationResult CloseDay();

        public abstract OperationResult CommitTransaction(decimal amount, string rrn);

        public abstract OperationResult CancelTransaction(decimal amount, string rrn);

        protected abstract void Disposing();

        public void Dispose()
        {
            Disposing();
        }
    }
}

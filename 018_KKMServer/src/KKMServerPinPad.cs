/*
 * Pin-pad driver that passes card operations to a KKM server through KKMServerExecutor. Each
 * operation builds a dynamic document, sets its Command and parameters, and runs it with an
 * anonymous template that shapes the reply. A non-zero Status becomes a PrisanixException carrying
 * the server's Error text. The slip and UniversalID from the reply are mapped into an
 * OperationResult. The "Transactions" setting chooses between two-stage authorisation commands and
 * direct payment commands.
 */
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using System;

namespace KKMServer
{
    [DeviceDriver(
        Name = "ККМ сервер ПП",
        Identifier = "KKMServerPinPad",
        Type = DeviceType.PinPad,
        ConfigFormName = "KKMServerPinPadForm")]
    public class KKMServerPinPad : PinPadDevice
    {

        /// <summary>
        /// Built once from the device config and shared by every operation; no method replaces it.
        /// </summary>
        private readonly KKMServerExecutor _executor;
        /// <summary>
        /// When true, Pay only authorises and CommitTransaction later confirms; when false, Pay
        /// charges at once and CommitTransaction does nothing.
        /// </summary>
        private readonly bool _transactions = false;

        public KKMServerPinPad(DeviceConfig deviceConfig)
        {
            _executor = new KKMServerExecutor(deviceConfig);
            // Read only here, so a changed setting takes effect only in a new instance.
            _transactions = deviceConfig.GetParam<bool>("Transactions");
        }
        public override OperationResult CancelTransaction(decimal amount, string rrn)
        {
            dynamic document = _executor.CreateDocument();
            // The cancel command mirrors the one Pay used in the same mode. The rrn is sent as
            // UniversalID to name the original operation.
            document.Command = _transactions ? "CancelAuthorisationByPaymentCard" : "CancelPaymentByPaymentCard";
            document.Amount = amount;
            document.UniversalID = rrn;
            // The anonymous object lists the reply fields and their types to read back; a Status
            // of 0 is the only value treated as success.
            var result = _executor.ExecuteCommand(document, new { Error = string.Empty, Slip = string.Empty, UniversalID = string.Empty, Status = 0 });
            if (result.Status != 0)
                throw new PrisanixException(result.Error);
            return new OperationResult
            {
                PrintLines = result.Slip,
                RRN = result.UniversalID,
                TransactionDate = DateTime.Now
            };
        }

        public override OperationResult CloseDay()
        {
            dynamic document = _executor.CreateDocument();
            document.Command = "Settlement";
            // Only Error and Status are read from the settlement reply, so no slip lines are
            // returned.
            var result = _executor.ExecuteCommand(document, new { Error = string.Empty, Status = 0 });
            if (result.Status != 0)
                throw new PrisanixException(result.Error);
            return new OperationResult
            {
                TransactionDate = DateTime.Now
            };
        }

        public override OperationResult CommitTransaction(decimal amount, string rrn)
        {
            // In single-stage mode Pay already charged, so this returns Ignore without contacting
            // the server.
            if (!_transactions)
                return OperationResult.Ignore;
            dynamic document = _executor.CreateDocument();
            document.Command = "AuthConfirmationByPaymentCard";
            document.Amount = amount;
            document.UniversalID = rrn;
            var result = _executor.ExecuteCommand(document, new { Error = string.Empty, Slip = string.Empty, UniversalID = string.Empty, Status = 0 });
            if (result.Status != 0)
                throw new PrisanixException(result.Error);
            return new OperationResult
            {
                PrintLines = result.Slip,
                RRN = result.UniversalID,
                TransactionDate = DateTime.Now
            };
        }

        public override OperationResult Pay(decimal amount)
        {
            dynamic document = _executor.CreateDocument();
            document.Command = _transactions ? "AuthorisationByPaymentCard" : "PayByPaymentCard";
            document.Amount = amount;
            var result = _executor.ExecuteCommand(document, new { Error = string.Empty, Slip = string.Empty, UniversalID = string.Empty, Status = 0 });
            if (result.Status != 0)
                throw new PrisanixException(result.Error);
            return new OperationResult
            {
                PrintLines = result.Slip,
                RRN = result.UniversalID,
                TransactionDate = DateTime.Now
            };
        }

        public override OperationResult Refund(decimal amount, string rrn)
        {
            dynamic document = _executor.CreateDocument();
            // Unlike cancel, refund sends the same command in both modes.
            document.Command = "ReturnPaymentByPaymentCard";
            document.Amount = amount;
            document.UniversalID = rrn;
            var result = _executor.ExecuteCommand(document, new { Error = string.Empty, Slip = string.Empty, UniversalID = string.Empty, Status = 0 });
            if (result.Status != 0)
                throw new PrisanixException(result.Error);
            return new OperationResult
            {
                PrintLines = result.Slip,
                RRN = result.UniversalID,
                TransactionDate = DateTime.Now
            };
        }

        protected override void Disposing()
        {

        }
    }
}

/*
 * Runs a pin-pad operation and copies the device's reply into form parameters. The amount, RRN and
 * operation name are evaluated from metadata, and the request and the reply are both logged. Abort
 * fails the action and Ignore succeeds without writing anything. A null reply also succeeds with
 * no writes.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using Prisanix.Log;
using Prisanix.UI.WinForms.Controls.Forms;
using System;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class ProcessPinPadAction : BaseMetadataAction<ProcessPinPadActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            decimal amount = DataConverter.ToDecimal(adapter.GetValueOrRunExpression(Metadata.Amount));
            string rrn = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.RRN));
            string operationValue = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Operation));
            // Enum.Parse is case-sensitive here and throws on a name that is not a PinPadOperation
            // member.
            PinPadOperation operation = (PinPadOperation)Enum.Parse(typeof(PinPadOperation), operationValue);
            KApp.Context.Log.Write(LogType.Message, "ПинПад", $"Операция на пин-паде {operationValue} RRN {rrn} amount {amount}", null);
            
            var operationResult = DeviceManager.Instance.TryProcessPinPad(operation, amount, rrn, ApplicationBootstrap.OnDeviceErrorRetryCancel);
            // The reply is logged with its print lines, or with an empty string when there are
            // none.
            if (operationResult != null)
                KApp.Context.Log.Write(LogType.Message, "ПинПад", $"Результат операции на пинпаде {operationValue} RRN {operationResult.RRN}", new StringData(operationResult.PrintLines ?? string.Empty));

            // The reply is compared with the OperationResult.Abort and OperationResult.Ignore
            // values before any field of it is copied.
            if (operationResult == OperationResult.Abort)
                return false;
            if (operationResult == OperationResult.Ignore)
                return true;

            if (operationResult != null)
            {
                // The RRN is written only when the reply has a non-empty RRN and metadata declares
                // an RRN parameter; unlike the date and print lines, it is not checked with
                // DataIsParameter.
                if (!string.IsNullOrEmpty(operationResult.RRN))
                {
                    if (Metadata.HaveParam(m => m.RRN))
                        adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.RRN)] = operationResult.RRN;
                }
                // TransactionDate and PrintLines are each written only when declared and naming a
                // parameter.
                if (Metadata.HaveParam(m => m.TransactionDate))
                    if (BaseControlAdapter.DataIsParameter(Metadata.TransactionDate))
                    {
                        adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.TransactionDate)] = operationResult.TransactionDate;
                    }
                if (Metadata.HaveParam(m => m.PrintLines))
                    if (BaseControlAdapter.DataIsParameter(Metadata.PrintLines))
                    {
                        adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.PrintLines)] = operationResult.PrintLines;
                    }
            }

            return true;
        }
    }
}

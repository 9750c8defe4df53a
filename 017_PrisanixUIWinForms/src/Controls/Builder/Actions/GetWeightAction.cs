/*
 * Reads a weight from the device manager for the evaluated message and price, and stores it in the
 * Value parameter.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Devices;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class GetWeightAction : BaseMetadataAction<GetWeightActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            string message = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Message));
            decimal price = DataConverter.ToDecimal(adapter.GetValueOrRunExpression(Metadata.Price));
            // Device errors go to OnDeviceErrorRetryCancel; whatever TryGetWeight returns is
            // stored, and the action always succeeds.
            adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)] = DeviceManager.Instance.TryGetWeight(message, price, ApplicationBootstrap.OnDeviceErrorRetryCancel);
            return true;
        }
    }
}

/*
 * Wraps synchronous DeviceManager calls for weighing, pin-pad processing and printing in retry
 * loops. Each failure is logged, the user is asked through a Retry/Cancel dialog, and the call
 * repeats or gives up. Awaits resume on the captured context, so repeated device calls run there
 * too.
 */
using Prisanix;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using Prisanix.UI.Avalonia.Dialogs;
using UiButtons = Prisanix.UI.Abstractions.UiDialogButtons;
using UiResult = Prisanix.UI.Abstractions.UiDialogResult;

namespace Prisanix.UI.Avalonia.Devices;

/// <summary>
/// Device operations that ask the user to retry or abort when a device fails.
/// </summary>
public static class AvaloniaDeviceOperations
{
    /// <summary>
    /// Loops until GetWeight succeeds; after a failure, any answer other than Retry, including
    /// having no dialog service, yields a weight of 0.
    /// </summary>
    public static async Task<decimal> TryGetWeightAsync(string message, decimal price, IDialogService? dialogs)
    {
        while (true)
        {
            try
            {
                return DeviceManager.Instance.GetWeight(message, price);
            }
            catch (Exception ex)
            {
                KApp.Context?.Log?.WriteError(ex);
                if (await PromptAsync(dialogs, ex).ConfigureAwait(true) != Prisanix.Devices.ExceptionAction.Retry)
                    return 0m;
            }
        }
    }

    /// <summary>
    /// After a failure, Retry calls the device again, Ignore maps to OperationResult.Ignore and
    /// anything else to Abort.
    /// </summary>
    public static async Task<OperationResult> TryProcessPinPadAsync(PinPadOperation operation, decimal amount,
        string rrn, IDialogService? dialogs)
    {
        while (true)
        {
            try
            {
                return DeviceManager.Instance.ProcessPinPad(operation, amount, rrn);
            }
            catch (Exception ex)
            {
                KApp.Context?.Log?.WriteError(ex);
                var action = await PromptAsync(dialogs, ex).ConfigureAwait(true);
                if (action == Prisanix.Devices.ExceptionAction.Retry)
                    continue;
                if (action == Prisanix.Devices.ExceptionAction.Ignore)
                    return OperationResult.Ignore;
                return OperationResult.Abort;
            }
        }
    }

    public static async Task<bool> ProcessPrintableDocumentsAsync(DevicesContext context, IDialogService? dialogs)
    {
        if (context?.Documents == null || !context.Documents.Any())
            return true;
        // Only PrintableDocument entries are printed; other document types are skipped.
        var printables = context.Documents.OfType<PrintableDocument>().ToArray();
        for (var i = 0; i < printables.Length; i++)
        {
            try
            {
                DeviceManager.Instance.PrintDocument(printables[i]);
            }
            catch (Exception ex)
            {
                KApp.Context?.Log?.WriteError(ex);
                var action = await PromptAsync(dialogs, ex).ConfigureAwait(true);
                if (action == Prisanix.Devices.ExceptionAction.Retry)
                {
                    // Decrementing offsets the loop's i++, so the same document prints again; for
                    // example, a failure at i = 2 retries index 2.
                    i--;
                    continue;
                }
                // Any other action leaves the failed document unprinted and moves on to the next.
                if (action == Prisanix.Devices.ExceptionAction.Abort)
                    return false;
            }
        }
        return true;
    }

    private static async Task<Prisanix.Devices.ExceptionAction> PromptAsync(IDialogService? dialogs, Exception ex)
    {
        // With no dialog service there is no one to ask, so every failure aborts at once.
        if (dialogs == null)
            return Prisanix.Devices.ExceptionAction.Abort;
        var result = await dialogs.ShowAsync(FormatDeviceError(ex), Localization.L.Get("#Error"),
            UiButtons.RetryCancel).ConfigureAwait(true);
        // Only Retry retries; Cancel or any other result means Abort.
        return result == UiResult.Retry ? Prisanix.Devices.ExceptionAction.Retry : Prisanix.Devices.ExceptionAction.Abort;
    }

    /// <summary>
    /// A DeviceException contributes only its own Message, and other exceptions their whole message
    /// chain; the driver's Name goes into the template when a driver is set.
    /// </summary>
    private static string FormatDeviceError(Exception ex)
    {
        var dev = ex as DeviceException;
        var text = dev?.Message ?? Flatten(ex);
        return dev?.Driver == null
            ? string.Format(Localization.L.Get("#Utils/DeviceError"), text)
            : string.Format(Localization.L.Get("#Utils/DeviceMakeError"), dev.Driver.Name, text);
    }

    /// <summary>
    /// Joins the messages of the exception and its inner exceptions with newlines, outermost first;
    /// "A" wrapping "B" gives "A", a newline, then "B".
    /// </summary>
    private static string Flatten(Exception ex)
        => ex == null ? string.Empty : ex.Message + (ex.InnerException != null ? Environment.NewLine + Flatten(ex.InnerException) : string.Empty);
}

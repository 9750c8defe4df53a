/*
 * Forwards non-empty scanner strings to Scanned subscribers on the Avalonia UI thread, invoking
 * them directly when already there and posting otherwise.
 */
using Avalonia.Threading;
using Prisanix.Devices;

namespace Prisanix.UI.Avalonia.Devices;

/// <summary>
/// Raises barcode scanner input on the UI thread.
/// </summary>
public static class AvaloniaBarcodeHub
{
    public static event Action<string>? Scanned;

    public static bool FilterNextKey { get; set; }

    public static void Raise(string? barCode)
    {
        if (string.IsNullOrEmpty(barCode))
            return;
        if (Dispatcher.UIThread.CheckAccess())
        {
            Scanned?.Invoke(barCode);
            return;
        }
        // Post is asynchronous, so Raise returns before the handlers run.
        Dispatcher.UIThread.Post(() => Scanned?.Invoke(barCode));
    }
}

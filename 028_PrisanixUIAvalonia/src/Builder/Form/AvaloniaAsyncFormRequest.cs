/*
 * Runs a service method on a thread-pool thread so the UI stays responsive. If the call outlasts
 * IndicatorDelayMs, a progress overlay is placed over the form's host panel and that panel's
 * enabled children are disabled. A delayed continuation posts the overlay creation to the UI
 * thread. The finally block clears the shared inRequest flag, then on the UI thread removes the
 * overlay and re-enables only the children it disabled. A service failure is rethrown after this
 * cleanup, unwrapped from TargetInvocationException when possible.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.Services;
using Prisanix.UI.Avalonia.Controls;
using System.Reflection;
using System.Collections.Generic;

namespace Prisanix.UI.Avalonia.Builder.Form;
using Grid = global::Avalonia.Controls.Grid;

/// <summary>
/// Host-level async runner for metadata form requests.
/// </summary>
internal static class AvaloniaAsyncFormRequest
{
    /// <summary>Delay before the blocking indicator appears.</summary>
    public const int IndicatorDelayMs = 1000;

    /// <summary>
    /// Runs <see cref="BaseService.Invoke"/> on a worker thread. After a 1-second delay the
    /// indicator is shown and the form surface is disabled until the background call returns.
    /// </summary>
    /// <param name="formVisual">
    /// Form document/host root used to locate the surface to disable and to attach the
    /// indicator overlay.
    /// </param>
    /// <returns>
    /// The <see cref="MethodContext"/> returned by the service method.
    /// </returns>
    public static async Task<MethodContext> InvokeServiceMethodAsync(Control formVisual, BaseService service, MethodContext context)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(context);

        // These locals are captured by the delayed callback and by the finally block. inRequest is
        // tested both before posting and again on the UI thread, because the call can finish in
        // between.
        var inRequest = true;
        AsyncProgressOverlay? overlay = null;
        IList<Control>? disabledChildren = null;
        Panel? hostPanel = null;

        _ = Task.Delay(IndicatorDelayMs).ContinueWith(_ =>
        {
            if (!inRequest)
                return;

            Dispatcher.UIThread.Post(() =>
            {
                // The overlay check stops a second indicator from being attached.
                if (!inRequest || overlay is not null)
                    return;
                overlay = ShowIndicator(formVisual, context.Id, out hostPanel, out disabledChildren);
            });
        }, TaskScheduler.Default);

        MethodContext? resultContext = null;
        Exception? error = null;

        try
        {
            resultContext = await Task.Run(() => service.Invoke(context)).ConfigureAwait(true);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // Unwrapping the reflection wrapper gives callers the exception the service method
            // itself raised.
            error = tie.InnerException;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            inRequest = false;
            // inRequest is cleared first, so a show callback that has not run yet returns without
            // adding an overlay. HideIndicator accepts the nulls left when no overlay was ever
            // shown.
            await Dispatcher.UIThread.InvokeAsync(() => HideIndicator(overlay, hostPanel, disabledChildren));
        }

        if (error is not null)
            throw error;

        return resultContext!;
    }

    private static AsyncProgressOverlay? ShowIndicator(
        Control formVisual,
        Guid messageId,
        out Panel? hostPanel,
        out IList<Control>? disabledChildren)
    {
        // When no host panel can be found, nothing is disabled and no overlay is shown; the call
        // still completes.
        hostPanel = ResolveHostPanel(formVisual);
        disabledChildren = null;
        if (hostPanel is null)
            return null;

        disabledChildren = new List<Control>();
        foreach (var child in hostPanel.Children)
        {
            // Only controls that were enabled are recorded, so controls that were already disabled
            // stay disabled after HideIndicator.
            if (child.IsEnabled)
            {
                child.IsEnabled = false;
                disabledChildren.Add(child);
            }
        }

        var overlay = new AsyncProgressOverlay
        {
            MessageId = messageId,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = 10000
        };
        overlay.ResetToDefault();

        // The overlay must cover the whole grid, so it spans every row and column, with at least
        // one of each. For example, 3 rows and 2 columns give RowSpan 3 and ColumnSpan 2. ZIndex
        // 10000 keeps it above its siblings.
        if (hostPanel is Grid grid)
        {
            var rowCount = Math.Max(1, grid.RowDefinitions.Count);
            var columnCount = Math.Max(1, grid.ColumnDefinitions.Count);
            Grid.SetRow(overlay, 0);
            Grid.SetColumn(overlay, 0);
            Grid.SetRowSpan(overlay, rowCount);
            Grid.SetColumnSpan(overlay, columnCount);
        }

        hostPanel.Children.Add(overlay);
        overlay.BeginListen();
        return overlay;
    }

    private static void HideIndicator(AsyncProgressOverlay? overlay, Panel? hostPanel, IList<Control>? disabledChildren)
    {
        if (overlay is not null)
        {
            overlay.EndListen();
            hostPanel?.Children.Remove(overlay);
        }

        if (disabledChildren is null)
            return;

        foreach (var child in disabledChildren)
        {
            try
            {
                child.IsEnabled = true;
            }
            catch
            {
                // Control may already be gone.
            }
        }
    }

    /// <summary>
    /// Search order: the visual itself if it is a Panel, then the nearest Panel ancestor below the
    /// Window, then the Window's Content if that is a Panel.
    /// </summary>
    private static Panel? ResolveHostPanel(Control formVisual)
    {
        if (formVisual is Panel panel)
            return panel;

        if (formVisual is null)
            return null;

        foreach (var ancestor in formVisual.GetVisualAncestors())
        {
            if (ancestor is Panel found)
                return found;

            if (ancestor is Window)
                break;
        }

        var host = TopLevel.GetTopLevel(formVisual) as Window;
        return host?.Content as Panel;
    }
}

using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Prisanix.UI.Avalonia.Dialogs;

namespace Prisanix.UI.Avalonia.Helpers
{
    /// <summary>
    /// Handles Prisanix hyperlinks and external links for Avalonia controls
    /// </summary>
    public static class AvaloniaLinkHelper
    {
        /// <summary>
        /// Stays null until the host assigns it, and while it is null, prisanix links are dropped.
        /// </summary>
        public static Func<string, Task>? NavigateAsync { get; set; }

        public static async Task ProcessLinkAsync(string link)
        {
            if (string.IsNullOrWhiteSpace(link))
                return;

            // External links are tried first, and no dialog service is passed, so shell launch
            // errors raised from here go unreported.
            if (TryProcessExternalLink(link))
                return;

            // Copied to a local so that a change to the property between the null check and the
            // call cannot matter.
            var navigate = NavigateAsync;
            if (navigate == null)
                return;

            if (!IsPrisanixLink(link))
                return;

            await navigate(link.Trim()).ConfigureAwait(true);
        }

        public static bool IsPrisanixLink(string? link)
        {
            return !string.IsNullOrWhiteSpace(link) &&
                   link.Trim().StartsWith("prisanix://", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsHttpLink(string? link)
        {
            // A plain prefix test, so https links count as well.
            return !string.IsNullOrWhiteSpace(link) &&
                   link.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsShellLink(string? link)
        {
            return !string.IsNullOrWhiteSpace(link) &&
                   link.Trim().StartsWith("shell", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryProcessExternalLink(string? link, IDialogService? dialogs = null)
        {
            if (string.IsNullOrWhiteSpace(link))
                return false;

            link = link.Trim();
            if (IsHttpLink(link))
            {
                OpenUrl(link);
                return true;
            }

            if (IsShellLink(link))
            {
                ProcessShellLink(link, dialogs);
                return true;
            }

            return false;
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler; launch
                // failures are swallowed.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Ignore
            }
        }

        private static void ProcessShellLink(string link, IDialogService? dialogs)
        {
            try
            {
                var path = link.StartsWith("shell://", StringComparison.OrdinalIgnoreCase)
                    ? link.Substring("shell://".Length)
                    : link;
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                if (dialogs != null)
                    _ = dialogs.ShowErrorAsync(ex.Message);
            }
        }
    }
}

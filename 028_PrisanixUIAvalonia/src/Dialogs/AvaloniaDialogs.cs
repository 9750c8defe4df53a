/*
 * Builds and shows simple message boxes: a non-resizable window with wrapped text above a row of
 * buttons, opened as a dialog over an owner. The public methods only choose a default title and a
 * button set, then call ShowMessageAsync. Each button's callback stores its UiDialogResult in a
 * local captured by the lambda and closes the window, and that value is returned when ShowDialog
 * completes. ConfirmAsync reduces the result to a bool.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Dialogs
{
    public static class AvaloniaDialogs
    {
        public static Task ShowErrorAsync(Window owner, string message, string title = null)
        {
            // A null title becomes the localized "#Error" text, while ShowInfoAsync falls back to
            // the literal "Prisanix" and the confirm and generic calls use "#Warning".
            return ShowMessageAsync(owner, message, title ?? L.Get("#Error"), UiDialogButtons.Ok);
        }

        public static Task ShowInfoAsync(Window owner, string message, string title = null)
        {
            return ShowMessageAsync(owner, message, title ?? "Prisanix", UiDialogButtons.Ok);
        }

        public static async Task<bool> ConfirmAsync(Window owner, string message, string title = null)
        {
            var result = await ShowMessageAsync(
                owner,
                message,
                title ?? L.Get("#Warning"),
                UiDialogButtons.YesNo);
            // Only Yes gives true; No, Escape on the No button, or closing the window from its
            // frame (result None) all give false.
            return result == UiDialogResult.Yes;
        }

        public static Task<UiDialogResult> ShowAsync(Window owner, string message, string title, UiDialogButtons buttons)
        {
            return ShowMessageAsync(owner, message, title ?? L.Get("#Warning"), buttons);
        }

        private static async Task<UiDialogResult> ShowMessageAsync(
            Window owner,
            string message,
            string title,
            UiDialogButtons buttons)
        {
            // Stays None when the window is closed without a button, for example from its title
            // bar.
            var result = UiDialogResult.None;
            // The width is fixed at 420 and only the height follows the content, so a long message
            // makes the window taller as the text wraps.
            var dialog = new Window
            {
                Title = title,
                Width = 420,
                MinWidth = 320,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var buttonsPanel = new StackPanel();
            buttonsPanel.Classes.Add("dialog-buttons");

            // The first button of each set is the default, pressed by Enter, and the last button
            // of a multi-button set is the cancel button, pressed by Escape.
            switch (buttons)
            {
                case UiDialogButtons.YesNoCancel:
                    AddDialogButton(buttonsPanel, L.Get("#Yes"), true, () =>
                    {
                        result = UiDialogResult.Yes;
                        dialog.Close();
                    });
                    AddDialogButton(buttonsPanel, L.Get("#No"), false, () =>
                    {
                        result = UiDialogResult.No;
                        dialog.Close();
                    });
                    AddDialogButton(buttonsPanel, L.Get("#Cancel"), false, () =>
                    {
                        result = UiDialogResult.Cancel;
                        dialog.Close();
                    }, isCancel: true);
                    break;
                case UiDialogButtons.YesNo:
                    AddDialogButton(buttonsPanel, L.Get("#Yes"), true, () =>
                    {
                        result = UiDialogResult.Yes;
                        dialog.Close();
                    });
                    AddDialogButton(buttonsPanel, L.Get("#No"), false, () =>
                    {
                        result = UiDialogResult.No;
                        dialog.Close();
                    }, isCancel: true);
                    break;
                case UiDialogButtons.RetryCancel:
                    AddDialogButton(buttonsPanel, L.Get("#Retry"), true, () =>
                    {
                        result = UiDialogResult.Retry;
                        dialog.Close();
                    });
                    AddDialogButton(buttonsPanel, L.Get("#Cancel"), false, () =>
                    {
                        result = UiDialogResult.Cancel;
                        dialog.Close();
                    }, isCancel: true);
                    break;
                // Any other value, Ok included, gets a single OK button with no cancel button, so
                // Escape does not answer it.
                default:
                    AddDialogButton(buttonsPanel, L.Get("#Ok"), true, () =>
                    {
                        result = UiDialogResult.Ok;
                        dialog.Close();
                    });
                    break;
            }

            var content = new DockPanel();
            content.Classes.Add("dialog-body");
            content.Classes.Add("comfortable");
            // Docked to the bottom and added first, the buttons stay below the text, and as the
            // last child the text takes the rest of the space.
            DockPanel.SetDock(buttonsPanel, Dock.Bottom);
            content.Children.Add(buttonsPanel);
            content.Children.Add(new TextBlock
            {
                Text = message ?? string.Empty,
                TextWrapping = TextWrapping.Wrap
            });
            dialog.Content = content;

            // The callbacks set result before they close the window, so the value read after this
            // await is the one for the button clicked.
            await dialog.ShowDialog(owner);
            return result;
        }

        /// <summary>
        /// Each button gets the "dialog-button" style class and calls its callback on click,
        /// ignoring the event arguments; buttons appear in the order they are added.
        /// </summary>
        private static void AddDialogButton(StackPanel panel, string content, bool isDefault,
            System.Action onClick, bool isCancel = false)
        {
            var button = new Button { Content = content, IsDefault = isDefault, IsCancel = isCancel };
            button.Classes.Add("dialog-button");
            button.Click += (_, _) => onClick();
            panel.Children.Add(button);
        }
    }
}

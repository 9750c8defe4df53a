/*
 * Marks a required form control that was left empty: it picks the editor to mark, gives it a hint
 * placeholder and flashes its border and background for about two seconds. StartFlash keeps one
 * cancellation source per control, so a repeated call cancels the running flash and starts a new
 * one. The first run records the control's original look and whether each value was set locally.
 * Restarted runs reuse that record, so a flash never saves another run's highlight as the
 * original. Each run's finally block puts the look back, and only the latest run drops the
 * bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Diagnostics;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Builder.Form
{
    /// <summary>
    /// При попытке сохранить форму: у пустого обязательного поля показывает hint и
    /// мигает красной рамкой/заливкой несколько секунд.
    /// </summary>
    internal static class AvaloniaRequiredFieldValidation
    {
        /// <summary>
        /// Guards both dictionaries, which are touched on the UI thread and from continuations that
        /// resume off it after Task.Delay.
        /// </summary>
        private static readonly object FlashLock = new();
        /// <summary>
        /// Holds one source per control; a restart replaces the entry rather than adding another.
        /// </summary>
        private static readonly Dictionary<Control, CancellationTokenSource> ActiveFlashes = new();
        /// <summary>
        /// The look a control had before its first flash, shared by the runs that restart it.
        /// FlashLock guards it.
        /// </summary>
        private static readonly Dictionary<Control, (IBrush? BorderBrush, Thickness BorderThickness, IBrush? Background, bool LocalBorderBrush, bool LocalBorderThickness, bool LocalBackground)> OriginalStates = new();

        /// <summary>
        /// Falls back to the literal text when the localization lookup returns null.
        /// </summary>
        public static string RequiredHintText => L.Get("#Required") ?? "Required";

        public static void Show(Control root)
        {
            if (root is null)
                return;

            // When no editor is found, the root itself gets the placeholder and the flash.
            Control flashTarget = ResolveHighlightTarget(root) ?? root;
            TrySetPlaceholder(flashTarget, RequiredHintText);
            StartFlash(flashTarget);
        }

        public static void ApplyRequiredPlaceholder(Control root)
        {
            if (root is null)
                return;

            TrySetPlaceholder(ResolveHighlightTarget(root) ?? root, RequiredHintText);
        }

        private static Control? ResolveHighlightTarget(Control root)
        {
            // A root that is itself an editor is used as is, whether or not it is visible or
            // enabled.
            if (root is TextBox or ComboBox or NumericUpDown or CalendarDatePicker)
                return root;

            if (root is DictionarySingleSelector)
            {
                // The first visible inner TextBox is chosen, without an enabled check, or the
                // selector itself if none is visible.
                return root.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(d => d.IsVisible) ?? root;
            }

            // Other roots are searched in visual-tree order, and the first visible, enabled editor
            // wins.
            foreach (Control c in root.GetVisualDescendants().OfType<Control>())
            {
                if (!c.IsVisible || !c.IsEnabled)
                    continue;

                if (c is TextBox or ComboBox or NumericUpDown or CalendarDatePicker)
                    return c;
            }

            return null;
        }

        private static void TrySetPlaceholder(Control? control, string? hint)
        {
            if (string.IsNullOrWhiteSpace(hint) || control is null)
                return;

            if (control is TextBox tb)
            {
                // An existing placeholder is kept, so a hint set elsewhere is not overwritten.
                if (string.IsNullOrWhiteSpace(tb.PlaceholderText))
                    tb.PlaceholderText = hint;
                return;
            }

            if (control is DictionarySingleSelector dss)
            {
                // Reached for a selector only when it had no visible inner TextBox, because
                // otherwise resolution returns that TextBox.
                dss.SetPlaceHolder(hint);
            }
        }

        private static void StartFlash(Control control)
        {
            lock (FlashLock)
            {
                // Cancelling the earlier run makes its Task.Delay throw, so its finally block
                // restores the look. Because its source is no longer in the map, that block leaves
                // OriginalStates in place for this run.
                if (ActiveFlashes.TryGetValue(control, out CancellationTokenSource? previous))
                {
                    previous.Cancel();
                    previous.Dispose();
                    ActiveFlashes.Remove(control);
                }

                CancellationTokenSource cts = new();
                ActiveFlashes[control] = cts;
                // The task is not awaited, so the flash runs in the background and the caller gets
                // no result or exception from it.
                _ = FlashAsync(control, cts);
            }
        }

        private static async Task FlashAsync(Control control, CancellationTokenSource cts)
        {
            CancellationToken token = cts.Token;
            IBrush? originalBorderBrush = null;
            Thickness originalBorderThickness = new(0);
            IBrush? originalBackground = null;
            bool localBorderBrush = false;
            bool localBorderThickness = false;
            bool localBackground = false;
            // Both brushes are assigned in the first dispatcher call, before the loop reads them.
            IBrush errorBrush = null!;
            IBrush highlightBackground = null!;

            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The theme resource is looked up for the control's current theme variant;
                    // otherwise a fixed fallback colour is parsed.
                    if (control.TryFindResource("Prisanix.Error.Foreground", control.ActualThemeVariant, out object? foreground) && foreground is IBrush fg)
                        errorBrush = fg;
                    else
                        errorBrush = new SolidColorBrush(Color.Parse("#C62828"));

                    highlightBackground = new SolidColorBrush(Color.FromArgb(0x38, 0xC6, 0x28, 0x28));

                    lock (FlashLock)
                    {
                        // A saved entry means an earlier run on this control was cut short.
                        // Reusing it keeps the true original rather than whatever highlight that
                        // run may have left.
                        if (OriginalStates.TryGetValue(control, out var saved))
                        {
                            (originalBorderBrush, originalBorderThickness, originalBackground, localBorderBrush, localBorderThickness, localBackground) = saved;
                        }
                        else
                        {
                            CaptureVisualState(control, out originalBorderBrush, out originalBorderThickness, out originalBackground);
                            // The local flags let the restore step either write the value back or
                            // clear it so that styles apply again.
                            localBorderBrush = HasLocalValue(control, Border.BorderBrushProperty);
                            localBorderThickness = HasLocalValue(control, Border.BorderThicknessProperty);
                            localBackground = HasLocalValue(control, TemplatedControl.BackgroundProperty);
                            OriginalStates[control] = (originalBorderBrush, originalBorderThickness, originalBackground, localBorderBrush, localBorderThickness, localBackground);
                        }
                    }
                });

                // With 250 ms steps this allows about eight toggles, starting with the highlight;
                // time spent in dispatcher calls can make it fewer.
                DateTime end = DateTime.UtcNow + TimeSpan.FromSeconds(2);
                bool on = true;
                while (DateTime.UtcNow < end && !token.IsCancellationRequested)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Checked again on the UI thread, because cancellation can arrive while
                        // this call is queued.
                        if (token.IsCancellationRequested)
                            return;
                        if (on)
                            ApplyVisualState(control, errorBrush, new Thickness(2), highlightBackground);
                        else
                            ApplyVisualState(control, originalBorderBrush, originalBorderThickness, originalBackground);
                    });
                    on = !on;
                    // ConfigureAwait(false) means later steps resume off the UI thread, which is
                    // why every visual change goes through the dispatcher.
                    await Task.Delay(250, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                IBrush? restoreBorder = originalBorderBrush;
                Thickness restoreThickness = originalBorderThickness;
                IBrush? restoreBackground = originalBackground;
                bool restoreLocalBorder = localBorderBrush;
                bool restoreLocalThickness = localBorderThickness;
                bool restoreLocalBackground = localBackground;

                // Runs on normal end and on cancellation alike. If the first dispatcher call
                // failed before capturing, the defaults (not local) clear the properties instead.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (control is not null)
                    {
                        RestoreValue(control, Border.BorderBrushProperty, restoreLocalBorder, restoreBorder);
                        RestoreValue(control, Border.BorderThicknessProperty, restoreLocalThickness, restoreThickness);
                        // Background is only touched on templated controls, matching
                        // ApplyVisualState.
                        if (control is TemplatedControl)
                            RestoreValue(control, TemplatedControl.BackgroundProperty, restoreLocalBackground, restoreBackground);
                    }
                });

                lock (FlashLock)
                {
                    // Only the run that is still registered removes the entries. A cancelled run
                    // finds a newer source there and leaves the saved original for it.
                    if (ActiveFlashes.TryGetValue(control, out CancellationTokenSource? current) && current == cts)
                    {
                        ActiveFlashes.Remove(control);
                        OriginalStates.Remove(control);
                    }
                    // Disposed in every case; for a cancelled run StartFlash has already disposed
                    // it as well.
                    cts.Dispose();
                }
            }
        }

        private static void CaptureVisualState(Control control, out IBrush? borderBrush, out Thickness borderThickness, out IBrush? background)
        {
            borderBrush = control.GetValue(Border.BorderBrushProperty);
            borderThickness = control.GetValue(Border.BorderThicknessProperty);
            background = (control as TemplatedControl)?.Background;
        }

        private static bool HasLocalValue(Control control, AvaloniaProperty property)
        {
            // Only a value whose effective priority is LocalValue counts as local; values from
            // styles or templates do not.
            return control.GetDiagnostic(property).Priority == BindingPriority.LocalValue;
        }

        private static void RestoreValue<T>(Control control, StyledProperty<T> property, bool wasLocal, T value)
        {
            // Clearing instead of writing back a captured styled value lets styles and theme
            // changes take effect again.
            if (wasLocal)
                control.SetValue(property, value);
            else
                control.ClearValue(property);
        }

        private static void ApplyVisualState(Control control, IBrush? borderBrush, Thickness borderThickness, IBrush? background)
        {
            control.SetValue(Border.BorderBrushProperty, borderBrush);
            control.SetValue(Border.BorderThicknessProperty, borderThickness);
            if (control is TemplatedControl tc)
                tc.Background = background;
        }
    }
}

/*
 * Turns form metadata into Avalonia UI and opens it. ShowForm looks a form up by name in the
 * loaded application metadata. Dictionary-list and journal forms go to their own window types, and
 * service and report forms go to the main window manager when one can be found. Every other case
 * gets a generic window from BuildWindow, which lays out the children through the recursive
 * AppendControl in a scrollable vertical stack. The window manager comes from the owner window's
 * DataContext when that is a MainViewModel.
 */
using Prisanix.Core;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Journals;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Localization;
using Avalonia.Media;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Builder
{
    public sealed class AvaloniaUiBuilder : IUiBuilder
    {
        public object BuildForm(FormMetadata form, Prisanix.Core.ExecutionContext context)
        {
            // Dictionary-list and journal forms come back as their adapter's document, not a
            // window. Service and report metadata are returned unchanged for the caller to host,
            // and any other form becomes a full window.
            if (form is DictionaryListFormMetadata dictionaryForm)
                return DictionaryListFormAdapter.Create(dictionaryForm).Document;
            if (form is JournalFormMetadata journalForm)
                return JournalFormAdapter.Create(journalForm).Document;
            if (form is ServiceFormMetadata || form is ReportFormMetadata)
                return form;
            return BuildWindow(form);
        }

        public void ShowForm(string formType, string formName, Prisanix.Core.ExecutionContext initContext, object ownerForm, bool isModal = false)
        {
            // The lookup needs application metadata to be loaded; a missing context, metadata or
            // form list is reported as an exception rather than a null form.
            if (KApp.Context?.Metadata?.Forms == null)
                throw new PrisanixException("Application metadata is not loaded.");

            // The first form in list order with a matching name wins. An empty formType accepts
            // any form class, so if names repeat across form kinds, the earliest one is opened.
            var form = KApp.Context.Metadata.Forms.FirstOrDefault(f =>
                f.Name == formName && (string.IsNullOrEmpty(formType) || MatchesType(f, formType)));
            if (form == null)
                throw new PrisanixException($"Form '{formName}' was not found.");

            if (form is DictionaryListFormMetadata dictionaryForm)
            {
                var document = DictionaryListFormAdapter.Create(dictionaryForm).Document;
                // The host flags and document are set before initialization starts.
                // InitializeAsync is not awaited, so the window opens while loading may still be
                // running.
                document.ListControl.HostIsModal = isModal;
                document.ListControl.HostDocument = document;
                document.ListControl.InitializeAsync();
                if (isModal)
                {
                    // The dialog window becomes the control's OwnerWindow. A real modal dialog
                    // needs a Window owner; otherwise it opens as an ordinary window. ShowDialog's
                    // task is not awaited, so this method returns before the dialog closes.
                    var dialogWindow = new DictionaryListFormWindow(document);
                    document.ListControl.OwnerWindow = dialogWindow;
                    if (ownerForm is global::Avalonia.Controls.Window parent)
                        dialogWindow.ShowDialog(parent);
                    else
                        dialogWindow.Show();
                    return;
                }

                // For a non-modal request, the window is tied to the owner as a child when the
                // owner is a Window, and is standalone otherwise.
                var hostWindow = new DictionaryListFormWindow(document);
                document.ListControl.OwnerWindow = hostWindow;
                if (ownerForm is global::Avalonia.Controls.Window owner)
                    hostWindow.Show(owner);
                else
                    hostWindow.Show();
                return;
            }

            if (form is JournalFormMetadata journalForm)
            {
                var document = JournalFormAdapter.Create(journalForm).Document;
                document.JournalControl.HostIsModal = isModal;
                document.JournalControl.HostDocument = document;
                // Journal controls also get the main window manager. It is null when the owner is
                // not a Window whose DataContext is a MainViewModel.
                document.JournalControl.WindowsManager = FindWindowsManager(ownerForm as global::Avalonia.Controls.Window);
                document.JournalControl.InitializeAsync();
                if (isModal)
                {
                    var dialogWindow = new JournalFormWindow(document);
                    document.JournalControl.OwnerWindow = dialogWindow;
                    if (ownerForm is global::Avalonia.Controls.Window parent)
                        dialogWindow.ShowDialog(parent);
                    else
                        dialogWindow.Show();
                    return;
                }

                var hostWindow = new JournalFormWindow(document);
                document.JournalControl.OwnerWindow = hostWindow;
                if (ownerForm is global::Avalonia.Controls.Window owner)
                    hostWindow.Show(owner);
                else
                    hostWindow.Show();
                return;
            }

            if (form is ServiceFormMetadata || form is ReportFormMetadata)
            {
                // This path is taken only when the owner is a Window and its DataContext supplies
                // a window manager. Otherwise execution falls through to the generic window built
                // below.
                var hostWindow = ownerForm as global::Avalonia.Controls.Window;
                var dialogs = hostWindow is not null ? new AvaloniaDialogService(hostWindow) : null;
                var windowsManager = FindWindowsManager(hostWindow);
                if (windowsManager is not null && dialogs is not null)
                {
                    var shownDoc = AvaloniaMetadataFormUtils.ShowAsync(windowsManager, hostWindow, form, initContext, isModal, dialogs);
                    // For modal requests this waits until the ShowAsync task completes. On the UI
                    // thread it keeps running the dispatcher loop while it waits. GetResult
                    // rethrows the task's exception itself rather than an AggregateException.
                    if (isModal)
                    {
                        // The nested loop runs only on the UI thread while the task is unfinished.
                        // The continuation fires whether the task succeeds or faults, and it posts
                        // the cancel back to the UI thread to end MainLoop. On any other thread,
                        // GetResult simply blocks.
                        if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess() && !shownDoc.IsCompleted)
                        {
                            var loopCts = new System.Threading.CancellationTokenSource();
                            shownDoc.ContinueWith(
                                _ => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => loopCts.Cancel()),
                                TaskScheduler.Default);
                            global::Avalonia.Threading.Dispatcher.UIThread.MainLoop(loopCts.Token);
                        }
                        shownDoc.ConfigureAwait(true).GetAwaiter().GetResult();
                    }
                    return;
                }
            }

            // This is the fallback for every other form, and for service or report forms without a
            // window manager. The window is modal only with a Window owner; otherwise it opens as
            // a child or standalone window.
            var window = BuildWindow(form);
            if (isModal && ownerForm is global::Avalonia.Controls.Window modalOwner)
                window.ShowDialog(modalOwner);
            else if (ownerForm is global::Avalonia.Controls.Window tabOwner)
                window.Show(tabOwner);
            else
                window.Show();
        }

        /// <summary>Builds a standalone <see cref="global::Avalonia.Controls.Window"/> from <see cref="FormMetadata"/>.</summary>
        public global::Avalonia.Controls.Window BuildWindow(FormMetadata form)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));

            if (form is DictionaryListFormMetadata dictionaryForm)
                return new DictionaryListFormWindow(DictionaryListFormAdapter.Create(dictionaryForm).Document);

            if (form is JournalFormMetadata journalForm)
                return new JournalFormWindow(JournalFormAdapter.Create(journalForm).Document);

            // Missing or non-positive sizes fall back to defaults. For example, Width 0 gives 520
            // and Width 800 stays 800. The window centres on its owner.
            var window = new global::Avalonia.Controls.Window
            {
                Title = AvaloniaMetadataLocalizer.FormTitle(form),
                Width = form.Width > 0 ? form.Width : 520,
                Height = form.Height > 0 ? form.Height : 400,
                MinWidth = 320,
                MinHeight = 200,
                WindowStartupLocation = global::Avalonia.Controls.WindowStartupLocation.CenterOwner
            };

            var panel = new global::Avalonia.Controls.StackPanel
            {
                Margin = new global::Avalonia.Thickness(12),
                Spacing = 6
            };

            foreach (var child in form.Children)
            {
                AppendControl(panel.Children, child);
            }

            // With horizontal scrolling disabled, the content width is limited to the viewport, so
            // wrapped labels wrap at the window edge instead of widening the panel.
            var scroll = new global::Avalonia.Controls.ScrollViewer
            {
                Content = panel,
                HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };

            window.Content = scroll;
            return window;
        }

        /// <summary>
        /// Adds the Avalonia control for one metadata node to the given list, recursing into
        /// children. A null node adds nothing.
        /// </summary>
        private static void AppendControl(
            IList<global::Avalonia.Controls.Control> children,
            ControlMetadata metadata)
        {
            if (metadata is null)
                return;

            switch (metadata)
            {
                // Labels and HTML labels both become wrapped plain text from the localized
                // caption.
                case LabelMetadata or HtmlLabelMetadata:
                    children.Add(new global::Avalonia.Controls.TextBlock
                    {
                        Text = AvaloniaMetadataLocalizer.Caption(metadata),
                        TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
                    });
                    break;

                case TextBoxMetadata tb:
                    // A non-empty Label is placed as a separate TextBlock above the box. The '\0'
                    // password character means no masking, and multiline boxes get a taller
                    // minimum height, 72 rather than 28.
                    if (!string.IsNullOrEmpty(tb.Label))
                        children.Add(new global::Avalonia.Controls.TextBlock
                        {
                            Text = AvaloniaMetadataLocalizer.Text(tb.Label)
                        });
                    children.Add(new global::Avalonia.Controls.TextBox
                    {
                        Text = AvaloniaMetadataLocalizer.Text(tb.Text),
                        IsReadOnly = tb.ReadOnly,
                        PasswordChar = tb.IsPassword ? '•' : '\0',
                        AcceptsReturn = tb.Multiline,
                        MinHeight = tb.Multiline ? 72 : 28
                    });
                    break;

                case CheckBoxMetadata cb:
                    // Checked is a string. "true" in any case, or "1", gives a checked box;
                    // anything else, including null, leaves it unchecked.
                    children.Add(new global::Avalonia.Controls.CheckBox
                    {
                        Content = AvaloniaMetadataLocalizer.Caption(cb),
                        IsChecked = string.Equals(cb.Checked, "true", StringComparison.OrdinalIgnoreCase) ||
                                    cb.Checked == "1"
                    });
                    break;

                case ButtonMetadata btn:
                    var nativeButton = new global::Avalonia.Controls.Button
                    {
                        Content = AvaloniaMetadataLocalizer.Caption(btn),
                        IsDefault = btn.IsDefault,
                        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left
                    };
                    // The "dialog-button" class lets styles target these buttons. They keep their
                    // left alignment rather than stretching across the panel.
                    nativeButton.Classes.Add("dialog-button");
                    children.Add(nativeButton);
                    break;

                case GroupBoxMetadata group:
                    var groupCaption = AvaloniaMetadataLocalizer.Caption(group);
                    // The group's caption is shown only when the localized caption is not blank
                    // and HaveParam reports a Label or Text parameter on the group.
                    var showCaption = !string.IsNullOrWhiteSpace(groupCaption) &&
                                      (ParametrizedObjectHelper.HaveParam(group, m => m.Label) ||
                                       ParametrizedObjectHelper.HaveParam(group, m => m.Text));
                    var groupPanel = new global::Avalonia.Controls.StackPanel
                    {
                        Spacing = 4,
                        Margin = new global::Avalonia.Thickness(0, 8, 0, 0)
                    };
                    if (showCaption)
                        groupPanel.Children.Add(new global::Avalonia.Controls.TextBlock
                        {
                            Text = groupCaption,
                            FontWeight = global::Avalonia.Media.FontWeight.SemiBold
                        });
                    foreach (var child in group.Children)
                        AppendControl(groupPanel.Children, child);
                    children.Add(groupPanel);
                    break;

                // Nested panels, button panels and embedded forms each become an inner stack with
                // tighter spacing (4), holding their children in order.
                case PanelMetadata or ButtonsPanelMetadata or FormMetadata:
                    var panel = new global::Avalonia.Controls.StackPanel { Spacing = 4 };
                    foreach (var child in metadata.Children)
                        AppendControl(panel.Children, child);
                    children.Add(panel);
                    break;

                default:
                    // For other node types, children are added straight into the current list with
                    // no wrapper. A leaf node with a Label or Text becomes "muted" caption text,
                    // and any other leaf adds nothing.
                    if (metadata.Children.Any())
                    {
                        foreach (var child in metadata.Children)
                            AppendControl(children, child);
                    }
                    else if (!string.IsNullOrEmpty(metadata.Label) || !string.IsNullOrEmpty(metadata.Text))
                    {
                        var text = new global::Avalonia.Controls.TextBlock
                        {
                            Text = AvaloniaMetadataLocalizer.Caption(metadata)
                        };
                        text.Classes.Add("muted");
                        children.Add(text);
                    }

                    break;
            }
        }

        private static bool MatchesType(FormMetadata form, string formType)
        {
            // The class name is compared, ignoring case, either as given or with "Metadata"
            // appended. For example, "journalform" matches JournalFormMetadata. The switch then
            // matches four exact names by type test, which also accepts derived classes.
            if (string.IsNullOrEmpty(formType)) return true;
            var typeName = form.GetType().Name;
            if (typeName.Equals(formType, StringComparison.OrdinalIgnoreCase)) return true;
            if (typeName.Equals(formType + "Metadata", StringComparison.OrdinalIgnoreCase)) return true;
            return formType switch
            {
                "ServiceForm" => form is ServiceFormMetadata,
                "ReportForm" => form is ReportFormMetadata,
                "JournalForm" => form is JournalFormMetadata,
                "DictionaryListForm" => form is DictionaryListFormMetadata,
                _ => false,
            };
        }

        /// <summary>
        /// Returns null when the owner is null or its DataContext is not a MainViewModel.
        /// </summary>
        private static AvaloniaWindowsManager? FindWindowsManager(global::Avalonia.Controls.Window? owner)
            => (owner?.DataContext as ViewModels.MainViewModel)?.Windows;
    }
}

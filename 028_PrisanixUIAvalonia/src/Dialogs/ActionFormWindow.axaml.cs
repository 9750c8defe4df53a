/*
 * Shows an action form as a modal dialog over an owner window and reports whether the user
 * accepted it. ShowAsync builds an AvaloniaFormRuntime over the form metadata and a FormContext,
 * and puts the generated controls into FormHost. It wires window and owner events to the runtime
 * and runs the form's Load actions before it awaits the modal loop. OK and Cancel set the
 * _accepted flag that ShowAsync returns once the window has closed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dialogs
{
    /// <summary>
    /// Окно формы действия.
    /// </summary>
    public partial class ActionFormWindow : Window
    {
        private AvaloniaFormRuntime _runtime;
        private bool _accepted;

        public ActionFormWindow()
        {
            InitializeComponent();
        }

        public static async Task<bool> ShowAsync(
            Window owner,
            ActionFormMetadata formMetadata,
            FormContext callerContext,
            IDialogService dialogs = null,
            AvaloniaConsoleViewModel console = null)
        {
            // The form works on the caller's FormContext (CustomFormAction reads the edits from it
            // afterwards); a caller without one gets a fresh context.
            var window = new ActionFormWindow();
            var context = callerContext ?? new FormContext(KApp.Context, null);
            // With no service passed in, messages raised by the form's actions open over the owner
            // window.
            dialogs ??= new AvaloniaDialogService(owner);

            var runtime = new AvaloniaFormRuntime(formMetadata, context, dialogs, console);
            // A close asked for by the runtime leaves _accepted as it is, so the result is false
            // unless OK set it first.
            runtime.CloseRequested += (_, _) => window.Close();

            window._runtime = runtime;
            window.Title = formMetadata.GetFormTitle() ?? string.Empty;
            // Declared parameters are applied before the controls are built below.
            runtime.ApplyDeclareParams();
            CopyContext(callerContext, context);
            window.FormHost.Content = AvaloniaFormBuilder.Build(runtime, formMetadata);

            void OnClosed(object sender, EventArgs __)
            {
                window._accepted = false;
                window.Close();
            }

            void OnActivated(object sender, EventArgs __)
            {
                // Every activation, not only the first, asks the runtime to focus the first
                // control again, passing 200 through.
                runtime.ScheduleActivateFirstControl(200);
            }

            void OnKeyDown(object sender, KeyEventArgs e)
            {
                // Only keys that no focused control has already handled are tried as form
                // shortcuts.
                if (!e.Handled)
                    runtime.TryProcessShortcut(e);
            }

            void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // Runs on every close (OK, Cancel, owner closed or runtime request), so form
                // parameters are saved even when the form is not accepted.
                runtime.DetachBarcodeListener();
                runtime.SaveFormParams();
            }

            // Closing the owner closes the form unaccepted.
            owner.Closed += OnClosed;
            window.Activated += OnActivated;
            window.KeyDown += OnKeyDown;
            window.Closing += OnClosing;

            // The form's Load actions run and the editors are filled before the modal loop starts,
            // so the form is ready when first shown.
            if (!await runtime.TryDoActionsAsync("Load").ConfigureAwait(true))
                return false;
            runtime.SyncAllEditorsFromContext();
            runtime.ApplyAllDynamicProperties();
            runtime.ActivateFirstControl();

            await window.ShowDialog(owner);
            // The handler is removed after a normal close so the owner no longer refers to this
            // window.
            owner.Closed -= OnClosed;

            return window._accepted;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // If a required field is empty the window stays open; a window created without
            // ShowAsync has no runtime and skips the check.
            if (_runtime != null && !_runtime.ValidateRequired())
                return;

            _accepted = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            _accepted = false;
            Close();
        }

        /// <summary>
        /// For each property of the source, the target gets the same field definition when it lacks
        /// that name, and then the source's value; a null on either side does nothing.
        /// </summary>
        private static void CopyContext(FormContext from, FormContext to)
        {
            if (from == null || to == null)
                return;

            foreach (var name in from.GetProperyNames())
            {
                if (!to.HaveProperty(name))
                    to.AddProperty(from[name].Field);

                to[name].SetValue(from[name].GetValue());
            }
        }
    }
}

/*
 * Runs the login dialog: the window builds a LoginViewModel, binds it as the data context, and
 * turns the view model's close and focus requests into window actions. Callers may preset users
 * and try an auto-login before the window is shown. On opening, the window initializes the view
 * model, subscribes to barcode scans and focuses the password box. On closing, it drops the scan
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.UI.Avalonia.Devices;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Services;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Forms
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Tracks whether OnBarcodeScanned is subscribed to the hub, so a second attach adds no
        /// duplicate handler and a detach without an attach does nothing.
        /// </summary>
        private bool _barcodeAttached;

        public LoginWindow()
            : this(false)
        {
        }

        public LoginWindow(bool forElevation, bool lockSession = true)
        {
            InitializeComponent();

            // The lock callback is null for elevation or when lockSession is false; otherwise it
            // tries to lock the current user, with this window as owner.
            ViewModel = new LoginViewModel(
                new AvaloniaDialogService(this),
                forElevation || !lockSession ? null : () => UserAuthentication.TryLockCurrentUserAsync(this),
                forElevation);
            DataContext = ViewModel;
            ViewModel.CloseRequested += (_, result) =>
            {
                // A result value becomes the window's dialog result; without one, the window
                // closes with no result.
                if (result.HasValue)
                {
                    Close(result.Value);
                }
                else
                {
                    Close();
                }
            };
            ViewModel.FocusRequested += (_, field) =>
            {
                // Only the Password field has a focus target here, so requests for any other field
                // name are ignored.
                if (field == nameof(ViewModel.Password))
                {
                    PasswordBox.Focus();
                }
            };

            Opened += OnOpened;
            Closed += OnClosed;
        }

        public LoginViewModel ViewModel { get; }

        public bool Accepted => ViewModel.Accepted;

        public void SetUsers(IReadOnlyList<User> users)
        {
            ViewModel.SetPresetUsers(users);
        }

        public async Task<bool> TryAutoLoginAsync(bool skipAutologin)
        {
            ViewModel.Initialize();
            if (!ViewModel.TryAutoLogin(skipAutologin))
            {
                return false;
            }

            return await ViewModel.CompleteAutoLoginAsync();
        }

        private void OnOpened(object? sender, EventArgs e)
        {
            ViewModel.Initialize();
            AttachBarcode();
            PasswordBox.Focus();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            DetachBarcode();
        }

        private void AttachBarcode()
        {
            if (_barcodeAttached)
            {
                return;
            }

            AvaloniaBarcodeHub.Scanned += OnBarcodeScanned;
            _barcodeAttached = true;
        }

        private void DetachBarcode()
        {
            if (!_barcodeAttached)
            {
                return;
            }

            AvaloniaBarcodeHub.Scanned -= OnBarcodeScanned;
            _barcodeAttached = false;
        }

        private void OnBarcodeScanned(string barCode)
        {
            // Scans that arrive while another window is active are dropped rather than applied to
            // this login.
            if (!IsActive)
            {
                return;
            }

            ViewModel.ApplyBarcodeAsync(barCode);
        }
    }
}

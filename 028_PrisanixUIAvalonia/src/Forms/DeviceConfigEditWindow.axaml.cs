/*
 * Hosts a device configuration editor whose view model drives the logic, while the window supplies
 * dialogs, closing and HID capture. The view model asks to close through CloseRequested, which
 * disposes the listener and then closes the window, passing the result if one is given.
 * ToggleFindHid attaches a barcode raw-input listener on first use and flips its CatchAll mode,
 * copying that mode into IsFindingHid.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Prisanix.Devices;
using Prisanix.UI.Avalonia.Devices.Scanners;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.ViewModels;

namespace Prisanix.UI.Avalonia.Forms
{
    public partial class DeviceConfigEditWindow : Window
    {
        private AvaloniaBarcodeRawInputListener? _hidListener;

        public DeviceConfigEditWindow()
        {
            InitializeComponent();
            ViewModel = new DeviceConfigEditViewModel(new AvaloniaDialogService(this));
            DataContext = ViewModel;
            ViewModel.ToggleFindHid = ToggleFindHid;
            ViewModel.CloseRequested += (_, result) =>
            {
                DisposeHidListener();
                if (result.HasValue) Close(result.Value);
                else Close();
            };
            // Closed also disposes the listener, covering closes the view model did not request; a
            // second call does nothing because the field is nulled.
            Closed += (_, _) => DisposeHidListener();
        }

        public DeviceConfigEditViewModel ViewModel { get; }

        public DeviceConfig? ResultConfig => ViewModel.ResultConfig;

        public void LoadConfig(DeviceConfig? existing) => ViewModel.Initialize(existing);

        private void ToggleFindHid()
        {
            try
            {
                if (_hidListener is null)
                {
                    _hidListener = AvaloniaBarcodeRawInputListener.Attach(
                        this,
                        hidDevice: null,
                        onlyDigits: ViewModel.OnlyDigits);
                    _hidListener.BarcodeScanned += (_, args) =>
                    {
                        ViewModel.OnHidDeviceDetected(args.Device?.DeviceName);
                        // A detected scan switches catch-all mode off, ending the search.
                        _hidListener.CatchAll = false;
                    };
                }

                _hidListener.CatchAll = !_hidListener.CatchAll;
                ViewModel.IsFindingHid = _hidListener.CatchAll;
            }
            catch (Exception)
            {
                // If attaching or toggling fails, the view model shows the search as stopped.
                ViewModel.IsFindingHid = false;
            }
        }

        private void DisposeHidListener()
        {
            _hidListener?.Dispose();
            _hidListener = null;
        }
    }
}

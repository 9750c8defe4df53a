using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Devices;
using Prisanix.Devices.Printers;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Edits one device of a configuration: its type, its driver (one of those DeviceManager has
    /// loaded) and the driver's settings - the port of a serial scanner, the HID device of a USB
    /// scanner, or the driver's own config form built from its metadata, which may hold the
    /// printer test control. Config gives the device that was set up, or null while none can be
    /// built; an existing device keeps its type and driver.
    /// </summary>
    public class DevicesConfigForm : Form
    {
        private readonly ComboBox _typeComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly ComboBox _driverComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, DisplayMember = "Name" };
        private readonly FlowLayoutPanel _comPortPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly ComboBox _comPortComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        private readonly NumericUpDown _speedUpDown = new NumericUpDown { Minimum = 7, Maximum = 128000, Increment = 100, Value = 9600 };
        private readonly NumericUpDown _symbolUpDown = new NumericUpDown { Minimum = 0, Maximum = 255, Value = 13 };
        private readonly FlowLayoutPanel _usbPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly TextBox _hidDeviceTextBox = new TextBox { Width = 400 };
        private readonly CheckBox _onlyDigitsCheckBox = new CheckBox { AutoSize = true };
        private readonly Panel _driverPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly Button _okButton = new Button();
        private readonly Button _cancelButton = new Button { DialogResult = DialogResult.Cancel };
        private DeviceConfig _existing;
        private FormContext _driverContext;

        public DevicesConfigForm()
        {
            // The drivers are read from the Drivers folder beside the program on first use.
            DeviceManager.Instance.EnsureDrivers(null, null);

            Text = LocalHelper.GetLocalString("#DeviceConfigForm/Title");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(640, 560);
            MinimizeBox = false;
            ShowInTaskbar = false;

            // A blank type first: while it is chosen there is no driver and no device.
            _typeComboBox.Items.Add(new DeviceTypeItem(DeviceType.Unknown, string.Empty));
            // One type per kind of device, each with its drivers, the obsolete ones last.
            foreach (var group in DeviceManager.Instance.Drivers.OrderBy(d => d.DeviceType).ThenBy(d => d.IsObsolete ? 1 : 0).ThenBy(d => d.Name).GroupBy(d => d.DeviceType))
            {
                var item = new DeviceTypeItem(group.Key, DeviceTypeName(group.Key));
                item.Drivers.AddRange(group);
                _typeComboBox.Items.Add(item);
            }
            _typeComboBox.SelectedIndexChanged += (s, e) =>
            {
                _driverComboBox.Items.Clear();
                if (_typeComboBox.SelectedItem is DeviceTypeItem type)
                    _driverComboBox.Items.AddRange(type.Drivers.Cast<object>().ToArray());
                _driverComboBox.Enabled = _existing == null && _driverComboBox.Items.Count > 0;
                if (_driverComboBox.Items.Count > 0)
                    _driverComboBox.SelectedIndex = 0;
                else
                    RebuildDriverForm();
            };
            _driverComboBox.SelectedIndexChanged += (s, e) => RebuildDriverForm();

            // Ports COM1 to COM256: list index i holds port i + 1.
            _comPortComboBox.Items.AddRange(Enumerable.Range(1, 256).Select(i => (object)("COM" + i)).ToArray());
            _comPortComboBox.SelectedIndex = 0;
            _comPortPanel.Controls.AddRange(new Control[]
            {
                NewLabel("#DeviceConfigForm/ComPort"), _comPortComboBox,
                NewLabel("#DeviceConfigForm/Speed"), _speedUpDown,
                NewLabel("#DeviceConfigForm/StopSymbol"), _symbolUpDown
            });
            _onlyDigitsCheckBox.Text = LocalHelper.GetLocalString("#DeviceConfigForm/OnlyDigits");
            _usbPanel.Controls.AddRange(new Control[] { NewLabel("#DeviceConfigForm/HidDevice"), _hidDeviceTextBox, _onlyDigitsCheckBox });

            var typePanel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            typePanel.Controls.Add(NewLabel("#DeviceConfigForm/DeviceType"), 0, 0);
            typePanel.Controls.Add(_typeComboBox, 1, 0);
            typePanel.Controls.Add(NewLabel("#DeviceConfigForm/Device"), 0, 1);
            typePanel.Controls.Add(_driverComboBox, 1, 1);

            _okButton.Text = LocalHelper.GetLocalString("#OK");
            _cancelButton.Text = LocalHelper.GetLocalString("#Cancel");
            _okButton.Click += (s, e) =>
            {
                // The dialog stays open while no device can be built from what is chosen.
                if (Config != null)
                    DialogResult = DialogResult.OK;
            };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(_cancelButton);
            buttons.Controls.Add(_okButton);
            AcceptButton = _okButton;
            CancelButton = _cancelButton;

            Controls.Add(_driverPanel);
            Controls.Add(_usbPanel);
            Controls.Add(_comPortPanel);
            Controls.Add(typePanel);
            Controls.Add(buttons);

            _typeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// The device set up in the dialog (null while the type, the driver or the scanner's
        /// settings are missing). Setting an existing device shows its settings with its type and
        /// driver locked.
        /// </summary>
        public DeviceConfig Config
        {
            get => BuildConfig();
            set
            {
                _existing = value;
                var type = value == null ? null : _typeComboBox.Items.OfType<DeviceTypeItem>().FirstOrDefault(t => t.Type == value.Type);
                _typeComboBox.SelectedItem = type ?? _typeComboBox.Items[0];
                if (type != null)
                    _driverComboBox.SelectedItem = type.Drivers.FirstOrDefault(d => d.Identifier == value.Id);
                _typeComboBox.Enabled = value == null;
                _driverComboBox.Enabled = value == null && _driverComboBox.Items.Count > 0;
                RebuildDriverForm();
            }
        }

        /// <summary>
        /// Prints the test document of the given type on the device being set up; a fiscalized
        /// printer prints only after the user agrees.
        /// </summary>
        public void TestPrinter(DocumentType type)
        {
            var config = BuildConfig();
            if (config == null || !(SelectedDriver?.DriverType?.IsSubclassOf(typeof(TapePrinterDevice)) ?? false))
                return;

            try
            {
                using (var printer = (TapePrinterDevice)Activator.CreateInstance(SelectedDriver.DriverType, config))
                {
                    if (!printer.IsFiscalized() ||
                        UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#DeviceConfigForm/FiscalQuestion"), LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo, UiMessageIcon.Question, this) == UiDialogResult.Yes)
                        printer.Test(type);
                }
            }
            catch (Exception e)
            {
                UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#DeviceConfigForm/TestPrintError") + Unwrap(e), null, this);
            }
        }

        /// <summary>What the printer being set up tells of itself, or null when it can't be asked.</summary>
        public string GetDeviceInfo()
        {
            var config = BuildConfig();
            if (config == null || !(SelectedDriver?.DriverType?.IsSubclassOf(typeof(PrinterDevice)) ?? false))
                return null;

            try
            {
                using (var printer = (PrinterDevice)Activator.CreateInstance(SelectedDriver.DriverType, config))
                    return printer.GetDeviceInfo();
            }
            catch (Exception e)
            {
                UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#DeviceConfigForm/GetInfoError") + Unwrap(e), null, this);
                return null;
            }
        }

        private DeviceDriverInfo SelectedDriver => _driverComboBox.SelectedItem as DeviceDriverInfo;

        /// <summary>
        /// Shows the settings of the chosen driver: the scanners' own panels, or the driver's
        /// config form over a new context that holds the existing device's values.
        /// </summary>
        private void RebuildDriverForm()
        {
            foreach (Control control in _driverPanel.Controls.Cast<Control>().ToArray())
                control.Dispose();
            _driverContext = null;

            var driver = SelectedDriver;
            bool sameDriver = _existing != null && driver != null && string.Equals(driver.Identifier, _existing.Id, StringComparison.OrdinalIgnoreCase);
            _comPortPanel.Visible = driver?.Identifier == "ComPortScaner";
            _usbPanel.Visible = driver?.Identifier == "UsbScaner";
            if (sameDriver && _comPortPanel.Visible)
            {
                // Port is counted from 1; an unknown port falls back to COM1.
                int port = _existing.GetParam<int>("Port");
                _comPortComboBox.SelectedIndex = port >= 1 && port <= _comPortComboBox.Items.Count ? port - 1 : 0;
                _speedUpDown.Value = Math.Max(_speedUpDown.Minimum, Math.Min(_speedUpDown.Maximum, _existing.GetParam<int>("Speed")));
                _symbolUpDown.Value = Math.Max(_symbolUpDown.Minimum, Math.Min(_symbolUpDown.Maximum, _existing.GetParam<int>("Symbol")));
            }
            if (sameDriver && _usbPanel.Visible)
            {
                _hidDeviceTextBox.Text = _existing.GetParam<string>("HidDevice") ?? string.Empty;
                _onlyDigitsCheckBox.Checked = _existing.GetParam<bool>("OnlyDigits");
            }
            if (driver?.ConfigForm == null || _comPortPanel.Visible || _usbPanel.Visible)
                return;

            var context = new FormContext(KApp.Context);
            UiWinFormsBuider.ShowTo(driver.ConfigForm, _driverPanel, context);
            // Type and Id belong to the device itself, not to its form.
            if (sameDriver)
                foreach (var parameter in _existing.Parameters.Where(p => p.Key != "Type" && p.Key != "Id"))
                    context[parameter.Key].SetValue(parameter.Value);
            _driverContext = context;
        }

        private DeviceConfig BuildConfig()
        {
            // Editors hand their values to the context when they are validated.
            ValidateChildren();

            var type = _typeComboBox.SelectedItem as DeviceTypeItem;
            var driver = SelectedDriver;
            if (type == null || type.Type == DeviceType.Unknown || driver == null)
                return null;

            var config = new DeviceConfig(new Dictionary<string, object>()) { Type = type.Type, Id = driver.Identifier };
            switch (driver.Identifier)
            {
                case "ComPortScaner":
                    config.SetParam("Port", _comPortComboBox.SelectedIndex + 1);
                    config.SetParam("Speed", (int)_speedUpDown.Value);
                    config.SetParam("Symbol", (int)_symbolUpDown.Value);
                    break;
                case "UsbScaner":
                    if (string.IsNullOrWhiteSpace(_hidDeviceTextBox.Text))
                        return null;
                    config.SetParam("OnlyDigits", _onlyDigitsCheckBox.Checked);
                    config.SetParam("HidDevice", _hidDeviceTextBox.Text);
                    break;
                default:
                    if (_driverContext != null)
                        foreach (var name in _driverContext.GetProperyNames().Where(n => !_driverContext.IsSystemParam(n)))
                            config.SetParam(name, _driverContext[name].GetValue());
                    break;
            }
            return config;
        }

        private static Label NewLabel(string text) => new Label { Text = LocalHelper.GetLocalString(text), AutoSize = true, Anchor = AnchorStyles.Left };

        private static string DeviceTypeName(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.BarCodeScaner: return LocalHelper.GetLocalString("#DeviceConfigForm/BarCodeScanner");
                case DeviceType.ReceiptPrinter: return LocalHelper.GetLocalString("#DeviceConfigForm/ReceiptPrinter");
                case DeviceType.FiscalPrinter: return LocalHelper.GetLocalString("#DeviceConfigForm/FiscalPrinter");
                case DeviceType.Scale: return LocalHelper.GetLocalString("#DeviceConfigForm/Scale");
                case DeviceType.PinPad: return LocalHelper.GetLocalString("#DeviceConfigForm/PinPad");
                default: return type.ToString();
            }
        }

        /// <summary>A driver's constructor fails inside the reflection call; its own message is the one to show.</summary>
        private static string Unwrap(Exception e) =>
            e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException.Message : e.Message;

        private class DeviceTypeItem
        {
            public DeviceTypeItem(DeviceType type, string name)
            {
                Type = type;
                Name = name;
            }

            public DeviceType Type { get; }
            public string Name { get; }
            public List<DeviceDriverInfo> Drivers { get; } = new List<DeviceDriverInfo>();

            public override string ToString() => Name;
        }
    }
}

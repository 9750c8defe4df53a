using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Devices;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// The device settings of a configuration: the list of its devices by driver name; the tool
    /// bar adds a device or edits the selected one in DevicesConfigForm, and removes the selected
    /// one after a question.
    /// </summary>
    public class DevicesConfigControl : UserControl
    {
        private readonly ListBox _listBox;
        private readonly ToolStrip _toolBar;
        private readonly ToolStripButton _editButton;
        private readonly ToolStripButton _deleteButton;
        private List<DeviceConfig> _deviceConfigs = new List<DeviceConfig>();

        public DevicesConfigControl()
        {
            // Built in code at the screen's size: a dialog drawn at another DPI does not scale
            // the tool bar below its items.
            AutoScaleMode = AutoScaleMode.None;
            _listBox = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _listBox.SelectedIndexChanged += (s, e) => UpdateButtons();
            _listBox.DoubleClick += (s, e) => Edit();
            _toolBar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            _toolBar.Items.Add(new ToolStripButton(LocalHelper.GetLocalString("#Add"), null, (s, e) => Add()));
            _editButton = new ToolStripButton(LocalHelper.GetLocalString("#Edit"), null, (s, e) => Edit());
            _toolBar.Items.Add(_editButton);
            _deleteButton = new ToolStripButton(LocalHelper.GetLocalString("#Delete"), null, (s, e) => Delete());
            _toolBar.Items.Add(_deleteButton);
            Controls.Add(_listBox);
            Controls.Add(_toolBar);
            UpdateButtons();
        }

        public List<DeviceConfig> DeviceConfigs
        {
            get => _deviceConfigs;
            set
            {
                _deviceConfigs = value ?? new List<DeviceConfig>();
                // The drivers name the devices; they are read from the Drivers folder on first use.
                DeviceManager.Instance.EnsureDrivers(null, null);
                RefreshList(_deviceConfigs.Count > 0 ? 0 : -1);
            }
        }

        private void Add()
        {
            using (var form = new DevicesConfigForm())
            {
                if (form.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    _deviceConfigs.Add(form.Config);
                    RefreshList(_deviceConfigs.Count - 1);
                }
            }
        }

        private void Edit()
        {
            int index = _listBox.SelectedIndex;
            if (index < 0)
                return;

            // The dialog edits a copy: cancelling it leaves the device as it was.
            using (var form = new DevicesConfigForm { Config = (DeviceConfig)_deviceConfigs[index].DeepClone() })
            {
                if (form.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    _deviceConfigs[index] = form.Config;
                    RefreshList(index);
                }
            }
        }

        private void Delete()
        {
            int index = _listBox.SelectedIndex;
            if (index < 0 ||
                !UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#DeviceConfig/DeleteQuestion"), LocalHelper.GetLocalString("#Delete"), FindForm()))
                return;

            _deviceConfigs.RemoveAt(index);
            // Removing the last row selects the one above it.
            RefreshList(System.Math.Min(index, _deviceConfigs.Count - 1));
        }

        private void RefreshList(int selectedIndex)
        {
            _listBox.Items.Clear();
            foreach (DeviceConfig config in _deviceConfigs)
                _listBox.Items.Add(DeviceName(config));
            _listBox.SelectedIndex = selectedIndex;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            _editButton.Enabled = _listBox.SelectedIndex >= 0;
            _deleteButton.Enabled = _listBox.SelectedIndex >= 0;
        }

        /// <summary>The name of the device's driver; a device whose driver is not loaded is shown as unknown.</summary>
        private static string DeviceName(DeviceConfig config) =>
            DeviceManager.Instance.Drivers.FirstOrDefault(d => d.Identifier == config.Id)?.Name ?? LocalHelper.GetLocalString("#DeviceConfig/UnknownDevice");
    }
}

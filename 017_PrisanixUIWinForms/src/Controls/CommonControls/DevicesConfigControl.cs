using System.Collections.Generic;
using System.Windows.Forms;
using Prisanix.Devices;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// The device settings of a configuration: a list of the devices and the properties of the
    /// selected one; the tool bar removes the selected device.
    /// </summary>
    public class DevicesConfigControl : UserControl
    {
        private readonly ListBox _listBox;
        private readonly PropertyGrid _propertyGrid;
        private List<DeviceConfig> _deviceConfigs = new List<DeviceConfig>();

        public DevicesConfigControl()
        {
            _propertyGrid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
            _listBox = new ListBox { Dock = DockStyle.Left, Width = 200 };
            _listBox.SelectedIndexChanged += (s, e) => _propertyGrid.SelectedObject = _listBox.SelectedItem;
            var toolBar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            toolBar.Items.Add(new ToolStripButton(LocalHelper.GetLocalString("#Delete"), null, (s, e) =>
            {
                if (_listBox.SelectedItem is DeviceConfig config)
                {
                    _deviceConfigs.Remove(config);
                    _listBox.Items.Remove(config);
                }
            }));
            Controls.Add(_propertyGrid);
            Controls.Add(_listBox);
            Controls.Add(toolBar);
        }

        public List<DeviceConfig> DeviceConfigs
        {
            get => _deviceConfigs;
            set
            {
                _deviceConfigs = value ?? new List<DeviceConfig>();
                _listBox.Items.Clear();
                foreach (DeviceConfig config in _deviceConfigs)
                    _listBox.Items.Add(config);
            }
        }
    }
}

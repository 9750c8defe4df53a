using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Edits a client configuration (a configuration that connects to a remote server): its name,
    /// the server's address and port, and on a second page the devices. Config gives a copy of the
    /// configuration it was given with these rewritten, the rest kept; OK needs a name.
    /// </summary>
    public class ClientConfigForm : Form
    {
        private readonly TextBox _nameTextBox = new TextBox { Width = 300 };
        private readonly TextBox _serverTextBox = new TextBox { Width = 300 };
        private readonly NumericUpDown _portUpDown = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 5601, Width = 100 };
        private readonly DevicesConfigControl _devicesControl = new DevicesConfigControl { Dock = DockStyle.Fill };
        private readonly ErrorProvider _errorProvider = new ErrorProvider();
        private ClientConfig _config = new ClientConfig();

        public ClientConfigForm()
        {
            Text = LocalHelper.GetLocalString("#ClientConfig");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 360);
            MinimizeBox = false;
            ShowInTaskbar = false;

            var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(5) };
            fields.Controls.Add(NewLabel("#Name"), 0, 0);
            fields.Controls.Add(_nameTextBox, 1, 0);
            fields.Controls.Add(NewLabel("#DatabaseConfig/Server"), 0, 1);
            fields.Controls.Add(_serverTextBox, 1, 1);
            fields.Controls.Add(NewLabel("#ClientConfig/Port"), 0, 2);
            fields.Controls.Add(_portUpDown, 1, 2);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(new TabPage(LocalHelper.GetLocalString("#DatabaseConfig/Connection")));
            tabs.TabPages[0].Controls.Add(fields);
            tabs.TabPages.Add(new TabPage(LocalHelper.GetLocalString("#DatabaseConfig/Devices")));
            tabs.TabPages[1].Controls.Add(_devicesControl);

            var okButton = new Button { Text = LocalHelper.GetLocalString("#OK") };
            var cancelButton = new Button { Text = LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel };
            okButton.Click += (s, e) => OkButtonClick();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            Controls.Add(tabs);
            Controls.Add(buttons);
            Config = null;
        }

        /// <summary>
        /// The configuration edited; a null one starts a new configuration. The port is its gRPC
        /// port, else its port, else 5601.
        /// </summary>
        public ClientConfig Config
        {
            get => _config;
            set
            {
                _config = value ?? new ClientConfig();
                _nameTextBox.Text = _config.Name ?? string.Empty;
                _serverTextBox.Text = _config.Server ?? string.Empty;
                int port = _config.GrpcPort > 0 ? _config.GrpcPort : (_config.Port > 0 ? _config.Port : 5601);
                _portUpDown.Value = System.Math.Min(_portUpDown.Maximum, port);
                _devicesControl.DeviceConfigs = _config.GetChildren<DeviceConfig>().Select(d => (DeviceConfig)d.DeepClone()).ToList();
            }
        }

        private void OkButtonClick()
        {
            _errorProvider.SetError(_nameTextBox, string.Empty);
            if (string.IsNullOrWhiteSpace(_nameTextBox.Text))
            {
                _errorProvider.SetError(_nameTextBox, LocalHelper.GetLocalString("#DatabaseConfig/NeedToSetName"));
                _nameTextBox.Focus();
                return;
            }

            // A copy with the fields of the form: the connection always goes through gRPC, and the
            // devices of the form replace the copied ones ahead of the other children.
            var result = (ClientConfig)_config.DeepClone();
            result.Name = _nameTextBox.Text.Trim();
            result.Server = _serverTextBox.Text;
            result.Port = (int)_portUpDown.Value;
            result.UseGrpc = true;
            result.GrpcPort = (int)_portUpDown.Value;
            var others = result.ChildObjects.Where(o => !(o is DeviceConfig)).ToList();
            result.ChildObjects.Clear();
            foreach (DeviceConfig device in _devicesControl.DeviceConfigs)
                result.ChildObjects.Add(device);
            foreach (ParametrizedObject child in others)
                result.ChildObjects.Add(child);
            _config = result;
            DialogResult = DialogResult.OK;
        }

        private static Label NewLabel(string text) => new Label { Text = LocalHelper.GetLocalString(text), AutoSize = true, Anchor = AnchorStyles.Left };
    }
}

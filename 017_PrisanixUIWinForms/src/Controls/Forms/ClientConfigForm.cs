using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Edits a client configuration (a configuration that connects to a remote server). Its
    /// screen belongs to the next issue; for now it shows the configuration's properties.
    /// </summary>
    public class ClientConfigForm : Form
    {
        private readonly PropertyGrid _propertyGrid;
        private ClientConfig _config;

        public ClientConfigForm()
        {
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(420, 360);
            _propertyGrid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(new Button { Text = Localization.LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel });
            buttons.Controls.Add(new Button { Text = Localization.LocalHelper.GetLocalString("#OK"), DialogResult = DialogResult.OK });
            Controls.Add(_propertyGrid);
            Controls.Add(buttons);
        }

        public ClientConfig Config
        {
            get => _config;
            set
            {
                _config = value;
                _propertyGrid.SelectedObject = value;
            }
        }
    }
}

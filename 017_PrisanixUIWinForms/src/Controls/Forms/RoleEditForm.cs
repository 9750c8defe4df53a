using System.Collections.Generic;
using System.Windows.Forms;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Edits a role. Its screen belongs to the next issue; for now it shows the role's properties.
    /// </summary>
    public class RoleEditForm : Form
    {
        private readonly PropertyGrid _propertyGrid;
        private Role _currentRole;

        public RoleEditForm()
        {
            StartPosition = FormStartPosition.CenterParent;
            _propertyGrid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(new Button { Text = Localization.LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel });
            buttons.Controls.Add(new Button { Text = Localization.LocalHelper.GetLocalString("#OK"), DialogResult = DialogResult.OK });
            Controls.Add(_propertyGrid);
            Controls.Add(buttons);
        }

        public KAppContext AppContext { get; set; }

        public List<Interface> Interfaces { get; set; }

        public Role CurrentRole
        {
            get => _currentRole;
            set
            {
                _currentRole = value;
                _propertyGrid.SelectedObject = value;
            }
        }

        public void Init()
        {
        }
    }
}

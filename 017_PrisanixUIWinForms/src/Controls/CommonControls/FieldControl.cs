/*
 * Lays out a form field as a fixed-width caption docked left and a panel filling the rest, into
 * which one editor control is placed.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// A caption on the left and the field's editor in the rest.
    /// </summary>
    public class FieldControl : UserControl
    {
        private readonly Label _label;
        private readonly Panel _contentPanel;

        public FieldControl()
        {
            Height = 24;
            _contentPanel = new Panel { Dock = DockStyle.Fill };
            _label = new Label { Dock = DockStyle.Left, Width = 120, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            Controls.Add(_contentPanel);
            Controls.Add(_label);
        }

        public string Label
        {
            get => _label.Text;
            set
            {
                _label.Text = value;
                // An empty caption hides the label, and a hidden docked label takes no space, so
                // the editor then spans the full width.
                _label.Visible = !string.IsNullOrEmpty(value);
            }
        }

        public int LabelWidth
        {
            get => _label.Width;
            set => _label.Width = value;
        }

        public void SetContent(Component component, DockStyle dockStyle)
        {
            // Clearing removes the previous editor without disposing it, and a component that is
            // not a Control leaves the panel empty.
            _contentPanel.Controls.Clear();
            if (!(component is Control content))
                return;
            content.Dock = dockStyle;
            _contentPanel.Controls.Add(content);
        }
    }
}

/*
 * Displays a document code as read-only text beside open, select and clear buttons, with
 * SelectedCode as the single state that the text box mirrors. The clear button resets it through
 * the property so the text empties too, and the open button does nothing while no code is set.
 */
using System;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// Shows the code of a document with buttons to open it, select another and clear it.
    /// Guid.Empty means nothing is selected.
    /// </summary>
    public class DocumentControl : UserControl
    {
        private readonly TextBox _textBox;
        private readonly Button _openButton;
        private readonly Button _selectButton;
        private readonly Button _clearButton;
        private Guid _selectedCode;

        public DocumentControl()
        {
            Height = 22;
            _textBox = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            _clearButton = new Button { Dock = DockStyle.Right, Width = 24, Text = "X" };
            _clearButton.Click += (s, e) => SelectedCode = Guid.Empty;
            _selectButton = new Button { Dock = DockStyle.Right, Width = 28, Text = "..." };
            _openButton = new Button { Dock = DockStyle.Right, Width = 28, Text = ">" };
            _openButton.Click += (s, e) =>
            {
                if (_selectedCode != Guid.Empty)
                    DocumentUtils.Open(_selectedCode, this.FindBaseForm());
            };
            // The Fill text box is added first, so the Right-docked buttons claim their widths
            // before it; the last added docks outermost, giving text, ">", "..." and "X" from left
            // to right.
            Controls.Add(_textBox);
            Controls.Add(_openButton);
            Controls.Add(_selectButton);
            Controls.Add(_clearButton);
        }

        public Guid SelectedCode
        {
            get => _selectedCode;
            set
            {
                _selectedCode = value;
                // Guid.Empty shows as empty text, and any other code shows in the default
                // hyphenated Guid format.
                _textBox.Text = value == Guid.Empty ? string.Empty : value.ToString();
            }
        }

        public bool ShowOpenButton
        {
            get => _openButton.Visible;
            set => _openButton.Visible = value;
        }

        public bool ShowSelectButton
        {
            get => _selectButton.Visible;
            set => _selectButton.Visible = value;
        }

        public bool ShowClearButton
        {
            get => _clearButton.Visible;
            set => _clearButton.Visible = value;
        }
    }
}

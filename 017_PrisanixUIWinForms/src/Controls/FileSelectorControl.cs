/*
 * A docked text box and a "..." button form one control whose FileName is the box's text;
 * FileNameChanged fires on every text change, whether typed, browsed or set in code.
 */
using System;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// A file name box with a browse button that opens a file dialog with the given filter.
    /// </summary>
    public class FileSelectorControl : UserControl
    {
        private readonly TextBox _textBox;

        public event EventHandler FileNameChanged;

        public FileSelectorControl()
        {
            Height = 22;
            _textBox = new TextBox { Dock = DockStyle.Fill };
            _textBox.TextChanged += (s, e) => FileNameChanged?.Invoke(this, EventArgs.Empty);
            var button = new Button { Dock = DockStyle.Right, Width = 28, Text = "..." };
            button.Click += (s, e) =>
            {
                // The dialog opens on the current file name; closing it with anything but OK
                // leaves the name as it was.
                using (var dialog = new OpenFileDialog { Filter = Filter ?? string.Empty, FileName = FileName })
                {
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                        FileName = dialog.FileName;
                }
            };
            Controls.Add(_textBox);
            Controls.Add(button);
        }

        public string Filter { get; set; }

        public string FileName
        {
            get => _textBox.Text;
            set => _textBox.Text = value;
        }
    }
}

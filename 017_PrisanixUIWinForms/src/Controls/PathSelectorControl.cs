/*
 * Edits one folder path with a text box docked to fill and a "..." button docked right. Path reads
 * and writes the box text directly, and every change to that text, whether typed or set in code,
 * raises PathChanged.
 */
using System;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// A folder path box with a browse button that opens a folder dialog.
    /// </summary>
    public class PathSelectorControl : UserControl
    {
        private readonly TextBox _textBox;

        public event EventHandler PathChanged;

        public PathSelectorControl()
        {
            Height = 22;
            _textBox = new TextBox { Dock = DockStyle.Fill };
            _textBox.TextChanged += (s, e) => PathChanged?.Invoke(this, EventArgs.Empty);
            var button = new Button { Dock = DockStyle.Right, Width = 28, Text = "..." };
            button.Click += (s, e) =>
            {
                // The dialog opens on the current text and is disposed when the block ends. Path
                // changes only when the user confirms with OK, so Cancel leaves the text as it was
                // and raises no PathChanged.
                using (var dialog = new FolderBrowserDialog { SelectedPath = Path })
                {
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                        Path = dialog.SelectedPath;
                }
            };
            Controls.Add(_textBox);
            Controls.Add(button);
        }

        public string Path
        {
            get => _textBox.Text;
            set => _textBox.Text = value;
        }
    }
}

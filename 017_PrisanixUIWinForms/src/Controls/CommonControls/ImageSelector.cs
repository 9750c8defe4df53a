/*
 * Holds one image in a zooming picture box. A double click picks it from a file and the context
 * menu entry clears it, and both go through SelectedImage, which raises ImageChanged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// Shows an image; a double click loads one from a file, the context menu clears it.
    /// </summary>
    public class ImageSelector : UserControl
    {
        private readonly PictureBox _pictureBox;

        public event EventHandler ImageChanged;

        public ImageSelector()
        {
            _pictureBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            _pictureBox.DoubleClick += (s, e) =>
            {
                using (var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|*.*|*.*" })
                {
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                        SelectedImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(dialog.FileName)));
                }
            };
            var menu = new ContextMenuStrip();
            menu.Items.Add("X", null, (s, e) => SelectedImage = null);
            _pictureBox.ContextMenuStrip = menu;
            Controls.Add(_pictureBox);
        }

        public Image SelectedImage
        {
            get => _pictureBox.Image;
            set
            {
                _pictureBox.Image = value;
                // The event fires on every set, including null and the same image again; the
                // replaced image is not disposed here.
                ImageChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

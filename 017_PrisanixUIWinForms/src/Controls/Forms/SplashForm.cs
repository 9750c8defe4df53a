/*
 * Shows a fixed-size borderless window in the middle of the screen, with an image filling it above
 * a one-line status text; callers set Image and update Status while they work.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Borderless start picture with a status line below it.
    /// </summary>
    public class SplashForm : Form
    {
        private readonly PictureBox _pictureBox;
        private readonly Label _statusLabel;

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Size = new Size(400, 260);
            BackColor = Color.White;
            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = 20, TextAlign = ContentAlignment.MiddleCenter };
            _pictureBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.CenterImage };
            Controls.Add(_pictureBox);
            // The label is added after the fill picture box so it docks first and takes the bottom
            // 20 pixels, and the picture fills only the space above it.
            Controls.Add(_statusLabel);
        }

        public string Status
        {
            get => _statusLabel.Text;
            set
            {
                _statusLabel.Text = value;
                // Refresh repaints the label at once, so each new status shows even while the UI
                // thread is busy and not handling paint messages.
                _statusLabel.Refresh();
            }
        }

        public Image Image
        {
            get => _pictureBox.Image;
            set => _pictureBox.Image = value;
        }
    }
}

/*
 * Shows a live preview from a video input device and returns one still frame as a photo. The
 * constructor lists the video input devices and adds one toolbar button per device, and the first
 * device starts when the form loads. Frames arrive from the capture device's own event and are
 * handed to the UI thread at most about once per second. There each frame replaces the previous
 * image, which is both shown and exposed through Photo. The photo button is enabled on idle once a
 * frame exists, and clicking it stops capture and closes the form with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AForge.Video;
using AForge.Video.DirectShow;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
	public class GetPhotoFromWebCamForm : Form
	{
		private FilterInfoCollection _videoDevices;
		private Bitmap _image = null;
		private List<ToolStripButton> _cameraButtons = new List<ToolStripButton>();

		// Camera Capture
		private VideoCaptureDevice _capture;
		/// <summary>
		/// Set at construction, so the first frame is accepted only after more than one second has
		/// passed.
		/// </summary>
		private DateTime _lastCaptureTime = DateTime.Now;

		private IContainer components = null;
		private ToolStrip _toolStrip;
		private PictureBox _pictureBox;
		private ToolStripButton _makePhotoButton;
		private ToolStripSeparator toolStripSeparator1;

		public GetPhotoFromWebCamForm()
		{
			InitializeComponent();

			LocalHelper.LocalizeForm(this);
			DpiHelper.AdjustForm(this, false, false);

			_videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);

			for(int i = 0; i < _videoDevices.Count; i++)
			{
				var button = new ToolStripButton(_videoDevices[i].Name);

				button.Tag = new CameraInfo
				{
					Name = _videoDevices[i].Name,
					Index = i
				};

				_cameraButtons.Add(button);

				button.Click += (s, e) =>
				{
					CaptureCamera((CameraInfo)((ToolStripButton)s).Tag);
				};

				_toolStrip.Items.Add(button);
			}

			Application.Idle += ApplicationIdle;

			// Application.Idle is a static event, so the handler must be removed here or the form
			// stays referenced, and the running capture is stopped.
			this.Disposed += (s, e) =>
				{
					Application.Idle -= ApplicationIdle;

					_capture?.Stop();
				};
		}

		private void ApplicationIdle(object sender, EventArgs e)
		{
			_makePhotoButton.Enabled = Photo != null;
		}

		public Image Photo => _image;

		private void CaptureCamera(CameraInfo camInfo)
		{
			if(_capture != null)
				_capture.Stop();

			foreach (var item in _cameraButtons)
				item.Checked = false;

			// Matches by reference, because the Tag holds the same CameraInfo object that was
			// passed in.
			var camButton = _cameraButtons.FirstOrDefault(b => b.Tag == camInfo);
			if (camButton != null)
				camButton.Checked = true;

			_capture = new VideoCaptureDevice(_videoDevices[camInfo.Index].MonikerString);
			// Takes whatever capability the device lists last.
			_capture.VideoResolution = _capture.VideoCapabilities[_capture.VideoCapabilities.Length - 1];
			_capture.NewFrame += FinalFrame_NewFrame;
			_capture.Start();
		}

		private void FinalFrame_NewFrame(object sender, NewFrameEventArgs eventArgs)
		{
			// Frames arriving within a second of the last accepted one are dropped without
			// cloning.
			if ((DateTime.Now - _lastCaptureTime).TotalSeconds > 1)
			{
				var frame = (Bitmap)eventArgs.Frame.Clone();
				_lastCaptureTime = DateTime.Now;

				try
				{
					BeginInvoke((MethodInvoker)(() =>
					{
						// Drops frames that arrive after the form is disposed or after capture was
						// stopped or switched to another device.
						if (IsDisposed || sender != _capture || !_capture.IsRunning)
						{
							frame.Dispose();
							return;
						}

						if(_image != null)
							_image.Dispose();

						_image = frame;
						_pictureBox.Image = _image;
					}));
				}
				catch (InvalidOperationException)
				{
					frame.Dispose();
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			if (_cameraButtons.Count > 0)
				CaptureCamera((CameraInfo)_cameraButtons[0].Tag);

			base.OnLoad(e);
		}

		private void MakePhotoButtonClick(object sender, EventArgs e)
		{
			// Stopping first keeps the last shown frame as the returned Photo.
			_capture?.Stop();
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(GetPhotoFromWebCamForm));
			this._toolStrip = new ToolStrip();
			this._makePhotoButton = new ToolStripButton();
			this.toolStripSeparator1 = new ToolStripSeparator();
			this._pictureBox = new PictureBox();
			this._toolStrip.SuspendLayout();
			((ISupportInitialize)this._pictureBox).BeginInit();
			this.SuspendLayout();
			//
			// _toolStrip
			//
			this._toolStrip.GripStyle = ToolStripGripStyle.Hidden;
			this._toolStrip.Items.AddRange(new ToolStripItem[] {
				this._makePhotoButton,
				this.toolStripSeparator1});
			this._toolStrip.Location = new Point(0, 0);
			this._toolStrip.Name = "_toolStrip";
			this._toolStrip.RenderMode = ToolStripRenderMode.System;
			this._toolStrip.Size = new Size(646, 25);
			this._toolStrip.TabIndex = 0;
			//
			// _makePhotoButton
			//
			this._makePhotoButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
			this._makePhotoButton.Enabled = false;
			this._makePhotoButton.Image = (Image)resources.GetObject("_makePhotoButton.Image");
			this._makePhotoButton.ImageTransparentColor = Color.Magenta;
			this._makePhotoButton.Name = "_makePhotoButton";
			this._makePhotoButton.Size = new Size(240, 22);
			this._makePhotoButton.Text = "#Attachments/GetPhotoForm/CreatePhoto";
			this._makePhotoButton.Click += new EventHandler(this.MakePhotoButtonClick);
			//
			// toolStripSeparator1
			//
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new Size(6, 25);
			//
			// _pictureBox
			//
			this._pictureBox.Location = new Point(3, 27);
			this._pictureBox.Name = "_pictureBox";
			this._pictureBox.Size = new Size(640, 480);
			this._pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
			this._pictureBox.TabIndex = 1;
			this._pictureBox.TabStop = false;
			//
			// GetPhotoFromWebCamForm
			//
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(646, 511);
			this.Controls.Add(this._pictureBox);
			this.Controls.Add(this._toolStrip);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GetPhotoFromWebCamForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "#Attachments/GetPhotoForm/Title";
			this._toolStrip.ResumeLayout(false);
			this._toolStrip.PerformLayout();
			((ISupportInitialize)this._pictureBox).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private class CameraInfo
		{
			public int Index { get; set; }

			public string Name { get; set; }

			public VideoCapabilities[] VideoCapabilities { get; set; }
		}
	}
}

/*
 * Shows one open form as a tile: the form's scaled icon, a title cut to 25 characters, a tooltip
 * with the full title, and a close button. Clicking the tile switches to the form through
 * CommonWindowsManager; the close button or a middle click closes it, using BaseForm.TryClose when
 * possible. On every Application.Idle the tile highlights itself when its form is the active one.
 * A context-menu command clears the form's saved parameters for the current user. Most handlers
 * depend on _window, so Window must be set before the tile is used.
 */
using Prisanix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI;
using Prisanix.Database;
using Prisanix.Licensing;

using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Commands;

using cs = Prisanix.UI.WinForms.Controls.Properties.Resources;


namespace Prisanix.UI.WinForms.Controls
{
    public class WindowPanel : UserControl
    {
        /// <summary>
        /// The form this tile stands for, set only through Window; Dispose disposes it together
        /// with the panel.
        /// </summary>
        private Form _window;  

        Bitmap _bmp;
        string _text;
        

        public WindowPanel()
        {
            InitializeComponent();

            _closeButton.Click += CloseButtonClick;
            _closeButton.MouseDown += WindowButtonMouseDown;            
            _closeButton.MouseHover += CloseButtonMouseHover;
            _closeButton.MouseLeave += CloseButtonMouseLeave;
            _closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(194, 224, 255);

            _windowButton.AutoEllipsis = true;
            _windowButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(194, 224, 255);

            // Hovering the tile paints the close button in the same hover color so both read as
            // one highlighted unit. Leaving resets it to the tile's current color.
            _windowButton.MouseHover += (s, e) => _closeButton.BackColor = Color.FromArgb(194, 224, 255);
            _windowButton.MouseLeave += (s, e) => _closeButton.BackColor = _windowButton.BackColor;
            _windowButton.Click += WindowPanelClick;
            _windowButton.MouseDown += WindowButtonMouseDown;

            // Registers ClearParamsUpdate and ClearParams with the context-menu item; ClearParams
            // rechecks the same condition before acting.
            _commandManager.Commands.Add(new Command(ClearParamsUpdate, ClearParams, _clearParamsMenuItem));

            // Application.Idle is static, so Dispose must unsubscribe; otherwise the event would
            // keep this panel reachable.
            Application.Idle += ApplicationIdle;
        }

        /// <summary>
        /// Preferred width set by the owner. The panel never reads it; WindowsManagerHorizontal
        /// uses it as the base for shrinking tiles.
        /// </summary>
        public int FullWidth 
        { 
            get; 
            set; 
        }

        public ContentAlignment ImageAlign
        {
            get
            {
                return _windowButton.ImageAlign;
            }
            set
            {
                _windowButton.ImageAlign = value;
            }
        }

        /// <summary>
        /// A BaseForm is closed through TryClose, any other form directly, and a null window is
        /// ignored.
        /// </summary>
        private void CloseWindow()
        {
            var form = _window as BaseForm ;
			if (form != null)
			{
                form.TryClose();
            }
            else
            {                
				_window?.Close();
            }
		}

        private void CloseButtonClick(object sender, EventArgs e)
		{
            CloseWindow();
        }

		private void WindowButtonMouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Middle)
			{
                CloseWindow();
			}
		}

		private void ApplicationIdle(object sender, EventArgs e)
        {
            SetColors();
        }

		/// <summary>
		/// SkipParamsSave is raised on the form first, then a null parameter keyed by the current
		/// user's code and the metadata name is written, then the user is alerted.
		/// </summary>
		private void ClearParams()
		{
			if (ClearParamsUpdate() && KApp.Context != null)
			{
				var form = _window as BaseForm;
				var meta = form?.Root?.BaseMetadata as FormMetadata;
				if (meta != null)
				{
					form.SkipParamsSave = true;
					KApp.Context.Repository.SetParam(null, KApp.Context.Users.CurrentUser.Code, meta.Name, null);
                    UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Users/ParamsCleared"));
				}
			}
		}

		private bool ClearParamsUpdate()
		{
			// True only when the window is a BaseForm whose Root metadata is a FormMetadata; a
			// null at any step gives false.
			return (_window as BaseForm)?.Root?.BaseMetadata is FormMetadata;
		}

		/// <summary>
		/// Yellow marks the tile of the active form and other tiles use the system control color;
		/// the close button always copies the tile color.
		/// </summary>
		public void SetColors()
        {
            if (CommonWindowsManager.Instance.GetActiveForm() == _window)
            {
                SetBackColor(_windowButton, Color.FromArgb(255, 220, 97));                                               
            }
            else
            {
                SetBackColor(_windowButton, SystemColors.Control);
            }

            SetBackColor(_closeButton, _windowButton.BackColor);
        }

        /// <summary>
        /// Assigns only when the color differs, so the idle-time calls skip redundant BackColor
        /// writes.
        /// </summary>
        private void SetBackColor(Control ctrl, Color color)
        {
            if (ctrl != null && ctrl.BackColor != color)
            {
                ctrl.BackColor = color;
            }
        }

        private void WindowPanelClick(object sender, EventArgs e)
        {
            if (_window != null)
            {
                CommonWindowsManager.Instance.SwitchToWindow(_window);
            }
        }

        public Form Window
        {
            get
            {
                return _window;
            }
            set
            {
                // A null value throws on the next line, since _window.Text is read immediately.
                _window = value;
                _windowButton.Text = _window.Text;
                _text = _window.Text;
                _windowButton.Text = String.Empty;
                // The previous icon bitmap is disposed before a new DPI-scaled 16×16 one is drawn,
                // so reassigning Window does not pile up bitmaps.
                _bmp?.Dispose();
                _bmp = new Bitmap(DpiHelper.TranslateWidth(16), DpiHelper.TranslateHeight(16));
                using (var g = Graphics.FromImage(_bmp))
                {
                    g.InterpolationMode = InterpolationMode.High;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (Bitmap bmp2 = _window.Icon.ToBitmap())
                    {
                        g.DrawImage(bmp2, new Rectangle(0, 0, _bmp.Width, _bmp.Height));
                    }
                }
                _windowButton.Image = _bmp;
                // The button shows a shortened title; the tooltip set next keeps the full one.
                _windowButton.Text = SqlHelper.Truncate(_text, 25);
                _toolTip.SetToolTip(_windowButton, _window.Text);
                _toolTip.SetToolTip(_closeButton, LocalHelper.GetLocalString("#Close"));
				_clearParamsMenuItem.Text = LocalHelper.GetLocalString("#CommonMenu/ClearParams");
			}
        }

		private void CloseButtonMouseHover(object sender, EventArgs e)
		{
			_closeButton.FlatAppearance.BorderColor = Color.FromArgb(51, 153, 255);
		}

		private void CloseButtonMouseLeave(object sender, EventArgs e)
		{
			_closeButton.FlatAppearance.BorderColor = SystemColors.Control;
		}

		/// <summary>
		/// Also disposes the represented form, so removing a tile disposes its window. Idle is
		/// unsubscribed whether or not disposing is true.
		/// </summary>
		protected override void Dispose(bool disposing)
        {
            Application.Idle -= ApplicationIdle;
            _bmp?.Dispose();
            _window?.Dispose();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._toolTip = new System.Windows.Forms.ToolTip(this.components);
            this._contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this._clearParamsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._closeButton = new Prisanix.UI.WinForms.Controls.CommonControls.NoFocusCueButton();
            this._windowButton = new Prisanix.UI.WinForms.Controls.CommonControls.NoFocusCueButton();
            this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
            this._contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // _contextMenuStrip
            //
            this._contextMenuStrip.ImageScalingSize = new System.Drawing.Size(24, 24);
            this._contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._clearParamsMenuItem});
            this._contextMenuStrip.Name = "_contextMenuStrip";
            this._contextMenuStrip.Size = new System.Drawing.Size(235, 26);
            //
            // _clearParamsMenuItem
            //
            this._clearParamsMenuItem.Name = "_clearParamsMenuItem";
            this._clearParamsMenuItem.Size = new System.Drawing.Size(234, 22);
            this._clearParamsMenuItem.Text = "#CommonMenu/ClearParams";
            //
            // _closeButton
            //
            this._closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._closeButton.BackColor = System.Drawing.Color.Transparent;
            this._closeButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this._closeButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this._closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._closeButton.HideLeftBorder = false;
            this._closeButton.HideRightBorder = false;
            this._closeButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.close_window;
            this._closeButton.Location = new System.Drawing.Point(164, 5);
            this._closeButton.Name = "_closeButton";
            this._closeButton.Size = new System.Drawing.Size(21, 20);
            this._closeButton.TabIndex = 0;
            this._closeButton.TabStop = false;
            this._closeButton.UseVisualStyleBackColor = false;
            this._closeButton.MouseHover += new System.EventHandler(this.CloseButtonMouseHover);
            //
            // _windowButton
            //
            this._windowButton.AutoEllipsis = true;
            this._windowButton.BackColor = System.Drawing.SystemColors.Control;
            this._windowButton.ContextMenuStrip = this._contextMenuStrip;
            this._windowButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this._windowButton.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
            this._windowButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._windowButton.HideLeftBorder = false;
            this._windowButton.HideRightBorder = false;
            this._windowButton.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this._windowButton.Location = new System.Drawing.Point(2, 1);
            this._windowButton.Name = "_windowButton";
            this._windowButton.Size = new System.Drawing.Size(188, 28);
            this._windowButton.TabIndex = 1;
            this._windowButton.TabStop = false;
            this._windowButton.Text = "text text text text text text text text text text text text text text text text te" +
    "xt";
            this._windowButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._windowButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this._windowButton.UseVisualStyleBackColor = false;
            this._windowButton.Click += new System.EventHandler(this.WindowPanelClick);
            //
            // WindowPanel
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._closeButton);
            this.Controls.Add(this._windowButton);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "WindowPanel";
            this.Padding = new System.Windows.Forms.Padding(2, 1, 2, 1);
            this.Size = new System.Drawing.Size(192, 30);
            this.Click += new System.EventHandler(this.WindowPanelClick);
            this._contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
        private IContainer components;
        private CommonControls.NoFocusCueButton _closeButton;
        private CommonControls.NoFocusCueButton _windowButton;
        private ToolTip _toolTip;
        private ContextMenuStrip _contextMenuStrip;
        private ToolStripMenuItem _clearParamsMenuItem;
        private CommandManager _commandManager;
    }
}

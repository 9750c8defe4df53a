/*
 * Two strips that mirror the open forms of CommonWindowsManager as WindowPanel tiles.
 * WindowsManager stacks tiles vertically in a panel; WindowsManagerHorizontal hosts them in a
 * ToolStrip and shrinks them when they overflow. Both resync on Application.Idle: they mark the
 * active form as top, remove and dispose tiles whose forms are no longer listed, and add tiles for
 * new forms. Each new form gets a FormClosed hook that switches to the next window; the handler
 * detaches itself, so it fires once per form.
 */
using Prisanix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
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
    public class WindowsManager : UserControl
    {
        public WindowsManager()
        {
            InitializeComponent();
            // Idle sync is hooked only when an app context exists; with KApp.Context null the
            // control stays inert.
            if (KApp.Context != null)
            {
                Application.Idle += ApplicationIdle;
            }
        }

        private void ApplicationIdle(object sender, EventArgs e)
        {
            Form activeForm = CommonWindowsManager.Instance.GetActiveForm();
            if (activeForm != null)
            {
                CommonWindowsManager.Instance.SetTopForm(activeForm);
            }

            // First pass collects existing tiles keyed by form and strikes out those still listed,
            // so whatever remains in the map is stale.
            var panels = new Dictionary<Form, WindowPanel>();
            foreach (WindowPanel panel in _windowsLayoutPanel.Controls)
            {
                panels[panel.Window] = panel;
            }

            foreach (Form form in CommonWindowsManager.Instance.GetWindows())
            {
                if (panels.ContainsKey(form))
                {
                    panels.Remove(form);
                }
            }

            foreach (WindowPanel panel in panels.Values)
            {
                _windowsLayoutPanel.Controls.Remove(panel);
                // Disposing a tile also disposes its form through WindowPanel.Dispose; here that
                // applies only to forms no longer listed.
                panel.Dispose();
            }
            panels.Clear();

            // The map is rebuilt after removal so the add pass sees only live tiles.
            foreach (WindowPanel panel in _windowsLayoutPanel.Controls)
            {
                panels[panel.Window] = panel;
            }

            foreach (Form form in CommonWindowsManager.Instance.GetWindows())
            {
                if (!panels.ContainsKey(form))
                {
                    var panel = new WindowPanel { Window = form, Dock = DockStyle.Top, Height = 29 };
                    _windowsLayoutPanel.Controls.Add(panel);
                    // Docking lays out controls from the back of the z-order, so BringToFront
                    // places each new tile below the existing ones, keeping the order GetWindows
                    // returns.
                    panel.BringToFront();
                    form.FormClosed += FormClosed;
                }
            }
        }

        private void FormClosed(object sender, FormClosedEventArgs e)
        {
            Form form = (Form)sender;
            form.FormClosed -= this.FormClosed;
            // Closing a form hands focus to the next window in the manager.
            CommonWindowsManager.Instance.SwitchToNextWindow(form);
        }

        private void CloseAllButtonClick(object sender, EventArgs e)
        {
            // ToArray copies the list first, so the loop enumerates a fixed copy even if closing
            // forms changes the manager's list.
            foreach (Form form in CommonWindowsManager.Instance.GetWindows().ToArray())
            {
                form.Close();
            }
        }

        #region Component Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ToolTip _toolTip;
		private System.Windows.Forms.Panel _windowsLayoutPanel;
		private System.Windows.Forms.ToolStrip _toolStrip;
		private System.Windows.Forms.ToolStripButton _closeAllButton;
		private System.Windows.Forms.Panel _splitPanel;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">Bool value to call this method.</param>
		protected override void Dispose(bool disposing)
        {
            Application.Idle -= ApplicationIdle;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			this._toolTip = new System.Windows.Forms.ToolTip(this.components);
			this._windowsLayoutPanel = new System.Windows.Forms.Panel();
			this._toolStrip = new System.Windows.Forms.ToolStrip();
			this._closeAllButton = new System.Windows.Forms.ToolStripButton();
			this._splitPanel = new System.Windows.Forms.Panel();
			this._toolStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// _windowsLayoutPanel
			// 
			this._windowsLayoutPanel.AutoScroll = true;
			this._windowsLayoutPanel.BackColor = System.Drawing.SystemColors.Control;
			this._windowsLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._windowsLayoutPanel.Location = new System.Drawing.Point(0, 35);
			this._windowsLayoutPanel.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
			this._windowsLayoutPanel.Name = "_windowsLayoutPanel";
			this._windowsLayoutPanel.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this._windowsLayoutPanel.Size = new System.Drawing.Size(216, 452);
			this._windowsLayoutPanel.TabIndex = 2;
			// 
			// _toolStrip
			// 
			this._toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._closeAllButton});
			this._toolStrip.Location = new System.Drawing.Point(0, 0);
			this._toolStrip.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
			this._toolStrip.Name = "_toolStrip";
			this._toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._toolStrip.Size = new System.Drawing.Size(216, 25);
			this._toolStrip.TabIndex = 3;
			// 
			// _closeAllButton
			// 
			this._closeAllButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.delete;
			this._closeAllButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._closeAllButton.Name = "_closeAllButton";
			this._closeAllButton.Size = new System.Drawing.Size(94, 22);
			this._closeAllButton.Text = "Закрыть все";
			this._closeAllButton.Click += new System.EventHandler(this.CloseAllButtonClick);
			// 
			// _splitPanel
			// 
			this._splitPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this._splitPanel.Location = new System.Drawing.Point(0, 25);
			this._splitPanel.Name = "_splitPanel";
			this._splitPanel.Size = new System.Drawing.Size(216, 10);
			this._splitPanel.TabIndex = 4;
			// 
			// WindowsManager
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.Controls.Add(this._windowsLayoutPanel);
			this.Controls.Add(this._splitPanel);
			this.Controls.Add(this._toolStrip);
			this.Name = "WindowsManager";
			this.Size = new System.Drawing.Size(216, 487);
			this._toolStrip.ResumeLayout(false);
			this._toolStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

        }
        #endregion
    }

    public class WindowsManagerHorizontal : UserControl
    {
        #region Component Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Null until the owner sets it; idle refreshes are skipped while it is null.
		/// </summary>
		public KAppContext AppContext { get; set; }

        private ToolStrip _toolBar;

		/// <summary>
		/// Width cap for a measured title, scaled through DpiHelper before use; _otherWidth is
		/// added on top for the rest of the tile.
		/// </summary>
		readonly int _minWidth = 150;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">Bool value to call this method.</param>
		protected override void Dispose(bool disposing)
        {
            Application.Idle -= ApplicationIdle;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._toolBar = new System.Windows.Forms.ToolStrip();
            this.SuspendLayout();
            // 
            // _toolBar
            // 
            this._toolBar.AutoSize = false;
            this._toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._toolBar.Location = new System.Drawing.Point(0, 0);
            this._toolBar.Name = "_toolBar";
            this._toolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._toolBar.Size = new System.Drawing.Size(638, 32);
            this._toolBar.TabIndex = 0;
            // 
            // WindowsManagerHorizontal
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._toolBar);
            this.Name = "WindowsManagerHorizontal";
            this.Size = new System.Drawing.Size(638, 35);
            this.ResumeLayout(false);

        }
        #endregion
		readonly int _otherWidth = 55;
		
        public WindowsManagerHorizontal()
        {
            InitializeComponent();
            // Unlike WindowsManager, Idle is always hooked here; ApplicationIdle returns early
            // until AppContext is set.
            Application.Idle += ApplicationIdle;
        }

        private void ApplicationIdle(object sender, EventArgs e)
        {
            if (AppContext == null)
            {
                return;
            }
            RefreshItems();
        }

        /// <summary>
        /// Syncs tiles like WindowsManager, keeps toolbar order matching GetWindows, then fits tile
        /// widths to the toolbar. Any exception in that work is sent through WebApi.SendError
        /// instead of propagating. Passing setColors repaints tiles at once rather than waiting for
        /// their own idle handlers.
        /// </summary>
        public void RefreshItems(bool setColors = false)
        {
            Form[] forms = CommonWindowsManager.Instance.GetWindows().ToArray();
            var oldMap = new Dictionary<Form, ToolStripItem>();
            Form prevForm = null;            
            try
            {
                Form form = CommonWindowsManager.Instance.GetActiveForm();
                if (form != null)
                {
                    CommonWindowsManager.Instance.SetTopForm(form);
                }                
                foreach (ToolStripControlHost item in this._toolBar.Items)
                {
                    if (item.Control is WindowPanel panel)
                    {
                        oldMap[panel.Window] = item;
                    }
                }

                foreach (Form form2 in forms)
                {
                    if (oldMap.ContainsKey(form2))
                    {
                        oldMap.Remove(form2);
                    }
                }

                foreach (ToolStripItem item2 in oldMap.Values)
                {
                    this._toolBar.Items.Remove(item2);
                    item2.Dispose();
                }
                oldMap.Clear();

                foreach (ToolStripControlHost item in this._toolBar.Items)
                {
                    if (item.Control is WindowPanel panel)
                    {
                        oldMap[panel.Window] = item;
                    }
                }

                // prevForm is the last listed form that already has a tile, and a new tile is
                // inserted right after it; with no such predecessor it is appended. For example,
                // with forms A, B, C and tiles for A and C, B goes directly after A.
                foreach (Form form2 in forms)
                {
                    if (oldMap.ContainsKey(form2))
                    {
                        prevForm = form2;
                    }
                    else
                    {
                        // Full width is the title width capped at _minWidth plus _otherWidth. At
                        // unscaled DPI, a title measuring 300 px gives min(300, 150) + 55 = 205.
                        int fullWidth = Math.Min(TextRenderer.MeasureText(form2.Text, this.Font).Width, DpiHelper.TranslateWidth(_minWidth)) + DpiHelper.TranslateWidth(_otherWidth);                        
                        var item = new ToolStripControlHost(new WindowPanel { Window = form2, Dock = DockStyle.Top, Width = fullWidth, FullWidth = fullWidth, ImageAlign = ContentAlignment.MiddleLeft });
                        if (prevForm != null)
                        {
                            _toolBar.Items.Insert(this._toolBar.Items.IndexOf(oldMap[prevForm]) + 1, item);
                        }
                        else
                        {
                            _toolBar.Items.Add(item);
                        }
                        form2.FormClosed += FormClosed;
                        prevForm = form2;
                        if (!oldMap.ContainsKey(form2))
                        {
                            oldMap[form2] = item;
                        }
                    }
                }
                // Sums full widths and counts in minDimension the tiles whose proportional shrink,
                // computed on the running sum, would hit the 80-unit floor. Those pinned tiles are
                // then left out of the denominator below.
                int min = DpiHelper.TranslateWidth(80);
                double originalWidth = 0;
                double minDimension = 0;
                double dimension = 0;
                foreach (ToolStripItem item in this._toolBar.Items)
                {                    
                    var control = (WindowPanel)((ToolStripControlHost)item).Control;
                    originalWidth += control.FullWidth;                    
                    int width = Math.Max(min, control.FullWidth - 1 - DataConverter.ToInt32(((originalWidth - this._toolBar.Width) * control.FullWidth) / (originalWidth - minDimension)));
                    minDimension += width == min ? min : 0;
                }                
                // 50 units of headroom: shrinking starts once the summed full widths plus 50
                // exceed the toolbar width.
                originalWidth += 50;

                foreach (ToolStripItem item in this._toolBar.Items)
                {
                    if (originalWidth > _toolBar.Width)
                    {
                        var control = (WindowPanel)((ToolStripControlHost)item).Control;
                        // Spreads the excess over tiles in proportion to FullWidth. With a
                        // 400-wide toolbar and two 205 tiles: 460 − 400 = 60, and 60 × 205 / 460 ≈
                        // 27, so each tile becomes about 205 − 1 − 27 = 177, never below min.
                        dimension = (((originalWidth - this._toolBar.Width) * control.FullWidth) / (originalWidth - minDimension));
                        control.Width = Math.Max(min, control.FullWidth - 1 - DataConverter.ToInt32(dimension));                        
                        control.ImageAlign = ContentAlignment.TopLeft;
                    }
                    else
                    {
                        var control = (WindowPanel)((ToolStripControlHost)item).Control;
                        control.Width = control.FullWidth;
                        // When everything fits, tiles return to full width with a centered icon;
                        // shrunk tiles use TopLeft instead.
                        control.ImageAlign = ContentAlignment.MiddleLeft;
                    }
                }
            }
            catch (Exception ex)
            {
                WebApi webApi = new WebApi();
                webApi.SendError(ex.Message, ex.ToString(), "", "");
            }
            if (setColors)
            {
                foreach (ToolStripItem item in this._toolBar.Items)
                {
                    if (item is ToolStripControlHost host)
                    {
                        (host.Control as WindowPanel)?.SetColors();
                    }
                }
            }
		}

        private void FormClosed(object sender, FormClosedEventArgs e)
		{
            Form form = (Form)sender;
            form.FormClosed -= this.FormClosed;
			// Detaching first ensures this handler runs once per form before focus moves to the
			// next window.
			CommonWindowsManager.Instance.SwitchToNextWindow(form);
        }
    }
}

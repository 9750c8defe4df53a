namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	partial class TipsControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._label = new TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel();
			this._timer = new System.Windows.Forms.Timer(this.components);
			this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
			this._nextButton = new NoFocusCueButton();
			this._prevButton = new NoFocusCueButton();
			this._closeButton = new NoFocusCueButton();
			this.SuspendLayout();
			// 
			// _label
			// 
			this._label.BackColor = System.Drawing.SystemColors.Window;
			this._label.BaseStylesheet = null;
			this._label.Dock = System.Windows.Forms.DockStyle.Fill;
			this._label.Location = new System.Drawing.Point(50, 0);
			this._label.Margin = new System.Windows.Forms.Padding(10, 0, 3, 0);
			this._label.Name = "_label";
			this._label.Size = new System.Drawing.Size(840, 28);
			this._label.TabIndex = 2;
			this._label.Text = "label";
			this._label.LinkClicked += new System.EventHandler<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlLinkClickedEventArgs>(this.LabelLinkClicked);
			// 
			// _nextButton
			// 
			this._nextButton.BackColor = System.Drawing.Color.Transparent;
			this._nextButton.Dock = System.Windows.Forms.DockStyle.Left;
			this._nextButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
			this._nextButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.GradientActiveCaption;
			this._nextButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._nextButton.HideLeftBorder = true;
			this._nextButton.HideRightBorder = true;
			this._nextButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.nav_green_right;
			this._nextButton.Location = new System.Drawing.Point(25, 0);
			this._nextButton.Margin = new System.Windows.Forms.Padding(0);
			this._nextButton.Name = "_nextButton";
			this._nextButton.Size = new System.Drawing.Size(25, 28);
			this._nextButton.TabIndex = 5;
			this._nextButton.TabStop = false;
			this._nextButton.UseVisualStyleBackColor = false;
			// 
			// _prevButton
			// 
			this._prevButton.BackColor = System.Drawing.Color.Transparent;
			this._prevButton.Dock = System.Windows.Forms.DockStyle.Left;
			this._prevButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
			this._prevButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.GradientActiveCaption;
			this._prevButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._prevButton.HideLeftBorder = true;
			this._prevButton.HideRightBorder = true;
			this._prevButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.nav_green_left;
			this._prevButton.Location = new System.Drawing.Point(0, 0);
			this._prevButton.Margin = new System.Windows.Forms.Padding(0);
			this._prevButton.Name = "_prevButton";
			this._prevButton.Size = new System.Drawing.Size(25, 28);
			this._prevButton.TabIndex = 4;
			this._prevButton.TabStop = false;
			this._prevButton.UseVisualStyleBackColor = false;
			// 
			// _closeButton
			// 
			this._closeButton.BackColor = System.Drawing.Color.Transparent;
			this._closeButton.Dock = System.Windows.Forms.DockStyle.Right;
			this._closeButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
			this._closeButton.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.GradientActiveCaption;
			this._closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._closeButton.HideLeftBorder = false;
			this._closeButton.HideRightBorder = false;
			this._closeButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.close_window;
			this._closeButton.Location = new System.Drawing.Point(890, 0);
			this._closeButton.Name = "_closeButton";
			this._closeButton.Size = new System.Drawing.Size(30, 28);
			this._closeButton.TabIndex = 1;
			this._closeButton.TabStop = false;
			this._closeButton.UseVisualStyleBackColor = false;
			this._closeButton.MouseHover += new System.EventHandler(this.CloseButtonMouseHover);
			// 
			// TipsControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.Controls.Add(this._label);
			this.Controls.Add(this._nextButton);
			this.Controls.Add(this._prevButton);
			this.Controls.Add(this._closeButton);
			this.Name = "TipsControl";
			this.Size = new System.Drawing.Size(920, 28);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
		private NoFocusCueButton _closeButton;
		private TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel _label;
		private NoFocusCueButton _prevButton;
		private NoFocusCueButton _nextButton;
		private System.Windows.Forms.Timer _timer;
		private Commands.CommandManager _commandManager;
	}
}

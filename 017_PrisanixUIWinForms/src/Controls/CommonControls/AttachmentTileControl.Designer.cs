namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    partial class AttachmentTileControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AttachmentTileControl));
            this._textPanel = new System.Windows.Forms.Panel();
            this._textBox = new System.Windows.Forms.TextBox();
            this._label = new System.Windows.Forms.Label();
            this._pictureBox = new System.Windows.Forms.PictureBox();
            this._textPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // _textPanel
            // 
            this._textPanel.Controls.Add(this._textBox);
            this._textPanel.Controls.Add(this._label);
            this._textPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._textPanel.Location = new System.Drawing.Point(0, 131);
            this._textPanel.Name = "_textPanel";
            this._textPanel.Size = new System.Drawing.Size(200, 39);
            this._textPanel.TabIndex = 1;
            // 
            // _textBox
            // 
            this._textBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._textBox.Location = new System.Drawing.Point(0, 0);
            this._textBox.Multiline = true;
            this._textBox.Name = "_textBox";
            this._textBox.Size = new System.Drawing.Size(200, 39);
            this._textBox.TabIndex = 1;
            this._textBox.Visible = false;
            // 
            // _label
            // 
            this._label.AutoEllipsis = true;
            this._label.BackColor = System.Drawing.SystemColors.Control;
            this._label.Dock = System.Windows.Forms.DockStyle.Fill;
            this._label.ForeColor = System.Drawing.SystemColors.ControlText;
            this._label.Location = new System.Drawing.Point(0, 0);
            this._label.Name = "_label";
            this._label.Size = new System.Drawing.Size(200, 39);
            this._label.TabIndex = 0;
            this._label.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // _pictureBox
            // 
            this._pictureBox.BackColor = System.Drawing.SystemColors.Control;
            this._pictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._pictureBox.Image = ((System.Drawing.Image)(resources.GetObject("_pictureBox.Image")));
            this._pictureBox.Location = new System.Drawing.Point(0, 0);
            this._pictureBox.Name = "_pictureBox";
            this._pictureBox.Size = new System.Drawing.Size(200, 131);
            this._pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this._pictureBox.TabIndex = 0;
            this._pictureBox.TabStop = false;
            // 
            // AttachmentTileControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._pictureBox);
            this.Controls.Add(this._textPanel);
            this.Name = "AttachmentTileControl";
            this.Size = new System.Drawing.Size(200, 170);
            this._textPanel.ResumeLayout(false);
            this._textPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pictureBox)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox _pictureBox;
        private System.Windows.Forms.Panel _textPanel;
        private System.Windows.Forms.Label _label;
        private System.Windows.Forms.TextBox _textBox;
    }
}

/*
 * Draws one tile: a fill-docked button showing a dictionary item's name, plus a small corner label
 * showing its shortcut number. A click on the button raises TileSelect with the tile as sender.
 * Groups get a fixed background colour, while Selected swaps system highlight colours for
 * non-group items only.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Prisanix.Query;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    public class DictionaryListTouchTileControl : UserControl
    {
        Objects.DictionaryObject _object;
        bool _selected;

        public event EventHandler TileSelect;

        public DictionaryListTouchTileControl()
        {
            InitializeComponent();

            _tileButton.Click += OnTileSelect;

            _tileButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(177, 181, 186);
        }

        void OnTileSelect(object sender, EventArgs e)
        {
            TileSelect?.Invoke(this, e);
        }

        /// <summary>
        /// Keys.None unless assigned; the list control matches it, combined with its modifier,
        /// against pressed keys.
        /// </summary>
        [Browsable(false)]
        public Keys ShortCut { get; set; }

        [Browsable(false)]
        public bool Selected
        {
            get => _selected;

            set
            {
                _selected = value;

                // Is false when no object is set yet, so Selected assigned before Object only
                // stores the flag.
                if (_object?.IsGroup == false)
                {
                    _tileButton.BackColor = _selected ? System.Drawing.SystemColors.Highlight : System.Drawing.SystemColors.Control;
                    _tileButton.ForeColor = _selected ? System.Drawing.SystemColors.HighlightText : System.Drawing.SystemColors.ControlText;
                }
            }
        }

        public string Number
        {
            get => _numberLabel.Text;

            set
            {
                _numberLabel.Text = value;

                // The label is hidden whenever its text is empty.
                _numberLabel.Visible = !string.IsNullOrEmpty(_numberLabel.Text);
            }
        }

        [Browsable(false)]
        public Objects.DictionaryObject Object
        {
            get => _object;

            set
            {
                _object = value;

                // Expects a non-null item; a non-group keeps the current back colour, which
                // Selected sets.
                _tileButton.Text = _object.Name;

                _tileButton.BackColor = _object.IsGroup ? System.Drawing.Color.FromArgb(234, 183, 102) : _tileButton.BackColor;
            }
        }

        #region Designer

        private System.ComponentModel.IContainer components;
        private NoFocusCueButton _tileButton;
        private System.Windows.Forms.Label _numberLabel;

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
            this._numberLabel = new System.Windows.Forms.Label();
            this._tileButton = new Prisanix.UI.WinForms.Controls.CommonControls.NoFocusCueButton();
            this.SuspendLayout();
            // 
            // _numberLabel
            //
            this._numberLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._numberLabel.ForeColor = System.Drawing.SystemColors.GrayText;
            this._numberLabel.Location = new System.Drawing.Point(80, 60);
            this._numberLabel.Name = "_numberLabel";
            this._numberLabel.Size = new System.Drawing.Size(14, 14);
            this._numberLabel.TabIndex = 1;
            this._numberLabel.Text = "9";
            this._numberLabel.Visible = false;
            // 
            // _tileButton
            // 
            this._tileButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tileButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this._tileButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._tileButton.HideLeftBorder = false;
            this._tileButton.HideRightBorder = false;
            this._tileButton.Location = new System.Drawing.Point(0, 0);
            this._tileButton.Name = "_tileButton";
            this._tileButton.Size = new System.Drawing.Size(95, 76);
            this._tileButton.TabIndex = 0;
            this._tileButton.Text = "name";
            this._tileButton.UseVisualStyleBackColor = true;
            // 
            // DictionaryListTouchTileControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._numberLabel);
            this.Controls.Add(this._tileButton);
            this.Name = "DictionaryListTouchTileControl";
            this.Size = new System.Drawing.Size(95, 76);
            this.ResumeLayout(false);
        }

        #endregion
    }
}

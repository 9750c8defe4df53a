/*
 * Shows one attachment as a tile, with an image area above and an editable name strip below.
 * Clicks on the image or the label raise TileSelect, and double-clicks either open the attachment
 * body from a temp file or switch the label to a text box for renaming. Object must be set before
 * the control loads, and Selected only after it has a parent, because both read through those
 * references. OnLoad swaps the stored placeholder picture for a scaled thumbnail when the type is
 * a known image extension.
 */
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    public partial class AttachmentTileControl : UserControl
    {
        AttachmentObject _object;
        bool _selected;

        /// <summary>
        /// Raised with this tile as sender, so a container can track which tile is current.
        /// </summary>
        public event EventHandler TileSelect;

        public AttachmentTileControl()
        {
            InitializeComponent();
            _label.Click += OnTileSelect;
            _pictureBox.Click += OnTileSelect;

            _pictureBox.DoubleClick += PictureBoxDoubleClick;

            _label.DoubleClick += LabelDoubleClick;

            _textBox.KeyUp += TextBoxKeyUp;
            _textBox.LostFocus += TextBoxLostFocus;
        }

        /// <summary>
        /// Restores the label view without saving, so the text box's contents are dropped.
        /// </summary>
        public void CancelEdit()
        {
            _label.Visible = true;
            _textBox.Visible = false;
        }

        void TextBoxLostFocus(object sender, EventArgs e)
        {
            CancelEdit();
        }

        void TextBoxKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Escape)
            {
                CancelEdit();
            }
            // A multiline box has already inserted the line break by KeyUp, so trailing CR/LF are
            // trimmed before saving the name.
            if (e.KeyData == Keys.Return)
            {
                _label.Visible = true;
                _textBox.Visible = false;

                Object.Name = _textBox.Text.TrimEnd('\r', '\n');
                _label.Text = Object.Name;
            }
        }
        /// <summary>
        /// A double-click also fires Click first, so the tile is selected before editing begins.
        /// </summary>
        void LabelDoubleClick(object sender, EventArgs e)
        {
            if (ReadOnly)
                return;

            _label.Visible = false;
            _textBox.Text = Object.Name;
            _textBox.Visible = true;
            _textBox.SelectAll();
            _textBox.Focus();
        }

        void PictureBoxDoubleClick(object sender, EventArgs e)
        {
            var bytes = Object.Body;
            if (bytes != null)
            {
                // GetFileName keeps only the last path segment, so a name containing separators
                // cannot point outside the temp folder.
                string fileName = Path.GetFileName(Object.Name + "." + Object.Type);
                string tempPath = Path.Combine(Path.GetTempPath(), fileName);
                try
                {
                    File.WriteAllBytes(tempPath, bytes);
                    // Process.Start with a file path opens it in whatever program is associated
                    // with its extension.
                    Process.Start(tempPath);
                }
                catch (Exception ex)
                {
                    UI.Abstractions.UiServices.Current.Dialogs.ShowError(ex.Message, null, null);
                }
            }
        }

        void OnTileSelect(object sender, EventArgs e)
        {
            TileSelect?.Invoke(this, e);
        }

        [ Browsable(false)]
        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                // Unselected tiles take the parent's back colour, so a parent must exist when this
                // is set.
                _label.BackColor = _selected ? SystemColors.Highlight : this.Parent.BackColor;
                _pictureBox.BackColor = _selected ? SystemColors.Highlight : this.Parent.BackColor;
                _label.ForeColor = _selected ? SystemColors.HighlightText : SystemColors.ControlText;
            }
        }

        public bool ReadOnly { get; set; }

        public bool ShowName
        {
            get => _textPanel.Visible;
            set => _textPanel.Visible = value;
        }

        [ Browsable(false)]
        public AttachmentObject Object
        {
            get => _object;
            set
            {
                _object = value;
                _label.Text = _object.Name;
                // Caps the rename box at the name field's length. The first field matching the
                // name field must be a StringField, or this throws.
                _textBox.MaxLength = ((StringField)_object.MetaData.Fields.First(f => f.LikeIs(_object.MetaData.NameField))).MaxLength;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Type is compared case-sensitively, so "JPG" keeps the placeholder image.
            switch (_object.Type)
            {
                case "jpg":
                case "jpeg":
                case "png":
                    _pictureBox.Image = ByteToImage(_object.Body, _pictureBox.ClientSize);
                    break;
                default:
                    break;
            }
            base.OnLoad(e);
        }
        /// <summary>
        /// Draws the image into a bitmap of exactly size. Smaller images are centred at natural
        /// size, for example 100×50 in 200×131 lands at (50,40). Larger ones are scaled by the
        /// tighter ratio, for example 400×100 gives min(0.5,1.31)=0.5, so 200×50 at (0,40.5).
        /// </summary>
        public static Image ByteToImage(byte[] blob, Size size)
        {
            Bitmap mBitmap = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(mBitmap))
            {
                using (MemoryStream mStream = new MemoryStream())
                {
                    mStream.Write(blob, 0, blob.Length);
                    mStream.Position = 0;
                    var map = Image.FromStream(mStream);
                    if (map.Width <= size.Width && map.Height <= size.Height)
                    {
                        g.DrawImage(map, new Rectangle((size.Width - map.Width) / 2, (size.Height - map.Height) / 2, map.Width, map.Height));
                    }
                    else
                    {
                        var maxSize = Math.Min((float)size.Width / map.Size.Width, (float)size.Height / map.Size.Height);
                        RectangleF newSizeRect = new RectangleF()
                        {
                            Width = maxSize * map.Size.Width,
                            Height = maxSize * map.Size.Height,
                        };
                        newSizeRect.X = (size.Width - newSizeRect.Width) / 2;
                        newSizeRect.Y = (size.Height - newSizeRect.Height) / 2;
                        g.DrawImage(map, newSizeRect);
                    }
                }
            }
            return mBitmap;
        }
    }
}

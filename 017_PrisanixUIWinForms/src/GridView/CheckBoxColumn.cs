using System;
using System.Drawing;
using System.Windows.Forms;
using Prisanix.Database;

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// A boolean column drawn as a check box, or as the images named by TrueImage and FalseImage
    /// when set; starting an edit toggles the value.
    /// </summary>
    public class CheckBoxColumn : BaseColumn
    {
        public string TrueImage { get; set; }

        public string FalseImage { get; set; }

        public CheckBoxColumn()
        {
            ContentAlignment = ContentAlignment.MiddleCenter;
        }

        public override void Render(Graphics g, RectangleF bounds, int row, Abstractions.Grid.GridDataSourceBase dataSource)
        {
            base.Render(g, bounds, row, dataSource);
            bool value = DataConverter.ToBoolean(GetData(row, dataSource));
            string imageName = value ? TrueImage : FalseImage;
            if (!string.IsNullOrEmpty(TrueImage) || !string.IsNullOrEmpty(FalseImage))
            {
                Image image = string.IsNullOrEmpty(imageName) ? null : Controls.ControlsHelper.GetImage(imageName);
                if (image != null)
                    g.DrawImageUnscaledAndClipped(image, new Rectangle(
                        (int)Math.Max(bounds.X, bounds.X + bounds.Width / 2 - image.Width / 2),
                        (int)Math.Max(bounds.Y, bounds.Y + bounds.Height / 2 - image.Height / 2),
                        (int)Math.Min(image.Width, bounds.Width), (int)Math.Min(image.Height, bounds.Height)));
                return;
            }

            int size = (int)Math.Min(13, Math.Min(bounds.Width, bounds.Height));
            var location = new Point((int)(bounds.X + (bounds.Width - size) / 2), (int)(bounds.Y + (bounds.Height - size) / 2));
            ControlPaint.DrawCheckBox(g, new Rectangle(location, new Size(size, size)),
                (value ? ButtonState.Checked : ButtonState.Normal) | (ReadOnly ? ButtonState.Inactive : ButtonState.Normal) | ButtonState.Flat);
        }

        public override void StartEdit(Rectangle bounds, object data)
        {
            if (ReadOnly || !RaiseBeforeStartEdit())
            {
                EndEdit();
                return;
            }

            _newValue = !DataConverter.ToBoolean(data);
            EndEdit();
        }

        private bool? _newValue;

        public override void EndEditAndSetData()
        {
            if (_newValue.HasValue)
            {
                SetData(_newValue.Value);
                _newValue = null;
            }
        }
    }
}

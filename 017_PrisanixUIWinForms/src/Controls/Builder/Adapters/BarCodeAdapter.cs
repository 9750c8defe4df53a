/*
 * Draws a panel's text as a QR code that fills the panel, rebuilding the barcode on every paint so
 * it follows the panel's current size and text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    class BarCodeAdapter : LabelAsTextControlAdapter
    {
        public BarCodeAdapter(BarCodeMetadata metadata, FormContext context, BaseControlAdapter parent) : base(
            metadata, new Panel(), context, parent)
        {
            Control.Paint += (sender, args) =>
            {
                try
                {
                    ZXing.BarcodeWriter barcodeWriter = new ZXing.BarcodeWriter
                    {
                        Format = ZXing.BarcodeFormat.QR_CODE,
                        Options = new ZXing.QrCode.QrCodeEncodingOptions
                        {
                            PureBarcode = true,
                            Margin = 0,
                            Height = Control.Height,
                            Width = Control.Width,
                            CharacterSet = "utf-8"
                        }
                    };

                    // The background is filled first. Any exception while encoding or drawing is
                    // swallowed, so when the text cannot be encoded only the filled background
                    // shows.
                    args.Graphics.FillRectangle(SystemBrushes.Control, args.ClipRectangle);
                    using (var bitmap = barcodeWriter.Write(Control.Text))
                    {
                        args.Graphics.DrawImage(bitmap, Control.ClientRectangle);
                    }
                }
                catch
                {
                }
            };

            // Label and Text both set the panel text, and Refresh repaints at once so the code is
            // regenerated.
            PropertyChanged += (p, v) =>
            {
                if (p == LabelProperty || p == TextProperty)
                {
                    Control.Text = Convert.ToString(v);
                    Control.Refresh();
                    return true;
                }

                return false;
            };
        }
    }
}

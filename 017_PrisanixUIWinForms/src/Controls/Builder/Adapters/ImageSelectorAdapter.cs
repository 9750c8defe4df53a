/*
 * Connects an ImageSelector to the context through the Image property, which carries the image as
 * PNG-encoded bytes. A picked image is encoded and published, and then ImageSelected actions run;
 * incoming values are decoded back into the selector.
 */
using System.Drawing.Imaging;
using System.IO;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.CommonControls;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class ImageSelectorAdapter : ControlAdapter<ImageSelectorMetadata, ImageSelector>
    {
        public const string ImageProperty = "Image";

        public ImageSelectorAdapter(ImageSelectorMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new ImageSelector(), context, parent)
        {
            Control.Load += (sender, args) =>
            {
                if (KApp.Context != null)
                {
                    TryToDoActions("Load");
                }
            };
            Control.ImageChanged += (s, e) =>
            {
                byte[] result = null;
                // Clearing the image publishes null instead of bytes.
                if (Control.SelectedImage != null)
                {
                    MemoryStream stream = new MemoryStream();
                    // Re-encoding as PNG gives the same byte form whatever the source format was.
                    Control.SelectedImage.Save(stream, ImageFormat.Png);
                    result = stream.ToArray();
                }
                SetPropertyValue(ImageProperty, () => result);
                TryToDoActions("ImageSelected");
            };

            PropertyChanged += (p, v) =>
            {
                if (p == ImageProperty)
                {
                    // Any value that is not a byte array, including null, clears the image.
                    Control.SelectedImage = v is byte[] ? System.Drawing.Image.FromStream(new MemoryStream((byte[])v)) : null;
                    return true;
                }
                return false;
            };
        }
    }
}

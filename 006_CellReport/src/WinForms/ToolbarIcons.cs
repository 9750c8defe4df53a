/*
 * Loads toolbar images and the application icon from resources embedded in this assembly. The
 * resource name is a fixed prefix plus a file name. Each property call reads the resource again
 * and returns a new object, which the caller owns. A missing resource raises
 * InvalidOperationException.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace CellReport.WinForms
{
    public static class ToolbarIcons
    {
        private const string ResourcePrefix = "CellReport.WinForms.Assets.Icons.";

        private static readonly Assembly Assembly = typeof(ToolbarIcons).Assembly;

        public static Bitmap ArrowLeft => GetBitmap("arrow_left.png");

        public static Bitmap ArrowRight => GetBitmap("arrow_right.png");

        public static Bitmap Bookmark => GetBitmap("bookmark.png");

        public static Bitmap DocumentArrowLeftright => GetBitmap("document_arrow_leftright.png");

        public static Bitmap Excel2013_16 => GetBitmap("excel2013-16.png");

        public static Bitmap Find => GetBitmap("find.png");

        public static Bitmap NavBlueLeft => GetBitmap("nav_blue_left.png");

        public static Bitmap NavBlueRight => GetBitmap("nav_blue_right.png");

        public static Bitmap Pdf2616_32 => GetBitmap("pdf-2616_32.png");

        public static Bitmap Print => GetBitmap("print.png");

        public static Bitmap PrintPreview => GetBitmap("print_preview.png");

        public static Bitmap PrintSetup => GetBitmap("print_setup.png");

        public static Bitmap Save => GetBitmap("save.png");

        public static Bitmap ShowColumns16x16 => GetBitmap("show_columns_16x16.png");

        public static Bitmap ShowGrid16x16 => GetBitmap("show_grid_16x16.png");

        public static Icon App => LoadIcon("app.ico");

        /// <summary>
        /// GDI+ requires a Bitmap built from a stream to keep that stream open. Copying it into a
        /// new Bitmap lets both the stream and the temporary image be disposed here.
        /// </summary>
        private static Bitmap GetBitmap(string fileName)
        {
            using (var stream = OpenStream(fileName))
            {
                using (var image = new Bitmap(stream))
                {
                    return new Bitmap(image);
                }
            }
        }

        /// <summary>
        /// The icon is built while the stream is open, and the stream is disposed when the method
        /// returns.
        /// </summary>
        private static Icon LoadIcon(string fileName)
        {
            using (var stream = OpenStream(fileName))
            {
                return new Icon(stream);
            }
        }

        /// <summary>
        /// For example "find.png" becomes "CellReport.WinForms.Assets.Icons.find.png".
        /// GetManifestResourceStream returns null when no resource has that name, so null is turned
        /// into an exception naming the resource. The caller must dispose the returned stream.
        /// </summary>
        private static Stream OpenStream(string fileName)
        {
            var resourceName = ResourcePrefix + fileName;
            var stream = Assembly.GetManifestResourceStream(resourceName);

            if (stream == null)
            {
                throw new InvalidOperationException("Embedded resource not found: " + resourceName);
            }

            return stream;
        }
    }
}

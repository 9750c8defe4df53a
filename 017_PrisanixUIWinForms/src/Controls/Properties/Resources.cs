/*
 * Static accessors hand out the library's images and the embedded printout template. Every image
 * property is expression-bodied, so a read calls GetImage again and yields a distinct Bitmap
 * object. Two reads of the same property are never reference-equal, and each object can be
 * disposed or changed on its own without touching the next read. ReportTemplate likewise reads the
 * manifest resource on every access and returns a freshly built array. Code that needs the same
 * image or bytes several times should keep the first result rather than read the property again.
 */
using System.Drawing;

namespace Prisanix.UI.WinForms.Controls.Properties
{
    /// <summary>
    /// The images of the UI library. The pictures themselves are not in the repository: each name
    /// gives a blank (transparent) 32x32 placeholder, a new one on every read, as a resource read does.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Bitmap(int, int) creates a 32 by 32 image in the 32-bit ARGB pixel format.
        /// </summary>
        private static Bitmap GetImage(string name) => new Bitmap(32, 32);

        /// <summary>
        /// Each property passes its own name to GetImage. A new image follows the same one-line
        /// pattern, and callers refer to the property names exactly as they are written here.
        /// </summary>
        internal static Bitmap delete => GetImage("delete");

        internal static Bitmap add => GetImage("add");

        internal static Bitmap report_open => GetImage("report_open");

        internal static Bitmap documents_flat_two => GetImage("documents_flat_two");

        internal static Bitmap remove => GetImage("remove");

        internal static Bitmap history => GetImage("history");

        internal static Bitmap document_flat_edit => GetImage("document_flat_edit");

        internal static Bitmap arrow_up => GetImage("arrow_up");

        internal static Bitmap arrow_down => GetImage("arrow_down");

        internal static Bitmap help => GetImage("help");

        internal static Bitmap documents_flat => GetImage("documents_flat");

        internal static Bitmap tools => GetImage("tools");

        internal static Bitmap refresh_update => GetImage("refresh_update");

        internal static Bitmap folder => GetImage("folder");

        internal static Bitmap document_flat_delete2 => GetImage("document_flat_delete2");

        internal static Bitmap picture => GetImage("picture");

        internal static Bitmap filter_delete2 => GetImage("filter_delete2");

        internal static Bitmap filter => GetImage("filter");

        internal static Bitmap document_flat_add_excel => GetImage("document_flat_add_excel");

        internal static Bitmap document_flat => GetImage("document_flat");

        internal static Bitmap table => GetImage("table");

        internal static Bitmap select_none => GetImage("select_none");

        internal static Bitmap select_all => GetImage("select_all");

        internal static Bitmap folder_open => GetImage("folder_open");

        internal static Bitmap find => GetImage("find");

        internal static Bitmap document_flat_export => GetImage("document_flat_export");

        internal static Bitmap application_gear => GetImage("application_gear");

        internal static Bitmap user_group => GetImage("user_group");

        internal static Bitmap tree => GetImage("tree");

        internal static Bitmap select => GetImage("select");

        internal static Bitmap piece => GetImage("piece");

        internal static Bitmap gear => GetImage("gear");

        internal static Bitmap folder_open_delete2 => GetImage("folder_open_delete2");

        internal static Bitmap folder_delete2 => GetImage("folder_delete2");

        internal static Bitmap document_flat_check => GetImage("document_flat_check");

        internal static Bitmap document_flat_add => GetImage("document_flat_add");

        internal static Bitmap close_window => GetImage("close_window");

        internal static Bitmap calendar_selection => GetImage("calendar_selection");

        internal static Bitmap calc => GetImage("calc");

        internal static Bitmap attach => GetImage("attach");

        internal static Bitmap arrow_right => GetImage("arrow_right");

        internal static Bitmap arrow_left => GetImage("arrow_left");

        internal static Bitmap archive => GetImage("archive");

        internal static Bitmap warning => GetImage("warning");

        internal static Bitmap user_change => GetImage("user_change");

        internal static Bitmap security_lock => GetImage("security_lock");

        internal static Bitmap save => GetImage("save");

        internal static Bitmap print => GetImage("print");

        internal static Bitmap plus => GetImage("plus");

        internal static Bitmap nav_green_right => GetImage("nav_green_right");

        internal static Bitmap nav_green_left => GetImage("nav_green_left");

        internal static Bitmap link => GetImage("link");

        internal static Bitmap info => GetImage("info");

        internal static Bitmap expand_button => GetImage("expand_button");

        internal static Bitmap error_small => GetImage("error_small");

        internal static Bitmap document_flat_mail_delete2 => GetImage("document_flat_mail_delete2");

        internal static Bitmap document_flat_mail_check => GetImage("document_flat_mail_check");

        internal static Bitmap document_flat_mail => GetImage("document_flat_mail");

        internal static Bitmap document_flat_check2 => GetImage("document_flat_check2");

        internal static Bitmap comment => GetImage("comment");

        internal static Bitmap collapse_button => GetImage("collapse_button");

        internal static Bitmap calendar2 => GetImage("calendar2");

        /// <summary>
        /// Last of the image accessors. ReportTemplate below is the only member that reads from the
        /// assembly.
        /// </summary>
        internal static Bitmap action_play => GetImage("action_play");
    
        /// <summary>
        /// The CellReport template of a grid printout (section "Шапка", parameter "Название"),
        /// embedded as ReportTemplate.crt beside this file.
        /// </summary>
        internal static byte[] ReportTemplate
        {
            get
            {
                // The manifest name follows the build's convention of root namespace, folder path
                // and file name joined by dots. Moving or renaming ReportTemplate.crt, or changing
                // the root namespace, changes the real name, and the lookup then returns null. The
                // using block disposes the resource stream once the copy is done, including when
                // the copy throws.
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("Prisanix.UI.WinForms.Controls.Properties.ReportTemplate.crt"))
                {
                    // Turns a missing resource into a FileNotFoundException that names the file,
                    // raised on the first read, instead of a NullReferenceException at CopyTo.
                    if (stream == null)
                        throw new System.IO.FileNotFoundException("ReportTemplate.crt");
                    // The whole resource is copied into memory, and ToArray returns a new array.
                    // Changing the returned bytes does not affect what the next read returns.
                    var memory = new System.IO.MemoryStream();
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
}
}

/*
 * Covers two UsersForm and attachment paths. UserRoleJob stores a new role in the repository's
 * configuration and refreshes the user list. It then adds a user with that role through the form's
 * private fields, and checks the role on the user read back from the context. AttachmentSaveJob
 * writes a temp file and adds it to a new Income document's attachments. It then reopens the
 * attachments, saves the file out through the save dialog, and compares the bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>The role a user is added with, and an attachment saved back to a file.</summary>
    public partial class ScreenTests
    {
        [Fact]
        public void UserAddedWithARoleGetsThatRole() => RunJob(nameof(UserRoleJob));

        private static void UserRoleJob(DesktopDriver driver, MainForm mainForm)
        {
            // Test data: a role besides the administrators'.
            var cashier = new Role { Code = Guid.NewGuid(), Name = "Cashier" };
            // The role is stored under its code's text with the kind "role". The users are then
            // refreshed before the list opens, so the form can offer the new role.
            driver.Read(mainForm, () =>
            {
                KApp.Context.Repository.SaveConfig(cashier.Code.ToString(), "role", cashier);
                KApp.Context.Users.RefreshUsers();
                return true;
            });

            Link(driver, mainForm, "prisanix://UsersList");
            var form = driver.WaitForm<UsersForm>();
            driver.Post(form, () =>
            {
                // The form's private controls are reached by field name, so renaming those fields
                // breaks this job.
                DesktopDriver.Field<TextBox>(form, "_nameTextBox").Text = "till";
                DesktopDriver.Field<TextBox>(form, "_passwordTextBox").Text = "pw1";
                var roles = DesktopDriver.Field<ComboBox>(form, "_roleComboBox");
                // FindStringExact returns -1 when no item matches, which leaves no role selected,
                // so the role checks below fail.
                roles.SelectedIndex = roles.FindStringExact("Cashier");
                DesktopDriver.Field<Button>(form, "_addButton").PerformClick();
            });
            Assert.Contains("till", driver.Read(form, () => form.UserNames));
            // Single throws if there is no user or more than one user named till.
            User user = driver.Read(mainForm, () => KApp.Context.Users.Users.Single(u => u.Name == "till"));
            Assert.Equal(cashier.Code, user.RoleCode);
            Assert.Equal("Cashier", driver.Read(mainForm, () => user.Role.Name));
        }

        [Fact]
        public void AttachmentIsSavedBackToAFile() => RunJob(nameof(AttachmentSaveJob));

        private static void AttachmentSaveJob(DesktopDriver driver, MainForm mainForm)
        {
            // The 600 bytes follow a pattern that wraps at 256 (the cast keeps the low byte), so
            // the saved copy can be compared byte by byte.
            byte[] body = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            // The Guid in "N" format makes the name unique per run; the saved copy sits beside it
            // with a .back suffix.
            string file = Path.Combine(Path.GetTempPath(), "prisanix-scan-" + Guid.NewGuid().ToString("N") + ".bin");
            string saved = file + ".back";
            File.WriteAllBytes(file, body);
            Guid code = driver.Read(mainForm, () =>
            {
                // The Income document is saved so that it has a code to open.
                DocumentObject doc = KApp.Context.Repository.CreateDocument("Income");
                KApp.Context.Repository.SaveChanges(doc);
                return doc.Code;
            });

            // Added and stored with the document.
            driver.Post(mainForm, () => DocumentUtils.Open(code));
            var docForm = driver.WaitForm<DocumentForm>();
            // ShowAttachments is a non-public method, called by name through DesktopDriver.Call.
            driver.Post(docForm, () => DesktopDriver.Call(docForm, "ShowAttachments"));
            var form = driver.WaitForm<AttachmentsForm>();
            driver.Post(form, () => DesktopDriver.Field<AttachmentsControl>(form, "_attachmentsControl").AddFile(file));
            driver.Post(form, () => DesktopDriver.Field<Button>(form, "_okButton").PerformClick());
            // The condition is read from the test thread every 100 ms until the window is gone or
            // hidden.
            WaitUntil(() => form.IsDisposed || !form.Visible, "the attachments window did not close");

            // Opened again: its tile clicked, Save as, the file named in the save dialog.
            driver.Post(docForm, () => DesktopDriver.Call(docForm, "ShowAttachments"));
            form = driver.WaitForm<AttachmentsForm>();
            var control = DesktopDriver.Field<AttachmentsControl>(form, "_attachmentsControl");
            // The tile's picture box is sent OnClick directly, as a click on it would be.
            driver.Post(form, () => DesktopDriver.Call(DesktopDriver.Field<PictureBox>(Find<AttachmentTileControl>(control), "_pictureBox"), "OnClick", EventArgs.Empty));
            driver.Post(form, () => DesktopDriver.Field<ToolStripButton>(control, "_saveButton").PerformClick());
            driver.SaveInFileDialog(saved);
            // The wait covers the full length as well as the file's existence, so the comparison
            // below does not read a partly written file.
            WaitUntil(() => File.Exists(saved) && new FileInfo(saved).Length == body.Length, "the attachment was not saved");
            driver.Post(form, () => DesktopDriver.Field<Button>(form, "_okButton").PerformClick());
            WaitUntil(() => form.IsDisposed || !form.Visible, "the attachments window did not close");
            // The whole content must match, not only the length.
            Assert.Equal(body, File.ReadAllBytes(saved));
        }
    }
}

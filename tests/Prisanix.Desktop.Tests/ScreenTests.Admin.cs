using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The admin screens: roles and interfaces, the org structure, the modules manager, a start
    /// wizard (with a custom dialog of its step) and the attachments of a document.
    /// </summary>
    public partial class ScreenTests
    {
        [Fact]
        public void RolesAndInterfacesAddAnInterfaceAndARoleThatHasIt() => RunJob(nameof(RolesJob));

        private static void RolesJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://RolesAndInterfaces");
            var form = driver.WaitForm<RolesAndInterfacesForm>();

            // Controls are reached through their private field names, so renaming such a field in
            // a form breaks these tests.
            driver.Post(form, () => DesktopDriver.Field<ToolStripButton>(form, "_addInterfaceButton").PerformClick());
            var interfaceForm = driver.WaitForm<InterfaceEditForm>();
            driver.Post(interfaceForm, () =>
            {
                DesktopDriver.Field<TextBox>(interfaceForm, "_interfaceName").Text = "Front";
                DesktopDriver.Field<Button>(interfaceForm, "_okButton").PerformClick();
            });
            // An editor may be hidden rather than disposed, so either state counts as closed.
            WaitUntil(() => interfaceForm.IsDisposed || !interfaceForm.Visible, "the interface editor did not close");
            // The interface is read back from the repository's config list with the tag int, and
            // Single also checks that only one interface is named Front.
            var front = driver.Read(mainForm, () => KApp.Context.Repository.GetConfigs("int").OfType<Interface>().Single(i => i.Name == "Front"));

            // The new role gets the new interface and the right to read Goods.
            driver.Post(form, () =>
            {
                // Tab index 1 holds the roles. The add-role button is pressed after the tab
                // switch, within the same posted action.
                DesktopDriver.Field<TabControl>(form, "_tabControl").SelectedIndex = 1;
                DesktopDriver.Field<ToolStripButton>(form, "_addRoleButton").PerformClick();
            });
            var roleForm = driver.WaitForm<RoleEditForm>();
            driver.Post(roleForm, () =>
            {
                DesktopDriver.Field<TextBox>(roleForm, "_nameTextBox").Text = "Cashier";
                var interfaces = DesktopDriver.Field<CheckedListBox>(roleForm, "_interfacesList");
                // The list items are objects whose ToString is the interface name; FindIndex finds
                // the row for Front.
                interfaces.SetItemChecked(interfaces.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Front"), true);
                var dictionaries = DesktopDriver.Field<ListBox>(roleForm, "_dictionariesList");
                // Goods is selected first, so the first permission box ticked next belongs to
                // Goods; the assertion below expects that permission to be Read.
                dictionaries.SelectedItem = "Goods";
                DesktopDriver.Field<CheckedListBox>(roleForm, "_dictionaryPermissions").SetItemChecked(0, true);
            });
            // OK is posted as a separate action, so it runs after the edits above.
            driver.Post(roleForm, () => DesktopDriver.Field<Button>(roleForm, "_okButton").PerformClick());
            WaitUntil(() => roleForm.IsDisposed || !roleForm.Visible, "the role editor did not close");

            Role role = driver.Read(mainForm, () => KApp.Context.Repository.GetConfigs("role").OfType<Role>().Single(r => r.Name == "Cashier"));
            // The role must hold exactly the new interface, compared by Code.
            Assert.Equal(new[] { front.Code }, role.Interfaces.Select(i => i.Code).ToArray());
            Assert.Equal(DictionaryPermission.PermissionType.Read, role.GetChildren<DictionaryPermission>().Single(p => p.ObjectName == "Goods").Type);
        }

        [Fact]
        public void OrgStructureAddsAUnitAndAUnitUnderIt() => RunJob(nameof(OrgStructJob));

        private static void OrgStructJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://OrgStruct");
            var form = driver.WaitForm<StructTreeForm>();
            // The first unit lands under the root node, and selecting it makes the next unit its
            // child.
            AddUnit(driver, form, "Head office");
            driver.Post(form, () =>
            {
                var tree = DesktopDriver.Field<TreeView>(form, "_treeView");
                tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Head office");
            });
            AddUnit(driver, form, "Store 1");

            // The tree is read back from the database after each save.
            string[] paths = driver.Read(form, () => form.UnitPaths);
            // Paths join names with backslashes. Only their ends are checked, because the text of
            // the root node is not fixed here.
            Assert.Equal(2, paths.Length);
            Assert.EndsWith(@"\Head office", paths[0]);
            Assert.EndsWith(@"\Head office\Store 1", paths[1]);
        }

        private static void AddUnit(DesktopDriver driver, StructTreeForm form, string name)
        {
            driver.Post(form, () => DesktopDriver.Field<ToolStripButton>(form, "_addButton").PerformClick());
            // The unit dialog is found by the type name Form, and its controls are found by name
            // with a search through all child controls.
            var dialog = driver.WaitForm("Form");
            driver.Post(dialog, () =>
            {
                dialog.Controls.Find("_nameTextBox", true)[0].Text = name;
                ((Button)dialog.Controls.Find("_okButton", true)[0]).PerformClick();
            });
            WaitUntil(() => dialog.IsDisposed || !dialog.Visible, "the unit dialog did not close");
        }

        /// <summary>
        /// One fixed id ties together the zip written to disk, the catalog list and the installed
        /// module.
        /// </summary>
        private static readonly Guid ModuleId = new Guid("5d3c8a52-0f4e-4f7b-9d8e-2a61c0b7e913");

        /// <summary>
        /// A module package is a zip with a single manifest entry whose JSON gives the id, name,
        /// description and version.
        /// </summary>
        private static byte[] ModuleZip(string version)
        {
            using (var stream = new MemoryStream())
            {
                // The archive must be disposed before ToArray so its central directory is written;
                // the nested using ends before the return.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("demo.manifest.json").Open(), Encoding.UTF8))
                    writer.Write("{\"Id\":\"" + ModuleId + "\",\"Name\":\"Demo module\",\"Description\":\"A test module\",\"Version\":\"" + version + "\"}");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A module installed from its file (1.2) is offered as an update when the catalog (served
        /// here on this machine) has 1.3, and Install takes the catalog's 1.3.
        /// </summary>
        [Fact]
        public void ModulesManagerInstallsAModuleAndItsUpdateFromTheCatalog()
        {
            var listener = new HttpListener();
            // A random port from 20000 to 39999 is used for the catalog.
            int port = 20000 + new Random().Next(20000);
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            // Serve re-arms BeginGetContext on each request, so the listener keeps answering until
            // Close.
            listener.BeginGetContext(Serve, listener);
            // The catalog address reaches the app through this variable.
            Environment.SetEnvironmentVariable("PRISANIX_MODULES_URL", "http://localhost:" + port + "/");
            try
            {
                RunJob(nameof(ModulesJob));
            }
            finally
            {
                // The variable is pointed away from the closed listener, so later tests do not
                // reach it.
                Environment.SetEnvironmentVariable("PRISANIX_MODULES_URL", "http://localhost:9/");
                listener.Close();
            }
        }

        /// <summary>The catalog: the list of modules ("modules?...") and a module's data ("module?id=...").</summary>
        private static void Serve(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                // EndGetContext throws once the listener is closed, and the callback then just
                // returns.
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Serve, listener);
            }
            catch (Exception)
            {
                return;
            }
            // /modules gets a list holding version 1.3; any other path gets the 1.3 package as a
            // base64 JSON string.
            string answer = context.Request.Url.AbsolutePath == "/modules"
                ? "[{\"Id\":\"" + ModuleId + "\",\"Name\":\"Demo module\",\"Version\":\"1.3\"}]"
                : "\"" + Convert.ToBase64String(ModuleZip("1.3")) + "\"";
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static void ModulesJob(DesktopDriver driver, MainForm mainForm)
        {
            string zip = Path.Combine(Path.GetTempPath(), "prisanix-module-" + Guid.NewGuid().ToString("N") + ".zip");
            // The local file carries 1.2, so the catalog's 1.3 counts as an update.
            File.WriteAllBytes(zip, ModuleZip("1.2"));

            Link(driver, mainForm, "prisanix://ModulesManager");
            var form = driver.WaitForm<ModulesManagerForm>();
            // InstallFromFile is called with the path directly, and the message box it shows is
            // confirmed with OK.
            driver.Post(form, () => form.InstallFromFile(zip));
            driver.Answer(driver.WaitMessageBox(), DialogResult.OK);
            Assert.Equal("1.2", driver.Read(mainForm, () => KApp.Context.Modules.InstalledModules.Single(m => m.Id == ModuleId).Version));

            // CanUpdated and VersionForUpdate reflect the installed 1.2 against the catalog's 1.3.
            var shown = driver.Read(form, () => form.Modules.Single(m => m.Id == ModuleId));
            Assert.Equal(ModulesManagerForm.ModuleState.CanUpdated, shown.State);
            Assert.Equal("1.3", shown.VersionForUpdate);
            driver.Post(form, () =>
            {
                // Item 0 is selected because the catalog lists only the demo module.
                DesktopDriver.Field<ListView>(form, "_modulesList").Items[0].Selected = true;
                DesktopDriver.Field<ToolStripButton>(form, "_installButton").PerformClick();
            });
            driver.Answer(driver.WaitMessageBox(), DialogResult.OK);
            // After the second install the installed version must be the catalog's 1.3, and the
            // list must show the module as Installed.
            var installed = driver.Read(mainForm, () => KApp.Context.Modules.InstalledModules.Single(m => m.Id == ModuleId));
            Assert.Equal("1.3", installed.Version);
            Assert.Equal(ModulesManagerForm.ModuleState.Installed, driver.Read(form, () => form.Modules.Single(m => m.Id == ModuleId).State));
        }

        /// <summary>
        /// At the start an administrator is asked about a newer version that the web service (its
        /// stand-in, answering from its file) names, and not about the version that runs (Demo 1.0).
        /// </summary>
        [Fact]
        public void NewerVersionIsOfferedAtTheStartAndAnEqualOneIsNot()
        {
            // The version service answers from files in this folder, so the file written before
            // each run decides which version it reports.
            string folder = Path.Combine(Path.GetTempPath(), "prisanix-webapi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "Demo.version.json");
            using (var service = Prisanix.Tests.StandIn.Start("WebApiService", folder, out int port))
            {
                // The app reads the service address from this variable, and finally resets it even
                // when a job fails.
                Environment.SetEnvironmentVariable("PRISANIX_WEBAPI_URL", "http://127.0.0.1:" + port + "/");
                try
                {
                    // 1.0.1 is newer than the running 1.0, so a question is expected.
                    File.WriteAllText(file, "{\"Name\":\"Demo\",\"Version\":\"1.0.1\",\"DownloadUrl\":\"http://127.0.0.1:9/demo.zip\",\"ReleaseNotes\":\"Faster posting\"}");
                    RunJob(nameof(NewVersionJob));
                    // The same file is rewritten to 1.0, and now no question may appear.
                    File.WriteAllText(file, "{\"Name\":\"Demo\",\"Version\":\"1.0\",\"DownloadUrl\":\"http://127.0.0.1:9/demo.zip\",\"ReleaseNotes\":\"Faster posting\"}");
                    RunJob(nameof(SameVersionJob));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PRISANIX_WEBAPI_URL", "http://localhost:9/");
                }
            }
        }

        private static void NewVersionJob(DesktopDriver driver, MainForm mainForm)
        {
            var question = driver.WaitMessageBox();
            Assert.Contains("Faster posting", DesktopDriver.MessageText(question));
            // No declines the update.
            driver.Answer(question, DialogResult.No);
            // The end chain checks again when the main window closes; that question is answered No too.
            new Thread(() =>
            {
                // The watcher waits until the first box is gone, so WaitMessageBox cannot find
                // that same box again.
                while (!question.IsDisposed && question.Visible)
                    Thread.Sleep(100);
                // If no second box appears, the exception is swallowed and the watcher thread just
                // ends.
                try { driver.Answer(driver.WaitMessageBox(), DialogResult.No); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        private static void SameVersionJob(DesktopDriver driver, MainForm mainForm)
        {
            // Five seconds are allowed for a question to appear; after that none may be visible.
            Thread.Sleep(5000);
            // The message box is matched by the type name MessageBoxForm and must be visible to
            // count.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "MessageBoxForm" && f.Visible);
        }

        [Fact]
        public void AttachmentIsAddedToADocument() => RunJob(nameof(AttachmentsJob));

        private static void AttachmentsJob(DesktopDriver driver, MainForm mainForm)
        {
            string file = Path.Combine(Path.GetTempPath(), "prisanix-note-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "delivered in two boxes");
            // The document is created and saved through the repository, so the form opens an
            // existing record whose Code is known.
            Guid code = driver.Read(mainForm, () =>
            {
                DocumentObject doc = KApp.Context.Repository.CreateDocument("Income");
                doc["Comment"] = "with a file";
                KApp.Context.Repository.SaveChanges(doc);
                return doc.Code;
            });

            driver.Post(mainForm, () => DocumentUtils.Open(code));
            var docForm = driver.WaitForm<DocumentForm>();
            // ShowAttachments is a private method called by name through DesktopDriver.Call.
            driver.Post(docForm, () => DesktopDriver.Call(docForm, "ShowAttachments"));
            var form = driver.WaitForm<AttachmentsForm>();
            // AddFile takes the path directly, so no file dialog is involved.
            driver.Post(form, () => DesktopDriver.Field<AttachmentsControl>(form, "_attachmentsControl").AddFile(file));
            driver.Post(form, () => DesktopDriver.Field<Button>(form, "_okButton").PerformClick());
            WaitUntil(() => form.IsDisposed || !form.Visible, "the attachments window did not close");

            // Single also proves that exactly one attachment was stored; its name and body must
            // match the temp file.
            AttachmentObject attachment = driver.Read(mainForm, () => KApp.Context.Repository.GetAllAttachments("Income", code).Single());
            Assert.Equal(Path.GetFileName(file), attachment.Name);
            Assert.Equal("delivered in two boxes", Encoding.UTF8.GetString(attachment.Body));
        }

        /// <summary>
        /// A required start wizard opens at the start and can't be finished with its required field
        /// empty; the note of its step comes from a custom dialog; once finished it is no longer due.
        /// </summary>
        [Fact]
        public void StartWizardRunsAtStartUntilFinished()
        {
            // A fresh AppDomain gives the wizard run its own static state, such as KApp.Context,
            // apart from the other screen tests in this process.
            AppDomain domain = AppDomain.CreateDomain(nameof(WizardJob), null, AppDomain.CurrentDomain.SetupInformation);
            // The runner is created inside the new domain and used through a proxy, which
            // MarshalByRefObject allows.
            var runner = (WizardJobRunner)domain.CreateInstanceAndUnwrap(typeof(WizardJobRunner).Assembly.FullName, typeof(WizardJobRunner).FullName);
            runner.Run();
        }

        /// <summary>
        /// Runs the start path over the configuration with the wizard of TestData/Wizard added. The
        /// wizard opens inside the main window's start chain, so it is answered from a thread of its
        /// own while the start path waits for that chain; WizardJob then checks the outcome.
        /// </summary>
        public class WizardJobRunner : MarshalByRefObject
        {
            public void Run()
            {
                try
                {
                    // The wizard's configuration files are copied into a fresh work folder next to
                    // the standard ones.
                    string folder = StartPathTests.MakeWorkFolder();
                    foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "Wizard")))
                        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                    // failure carries an exception from the wizard thread to the main-window
                    // callback, which reads it only after Join.
                    Exception failure = null;
                    var wizardThread = new Thread(() =>
                    {
                        try
                        {
                            RunWizard(new DesktopDriver());
                        }
                        catch (Exception e)
                        {
                            failure = e;
                        }
                    }) { IsBackground = true };
                    // The thread starts first so it is already waiting when the wizard form
                    // appears.
                    wizardThread.Start();
                    // The config points at a SQLite database in the work folder, with an empty
                    // user and password, and loads its configurations from that folder.
                    StartPathTests.RunStartPath(config =>
                    {
                        config.Name = nameof(WizardJob);
                        config.Provider = "SQLite";
                        config.SqlServer = string.Empty;
                        config.Database = Path.Combine(folder, "desk.sqlite");
                        config.User = string.Empty;
                        config.SetPlainPassword(string.Empty);
                        config.Configs = folder;
                    }, false, (driver, mainForm) =>
                    {
                        // Three minutes matches the wizard thread's own wait for the form.
                        Assert.True(wizardThread.Join(TimeSpan.FromMinutes(3)), "the wizard was not answered");
                        if (failure != null)
                            throw new InvalidOperationException("the wizard failed", failure);
                        WizardJob(driver, mainForm);
                    });
                }
                catch (Exception e)
                {
                    // The full exception text, with its stack and inner exceptions, is rewrapped
                    // so it reaches the calling domain as one message.
                    throw new InvalidOperationException(e.ToString());
                }
            }
        }

        private static void RunWizard(DesktopDriver driver)
        {
            // The wait is 180000 ms, three minutes, because the whole start path runs before the
            // wizard appears.
            var wizard = driver.WaitForm<WizardForm>(180000);
            // The company box is the first TextBox on the wizard, and the Func finds it again each
            // time it is called.
            Func<TextBox> company = () => DesktopDriver.AllControls(wizard).OfType<TextBox>().First();

            // Finish with the company empty is refused.
            driver.Post(wizard, () => DesktopDriver.Field<Button>(wizard, "_finishButton").PerformClick());
            // A refused finish leaves the wizard visible.
            Assert.True(driver.Read(wizard, () => wizard.Visible), "the wizard was finished with an empty required field");

            // The note is entered in the custom dialog that the step's button opens.
            driver.Post(wizard, () => DesktopDriver.AllControls(wizard).OfType<Button>().First(b => b.Text == "Note...").PerformClick());
            // The step's Note... button opens a CustomDialogForm; its text box lives inside
            // FormContainer, and AcceptButton closes it.
            var dialog = driver.WaitForm<CustomDialogForm>();
            driver.Post(dialog, () =>
            {
                DesktopDriver.AllControls(dialog.FormContainer).OfType<TextBox>().First().Text = "first run";
                ((Button)dialog.AcceptButton).PerformClick();
            });
            WaitUntil(() => dialog.IsDisposed || !dialog.Visible, "the custom dialog did not close");
            // The dialog's text must land in the Note property of the current step's form context.
            Assert.Equal("first run", driver.Read(wizard, () => (string)wizard.CurrentStep.FormContext["Note"].GetValue()));

            driver.Post(wizard, () =>
            {
                // With the company filled in, finishing succeeds and the wizard closes.
                company().Text = "Acme Ltd";
                DesktopDriver.Field<Button>(wizard, "_finishButton").PerformClick();
            });
            WaitUntil(() => wizard.IsDisposed || !wizard.Visible, "the wizard did not close");
        }

        /// <summary>After the wizard was finished (RunWizard) it is no longer due.</summary>
        private static void WizardJob(DesktopDriver driver, MainForm mainForm)
        {
            // Once the wizard is finished, no wizard remains due.
            Assert.Empty(driver.Read(mainForm, () => KApp.Context.Services.GetService<IWizardService>().GetActualWizards()));
        }
    }
}

/*
 * Each test starts the desktop program fresh in an application domain of its own and runs the
 * start path to the main window. It then calls a static job method of this class, found by name,
 * with the driver and main form. Jobs open screens through the program's link handler and touch
 * controls on the UI thread with driver.Post and driver.Read. They check their results in the
 * repository through KApp.Context. Effects that come later, such as a form closing or a search
 * landing, are polled for up to thirty seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The screens that the ribbon's links open, each job driven through the program's own windows
    /// after the start path (a new SQLite configuration over the repository's Demo configuration).
    /// </summary>
    public partial class ScreenTests
    {
        /// <summary>Runs the named job of this class in a fresh start of the program.</summary>
        private static void RunJob(string job, bool module = false)
        {
            // The new domain copies the current domain's setup, so it loads the program's
            // assemblies from the same base directory while keeping its own copy of the program's
            // static windows and contexts. The domain is not unloaded here.
            AppDomain domain = AppDomain.CreateDomain(job, null, AppDomain.CurrentDomain.SetupInformation);
            // JobRunner derives from MarshalByRefObject, so the call returns a proxy and Run
            // executes inside the new domain rather than in the test's own domain.
            var runner = (JobRunner)domain.CreateInstanceAndUnwrap(typeof(JobRunner).Assembly.FullName, typeof(JobRunner).FullName);
            runner.Run(job, module);
        }

        public class JobRunner : MarshalByRefObject
        {
            /// <summary>
            /// Forwards with module false, so no business module is copied.
            /// </summary>
            public void Run(string job) => Run(job, false);

            /// <summary>With module, the business module (Module/ of the output) goes to the work folder's CommonServices.</summary>
            public void Run(string job, bool module)
            {
                try
                {
                    // Every job gets its own temporary copy of the config and TestData files, so
                    // jobs never share a database file.
                    string folder = StartPathTests.MakeWorkFolder();
                    // Each DLL in the output's Module folder is copied without overwrite. The copy
                    // throws if CommonServices is missing from the copied config or already holds
                    // a file of that name.
                    if (module)
                        foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Module"), "*.dll"))
                            File.Copy(file, Path.Combine(folder, "CommonServices", Path.GetFileName(file)));
                    // Overload resolution picks the private Run(string, string) here because
                    // folder is a string, not a bool.
                    Run(job, folder);
                }
                catch (Exception e)
                {
                    // Assertion failures cross back to the test's domain as text.
                    throw new InvalidOperationException(e.ToString());
                }
            }

            /// <summary>
            /// The job is looked up among private static methods of ScreenTests. Invoke wraps a
            /// failing job's exception in TargetInvocationException, whose text still carries the
            /// inner assertion message.
            /// </summary>
            private static void Run(string job, string folder)
            {
                var method = typeof(ScreenTests).GetMethod(job, BindingFlags.Static | BindingFlags.NonPublic);
                // With declineFirst false, the new database is created on the first OK. The SQLite
                // file lives in the work folder, and the configuration is named after the job.
                StartPathTests.RunStartPath(config =>
                {
                    config.Name = job;
                    config.Provider = "SQLite";
                    config.SqlServer = string.Empty;
                    config.Database = Path.Combine(folder, "desk.sqlite");
                    config.User = string.Empty;
                    config.SetPlainPassword(string.Empty);
                    config.Configs = folder;
                }, false, (driver, mainForm) => method.Invoke(null, new object[] { driver, mainForm }));
            }
        }

        /// <summary>
        /// The link is processed on the main form's thread and its screen opens later, so callers
        /// follow it with driver.WaitForm.
        /// </summary>
        private static void Link(DesktopDriver driver, MainForm mainForm, string link) =>
            driver.Post(mainForm, () => LinkHelper.ProcessLink(link));

        /// <summary>
        /// First() throws InvalidOperationException when no control of type T lies under parent.
        /// When several match, the first in AllControls' order is taken.
        /// </summary>
        private static T Find<T>(Control parent) where T : Control => DesktopDriver.AllControls(parent).OfType<T>().First();

        private static void WaitUntil(Func<bool> condition, string what)
        {
            // The condition is checked before each 100 ms sleep. The timeout is only tested after
            // a failed check, so a condition that turns true just before the thirty seconds run
            // out still passes.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException(what);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void DictionaryListAddsEditsFindsAndDeletesAnItem() => RunJob(nameof(DictionaryJob));

        private static void DictionaryJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://Dictionary/Goods/List");
            var listForm = driver.WaitForm<DictionaryListForm>();
            var list = driver.Read(listForm, () => Find<DictionaryList>(listForm));

            // Add: the new element opens in the default form (the configuration has none for Goods).
            driver.Post(list, () => DesktopDriver.Call(list, "NewElement"));
            var itemForm = driver.WaitForm<DefaultDictionaryForm>();
            driver.Post(itemForm, () =>
            {
                itemForm.Editors["Name"].Text = "Apple";
                itemForm.Editors["Price"].Text = "12.5";
            });
            driver.Post(itemForm, () => DesktopDriver.Field<Button>(itemForm, "_okButton").PerformClick());
            // Saving may either dispose the form or just hide it, so both count as closed.
            WaitUntil(() => itemForm.IsDisposed || !itemForm.Visible, "the new item's form did not close");
            // The code is read after the form closes, from the object that the save wrote.
            int code = itemForm.Object.Code;
            DictionaryObject item = driver.Read(mainForm, () => KApp.Context.Repository.GetDictionaryItem("Goods", code));
            Assert.Equal("Apple", item.Name);
            Assert.Equal(12.5m, (decimal)item["Price"]);

            // Find: the search moves the list's current row to the item.
            driver.Post(list, () => list.Search("Apple"));
            // The search moves the current row later, so the current code is polled until it
            // equals the new item's code.
            WaitUntil(() => driver.Read(list, () => (int)DesktopDriver.Call(list, "GetCurrentCode")) == code, "search did not find the item");

            // Edit: the current item opens, its price is changed and saved.
            driver.Post(list, () => DesktopDriver.Call(list, "Edit"));
            itemForm = driver.WaitForm<DefaultDictionaryForm>();
            Assert.Equal("Apple", driver.Read(itemForm, () => itemForm.Editors["Name"].Text));
            driver.Post(itemForm, () =>
            {
                itemForm.Editors["Price"].Text = "20";
                DesktopDriver.Field<Button>(itemForm, "_okButton").PerformClick();
            });
            WaitUntil(() => itemForm.IsDisposed || !itemForm.Visible, "the edited item's form did not close");
            // The price is read back from the repository rather than from the form, so the check
            // proves that the save reached storage.
            Assert.Equal(20m, driver.Read(mainForm, () => (decimal)KApp.Context.Repository.GetDictionaryItem("Goods", code)["Price"]));

            // Delete: after the question is answered Yes the item is marked deleted.
            driver.Post(list, () => DesktopDriver.Call(list, "Delete"));
            driver.Answer(driver.WaitMessageBox(), DialogResult.Yes);
            // Deletion only marks the item: GetDictionaryItem still returns it, with IsDeleted
            // set.
            WaitUntil(() => driver.Read(mainForm, () => KApp.Context.Repository.GetDictionaryItem("Goods", code).IsDeleted), "the item was not marked deleted");
        }

        /// <summary>Two items selected: No to the deletion question leaves both unmarked.</summary>
        [Fact]
        public void DictionaryListDeletesNoneOfTheSelectionAnsweredNo() => RunJob(nameof(DeleteSelectionJob));

        private static void DeleteSelectionJob(DesktopDriver driver, MainForm mainForm)
        {
            int[] codes = { AddIncomeGood(driver, mainForm, "Apple"), AddIncomeGood(driver, mainForm, "Pear") };
            Link(driver, mainForm, "prisanix://Dictionary/Goods/List");
            var listForm = driver.WaitForm<DictionaryListForm>();
            var list = driver.Read(listForm, () => Find<DictionaryList>(listForm));
            // The grid is reached through the list's private field, and its row count is polled
            // until both added goods show.
            var grid = DesktopDriver.Field<Prisanix.UI.WinForms.GridView.GridView>(list, "_gridView");
            WaitUntil(() => driver.Read(list, () => grid.GetCount()) == 2, "the list did not show both items");
            // Rows 0 and 1 are put straight into the grid's private selection set on the UI
            // thread. The && only gives Read a bool to return.
            driver.Read(list, () => DesktopDriver.Field<System.Collections.Generic.HashSet<int>>(grid, "_selectedRows").Add(0) && DesktopDriver.Field<System.Collections.Generic.HashSet<int>>(grid, "_selectedRows").Add(1));
            driver.Post(list, () => DesktopDriver.Call(list, "Delete"));
            driver.Answer(driver.WaitMessageBox(), DialogResult.No);
            // Any over both codes fails the test if even one item was marked.
            Assert.False(driver.Read(mainForm, () => codes.Any(c => KApp.Context.Repository.GetDictionaryItem("Goods", c).IsDeleted)), "an item was marked deleted");
        }

        /// <summary>
        /// The list stays usable after the item form that it opened is saved and closed: its Add
        /// button, shown again, opens the next new item.
        /// </summary>
        [Fact]
        public void DictionaryListAddsTwoItemsOneAfterTheOther() => RunJob(nameof(TwoItemsJob));

        private static void TwoItemsJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://Dictionary/Goods/List");
            var listForm = driver.WaitForm<DictionaryListForm>();
            var list = driver.Read(listForm, () => Find<DictionaryList>(listForm));
            // The same Add button instance is checked on both passes, so the second pass proves
            // that it is visible again after the first item's form closed.
            var add = DesktopDriver.Field<ToolStripButton>(list, "_newElementButton");
            foreach (string name in new[] { "Apple", "Pear" })
            {
                Assert.True(driver.Read(list, () => add.Visible), "the list's Add button is not shown");
                driver.Press(list, add);
                var itemForm = driver.WaitForm<DefaultDictionaryForm>();
                driver.Post(itemForm, () => itemForm.Editors["Name"].Text = name);
                driver.Post(itemForm, () => DesktopDriver.Field<Button>(itemForm, "_okButton").PerformClick());
                WaitUntil(() => itemForm.IsDisposed || !itemForm.Visible, "the new item's form did not close");
                // Each pass reads the name back by the code that its own form's object received.
                Assert.Equal(name, driver.Read(mainForm, () => KApp.Context.Repository.GetDictionaryItem("Goods", itemForm.Object.Code).Name));
            }
        }

        [Fact]
        public void ConstantsAreEditedAndSaved() => RunJob(nameof(ConstantsJob));

        private static void ConstantsJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://Constants");
            var form = driver.WaitForm<ConstantsEditForm>();
            driver.Post(form, () =>
            {
                form.Editors["CompanyName"].Text = "Acme Ltd";
                // The form's AcceptButton is clicked in the same posted call that sets the text,
                // so the edit is in place before the save runs.
                form.AcceptButton.PerformClick();
            });
            WaitUntil(() => form.IsDisposed || !form.Visible, "the constants window did not close");
            Assert.Equal("Acme Ltd", driver.Read(mainForm, () => (string)KApp.Context.Repository.GetConstants()["CompanyName"]));
        }

        [Fact]
        public void EventLogShowsTheRecordsOfItsFilter() => RunJob(nameof(EventLogJob));

        private static void EventLogJob(DesktopDriver driver, MainForm mainForm)
        {
            // Both records are written on the UI thread through Read. The true is returned only
            // because Read needs a value.
            driver.Read(mainForm, () =>
            {
                KApp.Context.Log.Write(Prisanix.Log.LogType.Warning, "Test", "stock is low", null);
                KApp.Context.Log.Write(Prisanix.Log.LogType.Message, "Test", "stock was counted", null);
                return true;
            });
            Link(driver, mainForm, "prisanix://EventLog");
            var form = driver.WaitForm<LogFilterForm>();
            Func<string[]> shown = () => driver.Read(form, () => form.Records.Select(r => r.Message).ToArray());
            // Unfiltered, the form opened by the link shows both records.
            Assert.Contains("stock is low", shown());
            Assert.Contains("stock was counted", shown());

            // Warnings with the key word only.
            driver.Post(form, () =>
            {
                // Today only, Warning type and the word "stock": of the two records only "stock is
                // low" matches.
                form.SetFilter(DateTime.Today, DateTime.Today, Prisanix.Log.LogType.Warning, "stock");
                DesktopDriver.Field<Button>(form, "_findButton").PerformClick();
            });
            Assert.Equal(new[] { "stock is low" }, shown());
            // A period before the records shows none of them.
            driver.Post(form, () =>
            {
                // A null type leaves the type unfiltered. The ten-to-nine-days-ago period excludes
                // both of today's records.
                form.SetFilter(DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-9), null, "stock");
                DesktopDriver.Field<Button>(form, "_findButton").PerformClick();
            });
            Assert.Empty(shown());
        }

        /// <summary>
        /// The configuration's form of a Goods group marks its name required: saving it empty is
        /// refused with the error shown on the field, and nothing is written.
        /// </summary>
        [Fact]
        public void EmptyRequiredFieldIsRefused() => RunJob(nameof(RequiredFieldJob));

        private static void RequiredFieldJob(DesktopDriver driver, MainForm mainForm)
        {
            // A new Goods group opens in the configuration's DictionaryForm rather than the
            // default form.
            driver.Post(mainForm, () => DictionaryUtils.NewGroup("Goods", null, false, null, null));
            var groupForm = driver.WaitForm<DictionaryForm>();
            driver.Post(groupForm, () => DesktopDriver.Field<Button>(groupForm, "_okButton").PerformClick());
            // The first TextBox in the form's content is taken as the name field, which is the one
            // whose error is checked.
            var nameBox = driver.Read(groupForm, () => Find<TextBox>(groupForm.Content));
            Assert.Equal("Поле обязательно для заполнения", driver.Read(groupForm, () => DesktopDriver.Field<ErrorProvider>(groupForm, "_errorProvider").GetError(nameBox)));
            // The form is still visible and its object still new, so the refused save wrote
            // nothing.
            Assert.True(driver.Read(groupForm, () => groupForm.Visible && groupForm.Object.IsNew), "an empty required field was saved");
        }

        [Fact]
        public void UsersListAddsAUser() => RunJob(nameof(UsersJob));

        private static void UsersJob(DesktopDriver driver, MainForm mainForm)
        {
            Link(driver, mainForm, "prisanix://UsersList");
            var form = driver.WaitForm<UsersForm>();
            // "tester" is the user that the start path added before logging in.
            Assert.Contains("tester", driver.Read(form, () => form.UserNames));
            driver.Post(form, () =>
            {
                DesktopDriver.Field<TextBox>(form, "_nameTextBox").Text = "clerk";
                DesktopDriver.Field<TextBox>(form, "_passwordTextBox").Text = "pw1";
                DesktopDriver.Field<Button>(form, "_addButton").PerformClick();
            });
            Assert.Contains("clerk", driver.Read(form, () => form.UserNames));
            // The new user must also reach the context's user list as active, not just the form's
            // list of names.
            Assert.True(driver.Read(mainForm, () => KApp.Context.Users.Users.Any(u => u.Name == "clerk" && u.IsActive)));
        }
    }
}

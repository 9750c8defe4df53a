using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The start path of the desktop program, driven through its own windows: a new configuration
    /// is made in ServerConfigForm, the database is created, a user of the configuration logs in
    /// (a wrong password is refused) and the main window shows the ribbon of the configuration's
    /// interface.
    /// </summary>
    public class StartPathTests
    {
        private const string UserName = "tester";
        private const string Password = "s3cret";

        internal static string MakeWorkFolder()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(Path.GetTempPath(), "prisanix-desk-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Path.Combine(baseDir, "config"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, file.Substring(Path.Combine(baseDir, "config").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            foreach (string file in Directory.GetFiles(Path.Combine(baseDir, "TestData")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }

        /// <summary>
        /// Runs the start path in an application domain of its own, as a fresh start of the program
        /// (its windows and contexts are static), and returns the names of the ribbon's tabs.
        /// </summary>
        private static string[] RunStartPath(string name, string provider, string server, string database, string user, string password, string folder, bool declineFirst = false)
        {
            // The domain is kept to the end of the run: unloading it aborts Mono's timer thread in it,
            // which now and then takes the whole process down.
            AppDomain domain = AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
            var runner = (StartPathRunner)domain.CreateInstanceAndUnwrap(typeof(StartPathRunner).Assembly.FullName, typeof(StartPathRunner).FullName);
            string[] tabs = runner.Run(name, provider, server, database, user, password, folder, declineFirst);
            return tabs;
        }

        public class StartPathRunner : MarshalByRefObject
        {
            public string[] Run(string name, string provider, string server, string database, string user, string password, string folder, bool declineFirst)
            {
                try
                {
                    return RunStartPath(config =>
                    {
                        config.Name = name;
                        config.Provider = provider;
                        config.SqlServer = server;
                        config.Database = database;
                        config.User = user;
                        config.SetPlainPassword(password ?? string.Empty);
                        config.Configs = folder;
                    }, declineFirst);
                }
                catch (Exception e)
                {
                    // Assertion failures cross back to the test's domain as text.
                    throw new InvalidOperationException(e.ToString());
                }
            }
        }

        /// <summary>
        /// Runs the program from the configuration list to the main window and returns the names of
        /// the ribbon's tabs.
        /// </summary>
        internal static string[] RunStartPath(Action<ServerConfig> fill, bool declineFirst, Action<DesktopDriver, MainForm> job = null)
        {
            var driver = new DesktopDriver();
            driver.Start();

            // Configuration list: Add opens the editor of a new server configuration.
            var selectForm = driver.WaitForm<SelectForm>();
            driver.Press(selectForm, DesktopDriver.Field<ToolStripButton>(selectForm, "_addButton"));
            var configForm = driver.WaitForm("ServerConfigForm");
            driver.Post(configForm, () =>
            {
                var config = (ServerConfig)DesktopDriver.Property(configForm, "Config");
                fill(config);
                DesktopDriver.SetProperty(configForm, "Config", config);
                DesktopDriver.Field<Button>(configForm, "_okButton").PerformClick();
            });

            // OK on the list checks the database; a new one is offered for creation. Declining it
            // keeps the list open for another choice.
            if (declineFirst)
            {
                driver.Press(selectForm, DesktopDriver.Field<Button>(selectForm, "_okButton"));
                driver.Answer(driver.WaitMessageBox(), DialogResult.No);
                System.Threading.Thread.Sleep(1500);
                Assert.True(driver.Read(selectForm, () => selectForm.Visible && selectForm.Controls[0].Enabled), "declining the new database left the list");
            }
            driver.Press(selectForm, DesktopDriver.Field<Button>(selectForm, "_okButton"));
            driver.Answer(driver.WaitMessageBox(), DialogResult.Yes);
            driver.Answer(driver.WaitMessageBox(), DialogResult.OK);

            // Login: the user of the configuration is added to the new database first.
            var loginForm = driver.WaitForm<LoginForm>();
            driver.Read(loginForm, () =>
            {
                var user = new User(KApp.Context.Metadata.Users.ObjectName, KApp.Context.Name)
                {
                    Code = Guid.NewGuid(),
                    Name = UserName,
                    RoleCode = Guid.Empty,
                    PasswordHash = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Unicode.GetBytes(Password))),
                    IsActive = true
                };
                KApp.Context.Users.UpdateUser(user);
                KApp.Context.Users.RefreshUsers();
                loginForm.UserName = UserName;
                loginForm.Password = "wrong";
                return true;
            });
            driver.Post(loginForm, () => loginForm.TryLogin());
            var refusal = driver.WaitMessageBox();
            Assert.True(driver.Read(loginForm, () => loginForm.Visible), "a wrong password closed the login");
            driver.Answer(refusal, DialogResult.OK);
            driver.Post(loginForm, () =>
            {
                loginForm.Password = Password;
                loginForm.TryLogin();
            });

            var mainForm = driver.WaitForm<MainForm>();
            driver.WaitStarted(mainForm);
            string[] tabs = driver.Read(mainForm, () => mainForm.Ribbon.Tabs.Select(t => t.Text).ToArray());
            Assert.Equal(UserName, driver.Read(mainForm, () => KApp.Context.Users.CurrentUser.Name));
            job?.Invoke(driver, mainForm);
            driver.CloseMainWindow(mainForm);
            return tabs;
        }

        [Fact]
        public void NewSqliteConfigurationStartsToMainWindowWithRibbon()
        {
            string folder = MakeWorkFolder();
            string[] tabs = RunStartPath("Desk SQLite", "SQLite", string.Empty, Path.Combine(folder, "desk.sqlite"), string.Empty, null, folder, declineFirst: true);

            Assert.True(File.Exists(Path.Combine(folder, "desk.sqlite")));
            Assert.Equal(new[] { "Catalogs", "Service" }, tabs);
        }

        /// <summary>
        /// The same against the PostgreSQL server named by PRISANIX_TEST_PG
        /// ("Host=...;Port=...;Username=...;Password=..."), with a new database.
        /// </summary>
        [Fact]
        public void NewPostgresConfigurationStartsToMainWindowWithRibbon()
        {
            string pg = Environment.GetEnvironmentVariable("PRISANIX_TEST_PG");
            Assert.False(string.IsNullOrEmpty(pg), "PRISANIX_TEST_PG is not set");
            var server = new Npgsql.NpgsqlConnectionStringBuilder(pg);
            string folder = MakeWorkFolder();
            string database = "prisanix_desk_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string[] tabs = RunStartPath("Desk PostgreSQL", "PostgreSQL", server.Host + ":" + server.Port, database, server.Username, server.Password, folder);

            using (var connection = new Npgsql.NpgsqlConnection(pg))
            {
                connection.Open();
                using (var command = new Npgsql.NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname = @name", connection))
                {
                    command.Parameters.AddWithValue("name", database);
                    Assert.Equal(1L, (long)command.ExecuteScalar());
                }
            }
            Assert.Equal(new[] { "Catalogs", "Service" }, tabs);
        }
    }
}

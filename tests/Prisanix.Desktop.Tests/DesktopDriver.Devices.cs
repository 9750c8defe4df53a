using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.Users;

namespace Prisanix.Desktop.Tests
{
    internal sealed partial class DesktopDriver
    {
        /// <summary>
        /// Runs one window of the program, made on its own UI thread, as the program's start
        /// would show it; its settings go to a folder of this run.
        /// </summary>
        public void StartForm(Func<Form> create)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "prisanix-desk-home-" + Guid.NewGuid().ToString("N")));
            _thread = new Thread(() =>
            {
                try
                {
                    // The program's own setup before its first window (UI services, its name, error handlers).
                    typeof(ApplicationBootstrap).Assembly.GetType("Prisanix.UI.WinForms.Controls.Bootstrap.EnvironmentBootstrapStage")
                        .GetMethod("Initialize", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
                    Application.Run(create());
                }
                catch (Exception e)
                {
                    Failure = e;
                }
            }) { IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// From an open editor of a new configuration: the configuration gets a new SQLite
        /// database over the work folder and is chosen; the database is created, a user logs in,
        /// and the main window is returned.
        /// </summary>
        public MainForm ContinueToMainForm(SelectForm selectForm, Form configForm, string folder)
        {
            Post(configForm, () =>
            {
                var config = (ServerConfig)Property(configForm, "Config");
                config.Name = "Devices";
                config.Provider = "SQLite";
                config.SqlServer = string.Empty;
                config.Database = Path.Combine(folder, "desk.sqlite");
                config.User = string.Empty;
                config.SetPlainPassword(string.Empty);
                config.Configs = folder;
                SetProperty(configForm, "Config", config);
                Field<Button>(configForm, "_okButton").PerformClick();
            });
            Post(selectForm, () => Field<Button>(selectForm, "_okButton").PerformClick());
            Answer(WaitMessageBox(), DialogResult.Yes);
            Answer(WaitMessageBox(), DialogResult.OK);

            var loginForm = WaitForm<LoginForm>();
            Post(loginForm, () =>
            {
                var user = new User(KApp.Context.Metadata.Users.ObjectName, KApp.Context.Name)
                {
                    Code = Guid.NewGuid(),
                    Name = "tester",
                    RoleCode = Guid.Empty,
                    PasswordHash = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Unicode.GetBytes("s3cret"))),
                    IsActive = true
                };
                KApp.Context.Users.UpdateUser(user);
                KApp.Context.Users.RefreshUsers();
                loginForm.UserName = "tester";
                loginForm.Password = "s3cret";
                loginForm.TryLogin();
            });
            return WaitForm<MainForm>();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Prisanix.Params;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The program's start with a configuration named on its command line, and its end chain when
    /// the main window closes.
    /// </summary>
    public class StartEndChainTests
    {
        /// <summary>
        /// Closing the main window runs the end chain's exchange: an item made since the last
        /// exchange goes as a packet to the peer node's folder.
        /// </summary>
        [Fact]
        public void ClosingTheMainWindowRunsTheExchangeOfTheEndChain()
        {
            AppDomain domain = AppDomain.CreateDomain(nameof(ClosingTheMainWindowRunsTheExchangeOfTheEndChain), null, AppDomain.CurrentDomain.SetupInformation);
            var runner = (ClosingRunner)domain.CreateInstanceAndUnwrap(typeof(ClosingRunner).Assembly.FullName, typeof(ClosingRunner).FullName);
            runner.Run();
        }

        public class ClosingRunner : MarshalByRefObject
        {
            public void Run()
            {
                try
                {
                    string folder = StartPathTests.MakeWorkFolder();
                    string exchange = Path.Combine(folder, "exchange");
                    Directory.CreateDirectory(Path.Combine(exchange, "South"));
                    StartPathTests.RunStartPath(config =>
                    {
                        config.Name = "Closing";
                        config.Provider = "SQLite";
                        config.SqlServer = string.Empty;
                        config.Database = Path.Combine(folder, "desk.sqlite");
                        config.User = string.Empty;
                        config.SetPlainPassword(string.Empty);
                        config.Configs = folder;
                    }, false, (driver, mainForm) => driver.Read(mainForm, () =>
                    {
                        // As the options screen saves it: the config under "exchange" and the node's folder.
                        var settings = new DistributeDatabaseMetadata
                        {
                            Folder = exchange, CurrentName = "North", Enabled = true,
                            Schedule = new DistributeDatabaseScheduleParameters { EveryMinutes = false, Minutes = 5 }
                        };
                        KApp.Context.Repository.SaveConfig("DistributeDatabaseMetadata", "exchange", settings);
                        Directory.CreateDirectory(Path.Combine(exchange, "North"));
                        var item = KApp.Context.Repository.CreateDictionaryItem("Goods");
                        item.Name = "Nails";
                        KApp.Context.Repository.SaveChanges(item);
                        return true;
                    }));

                    string packet = Directory.GetFiles(Path.Combine(exchange, "South"), "*.json").SingleOrDefault();
                    Assert.True(packet != null, "no packet was written on closing");
                    Assert.Contains("Nails", File.ReadAllText(packet));
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException(e.ToString());
                }
            }
        }

        /// <summary>
        /// `Prisanix.Start.exe -config NAME` over a database that does not exist yet asks whether
        /// to create it (no configuration list is shown) and creates it on Yes. The program runs as
        /// a process of its own, as the configuration's name is read from the process's command
        /// line; its windows are pressed with xdotool.
        /// </summary>
        [Fact]
        public void StartWithConfigNameAsksAndCreatesTheNewDatabase()
        {
            string folder = StartPathTests.MakeWorkFolder();
            string database = Path.Combine(folder, "named.sqlite");
            string setting = Path.Combine(folder, "Server.setting");
            File.WriteAllText(setting, "<Configs><ServerConfig UseLogDatabase=\"False\" Provider=\"SQLite\" Name=\"Named\" FileName=\"" + folder +
                                       "\" SqlServer=\"\" Database=\"" + database + "\" User=\"\" Password=\"\" /></Configs>");
            var start = new ProcessStartInfo("mono", "Prisanix.Start.exe -config Named -settingPath \"" + setting + "\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(folder, "home");
            start.EnvironmentVariables["PRISANIX_WEBAPI_URL"] = "http://localhost:9/";
            start.EnvironmentVariables["PRISANIX_MODULES_URL"] = "http://localhost:9/";
            using (Process program = Process.Start(start))
            {
                try
                {
                    Click("Yes");
                    Click("OK");
                    Assert.True(new FileInfo(database).Length > 0, "the database was not created");
                }
                finally
                {
                    program.Kill();
                }
            }
        }

        /// <summary>
        /// Waits for a visible window (a message box's button) of the given name and clicks it, again
        /// while it stays shown (a click that came before the box took input is lost).
        /// </summary>
        private static void Click(string name)
        {
            DateTime end = DateTime.Now.AddSeconds(90);
            bool clicked = false;
            string window;
            while ((window = XDoTool("search --onlyvisible --name ^" + name + "$").FirstOrDefault()) != null || !clicked)
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("no '" + name + "' button was shown");
                if (window != null)
                {
                    Thread.Sleep(500);
                    XDoTool("mousemove --window " + window + " 5 5 click 1");
                    clicked = true;
                    Thread.Sleep(2000);
                }
                else
                    Thread.Sleep(200);
            }
        }

        private static string[] XDoTool(string arguments)
        {
            var info = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process tool = Process.Start(info))
            {
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}

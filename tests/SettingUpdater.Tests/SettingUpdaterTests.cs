/*
 * Tests the SettingUpdater tool by running it as a separate process. Run starts SettingUpdater.dll
 * through dotnet with the given arguments and requires exit code 0. Entries reads the ServerConfig
 * elements under the file's root. The tests add, update and remove an entry beside an existing
 * one, read a PostgreSQL entry back as a ServerConfig, and check that a missing file is not
 * created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls;
using Xunit;

namespace SettingUpdater.Tests
{
    public class SettingUpdaterTests
    {
        static void Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            // ArgumentList passes each value as its own argument, so temp paths containing spaces
            // need no quoting.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SettingUpdater.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // There is no timeout, so a tool that never exits blocks the test.
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        static XElement[] Entries(string file) => XDocument.Load(file).Root.Elements("ServerConfig").ToArray();

        [Fact]
        public void AddsUpdatesAndRemovesAnEntry()
        {
            string file = Path.GetTempFileName();
            // The Other entry must survive every step, which checks that only the matching entry
            // is touched.
            File.WriteAllText(file, "<Settings><ServerConfig Provider=\"SQLite\" Name=\"Other\" FileName=\"o.db\" /></Settings>");

            Run("-action", "AddOrUpdate", "-file", file, "-provider", "SQLite", "-name", "Shop", "-path", "shop.db");
            var shop = Entries(file).Single(e => (string)e.Attribute("Name") == "Shop");
            Assert.Equal("SQLite", (string)shop.Attribute("Provider"));
            Assert.Equal("shop.db", (string)shop.Attribute("FileName"));
            Assert.Equal(2, Entries(file).Length);

            // The same Provider and Name update the entry in place, so the count stays at 2 and
            // only FileName changes.
            Run("-action", "AddOrUpdate", "-file", file, "-provider", "SQLite", "-name", "Shop", "-path", "new.db");
            Assert.Equal(2, Entries(file).Length);
            Assert.Equal("new.db", (string)Entries(file).Single(e => (string)e.Attribute("Name") == "Shop").Attribute("FileName"));

            // Any other action removes the entry whose Provider and Name both match.
            Run("-action", "Remove", "-file", file, "-provider", "SQLite", "-name", "Shop");
            Assert.Equal("Other", (string)Entries(file).Single().Attribute("Name"));
            File.Delete(file);
        }

        [Fact]
        public void AddedEntryReadsBackWithItsServer()
        {
            string file = Path.GetTempFileName();
            // The root here is Configs rather than Settings, and Entries reads whatever the root
            // is.
            File.WriteAllText(file, "<Configs />");
            Run("-action", "AddOrUpdate", "-file", file, "-provider", "PostgreSQL", "-name", "Shop", "-server", "127.0.0.1", "-database", "shop");

            // Read as the desktop app reads its list of configurations (017 SelectForm).
            var config = (ServerConfig)ParametrizedObject.Load<BaseConfig>(file).Single();
            // The -server argument is expected to come back as SqlServer.
            Assert.Equal("127.0.0.1", config.SqlServer);
            File.Delete(file);
        }

        [Fact]
        public void MissingFileIsNotCreated()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".setting");
            // Run still asserts exit code 0, so a missing file must be skipped without an error.
            Run("-action", "AddOrUpdate", "-file", file, "-provider", "SQLite", "-name", "Shop");
            Assert.False(File.Exists(file));
        }
    }
}

/*
 * Checks the settings form end to end. A settings file is saved into a fresh temp folder and
 * loaded into the form. The test then checks the values the form shows and edits them through its
 * controls. It accepts with the OK button, saves again, and reloads the file to compare it field
 * by field. The form only carries data through its Settings property; reading and writing the file
 * stays with HostManager.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Host.Core;
using Prisanix.Host.UI;
using Xunit;

namespace Prisanix.Host.Http.Tests
{
    public class ConfigFormTests
    {
        [Fact]
        public void TheSettingsScreenLoadsEditsAndSavesTheHostSettings()
        {
            // Passwords in the settings are encrypted with this key.
            Environment.SetEnvironmentVariable("PRISANIX_CONFIG_KEY", Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray()));
            // Both variables are set before the first save, so the password written and the one
            // read back use the same key material. They stay set for the rest of the test process.
            Environment.SetEnvironmentVariable("PRISANIX_CONFIG_IV", Convert.ToBase64String(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray()));
            var folder = Path.Combine(Path.GetTempPath(), "prisanix-configform-" + Guid.NewGuid().ToString("N"));
            // SettingsFileName is static, so every later SaveSettings and LoadSettings call in
            // this test uses the unique folder. It also stays pointed there after the test ends.
            HostManager.SettingsFileName = Path.Combine(folder, "Host.setting");
            // As the admin page writes them: the work folders in Configs.
            var settings = new HostSettings { Name = "Host1", Provider = "PostgreSQL", SqlServer = "127.0.0.1:5432", Database = "shop", User = "keeper", Port = 5601, Configs = "config" };
            settings.SetPlainPassword("pw1");
            HostManager.SaveSettings(settings);

            using (var form = new ConfigForm())
            {
                form.Settings = HostManager.LoadSettings();
                // The value checks run only after Show, once the form has filled its controls from
                // Settings.
                form.Show();
                Assert.Equal("shop", Find<TextBox>(form, "_bdTextBox").Text);
                Assert.Equal("pw1", Find<TextBox>(form, "_passwordTextBox").Text);
                Assert.NotNull(Find<ToolStrip>(form, "_toolBar").Items["_upButton"].Image);

                Find<TextBox>(form, "_bdTextBox").Text = "shop2";
                Find<NumericUpDown>(form, "_portNumeric").Value = 5700;
                Find<CheckBox>(form, "_autoStartCheckBox").Checked = true;
                // The asserts and the save below depend on the OK handler setting DialogResult to
                // OK and writing the edited control values back into form.Settings.
                Find<Button>(form, "_okButton").PerformClick();

                Assert.Equal(DialogResult.OK, form.DialogResult);
                HostManager.SaveSettings(form.Settings);
            }

            var saved = HostManager.LoadSettings();
            Assert.Equal(("PostgreSQL", "127.0.0.1:5432", "shop2", "keeper", "pw1"), (saved.Provider, saved.SqlServer, saved.Database, saved.User, saved.GetPlainPassword()));
            Assert.Equal(5700, saved.Port);
            Assert.True(saved.AutoStart);
            // The single work folder comes from the Configs value "config" saved at the start, and
            // it must come back marked in use.
            var workFolder = Assert.Single(saved.GetWorkFolders());
            Assert.Equal("config", workFolder.Path);
            Assert.True(workFolder.Use);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Searches nested containers too, because Controls.Find is called with searchAllChildren
        /// true. Single throws when no control or more than one control has the name, and the cast
        /// throws on the wrong type, so a renamed control fails the test here.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();
    }
}

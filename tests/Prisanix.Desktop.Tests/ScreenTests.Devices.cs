using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Devices;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.BarCodeScaner;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;
using Xunit;

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// The devices of a configuration, set up in the configuration list's editor before the
    /// program opens a database: the device's driver comes from the Drivers folder and prints to
    /// its stand-in.
    /// </summary>
    public partial class ScreenTests
    {
        [Fact]
        public void DeviceIsSetUpInTheConfigurationAndPrintsATestReceipt()
        {
            // The new domain takes this domain's setup information, so it resolves the test
            // assemblies from the same base folder.
            AppDomain domain = AppDomain.CreateDomain("Devices", null, AppDomain.CurrentDomain.SetupInformation);
            // Returns a proxy; Run executes inside the new domain.
            var runner = (DevicesRunner)domain.CreateInstanceAndUnwrap(typeof(DevicesRunner).Assembly.FullName, typeof(DevicesRunner).FullName);
            // The work folder crosses the domain boundary as a string.
            runner.Run(StartPathTests.MakeWorkFolder());
        }

        /// <summary>
        /// A fresh start of the program: the device is set up in the editor of a new configuration,
        /// then the program goes on with that configuration to its main window, where
        /// DeviceManager holds the device saved in the configuration list.
        /// </summary>
        public class DevicesRunner : MarshalByRefObject
        {
            public void Run(string folder)
            {
                try
                {
                    var driver = new DesktopDriver();
                    // Program.Main runs on the driver's UI thread, and its first window is the
                    // configuration list.
                    driver.Start();
                    var selectForm = driver.WaitForm<SelectForm>();
                    driver.Post(selectForm, () => DesktopDriver.Field<ToolStripButton>(selectForm, "_addButton").PerformClick());
                    var configForm = driver.WaitForm("ServerConfigForm");
                    // The device is set up while the editor is still open, before
                    // ContinueToMainForm saves the configuration and opens its database.
                    DevicesConfigJob(driver, configForm);

                    // Sets the configuration to a SQLite database in the work folder, answers the
                    // two message boxes, logs in a new user and waits for MainForm.
                    var mainForm = driver.ContinueToMainForm(selectForm, configForm, folder);
                    // The program adds the configuration's devices as the main window opens.
                    var device = driver.Read(mainForm, () => DeviceManager.Instance.DevicesInformation.Single());
                    // A device without DriverInfo gives null here and fails the check.
                    Assert.Equal("Atol", device.DriverInfo?.Identifier);
                    // The 2 entered in the driver's form survived the save to the configuration
                    // list and the reload.
                    Assert.Equal(2, device.Config.GetParam<int>("TaxNumber"));
                    // The entry the print adds sits at this index.
                    int printed = RegisterJournal().Count;
                    // Read runs the print on the UI thread and waits; the lambda returns true only
                    // because Read needs a result.
                    driver.Read(mainForm, () =>
                    {
                        DeviceManager.Instance.PrintDocument(new PrintableDocument(DocumentType.XReport));
                        return true;
                    });
                    Assert.Contains("X-ОТЧЕТ", RegisterJournal()[printed]);

                    // Rethrows the program's failure, if any, once the main window is gone.
                    driver.CloseMainWindow(mainForm);
                }
                catch (Exception e)
                {
                    // Assertion failures cross back to the test's domain as text.
                    throw new InvalidOperationException(e.ToString());
                }
            }
        }

        /// <summary>
        /// Works the devices tab of an open ServerConfigForm. It adds a fiscal printer with the
        /// Atol driver and tax number 2, checks that refusing a test print leaves the journal
        /// unchanged and accepting it prints a receipt, then reopens the device to check its saved
        /// value and locked driver.
        /// </summary>
        private static void DevicesConfigJob(DesktopDriver driver, Form configForm)
        {
            var devices = DesktopDriver.Field<DevicesConfigControl>(configForm, "_devicesControl");
            driver.Post(configForm, () => DesktopDriver.Field<TabControl>(configForm, "_tabControl").SelectedTab = DesktopDriver.Field<TabPage>(configForm, "tabPage3"));

            // Add: the device's type and driver are chosen, the driver's own form sets its tax.
            driver.Post(devices, () => ((ToolStripButton)Find<ToolStrip>(devices).Items[0]).PerformClick());
            // The first toolbar item opened the device window.
            var form = driver.WaitForm<DevicesConfigForm>();
            driver.Post(form, () =>
            {
                var types = DesktopDriver.Field<ComboBox>(form, "_typeComboBox");
                // The combo's items are matched by their Type property read through reflection;
                // Equals compares the boxed enum value.
                types.SelectedItem = types.Items.Cast<object>().First(t => DeviceType.FiscalPrinter.Equals(DesktopDriver.Property(t, "Type")));
                var drivers = DesktopDriver.Field<ComboBox>(form, "_driverComboBox");
                // First throws when no Atol driver has been loaded.
                drivers.SelectedItem = drivers.Items.Cast<DeviceDriverInfo>().First(d => d.Identifier == "Atol");
            });
            var driverPanel = DesktopDriver.Field<Panel>(form, "_driverPanel");
            // The driver's own form is built after the driver is chosen, so the check waits until
            // a TestPrinterControl appears in the panel.
            WaitUntil(() => driver.Read(form, () => DesktopDriver.AllControls(driverPanel).OfType<TestPrinterControl>().Any()), "the driver's form did not open; " + driver.Describe());
            // The checks below read this value back as TaxNumber.
            driver.Read(form, () => Find<NumericUpDown>(driverPanel).Value = 2);

            // Test print of a sale: the stand-in register is fiscalized, so the program asks first
            // and prints nothing when refused.
            int printed = RegisterJournal().Count;
            var test = driver.Read(form, () => Find<TestPrinterControl>(driverPanel));
            driver.Post(test, () => DesktopDriver.Field<Button>(test, "_testPrinterButton").PerformClick());
            // Refused: the check that follows expects the journal count not to change.
            driver.Answer(driver.WaitMessageBox(), DialogResult.No);
            Assert.Equal(printed, RegisterJournal().Count);
            driver.Post(test, () => DesktopDriver.Field<Button>(test, "_testPrinterButton").PerformClick());
            driver.Answer(driver.WaitMessageBox(), DialogResult.Yes);
            // The receipt may reach the journal after the answer, so it is polled.
            WaitUntil(() => RegisterJournal().Count > printed, "the test receipt did not reach the register");
            string receipt = RegisterJournal()[printed];
            Assert.Contains("Мыльные пузыри 20мл УЛЫБКА 1 x 5.00 = 5.00", receipt);
            Assert.Contains("ИТОГ 25.50", receipt);

            driver.Post(form, () => DesktopDriver.Field<Button>(form, "_okButton").PerformClick());
            WaitUntil(() => form.IsDisposed || !form.Visible, "the device window did not close");
            // Single also asserts that exactly one device was added.
            DeviceConfig device = driver.Read(devices, () => devices.DeviceConfigs.Single());
            Assert.Equal("Atol", device.Id);
            Assert.Equal(DeviceType.FiscalPrinter, device.Type);
            Assert.Equal(2, device.GetParam<int>("TaxNumber"));
            // The device also reached the ServerConfig that the editor holds.
            Assert.Equal("Atol", driver.Read(configForm, () => ((ServerConfig)DesktopDriver.Property(configForm, "Config")).Devices.Single().Id));

            // Edit: the device opens with its settings, its type and driver locked.
            driver.Post(devices, () => ((ToolStripButton)Find<ToolStrip>(devices).Items[1]).PerformClick());
            form = driver.WaitForm<DevicesConfigForm>();
            driverPanel = DesktopDriver.Field<Panel>(form, "_driverPanel");
            // Decimal 2m, because NumericUpDown.Value is a decimal.
            Assert.Equal(2m, driver.Read(form, () => Find<NumericUpDown>(driverPanel).Value));
            // The driver choice is disabled when editing.
            Assert.False(driver.Read(form, () => DesktopDriver.Field<ComboBox>(form, "_driverComboBox").Enabled));
            // Cancel leaves the saved device as it was.
            driver.Post(form, () => DesktopDriver.Field<Button>(form, "_cancelButton").PerformClick());
            WaitUntil(() => form.IsDisposed || !form.Visible, "the device window did not close");
        }

        [Fact]
        public void ScannedBarcodeReachesTheFormThatHoldsTheFocus() => RunJob(nameof(BarcodeScanJob));

        private static void BarcodeScanJob(DesktopDriver driver, MainForm mainForm)
        {
            // Opens a new Income document through the program's link.
            Link(driver, mainForm, "prisanix://Document/Income/New");
            var docForm = driver.WaitForm<DocumentForm>();
            // Focus goes to a text box of the document's content; the scanned code is expected at
            // this form.
            driver.Read(docForm, () => Find<TextBox>(docForm.Content).Focus());

            // The scanners' listeners hand a code over from their own thread.
            ScanerUtils.RaiseBarcodeScaner("4600000000017");
            // The code is read from the form context's ScanerData value on the UI thread until it
            // matches or the wait fails.
            WaitUntil(() => "4600000000017".Equals(driver.Read(docForm, () => docForm.Context["ScanerData"].GetValue())), "the scanned code did not reach the form");
        }

        [Fact]
        public void ClientConfigurationIsAddedAndEditedInTheList()
        {
            AppDomain domain = AppDomain.CreateDomain("ClientConfig", null, AppDomain.CurrentDomain.SetupInformation);
            var runner = (ClientConfigRunner)domain.CreateInstanceAndUnwrap(typeof(ClientConfigRunner).Assembly.FullName, typeof(ClientConfigRunner).FullName);
            runner.Run();
        }

        /// <summary>The configuration list of a client program, whose entries connect to a server.</summary>
        public class ClientConfigRunner : MarshalByRefObject
        {
            public void Run()
            {
                try
                {
                    var driver = new DesktopDriver();
                    // Shows only the configuration list, typed for ClientConfig entries; Init runs
                    // before the form is returned to Application.Run.
                    driver.StartForm(() =>
                    {
                        var list = new SelectForm { ConfigType = typeof(ClientConfig) };
                        list.Init();
                        return list;
                    });
                    var selectForm = driver.WaitForm<SelectForm>();

                    // Add: a configuration without a name is refused, then one is entered.
                    driver.Post(selectForm, () => DesktopDriver.Field<ToolStripButton>(selectForm, "_addButton").PerformClick());
                    var form = driver.WaitForm<ClientConfigForm>();
                    driver.Post(form, () =>
                    {
                        DesktopDriver.Field<TextBox>(form, "_serverTextBox").Text = "shop.local";
                        DesktopDriver.Field<NumericUpDown>(form, "_portUpDown").Value = 5700;
                        form.AcceptButton.PerformClick();
                    });
                    // The form is still visible after OK with no name, so the entry was refused.
                    Assert.True(driver.Read(form, () => form.Visible), "a configuration without a name was accepted");
                    driver.Post(form, () =>
                    {
                        // The padding is there on purpose: the check below expects the name saved
                        // as "Shop".
                        DesktopDriver.Field<TextBox>(form, "_nameTextBox").Text = " Shop ";
                        form.AcceptButton.PerformClick();
                    });
                    WaitUntil(() => form.IsDisposed || !form.Visible, "the client configuration window did not close");
                    var config = (ClientConfig)driver.Read(selectForm, () => selectForm.Configs.Single());
                    Assert.Equal("Shop", config.Name);
                    Assert.Equal("shop.local", config.Server);
                    Assert.Equal(5700, config.GrpcPort);
                    // UseGrpc is expected true even though the form never set it.
                    Assert.True(config.UseGrpc);

                    // Edit: the entry, chosen in the list, opens with its values.
                    driver.Post(selectForm, () => DesktopDriver.Field<Prisanix.UI.WinForms.GridView.GridView>(selectForm, "_gridView").SelectedRow = 0);
                    driver.Post(selectForm, () => DesktopDriver.Field<ToolStripButton>(selectForm, "_editButton").PerformClick());
                    form = driver.WaitForm<ClientConfigForm>();
                    Assert.Equal("shop.local", driver.Read(form, () => DesktopDriver.Field<TextBox>(form, "_serverTextBox").Text));
                    // The port comes back as the decimal 5700m.
                    Assert.Equal(5700m, driver.Read(form, () => DesktopDriver.Field<NumericUpDown>(form, "_portUpDown").Value));
                    driver.Post(form, () => form.CancelButton.PerformClick());
                    WaitUntil(() => form.IsDisposed || !form.Visible, "the client configuration window did not close");

                    // Closing the list ends Application.Run, so the UI thread can finish within
                    // WaitForExit's default 60 seconds.
                    driver.Post(selectForm, () => selectForm.Close());
                    Assert.True(driver.WaitForExit(), "the list did not close");
                    // Null when neither Main's window run nor the list's setup threw.
                    Assert.Null(driver.Failure);
                }
                catch (Exception e)
                {
                    // Assertion failures cross back to the test's domain as text.
                    throw new InvalidOperationException(e.ToString());
                }
            }
        }

        /// <summary>The documents printed by the register stand-in, loaded by DeviceManager from Drivers/.</summary>
        private static List<string> RegisterJournal() =>
            (List<string>)AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "AddIn.FPrnM45")
                .GetType("AddIn.FPrnM45").GetField("Journal").GetValue(null);
    }
}

using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using System.IO.Compression;
using System.Reflection;
using Avalonia.Threading;
using CellReport.Core;
using Prisanix.Client.Start.Avalonia.Forms;
using Prisanix.Client.Start.Avalonia.Services;
using Prisanix.Devices;
using Prisanix.Log;
using Prisanix.Objects;
using Prisanix.Params;
using Prisanix.Services;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Modules;
using Prisanix.UI.Avalonia.Options;
using Prisanix.UI.Avalonia.OrgStruct;
using Prisanix.UI.Avalonia.Roles;
using Prisanix.UI.Avalonia.ServiceForms;
using Prisanix.UI.Avalonia.Users;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.UI.Avalonia.Constants;
using Prisanix.UI.Avalonia.Devices;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.EventLog;
using Prisanix.UI.Avalonia.Forms;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Shell;
using Xunit;

namespace Prisanix.Avalonia.Tests;

/// <summary>The administrator's screens that the main window's links open.</summary>
public partial class ClientStartTests
{
    [Fact]
    public void ConstantsAreEditedAndSaved()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("ConstantsAdmin");
            // The link's task is held, not awaited: it is awaited only after the editor it opens
            // has been found and its default button pressed.
            var opening = AvaloniaLinkHelper.ProcessLinkAsync("prisanix://Constants");
            var window = await AdminWindowAsync<ConstantsEditWindow>(main);
            // The value as the grid's cell enters it into its data source.
            ((ConstantsObject)window.ViewModel.DataSource)["CompanyName"] = "ACME";
            window.GetLogicalDescendants().OfType<AvaloniaGridView>().Single().RefreshStates();
            AdminShot(window, "constants");
            AdminPressDefault(window);
            await opening;
            // The value is read back from the repository, not from the window, so the save itself
            // is checked.
            Assert.Equal("ACME", KApp.Context.Repository.GetConstants()["CompanyName"]);
            main.Close();
        });
    }

    [Fact]
    public void UsersListAddsAUserAndRolesAddARole()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("UsersAdmin");
            // The main view model's open tabs, where each link below adds its document view model.
            var windows = ((MainViewModel)main.DataContext!).Windows;

            // Roles and interfaces: a new role named in its editor is saved.
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://RolesAndInterfaces");
            var roles = windows.Windows.OfType<RolesAndInterfacesDocumentViewModel>().Single();
            await AdminRenderAsync(main);
            // Same pattern as the link above: the command's task is awaited only after its editor
            // window is confirmed.
            var addingRole = roles.AddRoleCommand.ExecuteAsync(null);
            var roleWindow = await AdminWindowAsync<RoleEditWindow>(main);
            roleWindow.ViewModel.RoleName = "Storekeepers";
            AdminShot(roleWindow, "role-edit");
            AdminPressDefault(roleWindow);
            await addingRole;
            AdminShot(main, "roles", 1);
            // The role is read back from the saved "role" configs by its name; its Code then links
            // the user to it.
            var role = KApp.Context.Repository.GetConfigs("role").OfType<Role>().Single(r => r.Name == "Storekeepers");

            // Users: a new user of that role with a password.
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://UsersList");
            var users = windows.Windows.OfType<UsersListDocumentViewModel>().Single();
            await AdminRenderAsync(main);
            var addingUser = users.AddCommand.ExecuteAsync(null);
            var userWindow = await AdminWindowAsync<EditUserWindow>(main);
            var edit = userWindow.ViewModel;
            edit.UserName = "Anna";
            // The role entry is matched by Code, not by name or position in the list.
            edit.SelectedRole = edit.Roles.Single(r => r.Role.Code == role.Code);
            // A confirmation unlike the password keeps the editor open with its error.
            edit.Password = "anna";
            edit.PasswordConfirm = "anne";
            AdminPressDefault(userWindow);
            // The editor stays open, so the same window's default button can be pressed again with
            // the corrected confirmation.
            Assert.Equal("Пароли не совпадают.", edit.ErrorText);
            edit.PasswordConfirm = "anna";
            AdminShot(userWindow, "user-edit");
            AdminPressDefault(userWindow);
            await addingUser;
            AdminShot(main, "users");
            // The list is refreshed before it is read, so the user saved through the editor is in
            // it.
            KApp.Context.Users.RefreshUsers();
            var anna = KApp.Context.Users.Users.Single(u => u.Name == "Anna");
            Assert.Equal(role.Code, anna.RoleCode);
            // The users tab shows the new user too, matched by Code.
            Assert.Contains(users.Users, u => u.User.Code == anna.Code);
            main.Close();
        });
    }

    [Fact]
    public void AdministratorsScreensAreRefusedToAUserOfAnotherRole()
    {
        TestApp.Run(async () =>
        {
            // The new role has no permissions, so its user is not an administrator.
            AddUserOfRole("Seller", new Role { Code = Guid.NewGuid(), Name = "Sellers" });

            var main = await LogInAsync("Seller");
            // The refusal comes as a dialog over the main window while the link is processed.
            Assert.Contains("Эта функция доступна только администратору", await DialogOfAsync(main, AvaloniaLinkHelper.ProcessLinkAsync("prisanix://UsersList")));
            // The refused link opens no tab.
            Assert.Empty(((MainViewModel)main.DataContext!).Windows.Windows);
            main.Close();
        });
    }

    [Fact]
    public void IncomeAttachmentIsNotDeletableByARoleThatMayOnlyAddIncomes()
    {
        TestApp.Run(async () =>
        {
            var role = new Role { Code = Guid.NewGuid(), Name = "Acceptors" };
            // Read and Create on Income only, with no Delete, which is why CanDeleteAttachment
            // must stay false.
            role.ChildObjects.Add(new DocumentPermission("Income", DocumentPermission.PermissionType.Read | DocumentPermission.PermissionType.Create));
            AddUserOfRole("Acceptor", role);
            var main = await LogInAsync("Acceptor");

            // An Income with a waybill attached: the waybill selected, Delete stays off.
            var doc = KApp.Context.Repository.CreateDocument("Income");
            // The document is saved first, so the attachment has a stored owner.
            KApp.Context.Repository.SaveChanges(doc);
            var waybill = KApp.Context.Repository.CreateAttachment("Income");
            waybill.Owner = doc;
            waybill.Name = "Waybill";
            waybill.Type = "txt";
            waybill.Body = [1];
            KApp.Context.Repository.SaveChanges(waybill);
            var attachments = new Prisanix.UI.Avalonia.Dictionaries.AttachmentsWindowViewModel(main, doc, false, new AvaloniaDialogService(main));
            // The single attachment saved above is selected before the permissions are read.
            attachments.SelectedAttachment = attachments.AttachmentsControl.Attachments.Single();
            Assert.True(attachments.CanAddAttachment);
            Assert.False(attachments.CanDeleteAttachment);
            main.Close();
        });
    }

    [Fact]
    public void OrgStructureOpensWithItsTreeAndAddsAUnit()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("OrgAdmin");
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://OrgStruct");
            var org = ((MainViewModel)main.DataContext!).Windows.Windows.OfType<OrgStructDocumentViewModel>().Single();
            await AdminRenderAsync(main);
            // The tree starts with exactly one root.
            Assert.True(Assert.Single(org.Roots).IsRoot);

            // A unit added under the root is saved and shown in the tree.
            var adding = org.AddCommand.ExecuteAsync(null);
            var editor = await AdminWindowAsync<OrgStructEditWindow>(main);
            editor.ViewModel.Name = "Warehouse";
            AdminShot(editor, "orgstruct-edit");
            AdminPressDefault(editor);
            await adding;
            // The new unit is the only child of that root.
            Assert.Equal("Warehouse", Assert.Single(org.Roots[0].Children).Name);
            await AdminRenderAsync(main);
            // The first tree item is expanded, so the new child shows in the screenshot.
            main.GetLogicalDescendants().OfType<TreeViewItem>().First().IsExpanded = true;
            await AdminRenderAsync(main);
            AdminShot(main, "orgstruct");
            main.Close();
        });
    }

    [Fact]
    public void ModulesManagerInstallsAModuleFromItsArchive()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("ModulesAdmin");
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://ModulesManager");
            var modules = ((MainViewModel)main.DataContext!).Windows.Windows.OfType<ModulesManagerDocumentViewModel>().Single();
            await AdminRenderAsync(main);

            // The module's archive with its manifest, as the file picker returns it.
            var id = Guid.NewGuid();
            // The archive is named after the module id in the temp folder, so runs do not collide.
            var archive = Path.Combine(Path.GetTempPath(), id + ".zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            using (var manifest = new StreamWriter(zip.CreateEntry("Stock.manifest.json").Open()))
                manifest.Write($"{{\"Id\":\"{id}\",\"Name\":\"Stock\",\"Description\":\"Stock module\",\"Version\":\"1.0\"}}");
            // Replaces the file picker, so the command gets this archive without a dialog.
            modules.PickZipFileAsync = () => Task.FromResult(archive);

            var installing = modules.AddFromFileCommand.ExecuteAsync(null);
            // The install ends with a notice over the main window.
            Assert.Contains("Установка завершена", await DialogOfAsync(main, installing));
            await installing;
            // The archive is deleted only after the install has finished with it.
            File.Delete(archive);
            Assert.Contains(KApp.Context.Modules.InstalledModules, m => m.Id == id && m.Version == "1.0");
            Assert.Equal(ModuleState.Installed, modules.Modules.Single(m => m.Id == id).State);
            AdminShot(main, "modules");
            main.Close();
        });
    }

    [Fact]
    public void EventLogShowsTheRecordsOfItsFilter()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("LogAdmin");
            // A fresh marker per run, so the filter matches only the two records written here.
            var marker = Guid.NewGuid().ToString("N");
            KApp.Context.Log.Write(LogType.Error, "AdminTest", "Disk full " + marker, null);
            KApp.Context.Log.Write(LogType.Warning, "AdminTest", "Low stock " + marker, null);

            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://EventLog");
            var log = ((MainViewModel)main.DataContext!).Windows.Windows.OfType<EventLogDocumentViewModel>().Single();
            // Errors with the marker among today's records.
            log.IncludeError = true;
            log.Keywords = marker;
            await log.GenerateCommand.ExecuteAsync(null);
            var texts = AdminReportTexts(log.ReportViewModel!.Manager!);
            Assert.Contains("Disk full " + marker, texts);
            Assert.DoesNotContain("Low stock " + marker, texts);
            await AdminRenderAsync(main);
            AdminShot(main, "eventlog");
            main.Close();
        });
    }

    [Fact]
    public void OptionsSaveTheAuditModeAndAddAnAutoReport()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("OptionsAdmin");
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://OptionsAndService");
            var options = ((MainViewModel)main.DataContext!).Windows.Windows.OfType<OptionsAndServiceDocumentViewModel>().Single();
            await AdminRenderAsync(main);
            AdminShot(main, "options");

            // The event log options: audit of all changes, saved on the server and set back.
            var system = KApp.Context.Services.GetService<ISystemService>();
            // The current mode is kept and written back after the check, so later tests start from
            // it.
            var auditMode = system.GetAuditMode();
            options.AuditBase = false;
            options.AuditAll = true;
            options.SaveEventLogOptionsCommand.Execute(null);
            // The check reads the mode from the service, which shows that the save reached the
            // server.
            Assert.Equal((int)LogAuditMode.All, system.GetAuditMode());
            system.SetAuditMode(auditMode);

            // An auto report: the report form picked from the list, its folder set in its editor.
            var adding = options.AddAutoReportCommand.ExecuteAsync(null);
            // The form list's default button accepts the entry it has selected, which opens the
            // auto report editor.
            AdminPressDefault(await AdminWindowAsync<SelectFromTableWindow>(main));
            var editor = await AdminWindowAsync<AutoReportEditWindow>(main);
            editor.ViewModel.Folder = Path.GetTempPath();
            AdminShot(editor, "autoreport-edit");
            AdminPressDefault(editor);
            await adding;
            // Single: exactly one auto reports config must exist after the add.
            var saved = (AutoReportsParameters)KApp.Context.Repository.GetConfigs("autoreports").Single();
            Assert.Equal(Path.GetTempPath(), Assert.Single(saved.Reports).Folder);
            // Shot of the options on tab page 2, where the auto report list is.
            AdminShot(main, "autoreports", 2);
            main.Close();
        });
    }

    [Fact]
    public void CardPaymentFormPaysOnThePinPad()
    {
        TestApp.Run(async () =>
        {
            // The client's devices as the program loads them: the drivers' folder, then the configured test pin pad.
            var drivers = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Drivers");
            Directory.CreateDirectory(drivers);
            // Copies the built drivers from the build output, found relative to the test's base
            // directory.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "../../../../../bin/Drivers/net10.0")))
                File.Copy(file, Path.Combine(drivers, Path.GetFileName(file)));
            // The parent folder is passed, and the Drivers folder inside it is what gets loaded.
            DeviceDriverBootstrap.EnsureLoaded(new[] { Path.GetDirectoryName(drivers) });
            DeviceManager.Instance.AddDevices(new[] { new DeviceConfig(new Dictionary<string, object> { ["Id"] = "TestPinPad", ["Type"] = DeviceType.PinPad }) });

            var main = await LogInAdministratorAsync("Cashier");
            await AvaloniaLinkHelper.ProcessLinkAsync("prisanix://Processing/CardPayment");
            var form = ((MainViewModel)main.DataContext!).Windows.Windows.OfType<MetadataFormDocumentViewModel>().Single().Form;
            var content = (Control)form.FormContent;
            // The test pin pad writes this log beside the driver files.
            var log = Path.Combine(drivers, "TestPinPadLog.txt");
            var amount = content.GetLogicalDescendants().OfType<NumericUpDown>().Single();
            var pay = content.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault);

            // The terminal refuses 999: the payment is not made and no reference number is shown.
            amount.Value = 999m;
            pay.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Waits up to 100 × 50 ms = 5 s for the log to appear.
            for (var i = 0; i < 100 && !File.Exists(log); i++)
                await Task.Delay(50);
            Assert.Contains("Pay 999", File.ReadAllText(log));
            // A refused payment leaves the form's RRN null.
            Assert.True(form.Runtime.FormContext["RRN"].IsNull());

            amount.Value = 150m;
            pay.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Polls up to 5 s until the form's RRN is filled.
            for (var i = 0; i < 100 && form.Runtime.FormContext["RRN"].IsNull(); i++)
                await Task.Delay(50);
            // The terminal's reference number of the payment, as its log beside the driver shows.
            var rrn = (string)form.Runtime.FormContext["RRN"].GetValue();
            Assert.Contains($"Pay 150 {rrn}", File.ReadAllText(log));
            await AdminRenderAsync(main);
            AdminShot(main, "cardpayment");
            main.Close();
            // The temp folder is removed only after the main window is closed.
            Directory.Delete(Path.GetDirectoryName(drivers)!, true);
        });
    }

    [Fact]
    public void ConnectionLossShowsTheErrorWindowAndRestoreClosesIt()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAdministratorAsync("Watcher");
            // The context before the loss, compared after reconnecting to show a new one was
            // created.
            var lost = KApp.Context;

            // The host's service stopped: the client's event stream breaks and the notice shows.
            Assert.Contains("Сервис остановлен.", await Task.Run(() => _host.Host.Post("stop")));
            // Waits up to 600 × 50 ms = 30 s for the notice.
            for (var i = 0; i < 600 && !ConnectionErrorWindow.ErrorDisplayed; i++)
                await Task.Delay(50);
            Assert.True(ConnectionErrorWindow.ErrorDisplayed);
            await Task.Delay(200);
            // The notice window is read from ConnectionErrorWindow's private static field, only
            // for the screenshot.
            AdminShot((Window)typeof(ConnectionErrorWindow).GetField("_errorWindow", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!, "connection-error");

            // Started again: the client's polling finds it, reconnects with the same user and closes the notice.
            Assert.Contains("Сервис запущен.", await Task.Run(() => _host.Host.Post("start")));
            for (var i = 0; i < 600 && ConnectionErrorWindow.ErrorDisplayed; i++)
                await Task.Delay(50);
            Assert.False(ConnectionErrorWindow.ErrorDisplayed);
            // Reconnecting replaces KApp.Context, and the same user is logged in again.
            Assert.NotSame(lost, KApp.Context);
            Assert.Equal("Watcher", KApp.Context.Users.CurrentUser.Name);
            main.Close();
        });
    }

    /// <summary>The texts of the report's cells.</summary>
    private static List<string> AdminReportTexts(CellManager manager)
    {
        var texts = new List<string>();
        // Walks every row and column; cells that are absent or not text are skipped.
        for (var row = 0; row < manager.RowsCount; row++)
            for (var column = 0; column < manager.ColumnsCount; column++)
                if (manager.TryGetCell(row, column, out var cell) && cell?.Content is CellReport.Core.Contents.TextContent text)
                    texts.Add(text.GetText());
        return texts;
    }

    /// <summary>Lets the main window lay out and render the tab just shown.</summary>
    private static async Task AdminRenderAsync(Window window)
    {
        // The delay lets queued layout start, RunJobs runs the pending UI jobs, and the capture
        // forces a render.
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();
        window.CaptureRenderedFrame();
    }

    /// <summary>Saves the role and adds a user of that name (password "secret") who has it.</summary>
    private static void AddUserOfRole(string name, Role role)
    {
        // The role is saved under its Code as the key among the "role" configs.
        KApp.Context.Repository.SaveConfig(role.Code.ToString(), "role", role);
        // The user is created as an administrator first, and the role is replaced below.
        AddAdministrator(name, "secret");
        // The user is cloned and edited, and the copy is what UpdateUser gets.
        var user = KApp.Context.Users.Users.Single(u => u.Name == name).Clone();
        user.RoleCode = role.Code;
        KApp.Context.Users.UpdateUser(user);
        // The list is refreshed, so later reads see the new role.
        KApp.Context.Users.RefreshUsers();
    }

    /// <summary>Adds an administrator of that name and logs them in.</summary>
    private async Task<MainWindow> LogInAdministratorAsync(string name)
    {
        AddAdministrator(name, "secret");
        return await LogInAsync(name);
    }

    /// <summary>Waits for a window of that type over the owner.</summary>
    private static async Task<T> AdminWindowAsync<T>(Window owner) where T : Window
    {
        // Waits up to 100 × 50 ms = 5 s; Single below then throws if no such window, or more than
        // one, is open.
        for (var i = 0; i < 100 && !owner.OwnedWindows.OfType<T>().Any(); i++)
            await Task.Delay(50);
        return owner.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>Presses the window's default button: its command, else its click.</summary>
    private static void AdminPressDefault(Window window)
    {
        // First default button in the logical tree; the test fails if there is none.
        var button = window.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault);
        // The command is run with the button's own CommandParameter.
        if (button.Command != null)
            button.Command.Execute(button.CommandParameter);
        else
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Renders the window headless (on that page of its first tab control) into avalonia-NAME.png of the folder
    /// that PRISANIX_SHOTS names, when it is set.</summary>
    private static void AdminShot(Window window, string name, int page = -1)
    {
        var folder = Environment.GetEnvironmentVariable("PRISANIX_SHOTS");
        // With no folder set, nothing is rendered at all.
        if (string.IsNullOrEmpty(folder))
            return;
        Directory.CreateDirectory(folder);
        // The default page of -1 leaves the tabs as they are.
        if (page >= 0)
            window.GetLogicalDescendants().OfType<TabControl>().First().SelectedIndex = page;
        // When the capture returns null, nothing is saved.
        window.CaptureRenderedFrame()?.Save(Path.Combine(folder, "avalonia-" + name + ".png"));
    }
}

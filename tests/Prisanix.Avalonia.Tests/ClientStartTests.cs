using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Prisanix.Client.Start.Avalonia.Services;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.Forms;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.UI.WinForms.Controls;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Avalonia.Tests;

/// <summary>The host program started once for the tests, the client connected to it with its test data.</summary>
public sealed class ConnectedHost : IDisposable
{
    public readonly HostProcess Host = HostProcess.Start();
    public readonly ClientConfig Config;

    public ConnectedHost()
    {
        var port = HostProcess.FreePort();
        var started = Host.SaveAndStart(HostProcess.SqliteForm(Host.Folder, port));
        Assert.True(started.Contains("Сервис запущен."), started + Host.Output);
        Config = new ClientConfig { Name = "Test", Server = "127.0.0.1", GrpcPort = port };
        TestApp.Run(async () =>
        {
            var connect = await ClientContextBootstrap.ConnectAsync(Config);
            Assert.True(connect.IsSuccess, connect.Message + " " + connect.Exception);
            // As App does: a restored connection reconnects with this configuration.
            ClientSession.Config = Config;
            // One user a test: a user logged in once stays connected.
            foreach (var user in new[] { "Tester", "Clerk", "Keeper" })
                ClientStartTests.AddAdministrator(user, "secret");
            ClientStartTests.AddAdministratorsInterface("Goods");
        });
    }

    public void Dispose() => Host.Dispose();
}

/// <summary>The client program's jobs against the host program started by the test.</summary>
public partial class ClientStartTests : IClassFixture<ConnectedHost>
{
    private readonly ConnectedHost _host;

    public ClientStartTests(ConnectedHost host) => _host = host;

    [Fact]
    public void ConnectsLogsInRefusingAWrongPasswordAndShowsTheMainWindowWithItsRibbon()
    {
        TestApp.Run(async () =>
        {
            Assert.IsType<Prisanix.Client.KClientContext>(KApp.Context);
            var login = new LoginWindow();
            login.Show();
            var vm = login.ViewModel;
            vm.SelectedUser = vm.Users.First(u => u.Name == "Tester");

            // A wrong password is refused with an error dialog over the login window.
            vm.Password = "wrong";
            Assert.Contains("Неверное имя пользователя или пароль", await OkShowingDialogAsync(login));
            Assert.False(vm.Accepted);

            vm.Password = "secret";
            Assert.Null(await OkShowingDialogAsync(login));
            Assert.True(vm.Accepted);

            var main = new MainWindow(_host.Config.Name);
            main.Show();
            Assert.NotEmpty(((MainViewModel)main.DataContext!).Ribbon.Tabs);
            main.Close();
        });
    }

    [Fact]
    public void DictionaryListAddsEditsFindsAndDeletesAnItem()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAsync("Clerk");
            var windows = ((MainViewModel)main.DataContext!).Windows;
            var document = await AvaloniaDictionaryUtils.ShowDictionaryListFormAsync(
                windows, main, "Goods", null, dialogs: new AvaloniaDialogService(main));
            var list = document!.ListControl;
            var view = windows.Windows.OfType<DictionaryListDocumentViewModel>().Single();

            // Add: the new element's tab is filled and saved; the list selects the new row.
            var adding = list.AddCommand.ExecuteAsync(null);
            var added = await EditTabAsync(windows, "Screws");
            await adding;
            Assert.Equal("Screws", KApp.Context.Repository.GetDictionaryItem("Goods", added).Name);

            // Edit the selected row.
            var editing = list.EditCommand.ExecuteAsync(null);
            Assert.Equal(added, await EditTabAsync(windows, "Bolts"));
            await editing;
            Assert.Equal("Bolts", KApp.Context.Repository.GetDictionaryItem("Goods", added).Name);

            // Find: the search selects the only row of that name.
            list.SelectedIndex = -1;
            await list.SearchFromScannerAsync("Bolts");
            list.EditCommand.Execute(null);
            Assert.Equal(added, windows.Windows.OfType<DefaultDictionaryEditDocumentViewModel>().Single().Object.Code);
            windows.CloseConfirmed(windows.Windows.OfType<DefaultDictionaryEditDocumentViewModel>().Single());

            // Delete (the list view's Delete key): confirmed with Yes, the element is marked for deletion.
            var listView = ((Control)view.View).GetLogicalDescendants().OfType<DictionaryListControlView>().Single();
            var delete = (IAsyncRelayCommand)listView.KeyBindings.Single(k => k.Gesture == KeyGesture.Parse("Delete")).Command;
            var deleting = delete.ExecuteAsync(null);
            await PressDefaultButtonAsync(main);
            await deleting;
            Assert.True(KApp.Context.Repository.GetDictionaryItem("Goods", added).IsDeleted);
            main.Close();
        });
    }

    [Fact]
    public void IncomeDocumentIsFilledSavedAndPosted()
    {
        TestApp.Run(async () =>
        {
            var main = await LogInAsync("Keeper");
            var windows = ((MainViewModel)main.DataContext!).Windows;
            var good = KApp.Context.Repository.CreateDictionaryItem("Goods");
            good.Name = "Nuts";
            KApp.Context.Repository.SaveChanges(good);

            var entering = AvaloniaDocumentUtils.EnterAsync("Income", windows, new AvaloniaDialogService(main));
            Assert.Null(await DialogOfAsync(main, entering));
            var code = await entering;
            var form = windows.Windows.OfType<DocumentFormDocumentViewModel>().Single().Form;
            Assert.Equal(code, form.Document.Code);
            Assert.Single(((Control)form.FormContent).GetLogicalDescendants().OfType<DocTablePartView>());

            // The table part's row as the grid enters it.
            form.Document.Tables[0].Add();
            form.Document.Tables[0]["Good"] = good.Code;
            form.Document.Tables[0]["Quantity"] = 3m;
            Assert.Null(await DialogOfAsync(main, form.SaveCommand.ExecuteAsync(null)));
            Assert.Equal(DocumentStatus.Unregistered, KApp.Context.Repository.GetDocument(code!.Value).Status);

            // The form's buttons and the posting question show texts, not their keys.
            var view = main.GetLogicalDescendants().OfType<DocumentFormView>().Single();
            var shown = view.GetLogicalDescendants().Select(c => (c as Button)?.Content as string ?? (c as TextBlock)?.Text).ToList();
            Assert.Empty(new[] { "Провести и закрыть", "Провести", "Сохранить", "Отмена", "Печать", "Добавить", "Удалить", "Очистить" }.Except(shown));
            var posting = form.RegisterCommand.ExecuteAsync(null);
            for (var i = 0; i < 100 && main.OwnedWindows.Count == 0; i++)
                await Task.Delay(50);
            Assert.Equal("Время документа", main.OwnedWindows[0].Title);
            Assert.Contains("Провести документ текущим временем?", main.OwnedWindows[0].GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
            // Posting asks whether to post with the current time: Yes.
            await PressDefaultButtonAsync(main);
            await posting;
            var saved = KApp.Context.Repository.GetDocument(code.Value);
            Assert.Equal(DocumentStatus.Registered, saved.Status);
            // The posted table part moved the stock of the good.
            var stock = KApp.Context.Services.GetService("Income").CreateContext("StockOf");
            stock["Good"].SetValue(good.Code);
            Assert.Equal(3m, Convert.ToDecimal(KApp.Context.Services.GetService("Income").Invoke(stock)["quantity"].GetValue()));
            main.Close();
        });
    }

    [Fact]
    public void MainWindowClosedWithAnUnsavedDocumentAsksToSaveItAndCancelKeepsBothOpen()
    {
        TestApp.Run(async () =>
        {
            AddAdministrator("Closer", "secret");
            var main = await LogInAsync("Closer");
            var (form, _) = await NewIncomeAsync(main);
            form.Document["Comment"] = "unsaved";

            // The end of work confirmed, the document asks to save while the main window is still open.
            main.Close();
            await PressDefaultButtonAsync(main);
            for (var i = 0; i < 100 && main.OwnedWindows.Count == 0; i++)
                await Task.Delay(50);
            Assert.Contains("Сохранить изменения?", main.OwnedWindows.Single().GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
            // Cancel keeps the document, and so the main window, open.
            main.OwnedWindows.Single().GetLogicalDescendants().OfType<Button>().Single(b => b.IsCancel)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(200);
            Assert.True(main.IsVisible);
            Assert.Same(form, ((MainViewModel)main.DataContext!).Windows.Windows.OfType<DocumentFormDocumentViewModel>().Single().Form);
        });
    }

    /// <summary>Logs the user in through the login window and shows the main window.</summary>
    private async Task<MainWindow> LogInAsync(string user)
    {
        var login = new LoginWindow();
        login.Show();
        login.ViewModel.SelectedUser = login.ViewModel.Users.First(u => u.Name == user);
        login.ViewModel.Password = "secret";
        Assert.Null(await OkShowingDialogAsync(login));
        var main = new MainWindow(_host.Config.Name);
        main.Show();
        return main;
    }

    /// <summary>Waits for the dictionary element's tab, sets its name and saves and closes it; returns its code.</summary>
    private static async Task<int> EditTabAsync(AvaloniaWindowsManager windows, string name)
    {
        for (var i = 0; i < 100 && !windows.Windows.OfType<DefaultDictionaryEditDocumentViewModel>().Any(); i++)
            await Task.Delay(50);
        var edit = windows.Windows.OfType<DefaultDictionaryEditDocumentViewModel>().Single().Edit;
        edit.Object.Name = name;
        await edit.SaveAndCloseCommand.ExecuteAsync(null);
        return edit.Object.Code;
    }

    /// <summary>Waits for the task; returns the texts of a dialog it opened over the owner (closing it), or null.</summary>
    private static async Task<string> DialogOfAsync(Window owner, Task task)
    {
        for (var i = 0; i < 100 && !task.IsCompleted; i++)
        {
            if (owner.OwnedWindows.Count > 0)
            {
                var dialog = owner.OwnedWindows[0];
                var texts = string.Join(" / ", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
                dialog.Close();
                return texts;
            }
            await Task.Delay(50);
        }
        return task.IsCompleted ? null : "timeout";
    }

    /// <summary>Presses the default button (Yes/OK) of the dialog the owner opens.</summary>
    private static async Task PressDefaultButtonAsync(Window owner)
    {
        for (var i = 0; i < 100 && owner.OwnedWindows.Count == 0; i++)
            await Task.Delay(50);
        owner.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Presses OK; returns the texts of the dialog it opened (closing it), or null when none opened.</summary>
    private static async Task<string> OkShowingDialogAsync(LoginWindow login)
    {
        var ok = login.ViewModel.OkCommand.ExecuteAsync(null);
        for (var i = 0; i < 100 && !ok.IsCompleted; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (login.OwnedWindows.Count > 0)
            {
                var dialog = login.OwnedWindows[0];
                var texts = string.Join(" / ", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
                dialog.Close();
                await ok;
                return texts;
            }
            await Task.Delay(100);
        }
        await ok;
        return null;
    }

    /// <summary>Test data: an administrators' interface whose ribbon has one tab opening a dictionary list.</summary>
    internal static void AddAdministratorsInterface(string dictionary)
    {
        var iface = new Interface { Code = Guid.NewGuid().ToString(), Name = "Test", ForAdmin = true };
        var tab = new InterfaceMenuItem { Name = "Dictionaries" };
        var group = new InterfaceMenuItem { Name = "Lists" };
        group.ChildObjects.Add(new InterfaceMenuItem { Name = dictionary, Object = dictionary });
        tab.ChildObjects.Add(group);
        iface.Ribbon.ChildObjects.Add(tab);
        KApp.Context.Repository.SaveConfig(iface.Code, "int", iface);
        KApp.Context.Users.RefreshUsers();
    }

    /// <summary>Test data: a user of the administrators' role (the empty role code, as the first administrator).</summary>
    internal static void AddAdministrator(string name, string password)
    {
        var users = KApp.Context.Users;
        users.UpdateUser(new User(KApp.Context.Metadata.Users.ObjectName, KApp.Context.Name)
        {
            Code = Guid.NewGuid(),
            Name = name,
            RoleCode = Guid.Empty,
            PasswordHash = Convert.ToBase64String(MD5.HashData(Encoding.Unicode.GetBytes(password))),
            IsActive = true
        });
        users.RefreshUsers();
    }
}

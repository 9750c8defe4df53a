using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Prisanix.Client.Start.Avalonia.Services;
using Prisanix.UI.Avalonia.Forms;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.UI.WinForms.Controls;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Avalonia.Tests;

/// <summary>The client program's start path against the host program started by the test.</summary>
public class ClientStartTests
{
    [Fact]
    public void ConnectsLogsInRefusingAWrongPasswordAndShowsTheMainWindowWithItsRibbon()
    {
        using var host = HostProcess.Start();
        var port = HostProcess.FreePort();
        var started = host.SaveAndStart(HostProcess.SqliteForm(host.Folder, port));
        Assert.True(started.Contains("Сервис запущен."), started + host.Output);
        TestApp.Run(async () =>
        {
            var config = new ClientConfig { Name = "Test", Server = "127.0.0.1", GrpcPort = port };
            var connect = await ClientContextBootstrap.ConnectAsync(config);
            Assert.True(connect.IsSuccess, connect.Message + " " + connect.Exception);
            Assert.IsType<Prisanix.Client.KClientContext>(KApp.Context);
            AddAdministrator("Tester", "secret");
            AddAdministratorsInterface("Goods");

            var login = new LoginWindow();
            login.Show();
            var vm = login.ViewModel;
            vm.SelectedUser = vm.Users.First(u => u.Name == "Tester");

            // A wrong password is refused with an error dialog over the login window.
            vm.Password = "wrong";
            Assert.Contains("#Login/WrongPassword", await OkShowingDialogAsync(login));
            Assert.False(vm.Accepted);

            vm.Password = "secret";
            Assert.Null(await OkShowingDialogAsync(login));
            Assert.True(vm.Accepted);

            var main = new MainWindow(config.Name);
            main.Show();
            Assert.NotEmpty(((MainViewModel)main.DataContext!).Ribbon.Tabs);
            main.Close();
        });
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
    private static void AddAdministratorsInterface(string dictionary)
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
    private static void AddAdministrator(string name, string password)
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

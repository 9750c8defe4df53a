/*
 * Shares one host per class through the StartedHost fixture. The fixture saves and starts SQLite
 * settings through the admin page and connects a KClientContext over gRPC, made KApp's default.
 * The tests read the metadata, save and query Goods, post Income documents, and call the Income
 * service's StockOf method. They also check that an event raised through one raw RemoteClient
 * reaches another. Each test creates goods with its own names and reads them back by the returned
 * code, so the tests share a database without depending on each other's data.
 */
using Prisanix.Client;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Remote.Abstractions;
using Xunit;

namespace Prisanix.Host.Tests;

/// <summary>
/// One host on SQLite with the repo's configuration, started through its admin page, and the
/// client context of the client programs (013) connected to it over gRPC.
/// </summary>
public sealed class StartedHost : IDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so the host is already running and
    /// the port chosen when the try begins. If any later step fails, the catch stops the host.
    /// </summary>
    public HostProcess Host { get; } = HostProcess.Start();
    public int Port { get; } = HostProcess.FreePort();
    public KClientContext Client { get; }

    public StartedHost()
    {
        try
        {
            var page = Host.SaveAndStart(HostProcess.SqliteForm(Host.Folder, Port));
            if (!page.Contains("Сервис запущен."))
                throw new Exception(page + Host.Output);
            _ = KApp.Context; // a client program's first use of KApp sets up the serializer
            Client = new KClientContext("127.0.0.1", Port);
            KApp.SetDefaultCurrent(Client);
        }
        catch
        {
            Host.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        Client.Dispose();
        Host.Dispose();
    }
}

public class RemoteClientTests : IClassFixture<StartedHost>
{
    private readonly StartedHost _host;

    public RemoteClientTests(StartedHost host)
    {
        _host = host;
    }

    private KClientContext Client => _host.Client;

    [Fact]
    public void ReadsTheMetadata()
    {
        using var client = new RemoteClient(_host.Port);

        // GetMetadata returns fast-binary bytes, which Utils.FromFastBinary turns back into
        // AppMetadata.
        var metadata = Utils.FromFastBinary<AppMetadata>(client.Call(f => f.GetMetadata()));

        Assert.Contains(metadata.Dictionaries, d => d.ObjectName == "Goods");
        Assert.Contains(metadata.Documents, d => d.ObjectName == "Income");
        // The users of the working context reach a client that logs in.
        Client.Users.RefreshUsers();
        Assert.NotEmpty(Client.Users.Users);
    }

    [Fact]
    public void SavesAndLoadsADictionaryItem()
    {
        var code = NewGood("Nails");

        Assert.Equal("Nails", Client.Repository.GetDictionaryItem("Goods", code).Name);
    }

    [Fact]
    public void RunsAQuery()
    {
        var code = NewGood("Screws");

        var result = Client.Repository.ExecuteQuery(new QueryCriteria("Goods").Select("Name").Where("[Code] = @code", code));

        Assert.True(result.Read());
        Assert.Equal("Screws", result["Name"]);
    }

    [Fact]
    public void PostsADocument()
    {
        var doc = NewIncome(NewGood("Bolts"), 5m);

        var result = Client.Repository.ProcessDocumentTo(doc, DocumentStatus.Registered);

        Assert.False(result.Canceled, result.CancelReason);
        Assert.Equal(DocumentStatus.Registered, Client.Repository.GetDocumentHeader(doc.Code).Status);
    }

    [Fact]
    public void InvokesAServiceMethod()
    {
        var good = NewGood("Washers");
        // Registering an income of 7 for a good nobody else uses is what makes StockOf answer
        // exactly 7.
        Client.Repository.ProcessDocumentTo(NewIncome(good, 7m), DocumentStatus.Registered);
        var context = Client.Services["Income"].CreateContext("StockOf");
        context["Good"].SetValue(good);

        var result = Client.Services["Income"].Invoke(context);

        // The result value is converted with Convert.ToDecimal because it comes back from the
        // service context untyped.
        Assert.Equal(7m, Convert.ToDecimal(result["quantity"].GetValue()));
    }

    [Fact]
    public void AnotherClientReceivesARaisedEvent()
    {
        using var listener = new RemoteClient(_host.Port);
        using var raiser = new RemoteClient(_host.Port);
        listener.Call(f => f.GetContextName());
        Thread.Sleep(500); // the listener's event stream opens beside its first call

        raiser.Call(f =>
        {
            f.RaiseEvent(Utils.ToFastBinary(new UpdateLockEventData(Guid.NewGuid())));
            return true;
        });

        // Waits up to ten seconds for the event. Its bytes deserialize as the base EventData and
        // must turn out to be an UpdateLockEventData named "UpdateLocks".
        Assert.True(listener.Events.TryTake(out var data, TimeSpan.FromSeconds(10)));
        Assert.Equal("UpdateLocks", Assert.IsType<UpdateLockEventData>(Utils.FromFastBinary<EventData>(data)).EventName);
    }

    private int NewGood(string name)
    {
        var item = Client.Repository.CreateDictionaryItem("Goods");
        item.Name = name;
        // SaveChanges returns an ObjectEventResult whose Object is the saved item. Its Code,
        // assigned on save, is what the tests use to read the item back.
        return ((DictionaryObject)((ObjectEventResult)Client.Repository.SaveChanges(item)).Object).Code;
    }

    private DocumentObject NewIncome(int good, decimal quantity)
    {
        var doc = Client.Repository.CreateDocument("Income");
        // Adds one row to the first table holding the good's code and the quantity. The saved
        // document is returned so callers can post it and look it up by its code.
        doc.Tables[0].Add();
        doc.Tables[0]["Good"] = good;
        doc.Tables[0]["Quantity"] = quantity;
        return (DocumentObject)((ObjectEventResult)Client.Repository.SaveChanges(doc)).Object;
    }
}

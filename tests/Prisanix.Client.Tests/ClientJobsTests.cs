/*
 * Tests two client parts that need no running server: DocumentDraftStore, a per-user store of
 * document drafts kept in a file under a fresh temp folder, and ClientEndpointResolver, which
 * takes the host and gRPC port from a ClientConfig or asks an HTTP relay. The relay is an
 * HttpListener on a free loopback port. A background task answers each request until the listener
 * stops.
 */
using System.Net;
using System.Net.Sockets;
using Prisanix.Client.Drafts;
using Prisanix.UI.WinForms.Controls;
using Xunit;

namespace Prisanix.Client.Tests;

public class ClientJobsTests
{
    [Fact]
    public void DraftStoreKeepsTheLastCopyOfEachDocumentPerUser()
    {
        // A new GUID folder per run keeps drafts from earlier runs out of the empty check below.
        var store = new DocumentDraftStore(Path.Combine(Path.GetTempPath(), "prisanix-drafts-" + Guid.NewGuid().ToString("N"), "drafts.sqlite"));
        Guid user = Guid.NewGuid(), doc = Guid.NewGuid();
        var saved = new DateTime(2024, 5, 1, 10, 30, 0);
        Assert.Empty(store.List(user));

        store.Upsert(new DocumentDraftRecord { DocCode = doc, UserCode = user, ObjectName = "Income", Number = "IN-1", CapturedAt = DateTime.UtcNow, Payload = new byte[] { 1 } });
        // Same DocCode and UserCode as the previous upsert, so this call replaces that row:
        // number, LastUpdate and payload must all come from it.
        store.Upsert(new DocumentDraftRecord { DocCode = doc, UserCode = user, ObjectName = "Income", Number = "IN-2", LastUpdate = saved, CapturedAt = DateTime.UtcNow, Payload = new byte[] { 2, 3 } });
        // A draft of another user and another document; List(user) must not return it.
        store.Upsert(new DocumentDraftRecord { DocCode = Guid.NewGuid(), UserCode = Guid.NewGuid(), ObjectName = "Income", CapturedAt = DateTime.UtcNow, Payload = new byte[] { 4 } });

        var draft = Assert.Single(store.List(user));
        Assert.Equal("IN-2", draft.Number);
        Assert.Equal(saved, draft.LastUpdate);
        Assert.Equal(new byte[] { 2, 3 }, draft.Payload);

        // Delete is keyed by the document code alone.
        store.Delete(doc);
        Assert.Empty(store.List(user));
    }

    [Fact]
    public void EndpointComesFromTheConfigOrFromTheRelay()
    {
        // GrpcPort 0 does not mean port 0: the expected result pairs Server with 5601.
        var config = new ClientConfig { Name = "Shop", Server = "shop-server", GrpcPort = 0 };
        Assert.Equal(("shop-server", 5601), ClientEndpointResolver.Resolve(config));

        // A relay that knows the host "Shop" only.
        int port = FreePort();
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{port}/");
        relay.Start();
        _ = Task.Run(() =>
        {
            while (relay.IsListening)
            {
                var request = relay.GetContext();
                // Only hostId=Shop gets a 200 with a JSON body; any other id gets a 404 with no
                // body.
                var known = request.Request.QueryString["hostId"] == "Shop";
                request.Response.StatusCode = known ? 200 : 404;
                if (known)
                {
                    var json = "{\"HostId\":\"Shop\",\"Server\":\"relay-found\",\"Port\":5601,\"GrpcPort\":7002}";
                    var body = System.Text.Encoding.UTF8.GetBytes(json);
                    request.Response.OutputStream.Write(body, 0, body.Length);
                }
                request.Response.Close();
            }
        });

        config.UseRelay = true;
        config.RelayUrl = $"http://127.0.0.1:{port}";
        // No RelayHostId is set, so the relay is expected to be asked for the config Name, Shop.
        // The answer's Server and GrpcPort (7002) are taken, not its Port.
        Assert.Equal(("relay-found", 7002), ClientEndpointResolver.Resolve(config));

        config.RelayHostId = "Other";
        // The relay answers 404 for an id it does not know, and the resolver falls back to the
        // config's own endpoint.
        Assert.Equal(("shop-server", 5601), ClientEndpointResolver.Resolve(config));
    }

    /// <summary>
    /// Binding to port 0 lets the system choose a free port, which is read back before the listener
    /// is stopped so HttpListener can take it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

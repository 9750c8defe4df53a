/*
 * Hosts the gRPC service over cleartext HTTP/2 in the current process by building a minimal
 * ASP.NET Core app on Kestrel. Start first tears down any running app and resolves the listen
 * address. It then registers the facade wrapper as a singleton and blocks until the server is
 * listening. Stop and Dispose block until the app has shut down, then release it, and IsRunning
 * and EndpointDescription reflect whether an app is held.
 */
using System.Net;
using Prisanix.Remote.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Prisanix.Remote.Grpc;

/// <summary>HTTP/2 (h2c) endpoint-ul Grpc în procesul Host-ului.</summary>
public sealed class GrpcPrisanixServiceHost : IPrisanixRemoteHost
{
    private WebApplication? _app;
    public bool IsRunning => _app is not null;
    public string? EndpointDescription { get; private set; }

    public void Start(string host, int port, IPrisanixServiceFacade service)
    {
        if (service is null) throw new ArgumentNullException(nameof(service));

        // Restarting replaces the previous app, so two listeners never compete for the port.
        Stop();

        var listenHost = GrpcProtoMapper.ResolveListenHost(host);
        EndpointDescription = $"http://{listenHost}:{port}/";
        var ip = ParseListenAddress(listenHost);

        var facade = new GrpcPrisanixFacadeService(service);
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions
        {
            ApplicationName = "Prisanix.Host"
        });

        builder.WebHost.UseKestrel(kestrel =>
        {
            // Caps Kestrel request bodies at 16 * 1024 * 1024 = 16,777,216 bytes, separately from
            // the gRPC message limits set below.
            kestrel.Limits.MaxRequestBodySize = 16 * 1024 * 1024;
            kestrel.Listen(ip, port, listen =>
            {
                // HTTP/2 only with no TLS, so clients must connect with prior-knowledge h2c.
                listen.Protocols = HttpProtocols.Http2;
            });
        });

        builder.Services.AddRouting();
        builder.Services.AddGrpc(options =>
        {
            options.MaxReceiveMessageSize = GrpcPrisanixLimits.MaxMessageSize;
            options.MaxSendMessageSize = GrpcPrisanixLimits.MaxMessageSize;
        });
        builder.Services.AddSingleton(facade);

        _app = builder.Build();
        _app.MapGrpcService<GrpcPrisanixFacadeService>();

        // Blocks the caller until Kestrel has bound the port, so bind errors are thrown from
        // Start.
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public void Stop()
    {
        if (_app is null)
            return;

        try
        {
            _app.StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // Ignorăm la shutdown.
        }
        finally
        {
            // Runs even when StopAsync threw, so the app is always disposed and the host returns
            // to the not-running state.
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _app = null;
            EndpointDescription = null;
        }
    }

    public void Dispose() => Stop();

    private static IPAddress ParseListenAddress(string listenHost)
    {
        // Only these exact spellings get special handling; any other value must be an IP literal,
        // because IPAddress.Parse throws on host names.
        if (listenHost == "0.0.0.0")
            return IPAddress.Any;

        if (string.Equals(listenHost, "localhost", StringComparison.OrdinalIgnoreCase) ||
            listenHost == "127.0.0.1")
        {
            return IPAddress.Loopback;
        }

        return IPAddress.Parse(listenHost);
    }
}

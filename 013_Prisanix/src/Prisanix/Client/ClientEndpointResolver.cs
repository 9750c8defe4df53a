using Prisanix.Network.Relay;
using Prisanix.UI.WinForms.Controls;

namespace Prisanix.Client;

/// <summary>
/// Resolves the actual grpc address + port the client should hit.
/// Direct mode (UseRelay = false, the default): returns the statically configured
/// server/grpcPort straight away. Relay mode: looks the (org, host) up in Prisanix.Relay
/// and returns the prisanix server's <i>public</i> address found there — the host in the
/// registration becomes the gRPC server's endpoint. Falls back to the static config if
/// the host isn't currently registered (server offline, never installed, etc.) so a
/// fresh install still has something to retry against.
/// </summary>
public static class ClientEndpointResolver
{
    /// <summary>
    /// Port used whenever the configured or relay-registered gRPC port is zero or negative.
    /// </summary>
    internal const int DefaultPort = 5601;

    /// <summary>
    /// Picks the host:port pair to actually dial. <c>config</c> carries the static
    /// fallback (always populated by setup; required when relay is off too).
    /// </summary>
    public static (string Host, int Port) Resolve(ClientConfig config)
    {
        // A null config yields a null host and port 0, not an exception, so callers must check the
        // host.
        if (config == null) return (null, 0);

        // Legacy default: relay off → talk directly to config.Server:config.GrpcPort.
        if (!config.UseRelay || string.IsNullOrWhiteSpace(config.RelayUrl))
            return (config.Server, config.GrpcPort > 0 ? config.GrpcPort : DefaultPort);

        // An empty or blank RelayHostId falls back to the client's Name as the relay key.
        string hostId = string.IsNullOrWhiteSpace(config.RelayHostId) ? config.Name : config.RelayHostId;
        PrisanixRelayEndpoint ep = PrisanixRelayClient.Lookup(config.RelayUrl, hostId);
        // A registration with a blank Server counts as a miss, even when it carries a port.
        if (ep != null && !string.IsNullOrWhiteSpace(ep.Server))
        {
            // Example: a registration with GrpcPort 0 resolves to (ep.Server, 5601).
            int port = ep.GrpcPort > 0 ? ep.GrpcPort : DefaultPort;
            return (ep.Server, port);
        }

        // Lookup miss — keep going with the static config so a fresh client has
        // something to retry against.
        return (config.Server, config.GrpcPort > 0 ? config.GrpcPort : DefaultPort);
    }
}

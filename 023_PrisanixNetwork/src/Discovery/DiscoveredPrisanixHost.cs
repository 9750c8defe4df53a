/*
 * Carries one host found on the LAN: where to connect, the optional HTTP and gRPC ports, an id and
 * a relay URL, plus a label for lists.
 */
namespace Prisanix.Network.Discovery
{
    /// <summary>
    /// Host record returned by LAN discovery for UI and client connection.
    /// </summary>
    public sealed class DiscoveredPrisanixHost
    {
        public string DisplayName { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public int HttpPort { get; set; }
        public int GrpcPort { get; set; }
        public string HostId { get; set; }
        public string RelayUrl { get; set; }

        public override string ToString()
        {
            // A zero or negative gRPC port counts as absent, so a host with Port 7000 and GrpcPort
            // 0 renders as "Name (host:7000)" with no gRPC part.
            string grpcSuffix = GrpcPort > 0 ? " gRPC:" + GrpcPort : string.Empty;
            return DisplayName + " (" + Host + ":" + Port + grpcSuffix + ")";
        }
    }
}

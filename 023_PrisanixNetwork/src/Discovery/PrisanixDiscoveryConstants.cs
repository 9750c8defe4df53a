/*
 * Holds the mDNS service names and TXT keys shared by the advertiser, which writes them, and the
 * browser, which reads them; both sides must agree on these strings or discovered hosts lose their
 * extra ports, id and relay.
 */
namespace Prisanix.Network.Discovery
{
    /// <summary>
    /// DNS-SD / mDNS constants for Prisanix LAN discovery.
    /// </summary>
    public static class PrisanixDiscoveryConstants
    {
        /// <summary>Service name queried and advertised over mDNS.</summary>
        public const string MdnsServiceName = "_prisanix._tcp";

        /// <summary>Canonical mDNS service type including trailing dot.</summary>
        public const string ServiceType = "_prisanix._tcp.local.";

        // TXT keys
        public const string TxtHostName = "name";
        /// <summary>
        /// Values under the port keys are decimal strings, written only when the port is positive.
        /// </summary>
        public const string TxtHttpPort = "http";
        public const string TxtGrpcPort = "grpc";
        public const string TxtHostId = "hostId";
        public const string TxtRelayUrl = "relay";
    }
}

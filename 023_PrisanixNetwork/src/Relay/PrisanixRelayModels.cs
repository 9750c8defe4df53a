/*
 * Defines the two JSON shapes exchanged with the relay: the registration a host posts, and the
 * endpoint the registry stores and returns.
 */
using System;

namespace Prisanix.Network.Relay
{
    /// <summary>
    /// Minimal public endpoint returned by the Prisanix relay registry.
    /// </summary>
    public sealed class PrisanixRelayEndpoint
    {
        public string HostId { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public int HttpPort { get; set; }
        public int GrpcPort { get; set; }
        /// <summary>
        /// The registry always sets this from the TTL; the client skips the expiry check when it is
        /// left at default.
        /// </summary>
        public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Registration posted by a host so remote clients can find it through the relay.
    /// </summary>
    public sealed class PrisanixRelayRegistration
    {
        public string HostId { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public int HttpPort { get; set; }
        public int GrpcPort { get; set; }
        /// <summary>
        /// Seconds the registry keeps the entry; zero or negative becomes 300 there.
        /// </summary>
        public int TtlSeconds { get; set; } = 300;
    }
}

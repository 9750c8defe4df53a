/*
 * Keeps relay registrations in memory, keyed by host id without regard to case, and returns each
 * endpoint until its TTL runs out. Register and Lookup take the same lock and purge expired
 * entries first, so expiry is enforced on each call rather than by a timer.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Network.Relay
{
    /// <summary>
    /// In-memory HostId to endpoint lookup for the relay service.
    /// </summary>
    public sealed class PrisanixRelayRegistry
    {
        private readonly object _syncRoot = new object();
        private readonly Dictionary<string, PrisanixRelayEndpoint> _entries =
            new Dictionary<string, PrisanixRelayEndpoint>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registrations without a host id are ignored; registering the same id again replaces the
        /// entry and restarts its expiry.
        /// </summary>
        public void Register(PrisanixRelayRegistration registration)
        {
            if (registration == null || string.IsNullOrWhiteSpace(registration.HostId))
            {
                return;
            }

            // A TTL of 60 gives an expiry one minute from now, and a TTL of zero or less gives
            // five minutes.
            int ttl = registration.TtlSeconds > 0 ? registration.TtlSeconds : 300;
            PrisanixRelayEndpoint endpoint = new PrisanixRelayEndpoint
            {
                HostId = registration.HostId,
                Server = registration.Server,
                Port = registration.Port,
                HttpPort = registration.HttpPort,
                GrpcPort = registration.GrpcPort,
                ExpiresUtc = DateTime.UtcNow.AddSeconds(ttl)
            };

            lock (_syncRoot)
            {
                PurgeExpired_NoLock();
                _entries[registration.HostId] = endpoint;
            }
        }

        /// <summary>
        /// Returns the stored endpoint object itself, so changes a caller makes to it show up in
        /// the registry.
        /// </summary>
        public PrisanixRelayEndpoint Lookup(string hostId)
        {
            if (string.IsNullOrWhiteSpace(hostId))
            {
                return null;
            }

            lock (_syncRoot)
            {
                PurgeExpired_NoLock();
                PrisanixRelayEndpoint endpoint;
                return _entries.TryGetValue(hostId, out endpoint) ? endpoint : null;
            }
        }

        /// <summary>
        /// Expired keys are collected first and removed after the loop, because a Dictionary cannot
        /// be changed while it is being enumerated. The caller must already hold _syncRoot.
        /// </summary>
        private void PurgeExpired_NoLock()
        {
            DateTime now = DateTime.UtcNow;
            List<string> expired = null;
            foreach (KeyValuePair<string, PrisanixRelayEndpoint> entry in _entries)
            {
                if (entry.Value.ExpiresUtc < now)
                {
                    if (expired == null)
                    {
                        expired = new List<string>();
                    }

                    expired.Add(entry.Key);
                }
            }

            if (expired == null)
            {
                return;
            }

            foreach (string key in expired)
            {
                _entries.Remove(key);
            }
        }
    }
}

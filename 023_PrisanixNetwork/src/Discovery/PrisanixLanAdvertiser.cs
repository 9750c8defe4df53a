/*
 * Publishes this host as a DNS-SD service instance over mDNS so browsers on the LAN can find it.
 * Start builds a service profile with the local non-loopback IPv4 addresses, the main port as the
 * service port and optional TXT properties, then starts a multicast service and advertises the
 * profile on it. Both objects are kept until Dispose tears them down, and a failed Start tears
 * down whatever it had created.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Makaretu.Dns;

namespace Prisanix.Network.Discovery
{
    /// <summary>
    /// Advertises this Prisanix host on the local network using mDNS / DNS-SD
    /// instances ending with <c>._prisanix._tcp.local.</c>
    /// </summary>
    public sealed class PrisanixLanAdvertiser : IDisposable
    {
        private MulticastService _multicastService;
        private ServiceDiscovery _serviceDiscovery;
        private bool _disposed;

        /// <summary>
        /// Returns false with a reason for a non-positive port or for any exception; on success the
        /// message gives the service type, instance name and port.
        /// </summary>
        public bool Start(string instanceName, int port, int httpPort, int grpcPort, string hostId, string relayUrl,
            out string message)
        {
            message = null;
            if (port <= 0)
            {
                message = "Invalid port.";
                return false;
            }

            try
            {
                // Only IPv4 non-loopback addresses are advertised; if there are none, loopback is
                // used so the profile still carries an address.
                IPAddress[] addresses = MulticastService.GetIPAddresses()
                    .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                !IPAddress.IsLoopback(a))
                    .ToArray();
                if (addresses.Length == 0)
                {
                    addresses = new[] { IPAddress.Loopback };
                }

                // A null instanceName falls back to a default label, but the name TXT property
                // below is added only for a non-blank name.
                var profile = new ServiceProfile(
                    instanceName ?? "Prisanix Host",
                    PrisanixDiscoveryConstants.MdnsServiceName,
                    (ushort)port,
                    addresses);

                if (!string.IsNullOrWhiteSpace(hostId))
                {
                    profile.AddProperty(PrisanixDiscoveryConstants.TxtHostId, hostId);
                }

                if (!string.IsNullOrWhiteSpace(instanceName))
                {
                    profile.AddProperty(PrisanixDiscoveryConstants.TxtHostName, instanceName);
                }

                if (httpPort > 0)
                {
                    profile.AddProperty(PrisanixDiscoveryConstants.TxtHttpPort, httpPort.ToString());
                }

                if (grpcPort > 0)
                {
                    profile.AddProperty(PrisanixDiscoveryConstants.TxtGrpcPort, grpcPort.ToString());
                }

                if (!string.IsNullOrWhiteSpace(relayUrl))
                {
                    profile.AddProperty(PrisanixDiscoveryConstants.TxtRelayUrl, relayUrl);
                }

                // The services are created only after the profile is fully built, so a port
                // rejected above leaves nothing running.
                _multicastService = new MulticastService();
                _multicastService.Start();

                _serviceDiscovery = new ServiceDiscovery(_multicastService);
                _serviceDiscovery.Advertise(profile);

                message = $"{PrisanixDiscoveryConstants.ServiceType} -> {instanceName}:{port}";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                // Clears any half-started services so a failed Start leaves nothing running.
                StopInternal();
                return false;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before teardown, so repeated Dispose calls do nothing.
            _disposed = true;
            StopInternal();
        }

        /// <summary>
        /// Each teardown step swallows its own exception, so a failure disposing discovery still
        /// lets the multicast service stop, and both fields are always cleared afterwards.
        /// </summary>
        private void StopInternal()
        {
            try
            {
                _serviceDiscovery?.Dispose();
            }
            catch
            {
            }

            try
            {
                _multicastService?.Stop();
            }
            catch
            {
            }

            _serviceDiscovery = null;
            _multicastService = null;
        }
    }
}

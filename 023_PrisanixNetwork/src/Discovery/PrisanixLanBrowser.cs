/*
 * Runs a timed mDNS query for Prisanix service instances and turns each reply into a
 * DiscoveredPrisanixHost. DiscoverAsync starts a multicast service and subscribes to
 * instance-discovered events. It queries once, queries again partway through the timeout, then
 * waits out the rest before stopping. Each event is mapped from the SRV, TXT and A records in the
 * reply's answer and additional sections. Events without a usable port or address are dropped.
 * Results are keyed by address and port, so repeated replies from one host overwrite rather than
 * duplicate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Prisanix.Network.Discovery
{
    /// <summary>
    /// One-shot mDNS query for Prisanix instances on the LAN.
    /// </summary>
    public static class PrisanixLanBrowser
    {
        /// <summary>
        /// Cancellation ends the wait early without throwing, and the hosts collected so far are
        /// still returned.
        /// </summary>
        public static async Task<IReadOnlyList<DiscoveredPrisanixHost>> DiscoverAsync(TimeSpan timeout,
            CancellationToken cancellationToken = default)
        {
            // A zero or negative timeout means the default of four seconds.
            if (timeout <= TimeSpan.Zero)
            {
                timeout = TimeSpan.FromSeconds(4);
            }

            // Events can arrive on other threads while this method awaits, so the map is
            // concurrent; keys compare without regard to case.
            ConcurrentDictionary<string, DiscoveredPrisanixHost> found =
                new ConcurrentDictionary<string, DiscoveredPrisanixHost>(StringComparer.OrdinalIgnoreCase);

            MulticastService multicastService = null;
            ServiceDiscovery serviceDiscovery = null;
            DomainName serviceType = null;

            try
            {
                multicastService = new MulticastService();
                multicastService.Start();

                serviceDiscovery = new ServiceDiscovery(multicastService);
                serviceDiscovery.ServiceInstanceDiscovered += (sender, e) =>
                {
                    DiscoveredPrisanixHost host = MapDiscoveryEvent(e);
                    if (host != null)
                    {
                        // The last reply for a given host:port wins.
                        found[host.Host + ":" + host.Port] = host;
                    }
                };

                serviceType = new DomainName(PrisanixDiscoveryConstants.MdnsServiceName);
                serviceDiscovery.QueryServiceInstances(serviceType);

                // The second query goes out at half the timeout but never sooner than 500 ms: a 4
                // s timeout requeries at 2 s, and a 600 ms timeout requeries at 500 ms.
                TimeSpan requery = TimeSpan.FromMilliseconds(Math.Max(500, timeout.TotalMilliseconds / 2));
                await Task.Delay(requery, cancellationToken).ConfigureAwait(false);
                if (!cancellationToken.IsCancellationRequested)
                {
                    serviceDiscovery.QueryServiceInstances(serviceType);
                }

                // This is what is left after the requery: 100 ms for a 600 ms timeout. With a 300
                // ms timeout the requery point is 500 ms, so remaining is negative, the second
                // wait is skipped and the call lasts about 500 ms.
                TimeSpan remaining = timeout - requery;
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Discovery is disposed before the multicast service stops, each in its own try so
                // that one failure does not skip the other.
                try
                {
                    serviceDiscovery?.Dispose();
                }
                catch
                {
                }

                try
                {
                    multicastService?.Stop();
                }
                catch
                {
                }
            }

            // Sorted by display name for presentation.
            return found.Values.OrderBy(h => h.DisplayName).ToList();
        }

        /// <summary>
        /// Returns null when the event has no message or name, when no SRV record for the instance
        /// has a positive port, or when no address can be resolved.
        /// </summary>
        private static DiscoveredPrisanixHost MapDiscoveryEvent(ServiceInstanceDiscoveryEventArgs args)
        {
            if (args?.Message == null || args.ServiceInstanceName == null)
            {
                return null;
            }

            // Answers and additional records are searched together, since DNS-SD responders may
            // put SRV, TXT and A records in either section.
            var records = args.Message.Answers.Cast<ResourceRecord>()
                .Concat(args.Message.AdditionalRecords.Cast<ResourceRecord>())
                .ToList();

            string instanceName = args.ServiceInstanceName.ToString();
            SRVRecord srv = records.OfType<SRVRecord>()
                .FirstOrDefault(r => string.Equals(r.Name.ToString(), instanceName, StringComparison.OrdinalIgnoreCase));

            if (srv == null || srv.Port <= 0)
            {
                return null;
            }

            // A missing TXT record gives an empty dictionary, so every optional field stays null
            // or zero.
            Dictionary<string, string> txt = ParseTxtRecord(
                records.OfType<TXTRecord>()
                    .FirstOrDefault(r => string.Equals(r.Name.ToString(), instanceName, StringComparison.OrdinalIgnoreCase)));

            txt.TryGetValue(PrisanixDiscoveryConstants.TxtHostName, out string friendlyName);
            txt.TryGetValue(PrisanixDiscoveryConstants.TxtHostId, out string hostId);
            txt.TryGetValue(PrisanixDiscoveryConstants.TxtRelayUrl, out string relayUrl);

            int httpPort = 0;
            if (txt.TryGetValue(PrisanixDiscoveryConstants.TxtHttpPort, out string httpText))
            {
                // int.TryParse leaves the port at zero when the text is not a number.
                int.TryParse(httpText, out httpPort);
            }

            int grpcPort = 0;
            if (txt.TryGetValue(PrisanixDiscoveryConstants.TxtGrpcPort, out string grpcText))
            {
                int.TryParse(grpcText, out grpcPort);
            }

            string hostAddress = ResolveHostAddress(records, srv, args.RemoteEndPoint);
            if (string.IsNullOrWhiteSpace(hostAddress))
            {
                return null;
            }

            // The TXT name takes precedence; only when it is blank is the service suffix stripped
            // from the instance name.
            return new DiscoveredPrisanixHost
            {
                DisplayName = string.IsNullOrWhiteSpace(friendlyName)
                    ? ExtractInstanceDisplayName(instanceName)
                    : friendlyName,
                Host = hostAddress,
                Port = srv.Port,
                HttpPort = httpPort,
                GrpcPort = grpcPort,
                HostId = hostId,
                RelayUrl = relayUrl
            };
        }

        /// <summary>
        /// Picks an address in three steps: the A record for the SRV target, then the sender's
        /// address if it is non-loopback IPv4, then the first A record under any name. Returns null
        /// if none of these applies.
        /// </summary>
        private static string ResolveHostAddress(IReadOnlyList<ResourceRecord> records, SRVRecord srv,
            IPEndPoint remoteEndPoint)
        {
            if (srv?.Target != null)
            {
                string target = srv.Target.ToString();
                ARecord aRecord = records.OfType<ARecord>()
                    .FirstOrDefault(r => string.Equals(r.Name.ToString(), target, StringComparison.OrdinalIgnoreCase));
                if (aRecord != null)
                {
                    return aRecord.Address.ToString();
                }
            }

            if (remoteEndPoint?.Address != null &&
                remoteEndPoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                !IPAddress.IsLoopback(remoteEndPoint.Address))
            {
                return remoteEndPoint.Address.ToString();
            }

            return records.OfType<ARecord>().Select(r => r.Address.ToString()).FirstOrDefault();
        }

        /// <summary>
        /// Splits each TXT string at its first '=' into a key and a value; a later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> ParseTxtRecord(TXTRecord txt)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (txt?.Strings == null)
            {
                return result;
            }

            foreach (string entry in txt.Strings)
            {
                if (string.IsNullOrEmpty(entry))
                {
                    continue;
                }

                int sep = entry.IndexOf('=');
                // Entries with no '=' or an empty key, such as "=x", are skipped; "a=b=c" gives
                // key "a" and value "b=c".
                if (sep <= 0)
                {
                    continue;
                }

                result[entry.Substring(0, sep)] = entry.Substring(sep + 1);
            }

            return result;
        }

        /// <summary>
        /// "Den._prisanix._tcp.local" becomes "Den"; a name that does not end in exactly that
        /// suffix is returned unchanged.
        /// </summary>
        private static string ExtractInstanceDisplayName(string instanceName)
        {
            if (instanceName.EndsWith("._prisanix._tcp.local", StringComparison.OrdinalIgnoreCase))
            {
                return instanceName.Substring(0,
                    instanceName.Length - "._prisanix._tcp.local".Length);
            }

            return instanceName;
        }
    }
}

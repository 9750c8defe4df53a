/*
 * Chooses the address a host should publish to clients: the external address when a port mapping
 * succeeded, otherwise the first LAN IPv4 address found, otherwise "localhost".
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Prisanix.Network
{
    public static class PrisanixNetworkAddressHelper
    {
        /// <summary>
        /// The external address is used only when upnpMapped is true and the address is non-blank;
        /// otherwise the choice falls through to the LAN address.
        /// </summary>
        public static string ResolveAdvertisedServer(string externalIp, bool upnpMapped)
        {
            if (upnpMapped && !string.IsNullOrWhiteSpace(externalIp))
            {
                return externalIp;
            }

            string preferredLan = GetPreferredLanIPv4();
            if (!string.IsNullOrWhiteSpace(preferredLan))
            {
                return preferredLan;
            }

            return "localhost";
        }

        /// <summary>
        /// Scans interfaces that are up and not loopback, in the order the system lists them, and
        /// returns the first IPv4 non-loopback unicast address. Any enumeration error, or no match,
        /// returns null.
        /// </summary>
        public static string GetPreferredLanIPv4()
        {
            try
            {
                foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    IPInterfaceProperties ipProps = network.GetIPProperties();
                    foreach (UnicastIPAddressInformation uni in ipProps.UnicastAddresses)
                    {
                        if (uni.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(uni.Address))
                        {
                            return uni.Address.ToString();
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}

/*
 * Talks to a relay registry over HTTP. Lookup asks it for the current endpoint of a host id, and
 * TryRegister posts this host's registration so that it can be looked up. Both create a new client
 * with a 10-second timeout for each call, normalise the base URL and block on the HTTP task, so
 * they run synchronously on the caller's thread.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Prisanix.Network.Relay
{
    public static class PrisanixRelayClient
    {
        /// <summary>
        /// Returns null for blank inputs, any HTTP or JSON failure, an endpoint without a server or
        /// a positive port, or one whose expiry is set and already past. A default expiry skips the
        /// expiry check.
        /// </summary>
        public static PrisanixRelayEndpoint Lookup(string relayBaseUrl, string hostId)
        {
            if (string.IsNullOrWhiteSpace(relayBaseUrl) || string.IsNullOrWhiteSpace(hostId))
            {
                return null;
            }

            try
            {
                using (HttpClient client = CreateClient())
                {
                    // Trimming the trailing slash avoids a double slash before "/relay", and
                    // escaping turns characters such as spaces in the id into percent codes.
                    string url = NormalizeBaseUrl(relayBaseUrl) + "/relay/lookup?hostId=" + Uri.EscapeDataString(hostId);
                    string json = client.GetStringAsync(url).GetAwaiter().GetResult();
                    PrisanixRelayEndpoint endpoint = JsonConvert.DeserializeObject<PrisanixRelayEndpoint>(json);
                    if (endpoint == null || string.IsNullOrWhiteSpace(endpoint.Server) || endpoint.Port <= 0)
                    {
                        return null;
                    }

                    if (endpoint.ExpiresUtc != default(DateTime) && endpoint.ExpiresUtc < DateTime.UtcNow)
                    {
                        return null;
                    }

                    return endpoint;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A non-success status gives false with the status code in message; an exception gives
        /// false with its own message.
        /// </summary>
        public static bool TryRegister(string relayBaseUrl, PrisanixRelayRegistration registration, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(relayBaseUrl) || registration == null)
            {
                message = "Relay URL or registration is missing.";
                return false;
            }

            try
            {
                using (HttpClient client = CreateClient())
                {
                    string url = NormalizeBaseUrl(relayBaseUrl) + "/relay/register";
                    string json = JsonConvert.SerializeObject(registration);
                    HttpResponseMessage response = client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    message = response.IsSuccessStatusCode ? "Relay registration OK." : "Relay registration failed: " + response.StatusCode;
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs the blocking call on a thread-pool thread and discards the message.
        /// </summary>
        public static System.Threading.Tasks.Task<bool> TryRegisterAsync(string relayBaseUrl, PrisanixRelayRegistration registration)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                string message;
                return TryRegister(relayBaseUrl, registration, out message);
            });
        }

        private static HttpClient CreateClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        private static string NormalizeBaseUrl(string relayBaseUrl)
        {
            return relayBaseUrl.Trim().TrimEnd('/');
        }
    }
}

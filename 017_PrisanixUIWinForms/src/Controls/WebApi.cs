/*
 * Client for a remote HTTP service that receives error reports and usage statistics and answers
 * update checks. All calls share one random session id per process and post or fetch JSON through
 * a fresh HttpClient. Reporting methods are fire-and-forget and swallow every failure. The update
 * check returns version info only when the server's version is greater than the running
 * application's version, by numeric component comparison.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Prisanix.UI.WinForms.Controls
{
    public class WebApi
    {
        public class Telemetry
        {
            public DateTime DateTime { get; set; }
            public string Session { get; set; }
        }

        public class ErrorInfo:Telemetry
        {
            public string System { get; set; }
            public string Version { get; set; }
            public string AppVersion { get; set; }
            public string ConnectionInfo { get; set; }
            public string Form { get; set; }
            public string Message { get; set; }
            public string Detail { get; set; }
            public string CallStack { get; set; }
        }


        /// <summary>
        /// One id per process, so every error and statistics post from one run can be grouped.
        /// </summary>
        static private readonly string SessionId = Guid.NewGuid().ToString();
        // A setting of the machine (PRISANIX_WEBAPI_URL) may point the service elsewhere.
        static private readonly string ApiUrl = Environment.GetEnvironmentVariable("PRISANIX_WEBAPI_URL") ?? "http://api.product-updates.example/";

        /// <summary>
        /// async void: callers cannot await it. Any failure, including serialization or network
        /// errors, is swallowed, and the response is not inspected.
        /// </summary>
        public async void SendError(string message, string detail, string callStack = "", string form = "")
        {
            try
            {
                using (var client = CreateHttpClient())
                {
                    // The reported version is the file version of this assembly. The application's
                    // own version goes into AppVersion.
                    var assemblyVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                    var data = new ErrorInfo
                    {
                        DateTime = DateTime.Now,
                        Session = SessionId,
                        System = global::System.Environment.OSVersion.ToString(),
                        Version = assemblyVersion,
                        Form = form,
                        Message = message,
                        Detail = detail,
                        CallStack = callStack,
                        ConnectionInfo = Prisanix.KApp.Context?.ConnectionInfo,
                        AppVersion = Prisanix.KApp.Context?.Metadata?.AppDescription?.Version
                    };

                    var serialized = JsonConvert.SerializeObject(data);
                    var result = await client.PostAsync(ApiUrl + "error", new StringContent(serialized, System.Text.Encoding.UTF8, "application/json"));
                }
            }
            catch (Exception)
            {
                
            }
        }


        public enum StatType
        {
            Start,
            Final
        }

        /// <summary>
        /// Posts an anonymous object with the type name, time, session id and caller data, with the
        /// same fire-and-forget error handling as SendError.
        /// </summary>
        public async void SendStatInfo(StatType type, object info)
        {
            try
            {
                using (var client = CreateHttpClient())
                {
                    var serialized = JsonConvert.SerializeObject(new { Type = type.ToString(), DateTime = DateTime.Now, Session = SessionId, Info = info });
                    var result = await client.PostAsync(ApiUrl + "stat", new StringContent(serialized, System.Text.Encoding.UTF8, "application/json"));
                }
            }
            catch (Exception)
            {

            }
        }

        public class VersionInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string DownloadUrl { get; set; }
            public string ReleaseNotes { get; set; }
        }

        /// <summary>
        /// Null when there is no application name, on any failure, or when the server's version is
        /// not newer than the current one.
        /// </summary>
        public async Task<VersionInfo> TryGetNewVersionUrl()
        {
            var name = Prisanix.KApp.Context?.Metadata?.AppDescription?.Name;

            if (name == null) return null;

            try
            {

                using (var client = CreateHttpClient())
                {
                    var response = await (await client.GetAsync(ApiUrl + "version?name=" + name)).Content
                        .ReadAsAsync<VersionInfo>();

                    // return version and link for download if new version exists
                    // compare version of the current app with version from the response by main, minor, patch

                    var currVersion = Prisanix.KApp.Context?.Metadata?.AppDescription?.Version ?? string.Empty;

                    if (response!=null && CompareVersions(response.Version, currVersion) > 0) return response;
                }
            }
            catch (Exception)
            {

            }

            return null;
        }

        /// <summary>
        /// Compares numeric parts left to right, then by part count. "1.10.0" vs "1.9" gives 1 (10
        /// &gt; 9), and "1.2" vs "1.2.0" gives -1. A non-numeric part makes int.Parse throw.
        /// </summary>
        public static int CompareVersions(string one, string two)
        {
            var arr1 = one.Split('.');
            var arr2 = two.Split('.');

            for (var i = 0; i < Math.Min(arr1.Length, arr2.Length); i++)
            {
                var v1 = int.Parse(arr1[i]);
                var v2 = int.Parse(arr2[i]);
                if (v1.CompareTo(v2) != 0) return v1.CompareTo(v2);
            }

            return arr1.Length.CompareTo(arr2.Length);
        }

        /// <summary>
        /// A new client per call. Each caller disposes it after its single request.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
            };
        }
    }
}

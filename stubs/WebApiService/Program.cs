// Stand-in for the product's web service that 017's WebApi calls (PRISANIX_WEBAPI_URL, given with its
// trailing slash): it stores what is posted to it in a folder and answers the version from a file there.
//   POST error          an error report (ErrorInfo, JSON): stored as <folder>/error/<time>-<n>.json
//   POST stat           start and end statistics (JSON): stored as <folder>/stat/<time>-<n>.json
//   GET  version?name=  the file <folder>/<name>.version.json (a VersionInfo: Name, Version, DownloadUrl,
//                       ReleaseNotes); 404 when the application has none
// Usage: WebApiService <port> <folder>; it listens on http://127.0.0.1:<port>/.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace WebApiService
{
    public static class Program
    {
        private static int _count;

        public static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"Web service on http://127.0.0.1:{args[0]}/ storing in {root}");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Serve(context, root);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    Answer(context, 500, JsonSerializer.Serialize(ex.Message));
                }
            }
        }

        private static void Serve(HttpListenerContext context, string root)
        {
            var request = context.Request;
            string what = request.Url.AbsolutePath.TrimEnd('/');
            what = what.Substring(what.LastIndexOf('/') + 1);
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
            if (request.HttpMethod == "POST" && (what == "error" || what == "stat"))
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    body = reader.ReadToEnd();
                // Only a JSON body is kept.
                using (JsonDocument.Parse(body)) { }
                string folder = Directory.CreateDirectory(Path.Combine(root, what)).FullName;
                string file = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _count)}.json");
                File.WriteAllText(file, body, new UTF8Encoding(false));
                Answer(context, 200, "true");
            }
            else if (request.HttpMethod == "GET" && what == "version")
            {
                string name = request.QueryString["name"] ?? "";
                string file = Path.Combine(root, name + ".version.json");
                if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
                    Answer(context, 404, "null");
                else
                    Answer(context, 200, File.ReadAllText(file));
            }
            else
                Answer(context, 404, JsonSerializer.Serialize("Unknown request"));
        }

        private static void Answer(HttpListenerContext context, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}

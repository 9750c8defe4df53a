// Stand-in for the module catalog that 012's ModulesManager calls (PRISANIX_MODULES_URL): it serves the
// modules it finds in a folder. <folder>/<application name>/ holds that application's modules (a test
// build's in its subfolder test/), each a package: a zip with the module's files and its
// "*.manifest.json" (a ModuleInfo, as the modules manager reads it when it installs a zip from a file).
//   GET modules?name=&ver=&test=  the manifests (ModuleInfo[], JSON) of that application's modules
//   GET module?id=&test=          the package of the module with that Id, as a base64 JSON string; 404 for an unknown id
// Usage: ModuleCatalog <port> <folder>; it listens on http://127.0.0.1:<port>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModuleCatalog
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"Module catalog on http://127.0.0.1:{args[0]}/ serving {root}");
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
            var query = context.Request.QueryString;
            bool test = string.Equals(query["test"], "true", StringComparison.OrdinalIgnoreCase);
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
            if (path.EndsWith("/modules"))
            {
                string name = query["name"] ?? "";
                var manifests = new JsonArray();
                if (name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "..")
                    foreach (var (_, manifest) in Packages(Path.Combine(root, name), test))
                        manifests.Add(manifest);
                Answer(context, 200, manifests.ToJsonString());
            }
            else if (path.EndsWith("/module") && Guid.TryParse(query["id"], out Guid id))
            {
                var found = Directory.GetDirectories(root).SelectMany(d => Packages(d, test))
                    .FirstOrDefault(p => Guid.TryParse((string)p.Manifest["Id"], out Guid g) && g == id);
                if (found.File == null)
                    Answer(context, 404, JsonSerializer.Serialize("Module not found"));
                else
                    // A JSON string; base64 holds no character that JSON escapes ("+" stays as it is).
                    Answer(context, 200, "\"" + Convert.ToBase64String(File.ReadAllBytes(found.File)) + "\"");
            }
            else
                Answer(context, 404, JsonSerializer.Serialize("Unknown request"));
        }

        /// <summary>The packages of an application's folder with the manifest each holds; a zip without one is left out.</summary>
        private static IEnumerable<(string File, JsonNode Manifest)> Packages(string folder, bool test)
        {
            if (test)
                folder = Path.Combine(folder, "test");
            if (!Directory.Exists(folder))
                yield break;
            foreach (string file in Directory.GetFiles(folder, "*.zip").OrderBy(f => f, StringComparer.Ordinal))
            {
                JsonNode manifest;
                using (var archive = ZipFile.OpenRead(file))
                {
                    var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                        continue;
                    using (var stream = entry.Open())
                        manifest = JsonNode.Parse(stream);
                }
                yield return (file, manifest);
            }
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

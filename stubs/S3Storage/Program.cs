// Stand-in for the S3-compatible storage of the exchange (015's ExchangeService through stubs/FluentStorage
// and AWSSDK.S3; the constants S3Url, S3AccessKey, S3SecretKey, S3BacketName, S3Region): it keeps the
// objects put into it as files of a folder, <folder>/<bucket>/<key>. Requests are path-style
// (/<bucket>/<key>), as AWSSDK.S3 sends them to a service URL; signed requests are accepted (the
// signature is not checked). A body sent in aws-chunked encoding (the SDK's streaming uploads) is decoded.
//   PUT /<bucket>          creates the bucket          PUT /<bucket>/<key>     stores the object
//   GET, HEAD /<bucket>/<key>  answers the object      DELETE /<bucket>/<key>  removes it
// Usage: S3Storage <port> <folder>; it listens on http://127.0.0.1:<port>/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security;
using System.Text;

namespace S3Storage
{
    /// <summary>
    /// Serves requests one at a time: Serve splits the raw path into bucket and key, refuses empty,
    /// dot-led or invalid-character buckets and ".", ".." or invalid-character key segments, then
    /// maps the method onto folder and file operations; any thrown exception becomes a 500 error.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(root);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"S3 storage on http://127.0.0.1:{args[0]}/ keeping objects in {root}");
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
                    Error(context, 500, "InternalError", ex.Message, "");
                }
            }
        }

        private static void Serve(HttpListenerContext context, string root)
        {
            var request = context.Request;
            // The query string is dropped, so requests that S3 tells apart by it, such as
            // multipart uploads or listings, land on the plain object or bucket path here.
            string rawPath = request.RawUrl.Split('?')[0];
            Console.WriteLine($"{request.HttpMethod} {rawPath}");
            var parts = rawPath.TrimStart('/').Split(new[] { '/' }, 2);
            string bucket = Uri.UnescapeDataString(parts[0]);
            string key = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            var segments = key.Split('/');
            if (bucket.Length == 0 || bucket.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || bucket.StartsWith(".")
                || segments.Any(s => s == ".." || s == "." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                Error(context, 400, "InvalidRequest", "Bucket or key not accepted", key);
                return;
            }
            string bucketFolder = Path.Combine(root, bucket);
            // On a bucket path, any method other than PUT only checks that the folder exists and
            // answers an empty 200, where S3 lists the objects for GET and removes the bucket for
            // DELETE.
            if (key.Length == 0)
            {
                if (request.HttpMethod == "PUT")
                {
                    Directory.CreateDirectory(bucketFolder);
                    Answer(context, 200, null);
                }
                else if (Directory.Exists(bucketFolder))
                    Answer(context, 200, null);
                else
                    Error(context, 404, "NoSuchBucket", "The specified bucket does not exist", bucket);
                return;
            }
            string file = Path.Combine(new[] { bucketFolder }.Concat(segments).ToArray());
            switch (request.HttpMethod)
            {
                case "PUT":
                    byte[] data;
                    using (var buffer = new MemoryStream())
                    {
                        request.InputStream.CopyTo(buffer);
                        data = buffer.ToArray();
                    }
                    string sha = request.Headers["x-amz-content-sha256"] ?? "";
                    if (sha.StartsWith("STREAMING-") || (request.Headers["Content-Encoding"] ?? "").Contains("aws-chunked"))
                        data = DecodeChunks(data);
                    // This creates the bucket folder along with the key's folders, so a PUT into a
                    // bucket never created succeeds here, where S3 answers NoSuchBucket.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, data);
                    context.Response.AddHeader("ETag", ETag(data));
                    Answer(context, 200, null);
                    break;
                case "GET":
                case "HEAD":
                    if (!File.Exists(file))
                    {
                        Error(context, 404, "NoSuchKey", "The specified key does not exist.", key);
                        break;
                    }
                    byte[] content = File.ReadAllBytes(file);
                    context.Response.AddHeader("ETag", ETag(content));
                    context.Response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("R"));
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.ContentLength64 = content.Length;
                    if (request.HttpMethod == "GET")
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    context.Response.Close();
                    break;
                case "DELETE":
                    if (File.Exists(file))
                        File.Delete(file);
                    Answer(context, 204, null);
                    break;
                default:
                    Error(context, 405, "MethodNotAllowed", "The specified method is not allowed", key);
                    break;
            }
        }

        /// <summary>
        /// The payload of an aws-chunked body: chunks of "hex-size[;chunk-signature=...]\r\n data \r\n",
        /// ended by a chunk of size 0 (trailing checksums after it are dropped).
        /// </summary>
        private static byte[] DecodeChunks(byte[] body)
        {
            using (var result = new MemoryStream())
            {
                int pos = 0;
                while (pos < body.Length)
                {
                    int lineEnd = IndexOfCrLf(body, pos);
                    string header = Encoding.ASCII.GetString(body, pos, lineEnd - pos);
                    int size = Convert.ToInt32(header.Split(';')[0].Trim(), 16);
                    if (size == 0)
                        break;
                    result.Write(body, lineEnd + 2, size);
                    pos = lineEnd + 2 + size + 2;
                }
                return result.ToArray();
            }
        }

        private static int IndexOfCrLf(byte[] data, int from)
        {
            for (int i = from; i + 1 < data.Length; i++)
                if (data[i] == '\r' && data[i + 1] == '\n')
                    return i;
            throw new InvalidDataException("Broken aws-chunked body");
        }

        private static string ETag(byte[] data) => "\"" + Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant() + "\"";

        private static void Answer(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.AddHeader("x-amz-request-id", Guid.NewGuid().ToString("N"));
            context.Response.ContentLength64 = body?.Length ?? 0;
            if (body != null)
                context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static void Error(HttpListenerContext context, int status, string code, string message, string resource)
        {
            context.Response.ContentType = "application/xml";
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>" + code + "</Code><Message>" + SecurityElement.Escape(message) +
                         "</Message><Resource>" + SecurityElement.Escape(resource) + "</Resource></Error>";
            Answer(context, status, context.Request.HttpMethod == "HEAD" ? null : Encoding.UTF8.GetBytes(xml));
        }
    }
}

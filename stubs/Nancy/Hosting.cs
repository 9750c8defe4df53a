// Part of the Nancy 1.x stand-in: the self host (Nancy.Hosting.Self), which serves the bootstrapper's
// modules over HTTP on the given local address with HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly DefaultNancyBootstrapper _bootstrapper;
        private readonly HttpListener _listener = new HttpListener();

        public NancyHost(DefaultNancyBootstrapper bootstrapper, params Uri[] baseUris)
        {
            _bootstrapper = bootstrapper;
            // Each address is added as given, whereas Nancy's host by default rewrites "localhost"
            // to a wildcard so that every host name is served.
            foreach (var uri in baseUris)
                _listener.Prefixes.Add(uri.ToString().EndsWith("/") ? uri.ToString() : uri + "/");
        }

        public void Start()
        {
            _bootstrapper.Initialise();
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext http)
        {
            try
            {
                Response response;
                try
                {
                    response = _bootstrapper.Handle(ReadRequest(http.Request));
                }
                catch (Exception e)
                {
                    // The exception text, stack trace included, becomes the body here, where Nancy
                    // answers with its own error page.
                    response = Response.Text(HttpStatusCode.InternalServerError, e.ToString());
                }

                // The body is written first: writing it may still set the status code.
                var body = new MemoryStream();
                response.Contents?.Invoke(body);
                var bytes = body.ToArray();
                http.Response.StatusCode = (int)response.StatusCode;
                if (!string.IsNullOrEmpty(response.ContentType))
                    http.Response.ContentType = response.ContentType;
                foreach (var header in response.Headers)
                    http.Response.Headers[header.Key] = header.Value;
                foreach (var cookie in response.Cookies)
                    http.Response.Headers.Add("Set-Cookie", cookie);
                http.Response.ContentLength64 = bytes.Length;
                http.Response.OutputStream.Write(bytes, 0, bytes.Length);
                http.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
                try { http.Response.Abort(); } catch (Exception) { }
            }
        }

        private static Request ReadRequest(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            body.Position = 0;

            var form = new DynamicDictionary();
            // Only URL-encoded bodies fill Form here, whereas Nancy also reads multipart/form-data
            // into Form and Files.
            if ((request.ContentType ?? string.Empty).StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                Parse(Encoding.UTF8.GetString(body.ToArray()), form);
                body.Position = 0;
            }

            var query = new DynamicDictionary();
            Parse(request.Url.Query.TrimStart('?'), query);

            var cookies = new Dictionary<string, string>();
            foreach (var part in (request.Headers["Cookie"] ?? string.Empty).Split(';'))
            {
                var pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2)
                    cookies[pair[0].Trim()] = pair[1].Trim();
            }

            return new Request(request.HttpMethod.ToUpperInvariant(), Uri.UnescapeDataString(request.Url.AbsolutePath), query, form, body, cookies);
        }

        private static void Parse(string text, DynamicDictionary into)
        {
            foreach (var pair in text.Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2)))
                into[Decode(pair[0])] = pair.Length > 1 ? Decode(pair[1]) : string.Empty;
        }

        private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
    }
}

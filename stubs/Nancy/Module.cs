// Stand-in for the Nancy 1.x web framework (namespace Nancy), which no registry serves.
// Only the members the host's modules and bootstrapper use: NancyModule with Get/Post route tables,
// Request (form, query, body), View[...], Response, HttpStatusCode and the dynamic dictionaries.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy
{
    /// <summary>
    /// This enum holds only seven codes, while Nancy's enum names the full set of HTTP status
    /// codes.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        SeeOther = 303,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        InternalServerError = 500
    }

    public class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        /// <summary>Checks run before the route; the first response that is not null answers the request.</summary>
        internal readonly List<Func<NancyContext, Response>> Before = new List<Func<NancyContext, Response>>();

        public NancyModule()
        {
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            View = new ViewRenderer(this);
        }

        public RouteBuilder Get { get; }

        public RouteBuilder Post { get; }

        public ViewRenderer View { get; }

        public NancyContext Context { get; internal set; }

        public Request Request => Context?.Request;
    }

    internal class Route
    {
        public string Method;
        public string Path;
        public Func<object, CancellationToken, Task<object>> Action;
    }

    public class RouteBuilder
    {
        private readonly string _method;
        private readonly NancyModule _module;

        public RouteBuilder(string method, NancyModule parentModule)
        {
            _method = (method ?? "GET").ToUpperInvariant();
            _module = parentModule;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set { Add(path, (x, ct) => Task.FromResult((object)value(x))); }
        }

        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync]
        {
            set { Add(path, async (x, ct) => (object)await value(x, ct)); }
        }

        private void Add(string path, Func<object, CancellationToken, Task<object>> action)
        {
            _module.Routes.Add(new Route { Method = _method, Path = path, Action = action });
        }
    }

    public class Response
    {
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            ContentType = "text/html";
            Contents = stream => { };
        }

        public HttpStatusCode StatusCode { get; set; }

        public string ContentType { get; set; }

        /// <summary>Writes the body; called when the response is sent.</summary>
        public Action<Stream> Contents { get; set; }

        internal IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        internal readonly List<string> Cookies = new List<string>();

        internal static Response Redirect(string url)
        {
            var response = new Response { StatusCode = HttpStatusCode.SeeOther };
            // A leading "~" is simply dropped here, where Nancy replaces it with the application's
            // base path.
            response.Headers["Location"] = url.StartsWith("~") ? url.Substring(1) : url;
            return response;
        }

        internal static Response Text(HttpStatusCode status, string text, string contentType = "text/plain")
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            return new Response { StatusCode = status, ContentType = contentType + "; charset=utf-8", Contents = s => s.Write(bytes, 0, bytes.Length) };
        }
    }

    public class NancyContext
    {
        public Request Request { get; internal set; }

        internal Response Response { get; set; }

        internal Security.IUserIdentity CurrentUser { get; set; }

        internal DefaultNancyBootstrapper Bootstrapper;
    }

    public class Request
    {
        internal Request(string method, string path, DynamicDictionary query, DynamicDictionary form, Stream body, IDictionary<string, string> cookies)
        {
            Method = method;
            Path = path;
            Query = query;
            Form = form;
            Body = body;
            Cookies = cookies;
        }

        public string Method { get; }

        public string Path { get; }

        public dynamic Query { get; }

        public dynamic Form { get; }

        public Stream Body { get; }

        internal IDictionary<string, string> Cookies { get; }
    }

    /// <summary>Names to values, without regard to case; a missing name gives a value without one.</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<string> Keys => _values.Keys;

        public dynamic this[string name]
        {
            get => new DynamicDictionaryValue(_values.TryGetValue(name, out var value) ? value : null);
            set => _values[name] = value is DynamicDictionaryValue v ? v.Value : (object)value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

    }

    /// <summary>
    /// This value converts only to string and bool, while Nancy's value also converts to numbers,
    /// Guid, DateTime and other types.
    /// </summary>
    public class DynamicDictionaryValue
    {
        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool HasValue => Value != null;

        public override string ToString() => Value?.ToString();

        public static implicit operator string(DynamicDictionaryValue value) => value?.Value?.ToString();

        /// <summary>A missing value is false; an HTML checkbox sends "on" unless it names its own value.</summary>
        public static explicit operator bool(DynamicDictionaryValue value)
        {
            var text = (string)value;
            if (string.IsNullOrEmpty(text))
                return false;
            return text.Equals("on", StringComparison.OrdinalIgnoreCase) || (bool.TryParse(text, out var b) && b);
        }
    }
}

// Part of the Nancy 1.x stand-in: the bootstrapper (the overridable steps the host's
// CustomBootstrapper uses), the request pipelines, the internal configuration, the static content
// conventions, the container and the embedded file response; and the request handling that runs them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.TinyIoc;
using Nancy.ViewEngines;

namespace Nancy
{
    public class DefaultNancyBootstrapper
    {
        private TinyIoCContainer _container;
        private NancyConventions _conventions;
        private NancyInternalConfiguration _configuration;
        private List<Type> _modules;

        /// <summary>
        /// No icon is given here, so /favicon.ico falls through to the routes. Nancy's own
        /// bootstrapper serves its built-in icon unless this is overridden.
        /// </summary>
        protected virtual byte[] FavIcon => null;

        protected virtual NancyInternalConfiguration InternalConfiguration => new NancyInternalConfiguration();

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        protected virtual void ConfigureConventions(NancyConventions conventions)
        {
        }

        protected virtual void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
        }

        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }

        /// <summary>Runs the application steps once and finds the modules of the loaded assemblies.</summary>
        public void Initialise()
        {
            _container = new TinyIoCContainer();
            ConfigureApplicationContainer(_container);
            _conventions = new NancyConventions();
            ConfigureConventions(_conventions);
            _configuration = InternalConfiguration;
            var nancy = typeof(NancyModule).Assembly;
            // Only modules with a parameterless constructor are kept, because Dispatch creates
            // them with Activator. Nancy instead builds each module through the request container,
            // so a module there can take constructor arguments.
            _modules = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == nancy || a.GetReferencedAssemblies().Any(r => r.Name == nancy.GetName().Name))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .ToList();
        }

        internal ResourceViewLocationProvider CreateViewLocator()
        {
            return Activator.CreateInstance(_configuration.ViewLocationProvider ?? typeof(ResourceViewLocationProvider)) as ResourceViewLocationProvider
                ?? new ResourceViewLocationProvider();
        }

        internal Response Handle(Request request)
        {
            var context = new NancyContext { Request = request, Bootstrapper = this };
            if (request.Path.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase) && FavIcon != null)
            {
                var icon = FavIcon;
                return new Response { ContentType = "image/vnd.microsoft.icon", Contents = s => s.Write(icon, 0, icon.Length) };
            }

            foreach (var convention in _conventions.StaticContentsConventions)
            {
                var file = convention(context, AppDomain.CurrentDomain.BaseDirectory);
                if (file != null)
                    return file;
            }

            var container = new TinyIoCContainer(_container);
            ConfigureRequestContainer(container, context);
            var pipelines = new Pipelines();
            RequestStartup(container, pipelines, context);

            context.Response = pipelines.BeforeRequest.Select(hook => hook(context)).FirstOrDefault(r => r != null)
                ?? Dispatch(context);
            foreach (var hook in pipelines.AfterRequest)
                hook(context);
            return context.Response;
        }

        private Response Dispatch(NancyContext context)
        {
            var segments = Split(context.Request.Path);
            var pathFound = false;
            Route best = null;
            NancyModule bestModule = null;
            DynamicDictionary bestParameters = null;
            var bestScore = -1;
            foreach (var type in _modules)
            {
                var module = (NancyModule)Activator.CreateInstance(type);
                foreach (var route in module.Routes)
                {
                    var parameters = new DynamicDictionary();
                    var score = Match(Split(route.Path), segments, parameters);
                    if (score < 0)
                        continue;
                    pathFound = true;
                    // The method must match exactly, so a HEAD request to a GET route gets 405
                    // here. Nancy answers HEAD from the GET route with the body left out.
                    if (route.Method != context.Request.Method || score <= bestScore)
                        continue;
                    best = route;
                    bestModule = module;
                    bestParameters = parameters;
                    bestScore = score;
                }
            }

            if (best == null)
                return new Response { StatusCode = pathFound ? HttpStatusCode.MethodNotAllowed : HttpStatusCode.NotFound };

            bestModule.Context = context;
            var refused = bestModule.Before.Select(hook => hook(context)).FirstOrDefault(r => r != null);
            if (refused != null)
                return refused;
            return ToResponse(best.Action(bestParameters, CancellationToken.None).GetAwaiter().GetResult());
        }

        private static Response ToResponse(object result)
        {
            switch (result)
            {
                case Response response:
                    return response;
                case HttpStatusCode status:
                    return new Response { StatusCode = status };
                case string text:
                    return Response.Text(HttpStatusCode.OK, text, "text/html");
                case null:
                    return new Response { StatusCode = HttpStatusCode.NotFound };
                // Any other model becomes plain text from ToString. Nancy would negotiate it
                // instead, for example into JSON or a view.
                default:
                    return Response.Text(HttpStatusCode.OK, result.ToString());
            }
        }

        private static string[] Split(string path) => (path ?? "/").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>-1 when the route does not match; otherwise the number of literal segments, so "/a/b" wins over "/a/{x}".</summary>
        private static int Match(string[] route, string[] path, DynamicDictionary parameters)
        {
            if (route.Length != path.Length)
                return -1;
            var score = 0;
            for (var i = 0; i < route.Length; i++)
            {
                // Any "{...}" segment captures the whole segment text, so "{id:int}" is stored
                // under the name "id:int" and matches anything. Nancy reads ":int" as a constraint
                // and also knows optional "{x?}" and greedy "{x*}" segments.
                if (route[i].StartsWith("{") && route[i].EndsWith("}"))
                    parameters[route[i].Substring(1, route[i].Length - 2)] = path[i];
                else if (route[i].Equals(path[i], StringComparison.OrdinalIgnoreCase))
                    score++;
                else
                    return -1;
            }
            return score;
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        /// <summary>Hooks run before the route; the first response that is not null answers the request.</summary>
        IList<Func<NancyContext, Response>> BeforeRequest { get; }

        /// <summary>Hooks run after the route; they may replace NancyContext.Response.</summary>
        IList<Action<NancyContext>> AfterRequest { get; }
    }

    internal class Pipelines : IPipelines
    {
        public IList<Func<NancyContext, Response>> BeforeRequest { get; } = new List<Func<NancyContext, Response>>();

        public IList<Action<NancyContext>> AfterRequest { get; } = new List<Action<NancyContext>>();
    }

    public class NancyInternalConfiguration
    {
        /// <summary>The type that finds the views (ResourceViewLocationProvider).</summary>
        public Type ViewLocationProvider { get; set; }

        public static NancyInternalConfiguration WithOverrides(Action<NancyInternalConfiguration> builder)
        {
            var configuration = new NancyInternalConfiguration();
            builder(configuration);
            return configuration;
        }
    }
}

namespace Nancy.Conventions
{
    /// <summary>
    /// The list starts empty in this stub, while Nancy's own conventions already serve files under
    /// the Content folder.
    /// </summary>
    public class NancyConventions
    {
        /// <summary>Each takes the context and the root path and gives a response, or null to let the next one try.</summary>
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; } = new List<Func<NancyContext, string, Response>>();
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>Interfaces to the types that implement them; a request container falls back to the application's.</summary>
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, Type> _registrations = new Dictionary<Type, Type>();
        private readonly TinyIoCContainer _parent;

        public TinyIoCContainer()
        {
        }

        internal TinyIoCContainer(TinyIoCContainer parent)
        {
            _parent = parent;
        }

        public void Register<TRegister, TImplementation>() where TImplementation : class, TRegister where TRegister : class
        {
            // Every Resolve here creates a new instance with the parameterless constructor.
            // TinyIoC keeps one instance by default for an interface or abstract registration and
            // fills constructor parameters from the container.
            _registrations[typeof(TRegister)] = typeof(TImplementation);
        }

        public T Resolve<T>() where T : class
        {
            return (T)Resolve(typeof(T));
        }

        private object Resolve(Type type)
        {
            if (_registrations.TryGetValue(type, out var implementation))
                return Activator.CreateInstance(implementation);
            if (_parent != null)
                return _parent.Resolve(type);
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException("Nothing is registered for " + type.FullName);
            return Activator.CreateInstance(type);
        }
    }
}

namespace Nancy.Responses
{
    /// <summary>The embedded resource "&lt;resourcePath&gt;.&lt;name&gt;" of the assembly; 404 when there is none.</summary>
    public class EmbeddedFileResponse : Response
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".css"] = "text/css", [".js"] = "application/javascript", [".png"] = "image/png", [".jpg"] = "image/jpeg",
            [".gif"] = "image/gif", [".ico"] = "image/vnd.microsoft.icon", [".svg"] = "image/svg+xml", [".html"] = "text/html"
        };

        public EmbeddedFileResponse(Assembly assembly, string resourcePath, string name)
        {
            var wanted = resourcePath + "." + name;
            var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (resource == null)
            {
                StatusCode = HttpStatusCode.NotFound;
                return;
            }
            // Only these eight extensions get a content type here, while Nancy's MIME table is
            // much larger.
            ContentType = Types.TryGetValue(Path.GetExtension(name), out var type) ? type : "application/octet-stream";
            Contents = stream =>
            {
                using (var source = assembly.GetManifestResourceStream(resource))
                    source.CopyTo(stream);
            };
        }
    }
}

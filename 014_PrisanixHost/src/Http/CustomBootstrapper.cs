/*
 * Hosts the web interface on Nancy, serving views, static files and the favicon from resources
 * embedded in this assembly, and putting every request behind forms authentication. At application
 * setup the view namespace root is recorded, and the view location provider is switched to the
 * embedded-resource one. Static conventions then map the /css, /js and /images URL prefixes to
 * resource names. For each request, UserMapper is registered in the request container, and
 * RequestStartup resolves it from that same container to enable forms authentication.
 */
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Responses;
using Nancy.TinyIoc;
using Nancy.ViewEngines;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Prisanix.Host.Http
{
    public class CustomBootstrapper : DefaultNancyBootstrapper
    {
        /// <summary>
        /// Cached favicon bytes; null until FavIcon is first read.
        /// </summary>
        private byte[] _favicon;

        /// <summary>
        /// The first read loads the icon from the assembly; later reads return the same cached
        /// array.
        /// </summary>
        protected override byte[] FavIcon
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _favicon ?? (_favicon = LoadFavIcon()); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] LoadFavIcon()
        {
            using(var resourceStream = GetType().Assembly.GetManifestResourceStream("Prisanix.Host.Http.Content.fav.ico"))
            {
                // The buffer is sized to the whole resource, so one array holds the complete icon.
                byte[] buffer = new byte[resourceStream.Length];
                resourceStream.Read(buffer, 0, (int)resourceStream.Length);
                return buffer;
            }
        }

        protected override NancyInternalConfiguration InternalConfiguration
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return NancyInternalConfiguration.WithOverrides(OnConfigurationBuilder); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConfigurationBuilder(NancyInternalConfiguration x)
        {
            x.ViewLocationProvider = typeof(ResourceViewLocationProvider);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            // Perform registration that should have an application lifetime
            base.ConfigureApplicationContainer(container);

            // RootNamespaces is a static dictionary that outlives this container. Dictionary.Add
            // throws on a duplicate key, so the check lets this run more than once.
            if (!ResourceViewLocationProvider.RootNamespaces.ContainsKey(Assembly.GetExecutingAssembly()))
                ResourceViewLocationProvider.RootNamespaces.Add(Assembly.GetExecutingAssembly(), "Prisanix.Host.Http.Views");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ConfigureConventions(NancyConventions conventions)
        {
            base.ConfigureConventions(conventions);

            var hostAssembly = Assembly.GetExecutingAssembly();

            // Each convention returns null for paths outside its prefix, so Nancy tries the next
            // convention. All three prefixes map into the same Views namespace.
            conventions.StaticContentsConventions.Add(AddStaticResourcePath("/css", hostAssembly, "Prisanix.Host.Http.Views"));
            conventions.StaticContentsConventions.Add(AddStaticResourcePath("/js", hostAssembly, "Prisanix.Host.Http.Views"));
            conventions.StaticContentsConventions.Add(AddStaticResourcePath("/images", hostAssembly, "Prisanix.Host.Http.Views"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static System.Func<NancyContext, string, Response> AddStaticResourcePath(string requestedPath, Assembly assembly, string namespacePrefix)
        {
            // The string argument Nancy passes in is not used; only the request path decides the
            // resource.
            return (context, s) =>
            {
                var requestPath = context.Request.Path;
                // The match ignores case, so "/CSS/site.css" is served just as "/css/site.css" is.
                if (!(requestPath.StartsWith(requestedPath, System.StringComparison.InvariantCultureIgnoreCase)))
                    return null;

                var fileName = Path.GetFileName(requestPath);
                // The folder part of the path becomes the resource namespace. For example,
                // "/css/site.css" (13 chars) minus "site.css" (8) and its slash keeps "/css",
                // giving "Prisanix.Host.Http.Views.css" and file "site.css".
                var internalResourceName = namespacePrefix + requestPath.Substring(0, requestPath.Length - fileName.Length - 1).Replace('/', '.');
                return new EmbeddedFileResponse(assembly, internalResourceName, fileName);
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
            // Perform registrations that should have a request lifetime
            base.ConfigureRequestContainer(container, context);

            // The registration is per request, so each request's container resolves its own
            // UserMapper.
            container.Register<IUserMapper, UserMapper>();
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);

            // Authentication config
            var formsAuthConfiguration = new FormsAuthenticationConfiguration()
            {
                RedirectUrl = "~/login",
                UserMapper = container.Resolve<IUserMapper>(),

            };
            // Enabling hooks into this request's pipelines. Requests that need authentication and
            // lack it are sent to ~/login, and UserMapper turns the cookie's Guid back into a
            // user.
            FormsAuthentication.Enable(pipelines,formsAuthConfiguration);
        }
    }
}

using Nancy;
using Nancy.Security;

namespace Prisanix.Host.Http.Modules
{
    public class WebModule : NancyModule
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public WebModule()
        {
            // Both checks apply to every route below: the caller must be signed in and hold the
            // Administrator claim.
            this.RequiresAuthentication();
            this.RequiresClaims(new[] { "Administrator" });
            Get["/"] = x => View["Menu/Index"];
            Get["/Security"] = x => View["Security/Index"];
            Get["/Media"] = x => View["Media/Index"];
        }

    }
}

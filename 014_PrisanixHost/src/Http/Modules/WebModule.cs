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
            // Administrator claim (the name of the administrators' role, AdminRole).
            this.RequiresAuthentication();
            this.RequiresClaims(new[] { "#Users/Administrator" });
            Get["/"] = x => View["Menu/Index"];
            Get["/Security"] = x => View["Security/Index"];
            Get["/Media"] = x => View["Media/Index"];
        }

    }
}

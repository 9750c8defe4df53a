/*
 * Decides whether RegisterServices clears a service's Instanced flag so it gets started.
 */
namespace Prisanix.Services
{
    public enum Startup
    {
        Automatic,
        ByUser
    }
}

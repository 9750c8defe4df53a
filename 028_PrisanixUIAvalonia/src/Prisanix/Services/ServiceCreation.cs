/*
 * Chooses whether a registered service is kept once or recreated per lookup.
 */
namespace Prisanix.Services
{
    public enum ServiceCreation
    {
        OncePerLifetime,
        NewInstanceEachTime
    }
}

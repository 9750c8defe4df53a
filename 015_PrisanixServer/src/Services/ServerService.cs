/*
 * Declares an internal service class that adds no members to BaseService.
 */
using Prisanix.Services;

namespace Prisanix.Server.Services
{
    internal class ServerService : BaseService
    {
    }
}

/*
 * Declares an empty service class that carries the Service attribute.
 */
using Prisanix.Services;

namespace Prisanix.Server.Scripts
{
    [Service]
    public class ScriptService : BaseService
    {
    }
}

/*
 * Defines string constants naming the client's connection-lost and connection-restored events.
 */
namespace Prisanix.Client.Events
{
    public class ClientEvents
    {       
        /// <summary>
        /// Each value is spelled exactly like its constant's name.
        /// </summary>
        public const string ConnectionError = "ConnectionError";
        public const string ConnectionRestore = "ConnectionRestore";
    }
}

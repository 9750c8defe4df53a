/*
 * Plain holder of an exchange record's id, version, type and data strings.
 */
namespace Prisanix.Services
{
    public class ExchangeData
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
        public string Data { get; set; }
    }
}

// The service of the HTTP tests' work folder: Total is served as an HTTP route (JSON in, JSON out),
// AddGood is run by a scheduled job.
using System.Globalization;
using Prisanix.Objects;
using Prisanix.Services;

namespace HttpTests
{
    [Service("HttpTest")]
    public class HttpTestService : BaseService
    {
        // {"a": 2, "b": 3.5} gives {"total": 5.5}: a flat object of numbers.
        [ServiceMethod]
        public void Total(string json, out string result)
        {
            decimal total = 0;
            foreach (string pair in json.Trim().TrimStart('{').TrimEnd('}').Split(','))
                total += decimal.Parse(pair.Split(':')[1].Trim(), CultureInfo.InvariantCulture);
            result = "{\"total\": " + total.ToString(CultureInfo.InvariantCulture) + "}";
        }

        [ServiceMethod]
        public void AddGood(string name)
        {
            DictionaryObject item = AppContext.Repository.CreateDictionaryItem("Goods");
            item.Name = name;
            AppContext.Repository.SaveChanges(item);
        }
    }
}

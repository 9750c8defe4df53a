/*
 * Returns the non-deleted "ККМ" records whose computer-name field equals the given machine name,
 * ignoring case.
 */
using Prisanix;
using Prisanix.Objects;
using Prisanix.Query;
using System.Collections.Generic;
using System.Linq;

namespace CommonServices.Dictionaries
{
    public class PosesDict
    {
        internal static List<DictionaryObject> GetPosesByMachineName(KAppContext appContext, string machineName)
        {
            var criteria = QueryHelper.WhereDictNotDeleted(new QueryCriteria("ККМ")
                .Select("Code")
                .Select("Имя компьютера"));
            // All non-deleted records are loaded, and the name comparison runs in memory through
            // string.Compare with ignoreCase set to true.
            return appContext.Repository.ExecuteQuery(criteria).AsEnumerable()
                .Where(r => string.Compare((string)r["Имя компьютера"], machineName, true) == 0)
                .Select(r => (DictionaryObject)r.GetCurrent()).ToList();
        }
    }
}

/*
 * Reports which wizards from the metadata still need to run, and records finished ones in
 * aux_wizards.
 */
using System.Linq;
using Prisanix.Core;
using Prisanix.Services;
using Prisanix.UI;

namespace Prisanix.Server.Services {
    [Service]
    public class WizardService : BaseService {
        [ServiceMethod]
        public string[] GetActualWizards() {
            var constants = AppContext.Repository.GetConstants();
            var actualWizards = AppContext.Metadata.Wizards.Select(w => w.Id).ToArray();
            var finishedWizardsTable = AppContext.Data.ExecuteToList("SELECT Id FROM aux_wizards WHERE Id IN ARRAY(@a)", new object[] { actualWizards });
            var finishedWizards = finishedWizardsTable.Select(r => (string)r["id"]).ToArray();
            // A wizard is listed only when its id is absent from aux_wizards and it has either no
            // database code or one equal to the current database code.
            return AppContext.Metadata.Wizards.Where(w => finishedWizards.All(f => f != w.Id) && (string.IsNullOrEmpty(w.DatabaseCode) || w.DatabaseCode == constants.DatabaseCode.ToString())).Select(w => w.Id).ToArray();
        }
        [ServiceMethod]
        public void FinishWizard(string id) {
            // The update that sets Id to itself changes nothing and only counts matching rows. A
            // count of zero means the id is new, so it is inserted.
            if (AppContext.Data.Execute("UPDATE aux_wizards SET Id=@id WHERE Id=@id", id) == 0) {
                AppContext.Data.Execute("INSERT INTO aux_wizards (Id) VALUES (@id)", id);
            }
        }
    }
}

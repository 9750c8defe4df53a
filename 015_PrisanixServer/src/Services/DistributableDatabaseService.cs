using System;
using System.Linq;
using Prisanix.Params;
using Prisanix.Services;

namespace Prisanix.Server.Services
{
    /// <summary>
    /// The distributed-database exchange service that ServerServiceManager registers and the
    /// options screens and the desktop app's start/close chain call. With no exchange saved in the
    /// options ("exchange" config) or with it switched off there is nothing to exchange. The
    /// exchange itself (packets through DistributableDatabaseExchangeHelper) is not written yet: an
    /// enabled exchange says so instead of pretending to exchange.
    /// </summary>
    [Service]
    public class DistributableDatabaseService : BaseService, IDistributableDatabaseService
    {
        [ServiceMethod]
        public void CheckSchedule()
        {
            if (GetSettings()?.Enabled != true)
                return;
            throw new NotSupportedException("The distributed database exchange is not written yet.");
        }

        [ServiceMethod]
        public void DoExchange()
        {
            if (GetSettings()?.Enabled != true)
                return;
            throw new NotSupportedException("The distributed database exchange is not written yet.");
        }

        // As the options screens save and read it.
        private DistributeDatabaseMetadata GetSettings()
        {
            return AppContext.Repository.GetConfigs("exchange")?.FirstOrDefault() as DistributeDatabaseMetadata;
        }
    }
}

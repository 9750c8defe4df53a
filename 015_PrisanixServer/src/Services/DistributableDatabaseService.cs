using System;
using Prisanix.Services;

namespace Prisanix.Server.Services
{
    /// <summary>
    /// The distributed-database exchange service that ServerServiceManager registers and the
    /// options screens call. Its exchange logic (packets through DistributableDatabaseExchangeHelper)
    /// is not written yet: both calls say so instead of pretending to exchange.
    /// </summary>
    [Service]
    public class DistributableDatabaseService : BaseService, IDistributableDatabaseService
    {
        [ServiceMethod]
        public void CheckSchedule()
        {
            throw new NotSupportedException("The distributed database exchange is not written yet.");
        }

        [ServiceMethod]
        public void DoExchange()
        {
            throw new NotSupportedException("The distributed database exchange is not written yet.");
        }
    }
}

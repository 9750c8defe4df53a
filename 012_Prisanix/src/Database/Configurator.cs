/*
 * Abstract contract a database back end implements to check a database, list and apply
 * configuration changes, and lock or release it per user Guid.
 */
using System;
using System.Collections.Generic;

using Prisanix.Metadata;

namespace Prisanix.Database
{
    /// <summary>
    /// One pending change reported by GetChanges, as an object and action pair.
    /// </summary>
    [Serializable]
    public class ConfigActionInfo
    {
        public string Object { get; set; }

        public string Action { get; set; }
    }

    public abstract class Configurator
    {
        protected List<BaseMetadata> AllMetadata { get; set; }

        public abstract bool IsEmptyDatabase();

        public abstract bool FastCheckDatabase();

        public abstract List<ConfigActionInfo> GetChanges(KAppContext context);

        public abstract void ApplyChanges(KAppContext context);

        public abstract bool IsDatabaseLocked(Guid userCode);

        public abstract void LockDatabase(Guid userCode);

        public abstract void ReleaseDatabase(Guid userCode);
    }
}

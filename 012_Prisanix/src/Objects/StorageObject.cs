/*
 * Typed view over one Storage row held by BaseObject, exposing only its metadata. The metadata is
 * the first Storages entry in the AppContext context whose ObjectName matches, found on first use
 * and cached outside serialization.
 */
using System;
using System.Linq;
using Prisanix;
using Prisanix.Metadata;
using Prisanix.Core;

namespace Prisanix.Objects
{
    /// <summary>
    /// Представляет объект в программе по работе со складом "Storage"
    /// </summary>
    [Serializable]
    public class StorageObject : BaseObject
    {
        [NonSerialized]
        private StorageMetadata _metadata;
        public StorageObject(string objectName, string appContext, KDataRow data, bool isNew)
            : base(objectName, appContext, data, isNew)
        {
        }

        /// <summary>
        /// Метаданные объекта
        /// </summary>
        public StorageMetadata MetaData
        {
            get
            {
                return (StorageMetadata)GetMetadata();
            }
        }

        protected override BaseMetadata GetMetadata()
        {
            // A missing match leaves the cache null, and the lookup runs again on the next access.
            return _metadata ?? (_metadata = KApp.GetContext(AppContext).Metadata.Storages
                                                               .FirstOrDefault(m => m.ObjectName == ObjectName));
        }
  }
}

/*
 * Describes one service by its display name and method list, and derives SystemName from the class
 * type assigned to ServiceType. The type field is left out of serialization, while SystemName,
 * held in an auto-property, is serialized with the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Services
{
    /// <summary>
    /// Метаданные сервиса
    /// </summary>
    [Serializable]
    public class ServiceMetadata
    {
        [NonSerialized]
        private Type _serviceType;
        
        public ServiceMetadata(string name, IEnumerable<ServiceMethodMetadata> methods)
        {
            this.Name = name;
            this.Methods = methods;
        }

        /// <summary>
        /// Имя сервиса
        /// </summary>
        public string Name {get; }
        public string SystemName { get; private set; }
        public Type ServiceType
        {
            get => _serviceType;
            set
            {
                _serviceType = value;
                SystemName = _serviceType?.Name;
            }
        }
        public IEnumerable<ServiceMethodMetadata> Methods { get; }

        /// <summary>
        /// Shows the name followed by the method count, so a service with three methods prints as
        /// its name followed by [3]. Count() enumerates Methods on each call.
        /// </summary>
        public override string ToString()
        {
            return this.Name + " [" + this.Methods.Count() + "]";
        }
    }
}

/*
 * Describes one service method: its display name, owning service, caching settings, events,
 * request flags and parameter list. SystemName is filled only when MethodInfo is assigned, and it
 * comes from the reflected method's name. Lookups in BaseService and ServiceManager match a
 * requested name against either Name or SystemName. MethodInfo itself is not serialized, but
 * SystemName is.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Prisanix.Services
{
    [Serializable]
    public class ServiceMethodMetadata
    {
        public ServiceMethodMetadata(string serviceName, string name, TimeSpan cacheTime, 
            string[] cacheDependencies, IEnumerable<ServiceMethodParamMetadata> parameters, IEnumerable<string> events)
        {
            ServiceName = serviceName;
            Name = name;

            CacheTime = cacheTime;
            CacheDependencies = cacheDependencies;

            Params = parameters;
            Events = events;
        }

        /// <summary>
        /// имя сервиса
        /// </summary>
        public string ServiceName { get; private set; }
        
        /// <summary>
        /// Имя метода.
        /// </summary>
        public String Name { get; private set; }
        public String SystemName { get; private set; }
        
        /// <summary>
        /// Время кэширования
        /// </summary>
        public TimeSpan CacheTime{get; private set;}
        
        /// <summary>
        /// Объекты, изменения которых сбрасывают кэш
        /// </summary>
        public String[] CacheDependencies { get; private set; }
        
        /// <summary>
        /// События, которые посылает метод клиенту 
        /// </summary>
        public IEnumerable<String> Events { get; private set; }
        /// <summary>
        /// These request flags mirror ServiceMethodAttribute and are set after construction rather
        /// than passed to the constructor.
        /// </summary>
        public bool AllowRest { get; set; }
        public bool AllowPost{ get; set; }
        public bool AllowGet{ get; set; }
        public string ResultMimeType { get; set; }
        public bool AcceptFormParams { get; set; }

        [NonSerialized] private MethodInfo _methodInfo;
        
        public MethodInfo MethodInfo
        {
            get => _methodInfo;
            // Assigning null clears SystemName, after which name lookups can match only Name.
            set
            {
                _methodInfo = value;
                SystemName = (_methodInfo != null) ? _methodInfo.Name : null;
            }
        }
        
        /// <summary>
        /// CreateContext builds one context field per entry, in this order.
        /// </summary>
        public IEnumerable<ServiceMethodParamMetadata> Params { get; private set; }
    }
}

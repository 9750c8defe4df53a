// -- FILE ------------------------------------------------------------------
// name       : _Containter.cs
// project    : Prisanix.Services
// created    : 2026-07-23
// language   : c#
// ---------------------------------------------------------------------------

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace Prisanix.Services
{
    /// <summary>
    /// Holds one IService per registered type. Initialize must run before any lookup, because the
    /// fields are only assigned there.
    /// </summary>
    public class ServiceContainer
    {
        /// <summary>
        /// Maps each registered service type to its stored instance and serves as the lookup table
        /// for both GetService overloads.
        /// </summary>
        private ConcurrentDictionary<Type, IService> factory;
        /// <summary>
        /// Types whose Start is in progress, innermost last, used by Create to detect cycles.
        /// </summary>
        private List<Type> stack;
        /// <summary>
        /// Service types registered as NewInstanceEachTime; once the stored object is Instanced,
        /// Create hands out a new object for these.
        /// </summary>
        private List<Type> eachTime;
        /// <summary>
        /// The three locks are static, so every container in the process shares them.
        /// </summary>
        readonly static object syncBlockServices = new object();
        readonly static object syncBlockService = new object();
        readonly static object syncStack = new object();

        public ServiceContainer()
        {
        }

        /// <summary>
        /// Tries an exact key match first, then the first registered type assignable to T.
        /// Dictionary key order is not defined, so when several implementations match, which one is
        /// returned is not fixed. Any failure, including an unregistered type or a container that
        /// was never initialized, is logged and returns null instead of throwing.
        /// </summary>
        public T GetService<T>() where T : class
        {
            try
            {
                lock (syncBlockService)
                {
                    if (factory.ContainsKey(typeof(T)))
                    {
                        var service = Create(factory[typeof(T)]);
                        return (T)service;
                    }
                    else
                    {
                        foreach (var key in factory.Keys)
                        {
                            if (typeof(T).IsAssignableFrom(key))
                            {
                                var service = Create(factory[key]);
                                return (T)service;
                            }
                        }
                    }
                    throw new InvalidOperationException($"Service of type {typeof(T)} not registered.");
                }
            }
            catch (Exception exc)
            {
                NLogger.Exception(exc);
                var build = exc.GetBaseException();
                NLogger.Debug(build.Message, build.StackTrace);
                return default(T)!;
            }
        }

        /// <summary>
        /// Same lookup as GetService&lt;T&gt;, but without a lock or exception handling: it returns
        /// null when no type matches and throws when Initialize has not run.
        /// </summary>
        public IService? GetService(Type serviceType)
        {
            if (factory.ContainsKey(serviceType))
                return Create(factory[serviceType]);
            else
            {
                foreach (var key in factory.Keys)
                {
                    if (serviceType.IsAssignableFrom(key))
                    {
                        return Create(factory[key]);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Replaces the collections before registering, so a second call drops all earlier
        /// registrations and starts services again.
        /// </summary>
        public void Initialize()
        {
            factory = new ConcurrentDictionary<Type, IService>();
            stack = new List<Type>();
            eachTime = new List<Type>();
            RegisterServices();
        }

        /// <summary>
        /// Runs three passes under one lock: create and flag each attributed type, adjust the flag
        /// by StartInstance, then send every type through Create. A single try covers all passes,
        /// so one failure stops the rest of registration. Example: OncePerLifetime services are
        /// always started in the last pass; NewInstanceEachTime with Automatic is reset, started
        /// once there, and later lookups get fresh objects; NewInstanceEachTime with ByUser stays
        /// Instanced, so the last pass only makes a throwaway object and never calls Start.
        /// </summary>
        public void RegisterServices()
        {
            try
            {
                lock (syncBlockServices)
                {
                    // Register all classes together with the types they associated on their attribute
                    var classes = Reflection.Reflection.Speculate<RegisterAttribute>();
                    foreach (var instance in classes)
                    {
                        // Is the service already registered?
                        if (factory.ContainsKey(instance.ServiceType)) continue;
                        // ServiceType needs a constructor that accepts the container and must
                        // implement IService, or the cast fails.
                        var value = Activator.CreateInstance(instance.ServiceType, this);
                        factory.TryAdd(instance.ServiceType, (IService)value!);
                        // Instanced false means Create still has to call Start; per-lookup types
                        // are marked true so that Create builds new objects for them instead.
                        switch (instance.Creation)
                        {
                            case ServiceCreation.OncePerLifetime:
                                (((IService)value!)).Instanced = false;
                                break;
                            case ServiceCreation.NewInstanceEachTime:
                                (((IService)value!)).Instanced = true;
                                eachTime.Add(instance.ServiceType);
                                break;
                        }
                        NLogger.Info($"{instance.ServiceType}", $"Initialized config: {instance.Creation}.");
                    }

                    // All started services must not have the instanced value
                    var items = factory.Values;
                    foreach (var runs in items)
                    {
                        switch (runs.StartInstance)
                        {
                            case Startup.Automatic:
                                runs.Instanced = false;
                                break;
                            case Startup.ByUser:
                                break;
                        }
                        NLogger.Info($"{runs.GetType().Name}", $"Initialized {runs.StartInstance}");
                    }

                    // Start all services created by attribute
                    foreach (var instance in classes)
                        Create(factory[instance.ServiceType]);
                }
            }
            catch (Exception exc)
            {
                NLogger.Exception(exc);
                var build = exc.GetBaseException();
                NLogger.Debug(build.Message, build.StackTrace);
            }
        }

        /// <summary>
        /// Starts a non-Instanced service once and then marks it Instanced. The stack holds the
        /// chain of services being started. The lock is re-entrant, so a Start that resolves
        /// another service on the same thread adds to the same chain.
        /// </summary>
        private IService Create(IService? instance)
        {
            try
            {
                lock (syncStack)
                {
                    if (instance == null) throw new InvalidOperationException("Instance is null.");
                    else
                    {
                        if (!instance.Instanced)
                        {
                            // Cycles are matched by simple type name, so types with the same name
                            // in different namespaces also count as a cycle.
                            var item = stack.FindIndex(p => instance.GetType().Name == p.Name);
                            // The cycle check throws before anything is pushed, so the stack keeps
                            // only the callers' entries, which their own finally blocks remove.
                            if(item >= 0)
                                throw new InvalidOperationException($"Circular dependency on {instance.GetType().Name}.");
                            else
                                stack.Add(instance.GetType());
                            try
                            {
                                // If Start throws, Instanced stays false and the catch below
                                // returns the unstarted object, so the next lookup calls Start
                                // again.
                                instance.Start();
                                instance.Instanced = true;
                            }
                            finally
                            {
                                stack.RemoveAt(stack.Count - 1);
                            }
                        }
                        else if (eachTime.Contains(instance.GetType()))
                            instance = (IService)Activator.CreateInstance(instance.GetType(), this)!;
                        // A fresh per-lookup object is neither started here nor stored in factory;
                        // the stored one stays in place.
                        return instance;
                    }
                }
            }
            catch (Exception exc)
            {
                NLogger.Exception(exc); 
                var build = exc.GetBaseException();
                NLogger.Debug(build.Message, build.StackTrace);
                // On failure, including a detected cycle, the caller still gets the object it
                // passed in, or null when that was null.
                return instance!;
            }
        }
    }
}

/*
 * Base for the service registry. Subclasses supply the list of services, lookup by name, and
 * synchronous invocation, while this class collects compile errors, drives the compile-complete
 * notification, and offers convenience calls. Compile errors go into a concurrent queue and are
 * read back as a copied list. CompileComplete behaves like a latched event: a handler added after
 * RaiseCompileComplete runs at once on the subscribing thread. Handlers are always invoked outside
 * the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Prisanix.Services
{
    public abstract class ServiceManager
    {
        private readonly object _compileCompleteLock = new object();
        private readonly ConcurrentQueue<Exception> _compileErrors = new ConcurrentQueue<Exception>();
        private Action _compileCompleteHandlers;
        private bool _compileCompleteRaised;

        protected ServiceManager()
        {
        }

        public abstract IEnumerable<ServiceMetadata> ActualServices { get; }

        /// <summary>
        /// Returns a new list each time, so callers can enumerate it while more errors are still
        /// being queued.
        /// </summary>
        public List<Exception> CompileErrors
        {
            get { return _compileErrors.ToList(); }
        }

        /// <summary>
        /// The flag is read under the same lock that guards the handler list. A new handler is
        /// therefore either in the snapshot RaiseCompileComplete takes, or it sees the flag set and
        /// runs here, so it runs once either way.
        /// </summary>
        public event Action CompileComplete
        {
            add
            {
                bool raiseNow;
                lock (_compileCompleteLock)
                {
                    _compileCompleteHandlers += value;
                    raiseNow = _compileCompleteRaised;
                }

                if (raiseNow && value != null)
                {
                    value();
                }
            }

            remove
            {
                lock (_compileCompleteLock)
                {
                    _compileCompleteHandlers -= value;
                }
            }
        }

        public bool IsCompileComplete
        {
            get
            {
                lock (_compileCompleteLock)
                {
                    return _compileCompleteRaised;
                }
            }
        }

        protected void AddCompileError(Exception exception)
        {
            if (exception != null)
            {
                _compileErrors.Enqueue(exception);
            }
        }

        /// <summary>
        /// Sets the flag and snapshots the handlers under the lock, then invokes them outside it.
        /// Each call invokes the handlers that are current at that moment.
        /// </summary>
        protected void RaiseCompileComplete()
        {
            Action handlers;
            lock (_compileCompleteLock)
            {
                _compileCompleteRaised = true;
                handlers = _compileCompleteHandlers;
            }

            if (handlers != null)
            {
                handlers();
            }
        }

        public virtual BaseService this[string name]
        {
            get { return GetService(name); }
        }

        /// <summary>
        /// Resolves the service and method, builds a context with its defaults, lets fillContext
        /// set values, then invokes synchronously. A missing service or method raises
        /// ApplicationException here rather than PrisanixException.
        /// </summary>
        public MethodContext Invoke(string serviceName, string methodName, Action<MethodContext> fillContext)
        {
            BaseService service = GetService(serviceName);
            if (service == null) throw new ApplicationException("Service not found.");

            ServiceMethodMetadata method = service.MetaData.Methods.FirstOrDefault(m => (m.Name == methodName || m.SystemName == methodName));
            if (method == null) throw new ApplicationException("Method not found.");

            MethodContext context = service.CreateContext(methodName);

            if (fillContext != null)
            {
                fillContext(context);
            }

            return service.Invoke(context);
        }

        /// <summary>
        /// By default the call runs synchronously and its result is wrapped in an already-completed
        /// task; subclasses can override this.
        /// </summary>
        public virtual Task<MethodContext> InvokeAsync(BaseService service, MethodContext context)
        {
            return Task.FromResult(Invoke(service, context, false));
        }

        /// <summary>
        /// Derives the service name by dropping the first character of T's name, so IReportService
        /// becomes ReportService, then wraps the service in a proxy of T. Returns null when no such
        /// service exists.
        /// </summary>
        public T GetService<T>() where T: class
        {
            BaseService s = GetService(typeof(T).Name.Remove(0, 1));
            if (s == null) return null;
            else return s.ToProxy<T>();
        }

        public abstract BaseService GetService(String name);
        public abstract MethodContext Invoke(BaseService service, MethodContext context, bool async);
    }
}

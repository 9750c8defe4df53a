/*
 * Runs the handler services and subscribers registered for an event in this process, and shares
 * selected events with other server processes through EventStore. RaiseEvent stamps the event with
 * this manager's id and calls RaiseEventInternal. That method invokes handlers in order, notifies
 * subscribers, and writes AfterSaveObject and UpdateLocks events to the store for the users
 * reported by the server lock. A background loop started by the constructor polls the store each
 * CheckEventsInterval. It refreshes the cache and locks, then replays the events locally with
 * notification off. Dispose cancels the loop and the pending cleanups.
 */
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Server.Database;
using Prisanix.Server.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prisanix.Server.Events
{
    public class ServerEventManager : EventManager, IDisposable
    {
        /// <summary>
        /// Only these event names are persisted for other processes. All other events stay local.
        /// </summary>
        private static readonly HashSet<string> DatabaseNotifyEvents = new(StringComparer.Ordinal)
        {
            "AfterSaveObject",
            "UpdateLocks"
        };
        
        /// <summary>
        /// Used as the EventSource stamp on raised events and as the store's manager id, so the
        /// poll can recognise this process's own rows.
        /// </summary>
        private readonly Guid _id;

        public Guid Id => _id;
        /// <summary>
        /// Used as the polling user when no current user is set.
        /// </summary>
        public Guid HostUserCode { get; set; }

        private readonly EventHandlerMap _handlerMap = new();
        private readonly EventStore _store;

        /// <summary>
        /// Set while SystemError handlers run, so that events raised from them on the same thread
        /// do not run handlers again.
        /// </summary>
        private readonly ThreadLocal<bool> _systemError = new(() => false);

        /// <summary>Stops <see cref="ProcessEventsFromDatabase"/> on <see cref="Dispose"/>.</summary>
        private readonly CancellationTokenSource _cts = new();

        private readonly Task _processEventsTask;

        private readonly object _disposeSync = new();

        private bool _disposed;

        public ServerEventManager(KAppContext context): base(context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            HostUserCode = Guid.Empty;
            _id = Guid.NewGuid();
            _store = new EventStore(context, _id);

            // The token is also passed to Task.Run, so if Dispose cancels it before the task
            // starts, the loop never runs.
            _processEventsTask =
                Task.Run(() => ProcessEventsFromDatabase(_cts.Token), _cts.Token);
        }

        /// <summary>
        /// Accepts a prebuilt store and handler map and decides whether polling starts. With
        /// startBackgroundLoop false the task is already completed, so Dispose has nothing to wait
        /// for.
        /// </summary>
        internal ServerEventManager(KAppContext context, EventStore store, EventHandlerMap handlerMap,
            bool startBackgroundLoop): base(context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            HostUserCode = Guid.Empty;
            // The id comes from the store when one is given, so the source stamped on events
            // matches the source the store writes and filters by.
            _id = store?.ManagerId ?? Guid.NewGuid();
            _store = store ?? new EventStore(context, _id);
            _handlerMap = handlerMap ?? new EventHandlerMap();

            _processEventsTask = startBackgroundLoop
                ? Task.Run(() => ProcessEventsFromDatabase(_cts.Token), _cts.Token)
                : Task.CompletedTask;
        }

        private async Task ProcessEventsFromDatabase(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The user is resolved on every pass because the current user can change while
                    // the loop runs.
                    Guid userCode = AppContext.Users?.CurrentUser?.Code ?? HostUserCode;
                    List<EventData> events = _store.ReadAndConsume(userCode);
                    foreach (EventData data in events)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                        if (string.Equals(data.EventSource, _id.ToString(), StringComparison.Ordinal))
                        {
                            continue; // this process raised it
                        }
                        if (data is ObjectEventData dataObject)
                        {
                            UpdateCache(dataObject);
                        }
                        if (data is UpdateLockEventData)
                        {
                            UpdateLocks();
                        } // change locks. another client has changed locked objects.
                        // sendNotify is false, so replayed events are not written back to the
                        // store and re-broadcast to other processes.
                        RaiseEventInternal(data, false);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch(Exception ex)
                {
                    // Any other failure is logged and the loop continues with the next poll.
                    LogFailureLogger.Write("Unexpected error while processing events from database.", ex);
                }

                try
                {
                    // Cancelling during the delay ends the loop at once instead of after a full
                    // interval.
                    await Task.Delay(CheckEventsInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        
        public override EventResult RaiseEvent(EventData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // An event that already has a source keeps it. Only a null source is stamped with this
            // manager's id.
            data.EventSource = data.EventSource ?? _id.ToString();
            return RaiseEventInternal(data);
        }
        
        internal List<EventData> ReadEventsFromDb(Guid userCode)
        {
            return _store.ReadAndConsume(userCode);
        }
        
        private void WriteEventToDb(EventData data)
        {
            Guid[] userCodes = GetNotifyUserCodes(data);
            if (userCodes.Length == 0)
            {
                return;
            }

            // Captured as the cut-off for the UpdateLocks cleanup scheduled below.
            DateTime eventDate = AppContext.NowDateTime;
            _store.Write(data, userCodes);

            if (data is UpdateLockEventData)
            {
                ScheduleUpdateLocksCleanup(eventDate);
            }
        }

        private Guid[] GetNotifyUserCodes(EventData data)
        {
            // Without a ServerLock there are no recipients, so nothing is persisted.
            if (AppContext.Lock is not ServerLock serverLocks)
            {
                return Array.Empty<Guid>();
            }

            Guid? currentUserCode = AppContext.Users?.CurrentUser?.Code;
            // The current user is excluded except for lock events. Example: locked users {A, B}
            // with current user A gives [B] for AfterSaveObject and [A, B] for UpdateLocks. With
            // no current user, all users are returned.
            return serverLocks.GetServerLockedUsers()
                .Where(u => !currentUserCode.HasValue || u != currentUserCode.Value || data is UpdateLockEventData)
                .ToArray();
        }

        private void ScheduleUpdateLocksCleanup(DateTime eventDate)
        {
            CancellationToken token = _cts.Token;
            // Runs in the background without being awaited. Using the _cts token lets Dispose
            // cancel a cleanup that is still waiting.
            Task.Run(async () =>
            {
                try
                {
                    // Waiting two poll intervals gives the polling loops at least two chances to
                    // read the rows before they are deleted.
                    await Task.Delay(CheckEventsInterval * 2, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    _store.DeleteBySourceOnOrBefore(eventDate);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    LogFailureLogger.Write("Failed to cleanup UpdateLocks events.", ex);
                }
            }, token);
        }

        private void UpdateLocks()
        {
            Guid? currentUserCode = AppContext.Users?.CurrentUser?.Code;
            // Lock refresh is skipped when no user is signed in on this context.
            if (!currentUserCode.HasValue)
            {
                return;
            }

            AppContext.Lock?.UpdateLocks(currentUserCode.Value);
        }

        private EventResult RaiseEventInternal(EventData data, bool sendNotify = true)
        {
            EventResult result = new();
            IReadOnlyList<EventHandlerBinding> handlers = _handlerMap.GetHandlers(AppContext, data.EventName);
            // Handlers are skipped entirely while this thread is already running SystemError
            // handlers, which stops a SystemError raised inside one from recursing.
            if (handlers.Count > 0 && !_systemError.Value)
            {
                // The flag is true only for SystemError, so events raised from ordinary handlers
                // still run their own handlers.
                _systemError.Value = data.EventName == "SystemError";
                try
                {
                    // Handlers run in map order. The first cancellation or failure stops the
                    // remaining handlers.
                    foreach (EventHandlerBinding binding in handlers)
                    {
                        // A binding whose service is not found is skipped without error.
                        Prisanix.Services.BaseService service = AppContext.Services?[binding.ServiceName];
                        if (service != null)
                        {
                            Prisanix.Services.MethodContext mc = service.CreateContext(binding.MethodName);
                            mc.EventData = data;
                            try
                            {
                                service.Invoke(mc);
                                if (mc.Canceled)
                                {
                                    result.Cancel(mc.CancelReason, mc.CancelReasonDetails);
                                    break;
                                }
                            }
                            catch (Core.PrisanixCancelException ex)
                            {
                                result.Cancel(ex.Message, ex.Details);
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from reflective invocation arrive wrapped, so the
                                // inner cause is used for the message and the log.
                                Exception real = Unwrap(ex);
                                TryWriteHandlerError(data, real);
                                result.Cancel(real.Message, real.ToString());
                                break;
                            }
                            finally
                            {
                                // Console messages are copied in finally, so they reach the result
                                // even when the handler cancels or throws.
                                foreach (UI.Console.ConsoleMessage message in mc.Console.GetMessages().ToArray())
                                {
                                    result.Console.AddMessage(message);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The flag is reset even if a handler throws, so later events on this thread
                    // run their handlers again.
                    _systemError.Value = false;
                }
            }

            // Subscribers are notified even when a handler cancelled the result.
            foreach (IEventSubscriber subscriber in GetSubscribers())
            {
                // A subscriber with a null Events list receives every event.
                if (subscriber.Events != null && !subscriber.Events.Any(e => e == data.EventName))
                {
                    continue;
                }
                subscriber.EventReceived(data);
            }

            if (sendNotify && DatabaseNotifyEvents.Contains(data.EventName))
            {
                WriteEventToDb(data);
            }

            return result;
        }

        private void TryWriteHandlerError(EventData data, Exception ex)
        {
            try
            {
                // Failures in SystemError handlers are not written to the application log.
                if (data.EventName != "SystemError")
                {
                    AppContext.Log?.WriteError(ex);
                }
            }
            catch (Exception logEx)
            {
                LogFailureLogger.Write("Failed to write event handler error to application log.", logEx);
            }
        }

        private static Exception Unwrap(Exception ex)
        {
            // Each nested TargetInvocationException layer is removed. Example:
            // TIE(TIE(IOException)) returns the IOException.
            while (ex is System.Reflection.TargetInvocationException { InnerException: not null } tie)
            {
                ex = tie.InnerException;
            }
            return ex;
        }

        public void Dispose()
        {
            // The lock makes teardown run once even if Dispose is called concurrently or
            // repeatedly.
            lock (_disposeSync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
            }

            try
            {
                _cts.Cancel();
            }
            catch (ObjectDisposedException) { }

            try
            {
                // Waits at most five seconds. If the loop is still in a database call, disposal
                // continues without it.
                _processEventsTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException) { }
            catch (ObjectDisposedException) { }

            _cts.Dispose();
            _systemError.Dispose();
        }
    }
}

/*
 * Receives server event callbacks as fast-binary bytes and handles each one on a background task.
 * Object events refresh the client cache and are then raised. Lock updates are never raised: only
 * those from other sessions refresh the current user's locks.
 */
using ClientRuntime;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Remote.Abstractions;

namespace Prisanix.Client;

public class GrpcCallBackService : IPrisanixServiceCallback
{
    private readonly KClientContext appContext;

    public GrpcCallBackService(KClientContext context)
    {
        this.appContext = context;
    }

    public void RaiseEvent(byte[] data)
    {
        Task.Factory.StartNew(() =>
        {
            EventData ev = Utils.FromFastBinary<EventData>(data);
            if (ev == null) return;
            if (ev is ObjectEventData objectEvent) this.appContext.Events.UpdateCache(objectEvent);

            if (ev is UpdateLockEventData lockEvent)
            {
                // A lock change made by this client's own session needs no refresh.
                if (lockEvent.EventSource != ((ClientEventManager)this.appContext.Events).GetSessionId())
                {
                    this.appContext.Lock.UpdateLocks(this.appContext.Users.CurrentUser.Code);
                }

                return;
            }

            this.appContext.Events.RaiseEvent(ev);
        });
    }
}

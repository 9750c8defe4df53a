/*
 * Keeps a list of event subscribers shared between threads, sends each raised event to the
 * subscribers that asked for its name, and clears cached data after an object is saved. One lock
 * guards the subscriber list. Dispatch works on a copy, so subscribers can be added or removed
 * while an event is being delivered. UpdateCache chooses what to evict from the kind of metadata
 * that owns the saved object.
 */
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Events
{
    public abstract class EventManager
    {
        public KAppContext AppContext { get; }
        private readonly List<IEventSubscriber> _subscribers = new List<IEventSubscriber>();
        private readonly object _synchRoot = new object();

        public static readonly int CheckEventsInterval = 2000;

        protected EventManager(KAppContext context)
        {
            AppContext = context;
        }

        public virtual void AddSubscriber(IEventSubscriber subscriber)
        {
            lock (_synchRoot)
            {
                _subscribers.Add(subscriber);
            }
        }

        public virtual void RemoveSubscriber(IEventSubscriber subscriber)
        {
            lock (_synchRoot)
            {
                _subscribers.Remove(subscriber);
            }
        }

        /// <summary>
        /// Returns an array copy taken under the lock, so callers enumerate a snapshot that later
        /// adds and removes do not change.
        /// </summary>
        public IEnumerable<IEventSubscriber> GetSubscribers()
        {
            lock (_synchRoot)
            {
                return _subscribers.ToArray();
            }
        }

        public virtual EventResult RaiseEvent(EventData data)
        {
            // A subscriber with a null Events list receives every event; otherwise it receives
            // only events whose name exactly equals one in its list. The returned result is always
            // a fresh EventResult and holds nothing from the subscribers.
            foreach (IEventSubscriber subscriber in GetSubscribers())
            {
                if (subscriber.Events != null && !subscriber.Events.Any(e => e == data.EventName))
                {
                    continue;
                }
                subscriber.EventReceived(data);
            }
            return new EventResult();
        }

        /// <summary>
        /// Acts only on "AfterSaveObject", and ignores an object name with no matching metadata.
        /// The first matching metadata kind decides the action: dictionaries evict by integer code
        /// with high priority, constants evict the single constants entry keyed by int.MinValue,
        /// users reload the user list, documents evict by Guid under the common documents metadata,
        /// and anything else evicts by the raw string code with low priority. Example: dictionary
        /// code "42" builds the key (metadata, 42, Hight).
        /// </summary>
        public void UpdateCache(ObjectEventData data)
        {
            if (data.EventName != "AfterSaveObject")
            {
                return;
            }

            BaseMetadata metaData = AppContext.Metadata.All.FirstOrDefault(m => m.ObjectName == data.ObjectName);
            if (metaData != null)
            {
                if (metaData is DictionaryMetadata)
                {
                    int code = DataConverter.ToInt32(data.Code);
                    CacheObjectKey key = new CacheObjectKey(metaData, code, Priority.Hight);
                    AppContext.Cache.Remove(key);
                }
                else if (metaData is ConstantsMetadata)
                {
                    AppContext.Cache.Remove(new CacheObjectKey(AppContext.Metadata.Constants, int.MinValue, Priority.Hight));
                }
                else if (metaData is Database.Metadata.UserMetadata)
                {
                    AppContext.Users.RefreshUsers();
                }
                else if ((metaData is DocumentMetadata) || (metaData is CommonDocumentMetadata))
                {
                    Guid code = DataConverter.ToGuid(data.Code);
                    CacheObjectKey key = new CacheObjectKey(AppContext.Metadata.CommonDocuments, code, Priority.Normal);
                    AppContext.Cache.Remove(key);
                }
                else
                {
                    CacheObjectKey key = new CacheObjectKey(metaData, data.Code, Priority.Low);
                    AppContext.Cache.Remove(key);
                }
            }
        }
    }
}

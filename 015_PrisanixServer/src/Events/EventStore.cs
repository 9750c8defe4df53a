using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using System;
using System.Collections.Generic;

namespace Prisanix.Server.Events
{
    /// <summary>
    /// Persists pending event notifications for a host in <c>aux_EventData</c>.
    /// Stale-row cleanup is serialized by a lock and runs at most once an hour.
    /// </summary>
    internal sealed class EventStore
    {
        private const string InsertSql =
            "INSERT INTO aux_EventData (UserCode, DateTime, EventSource, Data) " +
            "VALUES (@UserCode, @DateTime, @EventSource, @Data)";

        /// <summary>
        /// Rows written by this manager are excluded, so a process never reads back its own events;
        /// ORDER BY DateTime hands them out oldest first.
        /// </summary>
        private const string SelectPendingSql =
            "SELECT EventSource, DateTime, Data FROM aux_EventData " +
            "WHERE EventSource <> @EventSource AND UserCode = @UserCode AND DateTime <= @DateTime " +
            "ORDER BY DateTime";

        /// <summary>
        /// Matches the source, user and time of a row that was read, so rows not returned by the
        /// select stay for the next read.
        /// </summary>
        private const string DeleteConsumedSql =
            "DELETE FROM aux_EventData " +
            "WHERE EventSource = @EventSource AND UserCode = @UserCode AND DateTime = @EventDate";

        private const string DeleteBySourceOnOrBeforeSql =
            "DELETE FROM aux_EventData WHERE EventSource = @EventSource AND DateTime <= @EventDate";

        private const string DeleteStaleSql =
            "DELETE FROM aux_EventData WHERE DateTime <= @EventDate";
        
        private readonly KAppContext _context;
        private readonly Guid _managerId;
        
        /// <summary>
        /// Serializes stale-row cleanup.
        /// </summary>
        private readonly object _clearSync = new();

        /// <summary>
        /// Time of the last stale-row cleanup; changed only under <see cref="_clearSync"/>.
        /// </summary>
        private DateTime _lastEventsClearing = DateTime.Now.AddHours(-1);

        public EventStore(KAppContext context, Guid managerId)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _managerId = managerId;
        }

        public Guid ManagerId => _managerId;

        public void Write(EventData data, IEnumerable<Guid> userCodes)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (userCodes == null)
            {
                // A null user list means nobody to notify; it is ignored rather than rejected.
                return;
            }

            string eventData = EventSerializer.Serialize(data);
            // All rows from one call share a single timestamp, so one later delete by that time
            // covers the whole batch.
            DateTime eventDate = _context.NowDateTime;
            DatabaseAccessor db = _context.DataSecond;
            if (db == null)
            {
                return;
            }

            foreach (Guid code in userCodes)
            {
                // One row per recipient user, each carrying the same serialized payload.
                db.Execute(InsertSql, code, eventDate, _managerId, eventData);
            }
        }

        public List<EventData> ReadAndConsume(Guid userCode)
        {
            List<EventData> result = new();
            DatabaseAccessor db = _context.DataSecond;
            if (db == null)
            {
                return result;
            }
            DateTime now = _context.NowDateTime;

            IList<KDataRow> rows = db.ExecuteToList(SelectPendingSql, _managerId, userCode, now);
            foreach (KDataRow row in rows)
            {
                EventData ev = EventSerializer.Deserialize(DataConverter.ToString(row["Data"]));
                if (ev != null)
                {
                    result.Add(ev);
                }
            }

            // Only the rows that were read are deleted, so nothing is deleted on the common empty
            // poll.
            foreach (KDataRow row in rows)
            {
                db.Execute(DeleteConsumedSql, row["EventSource"], userCode, row["DateTime"]);
            }

            MaybeClearStale(now);

            return result;
        }

        /// <summary>
        /// Called from a background task after an UpdateLocks event was written; removes rows for this source up to the event timestamp.
        /// </summary>
        public void DeleteBySourceOnOrBefore(DateTime eventDate)
        {
            // A fresh accessor from Create is used because this runs on a background task, apart
            // from the callers that share DataSecond.
            DatabaseAccessor db = _context.DataSecond?.Create();
            if (db == null)
            {
                return;
            }
            db.Execute(DeleteBySourceOnOrBeforeSql, _managerId, eventDate);
        }

        private void MaybeClearStale(DateTime now)
        {
            // Unlocked first check keeps the common path free of the lock; the check is repeated
            // inside the lock so only one caller runs the delete per hour.
            if ((DateTime.Now - _lastEventsClearing).TotalHours <= 1)
            {
                return;
            }

            lock (_clearSync)
            {
                if ((DateTime.Now - _lastEventsClearing).TotalHours <= 1)
                {
                    return;
                }
                DatabaseAccessor db = _context.DataSecond;
                // Rows more than an hour older than the read time are removed whatever their user
                // or source, which covers users that never read them.
                db?.Execute(DeleteStaleSql, now.AddHours(-1));
                _lastEventsClearing = DateTime.Now;
            }
        }
    }
}

/*
 * Abstract logging back end: concrete subclasses write entries and field-change audits and query
 * stored log and audit records, while WriteError is the only shared behaviour and routes
 * exceptions through Write.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Log
{
    public abstract class Log
    {
        public static readonly string SystemSource = "System";

        public abstract void Write(LogType type, string source, string message, AddData data);

        public abstract void WriteChanges(string source, Core.BaseObject obj);

        public abstract Guid WriteToLog(LogType type, string userName, string objCode, string objName, string source, string message, AddData data);

        public abstract List<string> LoadSources();

        public abstract List<LogRecord> LoadLogRecords(DateTime start, DateTime end, List<LogType> types, string source, string keywords,
            string objCode, string objName, string fieldName);

        public abstract List<AuditRecord> LoadAuditRecords(Guid id, string fieldName);

        public virtual void WriteError(Exception ex)
        {
            // Source is null and the message is only ex.Message; the full exception text travels
            // in the ExceptionData payload.
            Write(LogType.Error, null, ex.Message, new ExceptionData(ex));
        }

        protected Log()
        {
        }
    }
}

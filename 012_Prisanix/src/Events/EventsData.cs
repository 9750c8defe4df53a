/*
 * Event payloads: a base type holding the event name, a source and an untyped tag, and subclasses
 * that add the data for a particular event. The name is fixed at construction. Several subclasses
 * supply their own fixed name, while the others take it from the caller. The payloads are
 * serializable, so they can travel inside messages such as NotifyMessage.
 */
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Services;
using System;
using Kui = Prisanix.UI;

namespace Prisanix.Events
{
    [Serializable]
    public class EventData
    {
        /// <summary>
        /// EventManager.RaiseEvent compares this name exactly against each subscriber's Events
        /// list, so spelling and case must agree.
        /// </summary>
        public EventData(string eventName)
        {
            EventName = eventName;
        }

        public string EventSource { get; set; }
        public string EventName { get; private set; }
        public object Tag { get; set; }
    }

    [Serializable]
    public class UpdateLockEventData : EventData
    {
        public UpdateLockEventData(Guid userCode) : base("UpdateLocks")
        {
            UserCode = userCode;
        }
        public Guid UserCode { get; private set; }
    }

    [Serializable]
    public class ObjectEventData : EventData
    {
        /// <summary>
        /// Code is kept as a string. EventManager.UpdateCache converts it to an int or a Guid, or
        /// keeps it as text, depending on the object's metadata.
        /// </summary>
        public ObjectEventData(string eventName, string objectName, string code) : base(eventName)
        {
            ObjectName = objectName;
            Code = code;
        }

        public string ObjectName { get; private set; }
        public string Code { get; private set; }
    }

    [Serializable]
    public class ConfigChangeEventData : EventData
    {
        public ConfigChangeEventData(string code, string ext) : base("ConfigChangeEventData")
        {
            Code = code;
            Ext = ext;
        }

        public string Ext { get; private set; }
        public string Code { get; private set; }
    }

    [Serializable]
    public class FullObjectEventData : EventData
    {
        public FullObjectEventData(string eventName, BaseObject obj) : base(eventName)
        {
            Object = obj;
        }

        public BaseObject Object { get; private set; }
    }

    [Serializable]
    public class ProcessDocumentEventData : FullObjectEventData
    {
        private readonly DocumentStatus _toStatus;

        public ProcessDocumentEventData(DocumentObject doc, DocumentStatus toStatus) : base("ProcessDocument", doc)
        {
            _toStatus = toStatus;
        }

        /// <summary>
        /// Object is set only by the base constructor, which here always receives a DocumentObject,
        /// so this cast returns that document.
        /// </summary>
        public DocumentObject Document { get { return (DocumentObject)Object; } }

        public DocumentStatus ToStatus { get { return _toStatus; } }
    }

    [Serializable]
    public class ServiceEventData : EventData
    {
        public ServiceEventData(string eventName, MethodContext context) : base(eventName)
        {
            Context = context;
        }

        public MethodContext Context { get; private set; }
    }

    [Serializable]
    public class ErrorEventData : EventData
    {
        public ErrorEventData(string eventName, Exception ex) : base(eventName)
        {
            Error = ex;
        }

        public Exception Error { get; private set; }
    }

    [Serializable]
    public class MessageEventData : EventData
    {
        /// <summary>
        /// The current progress is capped at the total: current 12 with total 10 is stored as 10.
        /// Values below the total, including negative ones, are kept as given.
        /// </summary>
        public MessageEventData(Guid contextId, Guid messageId, string text, int progressCurrent, int progressTotal) : base("EventMessage")
        {
            ContextId = contextId;
            MessageId = messageId;
            Text = text;
            ProgressTotal = progressTotal;
            ProgressCurrent = Math.Min(progressCurrent, progressTotal);
        }

        public Guid ContextId { get; private set; }
        public Guid MessageId { get; private set; }
        public string Text { get; private set; }
        public int ProgressTotal { get; private set; }
        public int ProgressCurrent { get; private set; }
    }
}

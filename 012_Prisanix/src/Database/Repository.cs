/*
 * Abstract persistence layer bound to one KAppContext. Subclasses create, load, save and delete
 * constants, dictionary items, documents, attachments, register actions, storage items and
 * org-structure objects. They also run queries, move documents between statuses, and read and
 * write params and configs. The base class contributes only RaiseEvent, which builds an
 * ObjectEventData from an object's name and code, and two overloads that flatten a search object
 * with Utils.GetNameValueParamsArray before calling the abstract array forms. AppContext is
 * get-only and assigned once in the constructor.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Query;

namespace Prisanix.Database
{
    [Serializable]
    public abstract class Repository
    {
        public KAppContext AppContext { get; }

        protected Repository(KAppContext context)
        {
            AppContext = context;
        }

        /// <summary>
        /// The type checks run in order, and the first match returns. If one of these types derives
        /// from another in the list, the earlier check handles it. A null obj matches none of them.
        /// </summary>
        protected EventResult RaiseEvent(BaseObject obj, string eventName)
        {
            if (AppContext.Events != null)
            {
                // Only dictionary codes are formatted with InvariantCulture; the other types use
                // plain ToString. For example, a dictionary item with Code 1234 sends "1234" as
                // the event's code whatever the current culture is.
                if (obj is DictionaryObject)
                    return AppContext.Events.RaiseEvent(new ObjectEventData(eventName, obj.ObjectName,
                                                                            ((DictionaryObject)obj).Code.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                if (obj is OrgStructObject)
                    return AppContext.Events.RaiseEvent(new ObjectEventData(eventName, obj.ObjectName,
                                                                            ((OrgStructObject)obj).Code.ToString()));
                // Constants have no code, so their event carries an empty string.
                if (obj is ConstantsObject)
                    return AppContext.Events.RaiseEvent(new ObjectEventData(eventName, obj.ObjectName, string.Empty));
                if (obj is DocumentObject)
                    return AppContext.Events.RaiseEvent(new ObjectEventData(eventName, obj.ObjectName,
                                                                            ((DocumentObject)obj).Code.ToString()));
                if (obj is DocumentHeaderObject)
                    return AppContext.Events.RaiseEvent(new ObjectEventData(eventName, obj.ObjectName,
                                                                            ((DocumentHeaderObject)obj).Code.ToString()));
            }
            // Reached when AppContext.Events is null or obj is none of the five types; nothing is
            // raised and a new default EventResult is returned.
            return new EventResult();
        }

        public abstract ConstantsObject GetConstants();

        public abstract DictionaryObject CreateDictionaryItem(String name);
        public abstract DictionaryObject GetDictionaryItem(String name, int code);

        public abstract DocumentObject CreateDocument(String name);
        public abstract DocumentObject GetDocument(Guid code);
        public abstract DocumentHeaderObject GetDocumentHeader(Guid code);
        public abstract EventResult ProcessDocumentTo(DocumentObject doc, DocumentStatus status, bool checkSequence);
        public abstract EventResult ProcessDocumentTo(DocumentObject doc, DocumentStatus status);

        public abstract string[] GetActualRegisterNames(Guid docCode);

        /// <summary>
        /// Возвращает первые документы каждой последовательности зарегистриорованые после данного
        /// </summary>
        /// <param name="docCode">код документа</param>
        /// <param name="regName">имя регистра</param>
        /// <returns></returns>
        public abstract Guid[] FindSequenceDocuments(Guid docCode, string regName);

        public abstract AttachmentObject CreateAttachment(String name);
        public abstract AttachmentObject GetAttachment(String name, Guid id);
        public abstract AttachmentObject[] GetAllAttachments(String name, int code);
        public abstract AttachmentObject[] GetAllAttachments(String name, Guid code);

        public abstract RegisterObject CreateRegisterActions(String name, DocumentObject doc);

        public abstract StorageObject CreateStorageItem(String name);
        public abstract IList<StorageObject> GetStorageItems(String name, object[] nameValuePairs);
        /// <summary>
        /// An object[] argument binds to the abstract overload, because object[] is more specific
        /// than object. Any other argument, such as an anonymous object, arrives here and is
        /// converted to name/value pairs first.
        /// </summary>
        public IList<StorageObject> GetStorageItems(string name, object searchParams)
        {
            return GetStorageItems(name, Utils.GetNameValueParamsArray(searchParams));
        }

        public abstract EventResult SaveChanges(BaseObject obj);
        public abstract void Delete(BaseObject obj);

        public abstract OrgStructObject CreateOrgStruct();
        public abstract OrgStructObject GetOrgStruct(Guid code);
        public abstract OrgStructObject GetCurrentOrgStruct();

        public abstract void Delete(string name, object[] nameValuePairs);
        /// <summary>
        /// Same pattern as GetStorageItems: an object[] goes straight to the abstract Delete, and
        /// anything else is flattened first.
        /// </summary>
        public void Delete(string name, object searchParams)
        {
            Delete(name, Utils.GetNameValueParamsArray(searchParams));
        }

        public abstract QueryResult ExecuteQuery(QueryCriteria criteria);
        /// <summary>
        /// The generic form lets a subclass return a specific IQueryResult type instead of the
        /// general QueryResult.
        /// </summary>
        public abstract T ExecuteQuery<T>(QueryCriteria criteria) where T : IQueryResult;


        public abstract ParametrizedObject GetParam(string paramName, Guid userCode, string target);
        public abstract void SetParam(string paramName, Guid userCode, string target, ParametrizedObject obj);

        public abstract IList<ParametrizedObject> GetConfigs(string ext);

        public abstract void SaveConfig(string code, string ext, ParametrizedObject obj);

        /// <summary>
        /// Unlike the overload above, these take no userCode argument.
        /// </summary>
        public abstract ParametrizedObject GetParam(string paramName, string target);
        public abstract void SetParam(string paramName, string target, ParametrizedObject obj);
    }
}

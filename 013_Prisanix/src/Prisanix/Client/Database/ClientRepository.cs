/*
 * Implements the repository on the client by sending each call through KClientContext.Execute,
 * turning the fast-binary bytes that come back into objects with Utils.FromFastBinary and
 * serializing outgoing objects with ToFastBinary. Dictionary rows, constants and document headers
 * pass through AppContext.Cache under CacheObjectKey keys, and a read that hits the cache wraps a
 * clone, so callers never change the cached row. Dictionary items are also kept as objects in
 * DictionaryObjectCache. After a save or a document is processed, Evict removes the matching key
 * so the next read goes back to the server. Storage, delete and register calls throw
 * NotSupportedException.
 */
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Remote.Abstractions;

namespace Prisanix.Client.Database;

/// <summary>
/// Client repository: objects are read and written through the server's facade. Dictionary rows,
/// the constants and document headers are cached under the keys that EventManager.UpdateCache
/// removes when the server reports a save.
/// </summary>
public class ClientRepository : Repository
{
    private readonly KClientContext _context;

    public ClientRepository(KClientContext context) : base(context)
    {
        _context = context;
    }

    /// <summary>
    /// This is the single read path for objects: the object type goes to the server's GetObject
    /// together with whichever of the int code, Guid code and object name apply, unused ones as
    /// null, and the answer is deserialized as T.
    /// </summary>
    private T Get<T>(ObjectType type, int? code, Guid? code2, string objectName) where T : class
    {
        return Utils.FromFastBinary<T>(_context.Execute(c => c.GetObject(type, code, code2, objectName)));
    }

    /// <summary>
    /// Loads every row of the dictionaries marked CacheAtStart into the cache, as the server does
    /// for itself at start.
    /// </summary>
    public void FillDictionaryCache()
    {
        // Only dictionaries flagged CacheAtStart are loaded, and each one costs one
        // LoadAllDictionaryData round trip.
        foreach (DictionaryMetadata dict in AppContext.Metadata.Dictionaries.Where(d => d.CacheAtStart))
        {
            var rows = Utils.FromFastBinary<IList<KDataRow>>(_context.Execute(c => c.LoadAllDictionaryData(dict.ObjectName)));
            // A null answer skips that dictionary, and the loop goes on with the rest.
            if (rows == null)
                continue;
            // Rows whose DeletedField converts to true are left out. Each kept row is keyed by its
            // code-field value with high priority, the same key GetDictionaryItem builds, so later
            // reads of these rows hit the cache.
            foreach (KDataRow row in rows.Where(r => !DataConverter.ToBoolean(r[dict.DeletedField])))
                AppContext.Cache.Add(new CacheObjectKey(dict, row[DictionaryMetadata.CodeFieldName], Priority.Hight), row, TimeSpan.Zero);
        }
    }

    public override ConstantsObject GetConstants()
    {
        // Constants have no code, so int.MinValue is the fixed code in their key; Evict builds the
        // same key.
        var key = new CacheObjectKey(AppContext.Metadata.Constants, int.MinValue, Priority.Hight);
        // The cached row is cloned before it is wrapped, so edits to the returned object do not
        // reach the cache.
        if (AppContext.Cache.Get(key) is KDataRow row)
            return new ConstantsObject(AppContext.Metadata.Constants.ObjectName, AppContext.Name, (KDataRow)row.Clone());

        var constants = Get<ConstantsObject>(ObjectType.Constants, null, null, null);
        // A null answer is returned as is, and nothing is cached.
        if (constants != null)
            AppContext.Cache.Add(key, constants.GetRawData().Clone(), TimeSpan.Zero);
        return constants;
    }

    public override DictionaryObject CreateDictionaryItem(string name)
    {
        return Get<DictionaryObject>(ObjectType.Dictionary, null, null, name);
    }

    public override DictionaryObject GetDictionaryItem(string name, int code)
    {
        // An unknown dictionary name throws before any lookup, whereas a missing item in a known
        // dictionary returns null.
        DictionaryMetadata dict = AppContext.Metadata.GetDictionary(name);
        if (dict == null)
            throw new PrisanixException($"Dictionary '{name}' not found.");

        var key = new CacheObjectKey(dict, code, Priority.Hight);
        // First level: a hit in DictionaryObjectCache returns at once, without touching
        // AppContext.Cache or the server.
        if (DictionaryObjectCache.TryGet(key, out DictionaryObject item))
            return item;

        // Second level: a cached row is cloned and wrapped in a new DictionaryObject.
        if (AppContext.Cache.Get(key) is KDataRow row)
        {
            item = new DictionaryObject(name, AppContext.Name, (KDataRow)row.Clone(), false);
        }
        else
        {
            // Third level: the server. A null answer returns null and stores nothing in either
            // cache.
            item = Get<DictionaryObject>(ObjectType.Dictionary, code, null, name);
            if (item == null)
                return null;
            AppContext.Cache.Add(key, item.GetRawData().Clone(), TimeSpan.Zero);
        }

        // Items from the row cache and from the server are both stored under the same key, so the
        // next call for this code stops at the first check.
        DictionaryObjectCache.Store(key, item);
        return item;
    }

    public override DocumentObject CreateDocument(string name)
    {
        return Get<DocumentObject>(ObjectType.Document, null, null, name);
    }

    public override DocumentObject GetDocument(Guid code)
    {
        return Get<DocumentObject>(ObjectType.Document, null, code, null);
    }

    public override DocumentHeaderObject GetDocumentHeader(Guid code)
    {
        // Headers use the CommonDocuments metadata and Normal priority, unlike dictionary rows and
        // constants; Evict removes this same key.
        var key = new CacheObjectKey(AppContext.Metadata.CommonDocuments, code, Priority.Normal);
        if (AppContext.Cache.Get(key) is KDataRow row)
            return new DocumentHeaderObject(AppContext.Metadata.CommonDocuments.ObjectName, AppContext.Name, (KDataRow)row.Clone());

        var header = Get<DocumentHeaderObject>(ObjectType.DocumentHeader, null, code, null);
        if (header != null)
            AppContext.Cache.Add(key, header.GetRawData().Clone(), TimeSpan.Zero);
        return header;
    }

    public override EventResult ProcessDocumentTo(DocumentObject doc, DocumentStatus status, bool checkSequence)
    {
        // The document is serialized before the call, so the server works on its state at this
        // moment.
        byte[] data = Utils.ToFastBinary(doc);
        var result = Utils.FromFastBinary<EventResult>(_context.Execute(c => c.ProcessDocumentTo(data, (int)status, checkSequence)));
        // The cached header is dropped only after the server answers; if Execute throws, the old
        // header stays cached.
        Evict(doc);
        return result;
    }

    public override EventResult ProcessDocumentTo(DocumentObject doc, DocumentStatus status)
    {
        // This overload always passes false for checkSequence.
        return ProcessDocumentTo(doc, status, false);
    }

    public override string[] GetActualRegisterNames(Guid docCode)
    {
        return _context.Execute(c => c.GetActualRegisterNames(docCode));
    }

    public override Guid[] FindSequenceDocuments(Guid docCode, string regName)
    {
        return _context.Execute(c => c.FindSequenceDocuments(docCode, regName));
    }

    public override AttachmentObject CreateAttachment(string name)
    {
        return Get<AttachmentObject>(ObjectType.Attachment, null, null, name);
    }

    public override AttachmentObject GetAttachment(string name, Guid id)
    {
        return Get<AttachmentObject>(ObjectType.Attachment, null, id, name);
    }

    /// <summary>
    /// An owner with an int code sends it in the int slot; the Guid overload below sends it in the
    /// Guid slot.
    /// </summary>
    public override AttachmentObject[] GetAllAttachments(string name, int code)
    {
        return Get<AttachmentObject[]>(ObjectType.Attachments, code, null, name);
    }

    public override AttachmentObject[] GetAllAttachments(string name, Guid code)
    {
        return Get<AttachmentObject[]>(ObjectType.Attachments, null, code, name);
    }

    /// <summary>
    /// Register actions are built by the server's document processing; the facade has no call for them.
    /// </summary>
    public override RegisterObject CreateRegisterActions(string name, DocumentObject doc)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Storages are read and written by the server's services; the facade has no call for them.
    /// </summary>
    public override StorageObject CreateStorageItem(string name)
    {
        throw new NotSupportedException();
    }

    public override IList<StorageObject> GetStorageItems(string name, object[] nameValuePairs)
    {
        throw new NotSupportedException();
    }

    public override void Delete(string name, object[] nameValuePairs)
    {
        throw new NotSupportedException();
    }

    public override void Delete(BaseObject obj)
    {
        throw new NotSupportedException();
    }

    public override EventResult SaveChanges(BaseObject obj)
    {
        // Null is rejected before anything is serialized or sent.
        if (obj == null)
            throw new ArgumentException("obj");

        byte[] data = Utils.ToFastBinary(obj);
        var result = Utils.FromFastBinary<EventResult>(_context.Execute(c => c.SaveObject(data)));
        // Eviction follows the server call, so a failed save leaves the cache untouched.
        Evict(obj);
        return result;
    }

    /// <summary>
    /// Drops this client's cached copy at once; the server's AfterSaveObject event does the same
    /// for the other clients.
    /// </summary>
    private void Evict(BaseObject obj)
    {
        // Each check is independent, and a type that matches none leaves the cache unchanged. The
        // keys are built exactly as the getters build them: dictionaries by code with High,
        // constants with int.MinValue, documents by Code under CommonDocuments with Normal.
        if (obj is DictionaryObject dict)
            AppContext.Cache.Remove(new CacheObjectKey(dict.MetaData, dict.Code, Priority.Hight));
        if (obj is ConstantsObject)
            AppContext.Cache.Remove(new CacheObjectKey(AppContext.Metadata.Constants, int.MinValue, Priority.Hight));
        if (obj is DocumentObject doc)
            AppContext.Cache.Remove(new CacheObjectKey(AppContext.Metadata.CommonDocuments, doc.Code, Priority.Normal));
    }

    public override OrgStructObject CreateOrgStruct()
    {
        // When the metadata has no OrgStructs, null is sent as the object name.
        return Get<OrgStructObject>(ObjectType.OrgStruct, null, null, AppContext.Metadata.OrgStructs?.ObjectName);
    }

    public override OrgStructObject GetOrgStruct(Guid code)
    {
        return Get<OrgStructObject>(ObjectType.OrgStruct, null, code, AppContext.Metadata.OrgStructs?.ObjectName);
    }

    public override OrgStructObject GetCurrentOrgStruct()
    {
        return Get<OrgStructObject>(ObjectType.CurrentOrgStruct, null, null, AppContext.Metadata.OrgStructs?.ObjectName);
    }

    public override QueryResult ExecuteQuery(QueryCriteria criteria)
    {
        byte[] data = Utils.ToFastBinary(criteria);
        return Utils.FromFastBinary<QueryResult>(_context.Execute(c => c.ExecuteQuery(data)));
    }

    /// <summary>
    /// The server answers every query with a QueryResult, so only that type (or one it derives
    /// from) can be asked for.
    /// </summary>
    public override T ExecuteQuery<T>(QueryCriteria criteria)
    {
        // For example, asking for QueryResult returns the result, while asking for an unrelated
        // type throws NotSupportedException naming that type. It also throws when the server
        // answers null, because null never matches the pattern.
        if (ExecuteQuery(criteria) is T result)
            return result;
        throw new NotSupportedException(typeof(T).FullName);
    }

    public override ParametrizedObject GetParam(string paramName, Guid userCode, string target)
    {
        return Utils.FromFastBinary<ParametrizedObject>(_context.Execute(c => c.GetParam(paramName, userCode, target)));
    }

    public override void SetParam(string paramName, Guid userCode, string target, ParametrizedObject obj)
    {
        byte[] data = Utils.ToFastBinary(obj);
        // Execute takes a function that returns a value, so the lambda returns true, and that
        // value is ignored.
        _context.Execute(c =>
        {
            c.SetParam(paramName, userCode, target, data);
            return true;
        });
    }

    public override IList<ParametrizedObject> GetConfigs(string ext)
    {
        return Utils.FromFastBinary<IList<ParametrizedObject>>(_context.Execute(c => c.GetConfigs(ext)));
    }

    public override void SaveConfig(string code, string ext, ParametrizedObject obj)
    {
        byte[] data = Utils.ToFastBinary(obj);
        _context.Execute(c =>
        {
            c.SaveConfig(code, ext, data);
            return true;
        });
    }

    public override ParametrizedObject GetParam(string paramName, string target)
    {
        // These overloads pass Guid.Empty as the user code, so they read and write the same
        // entries as the four-argument forms called with Guid.Empty.
        return GetParam(paramName, Guid.Empty, target);
    }

    public override void SetParam(string paramName, string target, ParametrizedObject obj)
    {
        SetParam(paramName, Guid.Empty, target, obj);
    }
}

/*
 * Maps object names to metadata, creates, loads, saves and deletes dictionary, constants, storage,
 * document, attachment and register objects through one accessor per kind, and raises a public and
 * an internal event around most of these operations. ProcessDocumentTo changes a document's status
 * inside a transaction held under a lock: it checks that the stored status is unchanged, lets
 * event handlers fill the registers, saves the document and its registers, and checks sequence
 * control before it commits. Two thread-local fields carry escalation state between nested
 * ProcessDocumentTo calls made from event handlers on the same thread. Filter configurations are
 * read and written directly in the FilterString table as parsed trees.
 */
namespace DatabaseRepositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Prisanix.Cache;
    using Prisanix.Core;
    using Prisanix.Database;
    using Prisanix.Events;
    using Prisanix.Log;
    using Prisanix.Metadata;
    using Prisanix.Objects;
    using Prisanix.Query;

    /// <summary>
    /// Repository for one server context: each public member either finds metadata by exact
    /// ObjectName and hands off to an accessor, or runs SQL directly through AppContext.Data.
    /// </summary>
    internal class DatabaseRepository : Prisanix.Database.Repository
    {
        /// <summary>
        /// Every accessor is built from the same context in the constructor and stores one object
        /// kind; SaveChanges picks among them by the runtime type of the object.
        /// </summary>
        private readonly DictionaryAccessor dictData;
        private readonly ConstantsAccessor constData;
        private readonly StorageAccessor storageData;
        private readonly DocumentAccessor docData;
        private readonly AttachmentAccessor attachmentData;
        private readonly RegisterAccessor regData;
        private readonly ParameterAccessor extensionData;
        private readonly QueryExecutor queryData;

        /// <summary>
        /// Per-thread flag that is set once any ProcessDocumentTo call on this thread passes
        /// allowExitFromRecursion; nested calls inherit it, and only the call that first set it
        /// clears it in its finally block.
        /// </summary>
        private readonly ThreadLocal<bool> partOfEscalationProcess = new ThreadLocal<bool>(() => false);
        /// <summary>
        /// Per-thread sequence-control result. While it is non-null, every ProcessDocumentTo call
        /// on this thread returns it at once, so processing started by nested event handlers stops
        /// after the first violation.
        /// </summary>
        private readonly ThreadLocal<SequenceControlEventResult> processDocRecursionResult = new ThreadLocal<SequenceControlEventResult>(() => null);
        /// <summary>
        /// Serializes document processing across threads on this instance; C# locks are re-entrant,
        /// so nested ProcessDocumentTo calls on the same thread do not deadlock.
        /// </summary>
        private readonly object processDocWriteLock = new object();

        public DatabaseRepository(Prisanix.Server.KServerContext context) : base(context)
        {
            // Created ahead of the other accessors because the cache preload just below already
            // uses it.
            this.dictData = new DictionaryAccessor(context);

            // Only contexts other than the configurator context preload caches, for every
            // dictionary flagged CacheAtStart.
            if (context.Name != Prisanix.Server.Database.ServerConfigurator.ConfiguratorContextName)
            {
                foreach (var dict in AppContext.Metadata.Dictionaries.Where(d => d.CacheAtStart))
                {
                    this.dictData.LoadCache(dict);
                }
            }
            
            this.constData = new ConstantsAccessor(context);
            this.storageData = new StorageAccessor(context);
            this.docData = new DocumentAccessor(context);
            this.attachmentData = new AttachmentAccessor(context);
            this.regData = new RegisterAccessor(context);
            this.extensionData = new ParameterAccessor(context);
            this.queryData = new QueryExecutor(context);
        }

        /// <summary>
        /// With no event system present, a new default EventResult is returned and nothing is
        /// raised.
        /// </summary>
        private EventResult RaiseInternalEvent(BaseObject obj, string eventName)
        {
            return AppContext.Events == null 
                ? new EventResult() 
                : AppContext.Events.RaiseEvent(new FullObjectEventData(eventName, obj));
        }

        /// <summary>
        /// The public event goes through the base RaiseEvent, then the internal event follows; both
        /// results are ignored, so no handler can stop creation, and the same object is returned so
        /// the call can wrap an accessor call.
        /// </summary>
        private T RaiseInternalEvent_Inserted<T>(T obj) where T : BaseObject
        {
            this.RaiseEvent(obj, KEventNames.InsertedObject);
            this.RaiseInternalEvent(obj, KEventNames.InternalInsertedObject);
            return obj;
        }

        /// <summary>
        /// Same pattern as the inserted wrapper, for loaded objects; event results are ignored.
        /// </summary>
        private T RaiseInternalEvent_Loaded<T>(T obj) where T : BaseObject
        {
            this.RaiseEvent(obj, KEventNames.LoadedObject);
            this.RaiseInternalEvent(obj, KEventNames.InternalLoadedObject);
            return obj;
        }

        public override ConstantsObject GetConstants()
        {
            return this.RaiseInternalEvent_Loaded(this.constData.GetById());
        }

        public override DictionaryObject CreateDictionaryItem(string name)
        {
            // Name comparison is exact, using string ==; if several dictionaries share a name, the
            // first one wins, and an unknown name throws before anything is created.
            var dictMeta = this.AppContext.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == name);
            if (dictMeta == null)
            {
                throw new PrisanixException("Справочник \"" + name + "\" не найден");
            }

            return this.RaiseInternalEvent_Inserted(this.dictData.PutNew(dictMeta));
        }

        public override DictionaryObject GetDictionaryItem(string name, int id)
        {
            var meta = this.AppContext.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
            {
                throw new PrisanixException("Справочник \"" + name + "\" не найден");
            }

            return this.RaiseInternalEvent_Loaded(this.dictData.GetById(meta, id));
        }

        public override StorageObject CreateStorageItem(string name)
        {
            var meta = this.AppContext.Metadata.Storages.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
            {
                throw new PrisanixException("Набор \"" + name + "\" не найден");
            }

            return this.RaiseInternalEvent_Inserted(this.storageData.GetNew(meta));
        }

        /// <summary>
        /// Loaded events are raised on each found item in list order, and the same list is
        /// returned; an empty result raises no events.
        /// </summary>
        public override IList<StorageObject> GetStorageItems(string name, object[] keys)
        {
            var meta = this.AppContext.Metadata.Storages.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
            {
                throw new PrisanixException("Набор \"" + name + "\" не найден");
            }

            var list = this.storageData.Find(meta, keys);
            foreach (var item in list)
            {
                this.RaiseInternalEvent_Loaded(item);
            }

            return list;
        }

        /// <summary>
        /// The new register object is bound to the given document through the register accessor,
        /// and inserted events are raised on it.
        /// </summary>
        public override RegisterObject CreateRegisterActions(string name, DocumentObject doc)
        {
            var meta = this.AppContext.Metadata.Registers.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
            {
                throw new PrisanixException("Регистр \"" + name + "\" не найден");
            }

            return this.RaiseInternalEvent_Inserted(this.regData.GetNew(meta, doc));
        }

        /// <summary>
        /// Order: public and then internal before-save events, either of which can cancel and
        /// return its own result with nothing written; then the change is logged, the matching
        /// accessor writes, dependent cache entries are dropped, and after-save events are raised
        /// with their results ignored.
        /// </summary>
        public override EventResult SaveChanges(BaseObject obj)
        {
            if (obj == null)
            {
                // A null object throws before any event is raised.
                throw new ArgumentException(BaseObject.NullObject);
            }

            var eResult = this.RaiseEvent(obj, KEventNames.OnBeforeLocalSave);
            if (eResult.Canceled)
            {
                return eResult;
            }

            // Вызвать событие, которое должно произойти до сохранения 
            eResult = RaiseInternalEvent(obj, KEventNames.OnBeforeLocalSaveInternal);
            if (eResult.Canceled)
            {
                return eResult;
            }

            // The service name comes from the current execution context, or is an empty string
            // when there is none.
            this.AppContext.Log.WriteChanges(this.AppContext.ExecutionContext != null ? this.AppContext.ExecutionContext.MetaData.ServiceName : string.Empty, obj);

            var result = new ObjectEventResult { Object = obj };

            // The type checks are separate ifs, not an else chain. An object of none of these six
            // kinds is still logged, cache-invalidated and given events, but no accessor writes
            // it.
            var dict = obj as DictionaryObject;
            if (dict != null)
            {
                this.dictData.Write(dict);
            }

            var cons = obj as ConstantsObject;
            if (cons != null)
            {
                this.constData.Write(cons);
            }

            var doc = obj as DocumentObject;
            if (doc != null)
            {
                this.docData.Write(doc);
            }

            var storage = obj as StorageObject;
            if (storage != null)
            {
                this.storageData.Write(storage);
            }

            var att = obj as AttachmentObject;
            if (att != null)
            {
                this.attachmentData.Write(att);
            }

            var reg = obj as RegisterObject;
            if (reg != null)
            {
                this.regData.Write(reg);
            }

            // Runs after the write, so cached results that depend on this object name are dropped
            // only once the new data is stored.
            this.AppContext.Cache.RemoveByDependence(obj.ObjectName);

            this.RaiseEvent(obj, KEventNames.AfterLocalSave);
            RaiseInternalEvent(obj, KEventNames.OnAfterLocalSaveInternal);

            return result;
        }

        public override DocumentObject CreateDocument(string name)
        {
            var docMeta = this.AppContext.Metadata.Documents.FirstOrDefault(d => d.ObjectName == name);
            if (docMeta == null)
            {
                throw new PrisanixException("Документ \"" + name + "\" не найден");
            }

            return this.RaiseInternalEvent_Inserted(this.docData.PutNew(docMeta));
        }

        /// <summary>
        /// Looks the document up by its Guid code alone, with no metadata lookup by name.
        /// </summary>
        public override DocumentObject GetDocument(Guid code)
        {
            return this.RaiseInternalEvent_Loaded(this.docData.GetByCode(code));
        }

        public override DocumentHeaderObject GetDocumentHeader(Guid code)
        {
            return this.RaiseInternalEvent_Loaded(this.docData.GetHeaderByCode(code));
        }

        public override QueryResult ExecuteQuery(QueryCriteria query)
        {
            // The executor's result is cast to the requested type; a result of another type throws
            // InvalidCastException.
            return (QueryResult)this.queryData.Execute(query, typeof(QueryResult));
        }

        public override T ExecuteQuery<T>(QueryCriteria query)
        {
            return (T)this.queryData.Execute(query, typeof(T));
        }

        /// <summary>
        /// Works only on storages: a name that is unknown or belongs to another kind does nothing,
        /// and no events are raised.
        /// </summary>
        public override void Delete(string name, object[] keys)
        {
            var stgMeta = this.AppContext.Metadata.Storages.FirstOrDefault(d => d.ObjectName == name);
            if (stgMeta != null)
            {
                this.storageData.Delete(stgMeta, keys);
            }
        }

        /// <summary>
        /// Before-delete events run first and their results are ignored. Only attachments that are
        /// not new and register objects are removed; other kinds get only the events.
        /// </summary>
        public override void Delete(BaseObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentException(BaseObject.NullObject);
            }

            this.RaiseEvent(obj, KEventNames.OnBeforeLocalDelete);
            RaiseInternalEvent(obj, KEventNames.OnBeforeLocalDeleteInternal);

            var att = obj as AttachmentObject;
            if (att != null && !att.IsNew)
            {
                ((Prisanix.Server.Log.ServerLog)AppContext.Log).WriteChanges(this.AppContext.ExecutionContext != null ? this.AppContext.ExecutionContext.MetaData.ServiceName : string.Empty, obj, null, Localize.ChangesLog_DeletedObject);
                this.attachmentData.Delete(att);
            }

            var reg = obj as RegisterObject;
            if (reg != null)
            {
                this.regData.Delete(reg);
            }

            this.RaiseEvent(obj, KEventNames.AfterLocalDelete);
            RaiseInternalEvent(obj, KEventNames.AfterLocalDelete);
        }

        /// <summary>
        /// Passes false, so this call never starts an escalation but still joins one that is
        /// already running on this thread.
        /// </summary>
        public override EventResult ProcessDocumentTo(DocumentObject documentObject, DocumentStatus status)
        {
            return this.ProcessDocumentTo(documentObject, status, false);
        }

        /// <summary>
        /// Returns a parenthesized Russian label for the three listed statuses; any other status
        /// gets the default "not processed" label.
        /// </summary>
        private string GetDocumentStatusString(DocumentStatus status)
        {
            var message = "(не обработан)";

            switch(status)
            {
                case DocumentStatus.Approved:
                    message = "(утвержден)";
                    break;
                case DocumentStatus.NotApproved:
                    message = "(не утвержден)";
                    break;
                case DocumentStatus.Drafted:
                    message = "(на оформлении)";
                    break;
            }

            return message;

        }
        /// <summary>
        /// Overall flow: reject closed configurations, short-circuit on a recorded violation, then
        /// under the lock raise BeforeProcessDoc, run the transactional work, and raise
        /// AfterProcessDoc. Exceptions inside the lock become a canceled result; only the
        /// closed-configuration exception escapes to the caller.
        /// </summary>
        public override EventResult ProcessDocumentTo(DocumentObject documentObject, DocumentStatus status, bool allowExitFromRecursion)
        {
            // Thrown outside the try block, so it reaches the caller as an exception instead of a
            // canceled result.
            if (((Prisanix.Server.KServerContext)this.AppContext).IsClosedConfiguration())
            {
                throw new PrisanixException("Выполнение действий запрещено. В текущей конфигурации закрыта выгрузка и/или загрузка транзакций.");
            }
                

            // True only for the call that starts escalation. For example, an outer call with
            // allowExitFromRecursion true and the flag false gets true and owns cleanup; a nested
            // call, which sees the flag already set, gets false.
            var isPartOfEscalationProcess = allowExitFromRecursion && !this.partOfEscalationProcess.Value;

            // A violation recorded by an earlier call on this thread is returned unchanged, with
            // nothing processed.
            if (processDocRecursionResult.Value != null)
            {
                return processDocRecursionResult.Value;
            }

            // Starts with a snapshot, so a failed run returns the document as it was before
            // processing; a successful run replaces it with the live object.
            ObjectEventResult result = new ObjectEventResult
                                           {
                                               Object = (BaseObject)documentObject.Clone()
                                           };

            lock (this.processDocWriteLock)
            {
                try
                {
                    // Combined with OR, so a nested call passing false never turns off an
                    // escalation that is already running.
                    this.partOfEscalationProcess.Value = this.partOfEscalationProcess.Value || allowExitFromRecursion;
                    var destStatusString = GetDocumentStatusString(status);

                    // Raised before the transaction opens, and its result is ignored.
                    AppContext.Events.RaiseEvent(new FullObjectEventData(KEventNames.BeforeProcessDoc, documentObject));

                    try
                    {

                        AppContext.Data.BeginTransaction();

                        // The header is read again inside the transaction. If its stored status
                        // differs from the in-memory one, another save changed the document after
                        // it was loaded, and the throw rolls everything back.
                        var docHeader = AppContext.Repository.GetDocumentHeader(documentObject.Code);
                        if (docHeader.Status != documentObject.Status)
                        {
                            throw new PrisanixException("Операция невыполнима. Состояние документа изменилось на " + GetDocumentStatusString(docHeader.Status) + ". Загрузите другую версию документа и выполните " 
                                + string.Format("\"{0}\"", GetDocumentStatusString(documentObject.Status)) + " (код документа: "  + docHeader.Code + ").");
                        }    


                        // Registers are emptied before the handlers run, so the process event
                        // builds register rows from nothing.
                        documentObject.ClearRegisters();

                        // Applies during escalation when an approved document moves to Drafted or
                        // NotApproved. Each sequence-controlled register that still holds rows for
                        // this document is checked, and the first register with later documents
                        // records the violation and aborts.
                        if (documentObject.Status == DocumentStatus.Approved && this.partOfEscalationProcess.Value)
                        {
                            if (status == DocumentStatus.Drafted || status == DocumentStatus.NotApproved)
                            {
                                var actualRegs = AppContext.Repository.GetActualRegisterNames(documentObject.Code);
                                var registersWithSeqControl = AppContext.Metadata.Registers
                                        .Where(r => actualRegs.Contains(r.ObjectName) && r.HaveSequenceControl);
                                
                                foreach (var register in registersWithSeqControl)
                                {
                                    var docGuids = this.FindSequenceDocuments(documentObject.Code, register.ObjectName);
                                    if (docGuids.Length > 0)
                                    {
                                        var message = "Последовательность проведения документов нарушается " + Environment.NewLine
                                            + string.Join(Environment.NewLine, docGuids.Select(code => this.GetDocumentHeader(code).ToString()).ToArray());

                                        processDocRecursionResult.Value = new SequenceControlEventResult { Object = (BaseObject)documentObject.Clone(), DocCodes = docGuids };
                                        result = processDocRecursionResult.Value;
                                        throw new PrisanixException(message);
                                    }
                                }


                            }

                           
                        }
                        

                        // Handlers may fill registers or call ProcessDocumentTo again, which can
                        // record a sequence violation on this thread.
                        var backRes = AppContext.Events.RaiseEvent(new ProcessDocumentEventData(documentObject, status));
                        
                        // Checked before backRes.Canceled, so a violation found in a nested call
                        // takes priority over the handlers' own cancel reason.
                        if (processDocRecursionResult.Value != null)
                        {
                            result = processDocRecursionResult.Value;
                            throw new PrisanixException(processDocRecursionResult.Value.CancelReason);
                        }

                        // On a cancel, the registers are cleared, a failure entry with the cancel
                        // reason is logged, and the throw rolls back the transaction.
                        if (backRes.Canceled)
                        {
                            documentObject.ClearRegisters();
                            AppContext.Log.WriteToLog(LogType.FAILURE, AppContext.Users.CurrentUser != null ? AppContext.Users.CurrentUser.Name : "", documentObject.Code + "", documentObject.MetaData.ObjectName, this.AppContext.ExecutionContext != null ? this.AppContext.ExecutionContext.MetaData.ServiceName : string.Empty, "Обработка до состояния \"" + destStatusString + "\"", new StringData(backRes.CancelReason));
                            throw new PrisanixException(backRes.CancelReason);
                        }

                        // The new status is set only after the handlers accept the change.
                        documentObject.Status = status;

                        this.SaveChanges(documentObject);
                        // Registers are saved sorted by register name, so writes happen in a fixed
                        // order however the handlers added them.
                        foreach (var item in documentObject.Registers.OrderBy(r => r.MetaData.ObjectName))
                        {
                            this.SaveChanges(item);
                        }
                        // When a document moves away from approval, every register that still
                        // holds rows for it gets a new register object bound to the document,
                        // which is passed to Delete and so to the register accessor.
                        if (status == DocumentStatus.Drafted || status == DocumentStatus.NotApproved)
                        {
                            foreach (var itemRegName in Prisanix.KApp.Context.Repository.GetActualRegisterNames(documentObject.Code))
                            {
                                var item = this.CreateRegisterActions(itemRegName, documentObject);
                                Delete(item);
                            }
                        }

                        // After an approval during escalation, the sequence-controlled registers
                        // filled by the handlers are checked for later documents; any found aborts
                        // the whole transaction.
                        if (this.partOfEscalationProcess.Value && status == DocumentStatus.Approved)
                        {
                            var registersWithSeqControl = documentObject.Registers.Where(r => r.MetaData.HaveSequenceControl);
                            foreach (var register in registersWithSeqControl) // проверяем наличие более поздних документов, использующих ресурсы, что нарушит хронологию
                            {
                                var docGuids = this.FindSequenceDocuments(documentObject.Code, register.ObjectName);
                                if (docGuids.Length > 0)
                                {
                                    var message = "Последовательность проведения документов нарушается " + Environment.NewLine
                                        + string.Join(Environment.NewLine, docGuids.Select(code => this.GetDocumentHeader(code).ToString()).ToArray());

                                    processDocRecursionResult.Value = new SequenceControlEventResult { Object = (BaseObject)documentObject.Clone(), DocCodes = docGuids };
                                    result = processDocRecursionResult.Value;
                                    throw new PrisanixException(message);
                                }
                            }

                        }

                        // Cleared once more so the returned document holds no register rows after
                        // commit.
                        documentObject.ClearRegisters();
                        
                        AppContext.Data.CommitTransaction();
                        
                        AppContext.Log.WriteToLog(LogType.SUCCESS, AppContext.Users.CurrentUser != null ? AppContext.Users.CurrentUser.Name : "", documentObject.Code + "", documentObject.MetaData.ObjectName, this.AppContext.ExecutionContext != null ? this.AppContext.ExecutionContext.MetaData.ServiceName : string.Empty, "Обработка до состояния \"" + destStatusString + "\"");
                        
                        result.Object = documentObject;

                        // Console messages from the process event handlers are copied into the
                        // returned result.
                        foreach (var consoleMessage in backRes.Console.GetMessages())
                        {
                            result.Console.AddMessage(consoleMessage);
                        }
                        
                    }
                    catch
                    {
                        // Any failure in the transactional part rolls back and rethrows to the
                        // outer catch, which turns it into a canceled result.
                        AppContext.Data.RollbackTransaction();
                        throw;
                    }


                    // Raised only after a successful commit; an exception here still makes the
                    // result canceled, even though the data is already committed.
                    AppContext.Events.RaiseEvent(new FullObjectEventData(KEventNames.AfterProcessDoc, documentObject));
                }
                catch (Exception ex)
                {
                    // On any failure, the cache is cleared through ClearAll with
                    // Priority.NotRemovable and the exception is logged; the result then carries
                    // the exception message as its cancel reason.
                    AppContext.Cache.ClearAll(Priority.NotRemovable);
                    AppContext.Log.WriteError(ex);
                    result.Cancel(ex.Message);

                }
                finally
                {
                    // Only the call that started the escalation resets both thread-local values,
                    // so nested calls leave the shared state in place for the outer call.
                    if (isPartOfEscalationProcess)
                    {
                        this.partOfEscalationProcess.Value = false;
                        processDocRecursionResult.Value = null;
                    }
                }
            }

            return result;
        }

        public override string[] GetActualRegisterNames(Guid code)
        {
            return this.regData.GetActual(code);
        }

        /// <summary>
        /// Returns codes of documents whose rows in this register match the given document's rows
        /// on every dimension, with a date equal to or later than them. Rows of the given document
        /// itself are excluded. An unknown register name gives an
        /// empty array.
        /// </summary>
        public override Guid[] FindSequenceDocuments(Guid doccode, string registerName)
        {
            var docCodes = new List<Guid>();

            var regMetadata = AppContext.Metadata.Registers.FirstOrDefault(m => m.ObjectName == registerName);
            if (regMetadata != null)
            {
                // Self-join of the register table: r is any row and c is a row of the given
                // document, joined on equality of every dimension field. For example, if document
                // A has Item=5 at 10:00, document B with Item=5 at 11:00 is returned, while one at
                // 09:00 is not.
                var sqlCommand = "SELECT r." + regMetadata.DocumentField + " FROM " + regMetadata.TableName + " r INNER JOIN " + regMetadata.TableName + " c ON ";
                sqlCommand += string.Join(" AND ", regMetadata.DimensionFields.Select(f => "r." + f.DbFieldName + " = c." + f.DbFieldName).ToArray());
                sqlCommand = sqlCommand + " WHERE c." + regMetadata.DocumentField + " = @p0 AND r." + regMetadata.DocumentField + " <> c." + regMetadata.DocumentField + " AND r." + regMetadata.DateTimeField + " >= c." + regMetadata.DateTimeField;

                // The document code is bound as @p0. With no DISTINCT, a document matching on
                // several rows appears once per matching row.
                IList<KDataRow> dt = AppContext.Data.ExecuteToList(sqlCommand, doccode);

                docCodes.AddRange(dt.Select(row => DataConverter.ToGuid(row[regMetadata.DocumentField])));
            }
            return docCodes.ToArray();
        }

        /// <summary>
        /// Searches all metadata by name and accepts only a dictionary or document whose
        /// AttachmentMetadata is set; anything else throws.
        /// </summary>
        private AttachmentMetadata GetMetadataByFileName(string name)
        {
            var obj = this.AppContext.Metadata.All.FirstOrDefault(d => d.ObjectName == name);

            AttachmentMetadata attObjMeta = null;

            DictionaryMetadata dict = obj as DictionaryMetadata;
            if (dict != null)
            {
                attObjMeta = dict.AttachmentMetadata;
            }

            DocumentMetadata doc = obj as DocumentMetadata;
            if (doc != null)
            {
                attObjMeta = doc.AttachmentMetadata;
            }

            if (attObjMeta == null)
            {
                throw new PrisanixException("Справочник или Документ для вложения \"" + name + "\" не найден");
            }

            return attObjMeta;
        }

        public override AttachmentObject CreateAttachment(string name)
        {
            // Unlike the other create and get methods, the attachment methods raise no inserted or
            // loaded events.
            return this.attachmentData.PutNew(this.GetMetadataByFileName(name));
        }

        public override AttachmentObject GetAttachment(string name, Guid code)
        {
            return this.attachmentData.GetByCode(this.GetMetadataByFileName(name), code);
        }

        public override AttachmentObject[] GetAllAttachments(string name, int id)
        {
            return this.attachmentData.GetAll(this.GetMetadataByFileName(name), id);
        }

        public override AttachmentObject[] GetAllAttachments(string name, Guid code)
        {
            return this.attachmentData.GetAll(this.GetMetadataByFileName(name), code);
        }

        public override ParametrizedObject GetParam(string namespaceStr, Guid userOrDeviceCode, string name)
        {
            return this.extensionData.GetParam(namespaceStr, userOrDeviceCode, name);
        }

        public override void SetParam(string namespaceStr, Guid userOrDeviceCode, string name, ParametrizedObject value)
        {
            this.extensionData.SetParam(namespaceStr, userOrDeviceCode, name, value);
        }

        /// <summary>
        /// Returns null when the -no_filters command-line argument is present or the query gives
        /// null. Otherwise each non-empty FilterStringValue is parsed, and rows that parse to null
        /// are skipped; the Name column is not read.
        /// </summary>
        public override IList<ParametrizedObject> GetConfigs(string namespaceStr)
        {
            if(Utils.HaveCommandLineArgument("-no_filters")) return null;
            //Функции, которое возвращают список распарсенных ParametrizedObject из базы
            IList<KDataRow> dict = AppContext.Data.ExecuteToList(@"SELECT ""FilterStringValue"" FROM ""FilterString"" WHERE ""Namespace"" = @p0", namespaceStr);
            if (dict == null) return null;
            //С помощью цикла помещаем в List распарсенные строки
            var res = new List<ParametrizedObject>();
            foreach (var row in dict)
            {
                var filterString = DataConverter.ToString(row["FilterStringValue"]);
                var po = string.IsNullOrEmpty(filterString) ? null : ParametrizedObject.ParseTree(filterString);
                if (po != null) res.Add(po);
            }
            return res;
        }

        public override void SaveConfig(string namespaceStr, string name, ParametrizedObject value)
        {
            // A non-null value is upserted inside a transaction: the update matches on namespace
            // only, and the insert, which is the only step that stores name, runs when no row was
            // updated. A null value deletes every row of the namespace without a transaction.
            if (value != null)
            {
                AppContext.Data.BeginTransaction();
                var valueString = ParametrizedObject.WriteTree(value);
                if (AppContext.Data.Execute("UPDATE \"FilterString\" SET \"FilterStringValue\" = @p0 WHERE \"Namespace\" = @p1", valueString, namespaceStr) == 0)
                {
                    AppContext.Data.Execute("INSERT INTO \"FilterString\" (\"Namespace\", \"Name\", \"FilterStringValue\") VALUES( @p0, @p1, @p2)", namespaceStr, name, valueString);
                }
                AppContext.Data.CommitTransaction();
            }
            else
            {
                AppContext.Data.Execute("DELETE FROM \"FilterString\" WHERE \"Namespace\" = @p0", namespaceStr);
            }

            
        }

        public override ParametrizedObject GetParam(string namespaceStr, string name)
        {
            // Passes Guid.Empty as the user or device code, so these overloads read and write the
            // entry under the empty code.
            return this.GetParam(namespaceStr, Guid.Empty, name);
        }

        public override void SetParam(string namespaceStr, string name, ParametrizedObject value)
        {
            this.SetParam(namespaceStr, Guid.Empty, name, value);
        }
    }
}

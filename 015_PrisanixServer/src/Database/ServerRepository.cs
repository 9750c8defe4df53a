/*
 * Acts as the server-side data access point: it finds object metadata by name, hands each
 * operation to the manager for that kind of object, and raises a plain event and a "Full" event
 * around creates, reads, saves and deletes. The most involved path is ProcessDocumentTo. It moves
 * one document to a new status inside a database transaction, rebuilds and saves that document's
 * register records, and keeps per-register sequence boundaries in step. Thread-local flags carry
 * the sequence-check state and any sequence failure into nested calls on the same thread, and the
 * outermost call clears them. Named configurations are read from and written to the aux_config
 * table.
 */
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Server.Licensing;
using Prisanix.Server.Log;
using Prisanix.Server.Objects;
using Prisanix.Server.Query;
using Prisanix.Services;
using static Prisanix.UI.Console;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;

namespace Prisanix.Server.Database
{
	class ServerRepository : Repository
	{
		readonly DictionaryManager _dictManager;
		readonly ConstantsManager _constManager;
		readonly DocumentManager _docManager;
		readonly StorageManager _storeManager;
		readonly RegisterManager _regManager;
		readonly AttachmentManager _attachmentManager;
		readonly OrgStructManager _orgStructManager;
		readonly QueryManager _queryManager;
		readonly ParamsManager _paramsManager;
		readonly SequenceBoundary _sequenceBoundary;
		/// <summary>
		/// Per-thread flag for whether sequence checking is active. Once a call turns it on, nested
		/// calls on the same thread inherit it until the top-level call resets it.
		/// </summary>
		readonly ThreadLocal<bool> _checkSequence = new(() => false);
		/// <summary>
		/// Per-thread record of a sequence failure. While it is set, nested ProcessDocumentTo calls
		/// on the same thread return it at once instead of processing.
		/// </summary>
		readonly ThreadLocal<SequenceControlEventResult> _sequenceResult = new(() => null);
		/// <summary>
		/// Serialises ProcessDocumentTo across threads for this repository. C# lock is reentrant,
		/// so a nested call on the same thread does not block.
		/// </summary>
		readonly object _processLocker = new();

		public ServerRepository(KServerContext context) : base(context)
		{
			_dictManager = new(context);
			// The configurator context skips cache warm-up. Other contexts fill the cache for each
			// dictionary marked CacheAtStart before the remaining managers are constructed.
			if (context.Name != ServerConfigurator.ConfiguratorContextName)
			{
				foreach (DictionaryMetadata dict in AppContext.Metadata.Dictionaries.Where(d => d.CacheAtStart))
					_dictManager.FillCache(dict);
			}
			_constManager = new(context);
			_docManager = new(context);
			_storeManager = new(context);
			_regManager = new(context);
			_attachmentManager = new(context);
			_orgStructManager = new(context);
			_queryManager = new(context);
			_paramsManager = new(context);
			_sequenceBoundary = new(context);
		}

		/// <summary>
		/// Returns the handlers' combined result, or a default EventResult when no event service is
		/// attached.
		/// </summary>
		EventResult FullRaiseEvent(BaseObject obj, string eventName)
		{
			return AppContext.Events != null ? AppContext.Events.RaiseEvent(new FullObjectEventData(eventName, obj)) : new();
		}

		/// <summary>
		/// Raises the plain create event first, then the Full one, and returns the same instance so
		/// callers can wrap a manager call directly.
		/// </summary>
		T RaiseCreate<T>(T obj) where T : BaseObject
		{
			RaiseEvent(obj, "CreateObject");
			FullRaiseEvent(obj, "FullCreateObject");
			return obj;
		}

		T RaiseGet<T>(T obj) where T : BaseObject
		{
			RaiseEvent(obj, "GetObject");
			FullRaiseEvent(obj, "FullGetObject");
			return obj;
		}

		public override ConstantsObject GetConstants()
		{
			return RaiseGet(_constManager.Get());
		}

		public override DictionaryObject CreateDictionaryItem(string name)
		{
			DictionaryMetadata dict = AppContext.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == name);
			if (dict == null)
				throw new PrisanixException($"Dictionary '{name}' not found.");
			return RaiseCreate(_dictManager.CreateItem(dict));
		}

		public override DictionaryObject GetDictionaryItem(string name, int code)
		{
			DictionaryMetadata dict = AppContext.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == name);
			if (dict == null)
				throw new PrisanixException($"Dictionary '{name}' not found.");
			return RaiseGet(_dictManager.GetItem(dict, code));
		}

		public override StorageObject CreateStorageItem(string name)
		{
			StorageMetadata stor = AppContext.Metadata.Storages.FirstOrDefault(d => d.ObjectName == name);
			if (stor == null)
				throw new PrisanixException($"Storage '{name}' not found.");
			return RaiseCreate(_storeManager.CreateItem(stor));
		}

		/// <summary>
		/// Raises the get events for each returned item in list order, then returns the manager's
		/// list unchanged.
		/// </summary>
		public override IList<StorageObject> GetStorageItems(string name, object[] nameValuePairs)
		{
			StorageMetadata stor = AppContext.Metadata.Storages.FirstOrDefault(d => d.ObjectName == name);
			if (stor == null)
				throw new PrisanixException($"Storage '{name}' not found.");
			IList<StorageObject> list = _storeManager.GetItems(stor, nameValuePairs);
			foreach (var doc in list)
				RaiseGet(doc);
			return list;
		}

		public override RegisterObject CreateRegisterActions(string name, DocumentObject doc)
		{
			// Throws for an unknown register name. The created register object is bound to the
			// given document.
			RegisterMetadata reg = AppContext.Metadata.Registers.FirstOrDefault(d => d.ObjectName == name);
			if (reg == null)
				throw new PrisanixException($"Register '{name}' not found.");
			return RaiseCreate(_regManager.CreateItem(reg, doc));
		}

		//update the records in the db according to isNew and isDeleted
		public override EventResult SaveChanges(BaseObject obj)
		{
			// A document save can be stopped by the license guard before any event runs. Either
			// before-save handler can cancel, and in that case nothing is logged or written.
			if (obj == null)
				throw new ArgumentException("obj");

			if (obj is DocumentObject)
			{
				EventResult canceled = new();
				if (DocumentLicenseGuard.TryCancel(AppContext, canceled))
					return canceled;
			}

			EventResult eventResult = RaiseEvent(obj, "BeforeSaveObject");
			if (eventResult.Canceled)
				return eventResult;
			eventResult = FullRaiseEvent(obj, "FullBeforeSaveObject");
			if (eventResult.Canceled)
				return eventResult;

			AppContext.Log.WriteChanges(AppContext.ExecutionContext?.MetaData.ServiceName ?? string.Empty, obj);

			ObjectEventResult result = new()
			{
				Object = obj
			};

			if (obj is DictionaryObject dict)
			{
				// LastUpdate is stamped only when the object reports changes and no
				// SkipLastUpdateScope is suppressing it. The same rule applies to documents and
				// attachments below.
				if (!SkipLastUpdateScope.SkipLastUpdate && dict.HaveChanges())
					dict.LastUpdate = AppContext.NowDateTime;
				_dictManager.SaveChanges(dict);
			}
			if (obj is ConstantsObject consts)
				_constManager.SaveChanges(consts);
			if (obj is DocumentObject doc)
			{
				if (!SkipLastUpdateScope.SkipLastUpdate && doc.HaveChanges())
					doc.LastUpdate = AppContext.NowDateTime;
				_docManager.SaveChanges(doc);
			}
			if (obj is StorageObject storage)
				_storeManager.SaveChanges(storage);
			if (obj is AttachmentObject attach)
			{
				if (!SkipLastUpdateScope.SkipLastUpdate && attach.HaveChanges())
					attach.LastUpdate = AppContext.NowDateTime;
				_attachmentManager.SaveChanges(attach);
			}
			if (obj is RegisterObject reg)
				_regManager.SaveChanges(reg);
			if (obj is OrgStructObject orgstruct)
				_orgStructManager.SaveChanges(orgstruct);

			// Drops cached entries that depend on this object name, so later reads see the saved
			// data.
			AppContext.Cache.RemoveByDependence(obj.ObjectName);

			RaiseEvent(obj, "AfterSaveObject");
			FullRaiseEvent(obj, "FullAfterSaveObject");

			// The result wraps the saved object. The results of the after-save events are not
			// included.
			return result;
		}

		public override DocumentObject CreateDocument(string name)
		{
			DocumentMetadata doc = AppContext.Metadata.Documents.FirstOrDefault(d => d.ObjectName == name);
			if (doc == null)
				throw new PrisanixException($"Document '{name}' not found.");

			return RaiseCreate(_docManager.CreateItem(doc));
		}

		public override DocumentObject GetDocument(Guid code)
		{
			return RaiseGet(_docManager.GetItem(code));
		}

		public override DocumentHeaderObject GetDocumentHeader(Guid code)
		{
			return RaiseGet(_docManager.GetHeaderItem(code));
		}

		public override QueryResult ExecuteQuery(QueryCriteria criteria)
		{
			return (QueryResult)_queryManager.ProcessQuery(criteria, typeof(QueryResult));
		}

		public override T ExecuteQuery<T>(QueryCriteria criteria)
		{
			return (T)_queryManager.ProcessQuery(criteria, typeof(T));
		}

		/// <summary>
		/// Unlike the other name-based methods, an unknown storage name is ignored here without an
		/// error.
		/// </summary>
		public override void Delete(string name, object[] nameValuePairs)
		{
			StorageMetadata stor = AppContext.Metadata.Storages.FirstOrDefault(d => d.ObjectName == name);
			if(stor != null)
				_storeManager.DeleteItems(stor, nameValuePairs);
		}

		public override void Delete(BaseObject obj)
		{
			if (obj == null)
				throw new ArgumentException("obj");

			// Deletion goes ahead whatever the before-delete handlers return.
			RaiseEvent(obj, "BeforeDeleteObject");
			FullRaiseEvent(obj, "FullBeforeDeleteObject");

			// Only attachments already stored are logged and deleted. A new, unsaved attachment
			// only triggers the events.
			if (obj is AttachmentObject attachObj && !attachObj.IsNew)
			{
				((Prisanix.Server.Log.ServerLog)AppContext.Log).WriteChanges(AppContext.ExecutionContext != null ? AppContext.ExecutionContext.MetaData.ServiceName : string.Empty, obj, null, "Удаление");
				_attachmentManager.DeleteItem(attachObj);
			}
			if (obj is RegisterObject regObj)
				_regManager.DeleteItems(regObj);

			RaiseEvent(obj, "AfterDeleteObject");
			FullRaiseEvent(obj, "FullAfterDeleteObject");
		}

		public override EventResult ProcessDocumentTo(DocumentObject doc, DocumentStatus status)
		{
			return ProcessDocumentTo(doc, status, false);
		}

		string GetStatusName(DocumentStatus status)
		{
			// Any status other than Deleted, Registered or Unregistered keeps the localized
			// Unknown label.
			string statusName = AppContext.Localization.GetLocalString("#Document/Status/Unknown");
			switch (status)
			{
				case DocumentStatus.Deleted:
					statusName = AppContext.Localization.GetLocalString("#Document/Status/Deleted");
					break;
				case DocumentStatus.Registered:
					statusName = AppContext.Localization.GetLocalString("#Document/Status/Registered");
					break;
				case DocumentStatus.Unregistered:
					statusName = AppContext.Localization.GetLocalString("#Document/Status/Unregistered");
					break;
			}
			return statusName;
		}

		public override EventResult ProcessDocumentTo(DocumentObject doc, DocumentStatus status, bool checkSequence)
		{
			ObjectEventResult result = new() { Object = doc };
			// When the license guard cancels, the returned result still holds the caller's own
			// document instance.
			if (DocumentLicenseGuard.TryCancel(AppContext, result))
				return result;
			// Marks the call that turned on sequence checking; only this call resets the
			// thread-local state in the final block. Example: an outer call with
			// checkSequence=true while the flag is false gives topLevel=true. A nested call then
			// sees the flag already true and gets topLevel=false, so it leaves the state alone.
			bool topLevel = checkSequence && !_checkSequence.Value;
			if (_sequenceResult.Value != null)
				return _sequenceResult.Value;//already in check sequence, returns current result
			// The result holds a clone taken before any change. If processing fails, the caller
			// gets this pre-change snapshot; only success replaces it with the live document.
			result = new() { Object = (BaseObject)doc.Clone() };
			lock (_processLocker)//There can only be one document at the time
			{
				try
				{
					// The flag only ever turns on inside the lock. A nested call passing false
					// cannot turn it off.
					_checkSequence.Value = _checkSequence.Value || checkSequence;
					string statusName = GetStatusName(status);
					AppContext.Events.RaiseEvent(new FullObjectEventData("BeforeProcessDocument", doc));
					EventResult eventResult = null;
					try
					{
						AppContext.Data.BeginTransaction();
						DocumentHeaderObject docHeader = AppContext.Repository.GetDocumentHeader(doc.Code);
						// Compares the stored header status with the in-memory status, to reject a
						// document whose status was changed elsewhere since it was loaded.
						if (docHeader.Status != doc.Status)
							throw new PrisanixCancelException(string.Format(AppContext.Localization.GetLocalString("#Document/DocStatusIsWrong"), GetStatusName(docHeader.Status), GetStatusName(doc.Status), docHeader.Code), string.Empty);
						// Existing register records on the document are cleared, so the
						// ProcessDocument handlers build them from scratch.
						doc.ClearRegisters();
						// Taking a registered document out of the registered state under sequence
						// checking is refused when any sequence-controlled register holding its
						// records has later documents.
						if (doc.Status == DocumentStatus.Registered && _checkSequence.Value && (status == DocumentStatus.Unregistered || status == DocumentStatus.Deleted))
						{
							//Look for all registers that have sequence control
							string[] regs = AppContext.Repository.GetActualRegisterNames(doc.Code);
							foreach (var reg in AppContext.Metadata.Registers.Where(r => regs.Contains(r.ObjectName) && r.HaveSequenceControl))
							{
								//Look for documents whose boundary for this register is later than that of this document.
								Guid[] docCodes = FindSequenceDocuments(doc.Code, reg.ObjectName);
								if (docCodes.Length > 0)
								{
									//Got the documents, they have their boundary later than the document's boundary, work with them should not be possible
									string msg = AppContext.Localization.GetLocalString("#Document/UnRegIsImpossible");
									string items = string.Join(Environment.NewLine, docCodes.Select(docCode => GetDocumentHeader(docCode).ToString()).ToArray());
									// Storing the failure per thread lets nested calls, and this
									// call after the event below, return or rethrow the same
									// failure.
									_sequenceResult.Value = new()
									{
										Object = (BaseObject)doc.Clone(),
										DocCodes = docCodes
									};
									result = _sequenceResult.Value;
									throw new PrisanixCancelException(msg, items);
								}
							}
						}
						eventResult = AppContext.Events.RaiseEvent(new ProcessDocumentEventData(doc, status));
						// A nested ProcessDocumentTo run inside the event handlers may have
						// recorded a sequence failure. It is rethrown here so the outer
						// transaction rolls back too.
						if (_sequenceResult.Value != null)
						{
							result = _sequenceResult.Value;
							throw new PrisanixCancelException(_sequenceResult.Value.CancelReason, _sequenceResult.Value.CancelReasonDetails);
						}
						if (eventResult.Canceled)
						{
							StringData add = new(eventResult.CancelReason + Environment.NewLine + eventResult.CancelReasonDetails);
							string canceledMsg = AppContext.Localization.GetLocalString("#Document/RegCancel") + statusName;
							doc.ClearRegisters();
							// The cancellation is written to the log before throwing. Once the
							// transaction rolls back, this log entry is the only trace of it.
							AppContext.Log.WriteToLog(LogType.Error, (AppContext.Users.CurrentUser != null) ? AppContext.Users.CurrentUser.Name : "", doc.Code.ToString(), doc.MetaData.ObjectName, (AppContext.ExecutionContext != null) ? AppContext.ExecutionContext.MetaData.ServiceName : string.Empty, canceledMsg, add);
							throw new PrisanixCancelException(eventResult.CancelReason, eventResult.CancelReasonDetails);
						}
						doc.Status = status;
						SaveChanges(doc);
						// Registers are saved in order of object name, so boundaries advance in a
						// fixed order whatever order the handlers added them in.
						foreach (RegisterObject reg in doc.Registers.OrderBy(r => r.MetaData.ObjectName))
						{
							SaveChanges(reg);
							if (reg.MetaData.HaveSequenceControl)
								_sequenceBoundary.Advance(reg.MetaData, doc.Code);
						}
						// For each register that still holds records for this document, a boundary
						// snapshot is taken before the records are deleted and is used afterwards
						// to rebuild the boundary. Without sequence checking, the boundary is
						// shifted back before the deletion.
						if (status == DocumentStatus.Unregistered || status == DocumentStatus.Deleted)
						{
							string[] regNames = KApp.Context.Repository.GetActualRegisterNames(doc.Code);
							for (int i = 0; i < regNames.Length; i++)
							{
								string regName = regNames[i];
								RegisterMetadata regMeta = AppContext.Metadata.Registers.FirstOrDefault(item => item.ObjectName == regName);
								IList<SequenceBoundary.DimensionKey> snapshot = null;
								if (regMeta != null && regMeta.HaveSequenceControl)
								{
									snapshot = _sequenceBoundary.Capture(regMeta, doc.Code);
									if (!_checkSequence.Value)
										_sequenceBoundary.ShiftBack(regMeta, snapshot);
								}
								RegisterObject reg = CreateRegisterActions(regName, doc);
								Delete(reg);
								if (snapshot != null)
									_sequenceBoundary.Rebuild(regMeta, snapshot);
							}
						}
						// Registering under sequence checking fails if any sequence-controlled
						// register now has later documents. Without checking, the boundaries
						// advanced during the save loop are shifted back.
						if (status == DocumentStatus.Registered)
						{
							if (_checkSequence.Value)
							{
								foreach (RegisterObject reg in doc.Registers.Where(r => r.MetaData.HaveSequenceControl))
								{
									Guid[] docCodes1 = FindSequenceDocuments(doc.Code, reg.ObjectName);
									if (docCodes1.Length > 0)
									{
										string msg = AppContext.Localization.GetLocalString("#Document/SequenceError");
										string items = string.Join(Environment.NewLine, docCodes1.Select(docCode => GetDocumentHeader(docCode).ToString()).ToArray());
										_sequenceResult.Value = new()
										{
											Object = (BaseObject)doc.Clone(),
											DocCodes = docCodes1
										};
										result = _sequenceResult.Value;
										throw new PrisanixCancelException(msg, items);
									}

								}
							}
							else
							{
								foreach (RegisterObject reg in doc.Registers.Where(r => r.MetaData.HaveSequenceControl))
									_sequenceBoundary.ShiftBack(reg.MetaData, doc.Code);
							}
						}
						// Register records are cleared before commit, so the returned document
						// does not carry them.
						doc.ClearRegisters();
						AppContext.Data.CommitTransaction();
						AppContext.Log.WriteToLog(LogType.Message, (AppContext.Users.CurrentUser != null) ? AppContext.Users.CurrentUser.Name : "", doc.Code.ToString(), doc.MetaData.ObjectName, (AppContext.ExecutionContext != null) ? AppContext.ExecutionContext.MetaData.ServiceName : string.Empty, AppContext.Localization.GetLocalString("#Document/DocWentToStatus") + statusName, null);
						result.Object = doc;
					}
					catch
					{
						// The inner handler rolls back, then rethrows to the outer handler, which
						// turns the exception into a cancelled result.
						AppContext.Data.RollbackTransaction();
						throw;
					}
					finally
					{
						// Console messages from the ProcessDocument handlers are copied into the
						// result even on failure. eventResult is null when the failure came before
						// the event, and then nothing is copied.
						foreach (ConsoleMessage message in eventResult?.Console.GetMessages() ?? [])
							result.Console.AddMessage(message);
					}
					// Raised only when the transaction committed, because any exception skips this
					// line.
					AppContext.Events.RaiseEvent(new FullObjectEventData("AfterProcessDocument", doc));
				}
				catch (Exception ex)
				{
					// After a failure, the whole normal-priority cache is cleared, because entries
					// may reflect changes that were rolled back.
					AppContext.Cache.ClearAll(Priority.Normal);
					AppContext.Log.WriteError(ex);
					// Exceptions are turned into a cancelled result rather than rethrown. The
					// caller sees the message, plus the details when the exception is a
					// PrisanixCancelException.
					result.Cancel(ex.Message, (ex as PrisanixCancelException)?.Details ?? string.Empty);
				}
				finally
				{
					if (topLevel)
					{
						_checkSequence.Value = false;
						_sequenceResult.Value = null;
					}
					
				}
			}
			return result;
		}

		public override string[] GetActualRegisterNames(Guid docCode)
		{
			return _regManager.GetActualRegisterNames(docCode);
		}

		public override Guid[] FindSequenceDocuments(Guid docCode, string regName)
		{
			RegisterMetadata reg = AppContext.Metadata.Registers.FirstOrDefault(m => m.ObjectName == regName);
			// An unknown register, or one without sequence control, yields an empty array rather
			// than an error.
			if (reg == null || !reg.HaveSequenceControl)
				return [];
			//Find all documents whose boundary for this register is later than this document's.
			return _sequenceBoundary.LaterDocuments(reg, docCode);
		}

		AttachmentMetadata FindAttachmentMetadata(string name)
		{
			// Only dictionary and document metadata can carry attachment metadata. Any other name,
			// or one without attachments, throws.
			BaseMetadata meta = AppContext.Metadata.All.FirstOrDefault(d => d.ObjectName == name);
			AttachmentMetadata atMeta = null;
			if (meta is DictionaryMetadata dictMeta)
				atMeta = dictMeta.AttachmentMetadata;
			if (meta is DocumentMetadata docMeta)
				atMeta = docMeta.AttachmentMetadata;
			if(atMeta == null)
				throw new PrisanixException($"Attachment '{name}' not found.");
			return atMeta;
		}

		/// <summary>
		/// Unlike the other create and get methods, the attachment methods raise no events.
		/// </summary>
		public override AttachmentObject CreateAttachment(string name)
		{
			return _attachmentManager.CreateItem(FindAttachmentMetadata(name));
		}

		public override AttachmentObject GetAttachment(string name, Guid id)
		{
			return _attachmentManager.GetItem(FindAttachmentMetadata(name), id);
		}

		public override AttachmentObject[] GetAllAttachments(string name, int code)
		{
			return _attachmentManager.GetAllItem(FindAttachmentMetadata(name), code);
		}

		public override AttachmentObject[] GetAllAttachments(string name, Guid code)
		{
			return _attachmentManager.GetAllItem(FindAttachmentMetadata(name), code);
		}

		public override OrgStructObject CreateOrgStruct()
		{
			return RaiseCreate(_orgStructManager.CreateItem());
		}

		public override OrgStructObject GetOrgStruct(Guid code)
		{
			return RaiseGet(_orgStructManager.GetItem(code));
		}

		public override OrgStructObject GetCurrentOrgStruct()
		{
			return RaiseGet(_orgStructManager.GetCurrent());
		}

		public override ParametrizedObject GetParam(string paramName, Guid userCode, string target)
		{
			return _paramsManager.GetParam(paramName, userCode, target);
		}

		public override void SetParam(string paramName, Guid userCode, string target, ParametrizedObject obj)
		{
			_paramsManager.SetParam(paramName, userCode, target, obj);
		}

		public override IList<ParametrizedObject> GetConfigs(string ext)
		{
			// With the noconfig command-line argument, or when the query gives no rows object, the
			// result is null rather than an empty list.
			if (Utils.HaveCommandLineArgument("noconfig"))
				return null;
			IList<KDataRow> data = AppContext.Data.ExecuteToList("SELECT Data FROM aux_config WHERE Ext = @Ext", [ext]);
			if (data == null)
				return null;
			List<ParametrizedObject> result = new();
			foreach (KDataRow row in data)
			{
				string config = DataConverter.ToString(row["Data"]);
				// Rows with empty data, or that parse to null, are skipped, so the list can be
				// shorter than the row count.
				ParametrizedObject obj = !string.IsNullOrEmpty(config) ? ParametrizedObject.ParseTree(config) : null;
				if (obj != null)
					result.Add(obj);
			}
			return result;
		}

		public override void SaveConfig(string code, string ext, ParametrizedObject obj)
		{
			if (obj != null)
			{
				AppContext.Data.BeginTransaction();
				try
				{
					string config = ParametrizedObject.WriteTree(obj);
					// Works as an upsert. When the UPDATE changes zero rows, the code is new and a
					// row is inserted instead, with both statements in one transaction.
					if (AppContext.Data.Execute("UPDATE aux_config SET Data = @Data WHERE Code = @Code", [config, code]) == 0)
						AppContext.Data.Execute("INSERT INTO aux_config (Code, Ext, Data) VALUES (@Code, @Ext, @Data)", [code, ext, config]);
					AppContext.Data.CommitTransaction();
				}
				catch
				{
					AppContext.Data.RollbackTransaction();
					throw;
				}
			}
			else
				AppContext.Data.Execute("DELETE FROM aux_config WHERE Code = @Code", [code]);
			// The ext value decides which notifications follow. autoreports and exchange only
			// raise a config change. role and int also reload users and raise AfterSaveObject for
			// the users metadata. Any other ext raises nothing.
			if (ext == "autoreports" || ext == "exchange")
			{
				AppContext.Events.RaiseEvent(new ConfigChangeEventData(code, ext));
				return;
			}
			if (ext != "role" && ext != "int")
				return;
			AppContext.Users.RefreshUsers();
			AppContext.Events.RaiseEvent(new ObjectEventData("AfterSaveObject", AppContext.Metadata.Users.ObjectName, null));
			AppContext.Events.RaiseEvent(new ConfigChangeEventData(code, ext));
		}

		public override ParametrizedObject GetParam(string paramName, string target)
		{
			// Passes Guid.Empty as the user code to the user-specific overload.
			return GetParam(paramName, Guid.Empty, target);
		}

		public override void SetParam(string paramName, string target, ParametrizedObject obj)
		{
			SetParam(paramName, Guid.Empty, target, obj);
		}
	}
}

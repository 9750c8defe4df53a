/*
 * Implements the server repository on top of one database helper per object kind. Each create,
 * read, save, delete and query call is routed by metadata name or runtime type to the matching
 * helper, with events raised around it. Name lookups resolve metadata from AppContext first and
 * throw a PrisanixException when nothing matches. SaveChanges and Delete wrap the write in before
 * and after events, and a before-save cancel returns early without writing. ProcessDocumentTo
 * moves a document to a new status inside one transaction under a shared lock, saving the document
 * and its register actions and, when asked, refusing changes that would break the posting order of
 * sequence-controlled registers. Configuration parameters and service configs are read and written
 * through the configs helper or SQL on SystemConfigs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix;
using Prisanix.Objects;
using Prisanix.Metadata;
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.Database;
using Prisanix.Log;
using Prisanix.Cache;
using Prisanix.Events;
using Prisanix.UI.Console;

namespace Prisanix.Server
{
	/// <summary>
	/// Every override reads metadata, data access, events, log and cache from AppContext, so the
	/// context must be fully set up before these methods run.
	/// </summary>
	class Repository : Prisanix.Database.Repository
	{
        /// <summary>
        /// There is one helper per object kind, each built once in the constructor from the same
        /// context and never replaced. SaveChanges and Delete choose among them by runtime type.
        /// </summary>
        private readonly Database.ConstantsDb conDb;
		private readonly Database.DictionaryDb dictDb;
		private readonly Database.DocumentDb docDB;
        private readonly Database.StorageDb storDb;
        private readonly Database.RegisterDb regDb;
        private readonly Database.AttachmentDb attDb;
        private readonly Database.ConfigsDb configsDb;
        private readonly Database.QueryDb queryDb;
		/// <summary>
		/// Per-thread flag that is on while a sequence-controlled status change runs on this
		/// thread, so nested ProcessDocumentTo calls made from event handlers also run the ordering
		/// checks.
		/// </summary>
		private readonly System.Threading.ThreadLocal<bool> isProcessDoc;
		/// <summary>
		/// Per-thread result left by a status change that sequence control stopped. While it is
		/// non-null, every further ProcessDocumentTo call on that thread returns it at once, and
		/// only the outermost controlled call clears it.
		/// </summary>
		private readonly System.Threading.ThreadLocal<SequenceControlEventResult> sequenceControlResult;
		/// <summary>
		/// Serializes all status changes across threads for this instance. Monitor locks are
		/// reentrant, so a nested call on the same thread does not block.
		/// </summary>
		private readonly object processDocLock;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public Repository(KServerContext context) : base(context)
		{
			// The factories make each thread see false and null until it assigns its own value.
			isProcessDoc = new System.Threading.ThreadLocal<bool>(() => false);
			sequenceControlResult = new System.Threading.ThreadLocal<SequenceControlEventResult>(() => null);
			processDocLock = new object();

			conDb = new Database.ConstantsDb(context);

			dictDb = new Database.DictionaryDb(context);
			// Dictionaries marked CacheAtStart are read in full at construction, except under the
			// configurator context, which skips this preload.
			if (context.Name != Server.Database.ServerConfigurator.ConfiguratorContextName)
				foreach (DictionaryMetadata m in AppContext.Metadata.Dictionaries.Where(d => d.CacheAtStart))
					dictDb.ReadAll(m);

			docDB = new Database.DocumentDb(context);
			storDb = new Database.StorageDb(context);
			regDb = new Database.RegisterDb(context);
			attDb = new Database.AttachmentDb(context);
			configsDb = new Database.ConfigsDb(context);
			queryDb = new Database.QueryDb(context);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private EventResult RaiseNewInstanceEvent(BaseObject obj, string eventName)
        {
            // Without an event manager no handler runs, and a new default EventResult is returned
            // instead.
            if (AppContext.Events != null)
                return AppContext.Events.RaiseEvent(new FullObjectEventData(eventName, obj));

            return new EventResult();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private T NewInstanceEvents<T>(T obj) where T : BaseObject
		{
			// Raises the inherited event and then the full-object event under the same name. Both
			// return values are ignored, so handlers here cannot cancel creation.
			RaiseEvent(obj, ServerEventNames.NewInstance);
			RaiseNewInstanceEvent(obj, ServerEventNames.NewInstance);

			return obj;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private T CallBackEvents<T>(T obj) where T : BaseObject
        {
            // Same pattern as NewInstanceEvents, but used for objects read from the database
            // rather than newly created.
            RaiseEvent(obj, ServerEventNames.CallBack);
            RaiseNewInstanceEvent(obj, ServerEventNames.CallBack);

            return obj;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override ConstantsObject GetConstants()
		{
			return CallBackEvents(conDb.ReadDefaultInstance());
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override DictionaryObject CreateDictionaryItem(string name)
		{
            // Matches on exact ObjectName and the first match wins. No match throws before the
            // helper is called; the other lookups by name below follow this rule.
            DictionaryMetadata meta = AppContext.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
                throw new PrisanixException("Объект типа \"" + name + "\" в метаданных не найден.");

            return NewInstanceEvents(dictDb.CreateNew(meta));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override DictionaryObject GetDictionaryItem(string name, int code)
		{
            DictionaryMetadata meta = AppContext.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
                throw new PrisanixException("Объект типа \"" + name + "\" в метаданных не найден.");

            // The read item gets the callback events, while CreateDictionaryItem raises the
            // new-instance ones.
            return CallBackEvents(dictDb.Read(meta, code));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override StorageObject CreateStorageItem(string name)
		{
            StorageMetadata meta = AppContext.Metadata.Storages.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
                throw new PrisanixException("Объект типа \"" + name + "\" в метаданных не найден.");

            return NewInstanceEvents(storDb.CreateNew(meta));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override IList<StorageObject> GetStorageItems(string name, object[] keyValues)
		{
            StorageMetadata meta = AppContext.Metadata.Storages.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
                throw new PrisanixException("Объект типа \"" + name + "\" в метаданных не найден.");

            // Each returned object gets its callback events in list order. An empty list is
            // returned as is, with no events.
            var result = storDb.ReadList(meta, keyValues);
            foreach (StorageObject obj in result)
                CallBackEvents(obj);

            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override RegisterObject CreateRegisterActions(string name, DocumentObject doc)
		{
            RegisterMetadata meta = AppContext.Metadata.Registers.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
                throw new PrisanixException("Регистр типа \"" + name + "\" в метаданных не найден.");

            // The register actions are created against the given document, with the name looked up
            // in register metadata.
            return NewInstanceEvents(regDb.CreateNew(meta, doc));
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override EventResult SaveChanges(BaseObject obj)
		{
			// Null is rejected up front because the events, log and type dispatch below all use
			// the object.
			if (obj == null)
				throw new ArgumentException("Данные для сохранения не могут иметь \"null\" значение.");

            // Two before-save hooks run in turn. A cancel from either returns that EventResult at
            // once, so nothing is logged, written, evicted from cache or announced.
            EventResult eventResult = RaiseEvent(obj, ServerEventNames.BeforeSaveData);
            if (eventResult.Canceled)
				return eventResult;
			
			eventResult = RaiseNewInstanceEvent(obj, ServerEventNames.BeforeSaveData);
			if (eventResult.Canceled)
				return eventResult;

			// Changes are logged before the write, under the current service name, or an empty
			// string when there is no execution context.
			AppContext.Log.WriteChanges(AppContext.ExecutionContext?.MetaData.ServiceName ?? string.Empty, obj);
			// The caller gets a new result carrying the object, not the before-save event results.
			ObjectEventResult result = new ObjectEventResult();
			result.Object = obj;
			
			// Each kind is tested with its own if, so an object is written by every helper whose
			// type it matches. One that matches none still reaches the cache removal and
			// after-save events.
			if (obj is DictionaryObject dict) //Словарь
			{
				// LastUpdate is stamped only for objects that report changes and only when the
				// server option does not disable stamping. Constants, storage and register objects
				// get no stamp.
				if (!ServerOptions.LastUpdateDisable && dict.HaveChanges())
					dict.LastUpdate = AppContext.NowDateTime;

				dictDb.Write(dict);
			}

			if (obj is ConstantsObject constants) //Константа
			{
				conDb.Write(constants);				
			}

			if (obj is DocumentObject document) //Документ
			{
				if (!ServerOptions.LastUpdateDisable && document.HaveChanges())
					document.LastUpdate = AppContext.NowDateTime;

				docDB.Write(document);
			}

			if (obj is StorageObject storage) //Регистр накопления
			{
				storDb.Write(storage);
			}

			if (obj is AttachmentObject attachment) //Вложение
			{
				if (!ServerOptions.LastUpdateDisable && attachment.HaveChanges())
					attachment.LastUpdate = AppContext.NowDateTime;

				attDb.Write(attachment);
			}

			if (obj is RegisterObject register) //Действие регистра
			{
				regDb.Write(register);
			}

			// Cache entries that depend on this object name are dropped after the write.
			AppContext.Cache.RemoveByDependence(obj.ObjectName);

			// The inherited event is raised as InternalChange, while the full-object event uses
			// AfterSaveData.
			RaiseEvent(obj, ServerEventNames.InternalChange);
			RaiseNewInstanceEvent(obj, ServerEventNames.AfterSaveData);

			return result;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override DocumentObject CreateDocument(string name)
		{
            DocumentMetadata meta = AppContext.Metadata.Documents.FirstOrDefault(d => d.ObjectName == name);
            if (meta == null)
                throw new PrisanixException("Документ типа \"" + name + "\" в метаданных не найден.");

            return NewInstanceEvents(docDB.CreateNew(meta));
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override DocumentObject GetDocument(Guid code)
		{
            // Reads the whole document by its Guid. GetDocumentHeader reads only the header, which
            // ProcessDocumentTo uses to check the stored status.
            return CallBackEvents(docDB.Read(code));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override DocumentHeaderObject GetDocumentHeader(Guid code)
		{
            return CallBackEvents(docDB.ReadHeader(code));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override QueryResult ExecuteQuery(QueryCriteria criteria)
		{
			// The untyped form asks the query helper for a QueryResult.
			return queryDb.Execute(criteria, typeof(QueryResult));
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override T ExecuteQuery<T>(QueryCriteria criteria)
		{
			// The helper builds a result of the requested type. If the result is of another type,
			// the cast throws InvalidCastException.
			object r = queryDb.Execute(criteria, typeof(T));

			return (T)r;
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Delete(string metaName, object[] keyValues)
        {
            // Only storage metadata is searched, so an unknown name deletes nothing and raises no
            // error.
            StorageMetadata storMeta = AppContext.Metadata.Storages.FirstOrDefault(s => s.ObjectName == metaName);
            if (storMeta != null)
                storDb.Delete(storMeta, keyValues);
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override void Delete(BaseObject obj)
		{
			if (obj == null)
				throw new ArgumentException("Данные для удаления не могут иметь \"null\" значение.");

			// Before-delete results are not checked, so these hooks cannot stop the delete.
			RaiseEvent(obj, ServerEventNames.BeforeDeleteData);
			RaiseNewInstanceEvent(obj, ServerEventNames.BeforeDeleteData);

			// An attachment that was never saved is neither logged nor deleted. The cast requires
			// AppContext.Log to be a ServerLog, otherwise it throws InvalidCastException.
			if (obj is AttachmentObject attach && !attach.IsNew)
			{
                ((Prisanix.Server.Log.ServerLog)AppContext.Log).WriteDelete(AppContext.ExecutionContext != null ? AppContext.ExecutionContext.MetaData.ServiceName : string.Empty, obj);
				attDb.Delete(attach);
            }

            // Register actions are deleted whatever their state. Any other kind of object only
            // triggers the events.
            if (obj is RegisterObject register)
            {
                regDb.Delete(register);
            }

            // DataDeleted events fire even when no branch above deleted anything.
            RaiseEvent(obj, ServerEventNames.DataDeleted);
            RaiseNewInstanceEvent(obj, ServerEventNames.DataDeleted);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override EventResult ProcessDocumentTo(DocumentObject document, DocumentStatus newStatus)
        {
			// This overload requests no sequence control.
			return ProcessDocumentTo(document, newStatus, false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string GetDocumentStatusAliase(DocumentStatus status)
		{
			// Starts with the alias for an empty status and replaces it for Accepted, Deleted and
			// Draft. Any other status keeps the empty-status alias.
			string str = AppContext.Localization.GetLocalString("ДокументСтатусПустоАлиас");

			if (status == DocumentStatus.Accepted)
				str = AppContext.Localization.GetLocalString("ДокументСтатусПроведенАлиас");
			else if (status == DocumentStatus.Deleted)
				str = AppContext.Localization.GetLocalString("ДокументСтатусУдаленАлиас");
			else if (status == DocumentStatus.Draft)
				str = AppContext.Localization.GetLocalString("ДокументСтатусЧерновикАлиас");

			return str;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override EventResult ProcessDocumentTo(DocumentObject document, DocumentStatus newStatus, bool withSequenceControl)
		{
      // Status changes are refused outright when MathDisableMode reports true, before any flag or
      // lock is touched.
      if (((KServerContext)AppContext).MathDisableMode())
				throw new PrisanixException("KMath лицензия работает в ограниченном режиме.");

      //Проверка последовательности проведения документов
      bool checkSequence = withSequenceControl && !isProcessDoc.Value;

			//Переопределенный алгоритм проведения
            if (sequenceControlResult.Value != null)
                return sequenceControlResult.Value;

            //Результат перепровендения
            ObjectEventResult result = new ObjectEventResult { Object = (BaseObject)document.Clone() };

            // checkSequence, set above, is true only for a call that asks for control while this
            // thread is not already processing, so only that call resets the thread-local state in
            // the final block. A stored sequence result returns before the lock. The result starts
            // from a clone, so a failed change reports the document as it was.
            lock (processDocLock)
			{
				try
				{
					// Once set, the flag stays on for nested calls even when they pass false, so
					// their registers are checked too.
					isProcessDoc.Value = isProcessDoc.Value || withSequenceControl;

					string docStatusName = GetDocumentStatusAliase(newStatus);
					// The before-status event result is not checked, so it cannot cancel, and it
					// runs outside the transaction.
					AppContext.Events.RaiseEvent(new FullObjectEventData(ServerEventNames.
                                                 BeforeChangeStatusDocument, document));

					EventResult er = null;

					try
					{
						// Everything from the header check to the commit runs in one transaction.
						// Any exception reaches the catch below, which rolls it back.
						AppContext.Data.BeginTransaction();
                        // The stored header is compared with the in-memory status. If another
                        // change moved the document meanwhile, the call cancels with both status
                        // aliases and the document code.
                        DocumentHeaderObject docHeader = AppContext.Repository.GetDocumentHeader(document.Code);
                        if (docHeader.Status != document.Status)
                            throw new PrisanixCancelException(String.Format(AppContext.Localization.GetLocalString("ДокументСтатусПервоначальныйНеСтаномТекущим"),
                                GetDocumentStatusAliase(docHeader.Status), GetDocumentStatusAliase(document.Status), docHeader.Code), string.Empty);
                        // Registers are cleared so that handlers of the process event fill them
                        // afresh for the new status.
                        document.ClearRegisters();
						//Последовательное проведение документов
                        if (document.Status == DocumentStatus.Accepted && isProcessDoc.Value)
						{
							// When an accepted document goes back to Draft or Deleted, each of its
							// registers with sequence control is checked for later postings by
							// other documents. Any hit stores a SequenceControlEventResult with
							// their codes and cancels.
							if (newStatus == DocumentStatus.Deleted || newStatus == DocumentStatus.Draft)
							{
								string[] regs = AppContext.Repository.GetActualRegisterNames(document.Code);
								foreach (RegisterMetadata reg in AppContext.Metadata.Registers.Where(
																 r => regs.Contains(r.ObjectName) &&
                                                                 r.HaveSequenceControl))
								{
									//Поиск уже существующего проведения после текущей даты, для всех регистров с ДС
									Guid[] baseDocs = FindSequenceDocuments(document.Code, reg.ObjectName);
									if (baseDocs.Length > 0)
									{										
                                        string reason = AppContext.Localization.GetLocalString(
                                                        "ДокументСостояниеНеПредусмотрено");
                                        // Each found document is listed by its header text, one
                                        // per line, in the cancel details.
                                        string details = string.Join(Environment.NewLine, baseDocs.Select(e => GetDocumentHeader(e).ToString()).ToArray());
										sequenceControlResult.Value = new SequenceControlEventResult() 
                                        { 
                                             Object = (BaseObject)document.Clone() ,
                                             DocCodes = baseDocs
                                        };
                                        result = sequenceControlResult.Value;
										throw new PrisanixCancelException(reason, details);
									}
								}
							}
						}
						//Поиск процедуры проведения документов
						er = AppContext.Events.RaiseEvent(new ProcessDocumentEventData(document, newStatus));
						// A nested call made during the handlers may have stored a sequence
						// result. Its reason and details then become this call's cancel, and that
						// result is returned.
						if (sequenceControlResult.Value != null)
						{
							//Переопределенный алгоритм проведения
							result = sequenceControlResult.Value;

							//Отмена 
							throw new PrisanixCancelException(
                                sequenceControlResult.Value.CancelReason,
                                sequenceControlResult.Value.CancelReasonDetails);
						}
						// A handler cancel logs a Denial entry with both cancel texts and the
						// status alias, then throws so the transaction rolls back.
						if (er.Canceled)
						{
							//Операция отменена обработчиком
							StringData details = new StringData(er.CancelReason + Environment.NewLine + er.CancelReasonDetails);
							string msg = AppContext.Localization.GetLocalString("ДокументОперацияОтменена");

							//Очистка регистров
							msg += docStatusName;
							document.ClearRegisters();

							AppContext.Log.WriteToLog(LogType.Denial, (AppContext.Users.CurrentUser != null) ? AppContext.Users.CurrentUser.Name : "",
                                                      document.Code.ToString(), document.MetaData.ObjectName,
                                                      AppContext.ExecutionContext != null ? AppContext.ExecutionContext.MetaData.ServiceName : string.Empty,
                                                      msg, details);

							throw new PrisanixCancelException(er.CancelReason, er.CancelReasonDetails);
						}
						else
						{
							// The status is set and the document is saved before its registers.
							// The return value of SaveChanges is not checked here.
							document.Status = newStatus;
							SaveChanges(document);

							//Записывать результат в регистры будем только после прочих действий
							//т.к. есть вероятность отмены записи, при недостатке средств и пр. причинам
							foreach (RegisterObject reg in document.Registers.OrderBy(r => r.MetaData.ObjectName))
							{
								// Register actions are saved in ObjectName order, so every change
								// writes registers in the same sequence.
								SaveChanges(reg);
							}

							//Очистка исторических данных
							if (newStatus == DocumentStatus.Draft || newStatus == DocumentStatus.Deleted)
							{
								// For Draft or Deleted, a new actions object is created for each
								// register name still linked to the document and passed to Delete,
								// which removes it through the register helper.
								foreach (string reg in Prisanix.KApp.Context.Repository.GetActualRegisterNames(document.Code))
								{
									RegisterObject regObj = CreateRegisterActions(reg, document);
									Delete(regObj);
								}
							}

							//Провераяем порядок проведения для будущих записей регистров
							if (isProcessDoc.Value && newStatus == DocumentStatus.Accepted)
							{
								// After posting under sequence control, a later posting by another
								// document in any controlled register cancels the whole change.
								// The rows are already written at that point, so the rollback
								// undoes them.
								foreach (RegisterObject reg in document.Registers.Where(r => r.MetaData.HaveSequenceControl))
								{
									//Поиск уже существующего проведения после текущей даты, для всех регистров с ДС
									Guid[] baseDocs = FindSequenceDocuments(document.Code, reg.ObjectName);									
									if (baseDocs.Length > 0)
									{										
                                        string reason = AppContext.Localization.GetLocalString("ДокументСостояниеСохранено");                                        
                                        string details = string.Join(Environment.NewLine, baseDocs.Select(e => GetDocumentHeader(e).ToString()).ToArray());
										sequenceControlResult.Value = new SequenceControlEventResult() 
                                        { 
                                             Object = (BaseObject)document.Clone() ,
                                             DocCodes = baseDocs
                                        };
                                        result = sequenceControlResult.Value;
										throw new PrisanixCancelException(reason, details);
									}
								}
							}
							// Registers are cleared before commit, so the returned document holds
							// no pending actions.
							document.ClearRegisters();
							AppContext.Data.CommitTransaction();
							// The Acceptance log entry is written only after a successful commit.
							AppContext.Log.WriteToLog(LogType.Acceptance, (AppContext.Users.CurrentUser != null) ? AppContext.Users.CurrentUser.Name : "",
                                                      document.Code.ToString(), document.MetaData.ObjectName,
                                                      AppContext.ExecutionContext != null ? AppContext.ExecutionContext.MetaData.ServiceName : string.Empty,
                                                      AppContext.Localization.GetLocalString("ДокументСтатусУстановлен") + docStatusName);

							result.Object = document;
						}
					}
					catch
					{
						// Any failure, including the cancels thrown above, rolls back and rethrows
						// to the outer catch.
						AppContext.Data.RollbackTransaction();
						throw;
					}
					finally
					{
						// Console messages from the process event are copied into the result
						// whether the change succeeded or failed. er stays null if the failure
						// came before the event.
						if (er != null)
							foreach (ConsoleMessage msg in er.Console.GetMessages())
								result.Console.AddMessage(msg);
					}

					// Raised only when the transaction block finished without an exception.
					AppContext.Events.RaiseEvent(new FullObjectEventData(ServerEventNames.AfterChangeStatusDocument, document));
            }
            catch(Exception ex)
            {
                // On any failure the cache is cleared at Default priority, the error is logged and
                // the result is marked canceled.
                AppContext.Cache.ClearAll(Priority.Default);
                AppContext.Log.WriteError(ex);
                // Only a PrisanixCancelException carries details. Any other exception is reported
                // with its message and an empty details string.
                result.Cancel(ex.Message, (ex as PrisanixCancelException)?.Details ?? string.Empty);
            }
				finally
				{
					// Only the call that set up sequence control resets the per-thread flag and
					// stored result. Nested calls leave them for the outer call to read.
					if (checkSequence)
					{
						 isProcessDoc.Value = false;
						 sequenceControlResult.Value = null;
					}
				}
			}
			// Returns the clone-based result, a stored sequence result, or, on success, a result
			// whose Object is the updated document.
			return result;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override string[] GetActualRegisterNames(Guid code)
		{
			// Returns the names of registers that hold actions for the document, as reported by
			// the register helper.
			return regDb.GetActualRegisters(code);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override Guid[] FindSequenceDocuments(Guid doccode, string regName)
		{
			//Поиск уже существующего проведения после текущей даты, для регистра накопления с ДС
			var docs = new List<Guid>();

			// An unknown register name returns an empty array without querying.
			RegisterMetadata regMetadata = AppContext.Metadata.Registers.FirstOrDefault(m => m.ObjectName == regName);
			if (regMetadata != null)
			{
				// Finds the latest time among other documents' rows whose dimension values equal
				// this document's and whose time is at least this document's latest time. It then
				// returns the document field of every row stamped with that time. For example, if
				// this document posted to a warehouse at 10:00 and another posted to the same
				// warehouse at 11:00, the other document's code comes back.
				string sql = "select " + regMetadata.DocumentField + String.Format(" from {0} where {0}.{1} = (select max({0}.{1}) from {0} where (", regMetadata.TableName,
                                                                                   regMetadata.DateTimeField) +
				             String.Join(" and ", regMetadata.DimensionFields.Select(f => $"{regMetadata.TableName}.{f.DbFieldName} =\r\n\t\t\t\t\t\t\t (Select {regMetadata.TableName}.{f.DbFieldName} from {regMetadata.TableName} where {regMetadata.DocumentField} = @0)").ToArray()) +
				             ") AND  ((" + regMetadata.DocumentField + " <> @0) AND (" + regMetadata.TableName + "." + regMetadata.DateTimeField + " >=(select max(" + regMetadata.TableName + "." + regMetadata.DateTimeField +
                             ") from " + regMetadata.TableName + " where " + regMetadata.DocumentField + " = @0))))";

				var result = AppContext.Data.ExecuteToList(sql, doccode);
                // Each row's document field is converted to a Guid, and duplicates are kept.
                docs.AddRange(result.Select(row => DataConverter.ToGuid(row[regMetadata.DocumentField])));
			}
			return docs.ToArray();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private AttachmentMetadata GetAttachmentMetadata(string name)
		{
			// Searches all metadata, but only dictionary and document metadata can supply
			// attachment metadata. Any other kind, or one without attachment settings, throws.
			BaseMetadata meta = AppContext.Metadata.All.FirstOrDefault(d => d.ObjectName == name);
			AttachmentMetadata attMeta = null;

			if (meta is DictionaryMetadata dict)
				attMeta = dict.AttachmentMetadata;

			if (meta is DocumentMetadata doc)
				attMeta = doc.AttachmentMetadata;

			if (attMeta == null)
				throw new PrisanixException("Вложение \"" + name + "\" в метаданных не найден.");

			return attMeta;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override AttachmentObject CreateAttachment(string metaName)
		{
			// Attachments are created and read without the new-instance or callback events used
			// for other kinds.
			return attDb.CreateNew(GetAttachmentMetadata(metaName));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override AttachmentObject GetAttachment(string metaName, Guid objectKey)
		{
			return attDb.Read(GetAttachmentMetadata(metaName), objectKey);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override AttachmentObject[] GetAllAttachments(string metaName, int owner)
		{
			// The int-owner and Guid-owner overloads resolve metadata the same way and differ only
			// in the owner key passed to the helper.
			return attDb.ReadAll(GetAttachmentMetadata(metaName), owner);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override AttachmentObject[] GetAllAttachments(string metaName, Guid owner)
		{
			return attDb.ReadAll(GetAttachmentMetadata(metaName), owner);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override ParametrizedObject GetParam(string metaName, Guid owner, string paramName)
		{
			// Parameters are keyed by metadata name, owner and parameter name. The overloads
			// without an owner use Guid.Empty.
			return configsDb.ReadParam(metaName, owner, paramName);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override void SetParam(string metaName, Guid owner, string paramName, ParametrizedObject val)
		{
			configsDb.WriteParam(metaName, owner, paramName, val);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override IList<ParametrizedObject> GetConfigs(string service)
		{
			// With the no-configuration command-line argument present, null is returned instead of
			// a list. A null data result also yields null.
			if (Utils.HaveCommandLineArgument(KApp.ConsoleParams.NoConfiguration))
				return null;

			IList<KDataRow> data = AppContext.Data.ExecuteToList("select * from SystemConfigs where Service = @0 order by Code", service);
			if (data == null)
                return null;

			var configList = new List<ParametrizedObject>();

			// Rows are read in Code order. Rows whose Configuration is empty, or whose tree parses
			// to null, are skipped.
			foreach (KDataRow row in data)
			{
				string treeStr = DataConverter.ToString(row["Configuration"]);
				ParametrizedObject config = !string.IsNullOrEmpty(treeStr) ? ParametrizedObject.ParseTree(treeStr) : null;

				if (config != null)
					configList.Add(config);
			}

			return configList;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override void SaveConfig(string service, string name, ParametrizedObject config)
		{
			// A non-null config is written in a transaction. A null config deletes every row for
			// the service, not just the named one, without a transaction.
			if (config != null)
			{
				AppContext.Data.BeginTransaction();
				try
				{
					string treeStr = ParametrizedObject.WriteTree(config);
					// Upsert keyed by service and name. If no row was updated, a row is inserted with the
					// name as its code.
					if (AppContext.Data.Execute("update SystemConfigs set Configuration = @0 where Service = @1 and Code = @2", treeStr, service, name) == 0)
						AppContext.Data.Execute("insert into SystemConfigs (Service, Code, Configuration) values(@0, @1, @2)", service, name, treeStr);

					AppContext.Data.CommitTransaction();
				}
				catch
				{
					AppContext.Data.RollbackTransaction();
					throw;
				}
			}
			else
				AppContext.Data.Execute("delete from SystemConfigs where Service = @0", service);

			// Notifications follow the write or delete. Option and LogConfig raise a config change
			// event. ACL and SessionConfig first reload users and announce an internal change to
			// the users object. Other names raise nothing.
			switch (name)
			{
				case "Option":
				case "LogConfig":
					AppContext.Events.RaiseEvent(new ConfigChangeEventData(service, name));
					break;
				case "ACL":
				case "SessionConfig":
					AppContext.Users.RefreshUsers();
					AppContext.Events.RaiseEvent(new ObjectEventData(ServerEventNames.InternalChange, AppContext.Metadata.Users.ObjectName, string.Empty));
					AppContext.Events.RaiseEvent(new ConfigChangeEventData(service, name));
					break;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override ParametrizedObject GetParam(string metaName, string paramName)
		{
			// Passes Guid.Empty as the owner, for parameters not tied to one.
			return GetParam(metaName, Guid.Empty, paramName);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override void SetParam(string metaName, string paramName, ParametrizedObject val)
		{
			SetParam(metaName, Guid.Empty, paramName, val);
		}
	}
}

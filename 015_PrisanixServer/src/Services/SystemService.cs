/*
 * Exposes server administration and data operations as service calls: audit and log settings,
 * event-log cleanup, database backup and restore, register rebuilds, dictionary listing, search,
 * deletion, recoding and moving, journal queries, numerators, script execution and mail sending.
 * Most methods work on the shared AppContext: the log (cast to ServerLog), the primary Data
 * accessor and the DataSecond accessor, plus Repository, Metadata and Cache. Methods that take a
 * MethodContext read inputs by the names declared in their Param attributes and write outputs with
 * SetValue; the other methods use ordinary arguments and return values. Most write paths run their
 * SQL in one transaction that is rolled back and rethrown on error, but ChangeDictionaryCode and
 * DoAutoBackup log the error instead of rethrowing. AutoClearEventLog, DoAutoBackup and
 * ShrinkDatabase reuse ClearBefore, DoBackup and ClearRestsFromZeros.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.IO;
using System.IO.Compression;
using System.Security;	
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using CellReport;

using Prisanix.Core;
using Prisanix.Services;
using Prisanix.Objects;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using Prisanix.Cache;
using Prisanix.Log;
using Prisanix.UI;
using Prisanix.Params;
using Prisanix.Database;
using Prisanix.Database.Metadata;
using Prisanix.Users;
using Prisanix.Server.Database;
using Prisanix.Server.Log;
using System.Text.Json;

[assembly: HaveParametrizedObject]

namespace Prisanix.Server.Services
{
	/// <summary>
	/// Registered as the "System" service; each public method below carries ServiceMethod, while
	/// AddFilter, ProcessChildren and the two SendMail overloads are private helpers.
	/// </summary>
	[Service("System")]
	public class SystemService : BaseService
	{

		[ServiceMethod]
		public int GetAuditMode()
		{
			// The LogAuditMode enum crosses the service boundary as a plain int; SetAuditMode
			// casts it back the same way.
			return (int)((ServerLog)AppContext.Log).Settings.AuditMode;
		}

		[ServiceMethod]
		public string[] GetAuditDocuments()
		{
			// Returns only the names of the configured LogDocument entries, in the order Documents
			// yields them.
			return ((ServerLog)AppContext.Log).Settings.Documents.Select(d => d.Name).ToArray();
		}

		/// <summary>
		/// Replaces the whole audit document list rather than merging: every existing LogDocument
		/// is removed, one new entry is added per given name (a name given twice is added twice),
		/// and only then is UpdateSettings called once.
		/// </summary>
		[ServiceMethod]
		public void SetAuditDocuments(string[] documents)
		{
			// Looping over a ToArray copy lets Remove change ChildObjects without disturbing the
			// loop that is still enumerating.
			foreach (LogDocument d in ((ServerLog)AppContext.Log).Settings.Documents.ToArray())
				((ServerLog)AppContext.Log).Settings.ChildObjects.Remove(d);
			// A null array throws here, after the old entries were already removed from the
			// in-memory settings and before UpdateSettings runs.
			foreach (string f in documents)
				((ServerLog)AppContext.Log).Settings.ChildObjects.Add(new LogDocument(f));
			((ServerLog)AppContext.Log).UpdateSettings();
		}

		[ServiceMethod]
		public void SetAuditMode(int mode)
		{
			((ServerLog)AppContext.Log).Settings.AuditMode = (LogAuditMode)mode;
			((ServerLog)AppContext.Log).UpdateSettings();
		}

		/// <summary>
		/// Same int round trip as the audit mode, here for LogMode; SetLogMode changes the setting
		/// and then calls UpdateSettings.
		/// </summary>
		[ServiceMethod]
		public int GetLogMode()
		{
			return (int)((ServerLog)AppContext.Log).Settings.LogMode;
		}

		[ServiceMethod]
		public void SetLogMode(int mode)
		{
			((ServerLog)AppContext.Log).Settings.LogMode = (LogMode)mode;
			((ServerLog)AppContext.Log).UpdateSettings();
		}

		[ServiceMethod]
		public DateTime GetEventLogMinDate()
		{
			// The earliest entry date reported by ServerLog, which a client can use as the lower
			// bound of a ClearEventLog period.
			return ((ServerLog)AppContext.Log).GetMinLogDate();
		}

		[ServiceMethod]
		public void ClearEventLog(DateTime startDate, DateTime endDate)
		{
			((ServerLog)AppContext.Log).ClearByPeriod(startDate, endDate);
			// After deleting, the clearing itself is written to the log, so the log is never left
			// without a record of the deletion; the localized format receives startDate and
			// endDate as its two arguments.
			string clearPeriod = String.Format(AppContext.Localization.GetLocalString("#EventLog/ClearPeriod"), startDate, endDate);
			AppContext.Log.Write(LogType.Message, Prisanix.Log.Log.SystemSource, AppContext.Localization.GetLocalString("#EventLog/Cleared"),
				new StringData(clearPeriod));
		}

		[ServiceMethod]
		public void AutoClearEventLog()
		{
			// The cutoff is three calendar months before the local current time; AddMonths clamps
			// to the month's last day when needed, so a call on the 31st may give the 30th or an
			// earlier day.
			DateTime startDate = DateTime.Now.AddMonths(-3);
			int count = ((ServerLog)AppContext.Log).ClearBefore(startDate);
			// A log message is written only when ClearBefore reports removed entries, so a run
			// that deletes nothing leaves no trace.
			if (count > 0)
			{
				// The reported period runs from DateTime.MinValue, because everything older than
				// the cutoff was removed.
				string clearPeriod = String.Format(AppContext.Localization.GetLocalString("#EventLog/ClearPeriod"), DateTime.MinValue, startDate);
				AppContext.Log.Write(LogType.Message, Prisanix.Log.Log.SystemSource, AppContext.Localization.GetLocalString("#EventLog/Cleared"),
					new StringData(clearPeriod));
			}
		}

		[ServiceMethod]
		public bool CanDoBackup()
		{
			// Lets a client ask before calling DoBackup; DoAutoBackup checks it first as well.
			return AppContext.Data.CanCreateBackup();
		}

		[ServiceMethod]
		public void DoBackup(string path)
		{
			// The two database names are compared to tell whether DataSecond points at a separate
			// database that also needs a backup.
			string name = GetDatabaseName(false);
			string name2 = GetDatabaseName(true);
			string tmpFolder = null;
			// The extension check lowercases first, so "X.ZIP" and "x.zip" both select the zipped
			// path.
			bool zipCompress = path.ToLower().EndsWith(".zip");
			bool logInSeparate = name != name2;
			List<string> filesToZip = new List<string>();
			// Without zip, the main backup goes straight to the given path and the second database
			// is not backed up at all.
			string bakPath = path, bakPath2 = path;
			if (zipCompress)
			{
				// A fresh GUID folder under CommonApplicationData\Prisanix\TmpBackups keeps
				// concurrent backups from colliding on file names.
				tmpFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					"Prisanix", "TmpBackups"), Guid.NewGuid().ToString());
				Directory.CreateDirectory(tmpFolder);
				// For a path ending "…\Backup_db.zip" this gives Backup_db.bak and
				// Backup_db_$Log.bak in the temp folder; RestoreBackup relies on the "_$Log"
				// marker to tell the two files apart.
				bakPath = Path.Combine(tmpFolder, Path.GetFileNameWithoutExtension(path)) + ".bak";
				bakPath2 = Path.Combine(tmpFolder, Path.GetFileNameWithoutExtension(path)) + "_$Log.bak";
			}
			filesToZip.Add(bakPath);
			AppContext.Data.CreateBackup(bakPath);
			if (logInSeparate && zipCompress)
			{
				AppContext.DataSecond.CreateBackup(bakPath2);
				filesToZip.Add(bakPath2);
			}
			if (zipCompress)
			{
				// The files are deleted before Directory.Delete because the non-recursive Delete
				// only removes an empty folder.
				Utils.ZipFiles(path, filesToZip.ToArray());
				foreach (string f in filesToZip)
					File.Delete(f);
				Directory.Delete(tmpFolder);
			}
		}

		[ServiceMethod]
		public void RestoreBackup(string path)
		{
			// A missing file stops the restore before any database or cache is touched.
			if (!File.Exists(path))
				throw new PrisanixException("File " + path + " not found");

			string name = GetDatabaseName(false);
			string name2 = GetDatabaseName(true);
			string zipUnpackFolder = null;
			string fileFrom = path;
			string fileFrom2 = null;
			bool zipCompress = path.ToLower().EndsWith(".zip");

			if (zipCompress)
			{
				zipUnpackFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
					"Prisanix", "TmpBackups"), Guid.NewGuid().ToString());
				Directory.CreateDirectory(zipUnpackFolder);
				Utils.UnZipFiles(path, zipUnpackFolder);
				// Searches the unpacked tree recursively; the first .bak without "_$Log" in its
				// path is the main backup and the first with it is the second database's backup.
				// If no matching file exists, the variable is null.
				fileFrom = Directory.GetFiles(zipUnpackFolder, "*.bak", SearchOption.AllDirectories).FirstOrDefault(f => !f.Contains("_$Log"));
				fileFrom2 = Directory.GetFiles(zipUnpackFolder, "*.bak", SearchOption.AllDirectories).FirstOrDefault(f => f.Contains("_$Log"));
			}

			AppContext.Data.RestoreBackup(fileFrom);
			// The second database is restored only when the archive held a "_$Log" file, so a
			// plain .bak restores the main database alone.
			if (fileFrom2 != null)
				AppContext.DataSecond.RestoreBackup(fileFrom2);

			// All three cache priorities are cleared so that no object cached from the pre-restore
			// data outlives the restore.
			AppContext.Cache.ClearAll(Priority.Hight);
			AppContext.Cache.ClearAll(Priority.Normal);
			AppContext.Cache.ClearAll(Priority.Low);

			// Written after the restore, so the entry lands in the restored log data.
			AppContext.Log.Write(LogType.Message, Prisanix.Log.Log.SystemSource, AppContext.Localization.GetLocalString("#DatabaseUpdate/RestoredFromBackup"), null);

			// Cleanup runs only after a successful restore; an exception above leaves the unpacked
			// folder in place.
			if (zipCompress)
			{
				foreach (string f in Directory.GetFiles(zipUnpackFolder, "*.*", SearchOption.AllDirectories))
					File.Delete(f);
				Directory.Delete(zipUnpackFolder);
			}
		}

		[ServiceMethod]
		public void ShrinkDatabase()
		{
			AppContext.Data.ShrinkDatabase();
			// Comparing connection strings keeps a single shared database from being shrunk twice
			// when both accessors point at it.
			if (AppContext.Data.ConnectionString != AppContext.DataSecond.ConnectionString)
				AppContext.DataSecond.ShrinkDatabase();
#pragma warning disable CS0252
			// On SQLite, shrinking also deletes rest-register rows whose resources are all
			// effectively zero.
			if (AppContext.Data is SQLiteDatabaseAccessor)
				ClearRestsFromZeros();
#pragma warning restore CS0252
		}

		[ServiceMethod]
		public void ClearRestsFromZeros()
		{
			// All registers are cleaned in one transaction; any failing DELETE rolls back every
			// register and the exception is rethrown.
			AppContext.Data.BeginTransaction();
			try
			{
				foreach (RegisterMetadata regMeta in AppContext.Metadata.Registers.Where(r => r.IsRest).ToList())
				{
					// A row is deleted only when every resource field (joined with AND) is below a
					// threshold one digit past the field's scale: "9".PadLeft(scale+1,'0') gives
					// scale zeros followed by 9. For a decimal with Scale 2 that is "009", so the
					// condition is abs(x) < 0.009. A non-decimal field uses scale 0, so the
					// condition is abs(x) < 0.9.
					string sql = "DELETE FROM " + regMeta.ViewTableName + " WHERE " + String.Join(" AND ",
						regMeta.ResourceFields.Select(f => "abs(" + f.DbFieldName + ") < 0." + "9".PadLeft((f is Prisanix.Metadata.Fields.DecimalField ? ((Prisanix.Metadata.Fields.DecimalField)f).Scale : 0) + 1, '0')).ToArray());
					AppContext.Data.Execute(sql);
				}
				AppContext.Data.CommitTransaction();
			}
			catch (Exception)
			{

				AppContext.Data.RollbackTransaction();
				throw;
			}
		}

		[ServiceMethod]
		public void RecaclRestRegisters()
		{
			// Every rest register is emptied and refilled inside one transaction, and the
			// transaction is rolled back and rethrown if any step fails.
			AppContext.Data.BeginTransaction();
			try
			{
				foreach (RegisterMetadata regMeta in AppContext.Metadata.Registers.Where(r => r.IsRest).ToList())
				{
					// SQLite has no TRUNCATE TABLE statement, so an unconditional DELETE empties
					// the table there instead.
					if (AppContext.Data.Name != "SQLite")
						AppContext.Data.Execute("TRUNCATE TABLE " + regMeta.ViewTableName);
					else
						AppContext.Data.Execute("DELETE FROM " + regMeta.ViewTableName);
					// The refill SQL is generated from the register's metadata wrapped as
					// RestRegisterMetadata, rebuilding the table contents from scratch.
					string sql = ServerConfigurator.GetFillRestRegisterSql(new RestRegisterMetadata(regMeta));
					AppContext.Data.Execute(sql);
				}
				AppContext.Data.CommitTransaction();
			}
			catch (Exception)
			{

				AppContext.Data.RollbackTransaction();
				throw;
			}
		}

		[ServiceMethod]
		public string GetDatabaseName(bool second)
		{
			// The name comes from whichever connection string is chosen; the SQLite test below
			// always looks at the primary accessor, even for the second name.
			string dbFile = ServerDatabaseAccessor.GetDataBaseName(second ? AppContext.DataSecond.ConnectionString
				: AppContext.Data.ConnectionString);
			// For SQLite the parsed value is a file path, reduced to the bare file name, e.g.
			// "C:\data\shop.db" becomes "shop".
			if (AppContext.Data is SQLiteDatabaseAccessor)
				dbFile = Path.GetFileNameWithoutExtension(dbFile);
			return dbFile;
		}

		[ServiceMethod]
		public void DoAutoBackup()
		{
			// Nothing happens unless the backend supports backups, the AutoBackupMetadata
			// parameter exists, and its folder already exists.
			if (CanDoBackup())
			{
				AutoBackupMetadata autoBkp = AppContext.Repository.GetParam("AutoBackupMetadata", Guid.Empty, String.Empty) as AutoBackupMetadata;
				if (autoBkp != null && Directory.Exists(autoBkp.Path))
				{
					try
					{
						string database = GetDatabaseName(false);
						const string dateFormat = "yyyy.MM.dd HH.mm";
						// Removes "..", backslashes and "//" from the name so it forms a single
						// file-name piece in the pattern Backup_<db>_yyyy.MM.dd HH.mm.
						database = database?.Replace("..", "").Replace("\\", "").Replace("//", "");
						// The timestamp is written with InvariantCulture; its format uses no
						// underscore, which lets the cleanup below take it as the part after the
						// last '_'.
						string fileName = "Backup_" + database + "_" + DateTime.Now.ToString(dateFormat, CultureInfo.InvariantCulture);
						string fullFileName = Path.Combine(autoBkp.Path, fileName);
						if (autoBkp.Compress)
							DoBackup(fullFileName + ".zip");
						else
							DoBackup(fullFileName + ".bak");
						// Retention runs only when CountForDelete is positive; otherwise every
						// backup is kept.
						if (autoBkp.CountForDelete > 0)
						{
							// Collects .bak, .bak.zip and .zip backups of this database. For
							// "Backup_db_<stamp>.bak.zip", GetFileNameWithoutExtension drops
							// ".zip", the part after the last '_' is "<stamp>.bak", and the
							// Replace calls leave "<stamp>". Files whose stamp does not parse are
							// ignored, and the list is sorted oldest first.
							var backupFiles = Directory.GetFiles(autoBkp.Path, "Backup_" + database + "_*.bak").Concat(Directory.GetFiles(autoBkp.Path, "Backup_" + database + "_*.bak.zip")).Concat(Directory.GetFiles(autoBkp.Path, "Backup_" + database + "_*.zip"))
								.Where(f => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f).Split('_').Last().Replace(".bak", "").Replace(".zip", ""), dateFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out _)).Select(f =>
							{
								string dt = Path.GetFileNameWithoutExtension(f).Split('_').Last().Replace(".bak", "").Replace(".zip", "");
								return new { FileName = f, DateTime = DateTime.ParseExact(dt, dateFormat, CultureInfo.CurrentCulture) };
							}).OrderBy(f => f.DateTime).ToList();

							// First caps today's backups: while today has more than NotMorePerDay,
							// the earliest one of today is deleted. With NotMorePerDay 2 and four
							// backups today, the two earliest go. A failed deletion leaves the
							// file in the list, so the loop retries it; ix stops the loop after 10
							// failures.
							int ix = 0;
							while (backupFiles.Count(f => f.DateTime.Date == DateTime.Today) > autoBkp.NotMorePerDay && ix < 10)
							{
								var f = backupFiles.Where(f => f.DateTime.Date == DateTime.Today).OrderBy(f => f.DateTime).First();
								try
								{
									File.Delete(f.FileName);
									backupFiles.Remove(f);
								}
								catch
								{
									ix++;
								}
							}

							// Then keeps the newest CountForDelete files overall; since the list
							// is oldest first, Take picks the oldest surplus. With 7 files and
							// CountForDelete 5, the two oldest are deleted. Failed deletions are
							// skipped silently.
							if (backupFiles.Count > autoBkp.CountForDelete)
								foreach (var f in backupFiles.Take(backupFiles.Count - autoBkp.CountForDelete))
								{
									try
									{
										File.Delete(f.FileName);
									}
									catch
									{ }
								}
						}
					}
					catch (Exception err)
					{
						// Any failure of the backup or the cleanup is logged rather than rethrown,
						// so an automatic run never fails its caller.
						WriteErrorToLog(err);
					}
				}
			}
		}
		/// <summary>
		/// Печать объекта.
		/// </summary>
		[ServiceMethod]
		public void PrintDocument([Required]string formName)
		{
			// A section missing from the form is reported as an exception with this exact message;
			// every try block below treats that message as "skip this section" and rethrows any
			// other error.
			string sectionError = "Section not found";
			// Without a current document there is nothing to print, and the method returns without
			// output.
			DocumentObject docObject = Context.DocObject;
			if (docObject != null)
			{
				ReportDocument report = null;
				try
				{
					// A form that cannot be created ends the print silently rather than failing
					// the call.
					report = CreateReport(formName);
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					// Sections are filled in a fixed order: Header, then for each table its
					// header, one row per item and its footer, then Footer. Each AddSection is
					// followed by SetSectionObject, which binds that section to its data object.
					report.AddSection("Header");
					report.SetSectionObject(docObject);
				}
				catch (Exception err)
				{
					if (err.Message != sectionError)
						throw;
				}
				foreach (DocumentTableMetadata table in docObject.MetaData.Tables)
				{
					try
					{
						// Table 0 uses the bare section names, while other tables append their
						// index, e.g. table 2 uses "TableHeader2", "TableRow2" and "TableFooter2".
						if (table.Index == 0)
							report.AddSection("TableHeader");
						else
							report.AddSection("TableHeader" + table.Index);
						report.SetSectionObject(docObject);
					}
					catch (Exception err)
					{
						if (err.Message != sectionError)
							throw;
					}
					// Each row section is bound to its own table item rather than to the document.
					foreach (DocumentTableItem tableItem in docObject.Tables[table.Index].CreateIterator().AsEnumerable())
					{
						try
						{
							if (table.Index == 0)
								report.AddSection("TableRow");
							else
								report.AddSection("TableRow" + table.Index);
							report.SetSectionObject(tableItem);
						}
						catch (Exception err)
						{
							// A missing row section ends that table's row loop at once, since
							// every remaining row would fail the same way; the table footer is
							// still attempted.
							if (err.Message == sectionError)
								break;
							throw;
						}
					}
					try
					{
						if (table.Index == 0)
							report.AddSection("TableFooter");
						else
							report.AddSection("TableFooter" + table.Index);
						report.SetSectionObject(docObject);
					}
					catch (Exception err)
					{
						if (err.Message != sectionError)
							throw;
					}
				}
				try
				{
					report.AddSection("Footer");
					report.SetSectionObject(docObject);
				}
				catch (Exception err)
				{
					if (err.Message != sectionError)
						throw;
				}
			}
		}
		/// <summary>
		/// Заглушка. Тестирование Авторизации по REST.
		/// </summary>
		[ServiceMethod(AllowRest = true, AllowGet = true, AllowPost = true)]
		public void Stub(MethodContext context)
		{
		}
		/// <summary>
		/// Заглушка. Тестирование Авторизации по REST.
		/// </summary>
		[ServiceMethod(AllowRest = true, AllowGet = true, ResultMimeType = "text/html")]
		[Param("Result", FieldTypeId.String, IsResult = true)]
		public void HttpStub(MethodContext context)
		{
			// The page carries only AppContext.ConnectionInfo inside a div and is returned through
			// Result with a text/html MIME type, which lets a REST GET show whose connection was
			// authorized.
			string answer = "<!DOCTYPE html><html><head></head><body><div>" + AppContext.ConnectionInfo + "</div></body></html>";
			context["Result"].SetValue(answer);
		}
		/// <summary>
		/// Выполняет запрос
		/// </summary>
		[ServiceMethod]
		[Param("Query", FieldTypeId.String, MaxLength = 4000000)]
		[Param("Result", FieldTypeId.Variant, IsResult = true)]
		public void ExecuteQuery(MethodContext context)
		{
			// An empty or null query returns without setting Result.
			string query = (string)context["Query"];
			if (string.IsNullOrEmpty(query))
				return;

			// The whole query result is materialized through ExecuteToList and returned as one
			// variant value.
			context["Result"].SetValue(AppContext.Data.ExecuteToList(query));
		}

		/// <summary>
		/// Создает серверный контекст
		/// </summary>
		[ServiceMethod]
		public KAppContext CreateServerContext(string connString, string name)
		{
			// The new context shares the current context's InitialWorkFolders; the cast throws
			// InvalidCastException if AppContext is not a KServerContext.
			return new KServerContext(connString, ((KServerContext)AppContext).InitialWorkFolders, name);
		}


		[ServiceMethod]
		[Param("DictionaryListControl", FieldTypeId.Variant)]
		[Param("VisibleColumns", FieldTypeId.Variant)]
		[Param("UseGrouping", FieldTypeId.Boolean, Default = true)]
		[Param("Parent", FieldTypeId.LinkToDictionary)]
		[Param("SortBy", FieldTypeId.String)]
		[Param("SortAsc", FieldTypeId.Boolean, Default = true)]
		[Param("Filter", FieldTypeId.Variant, IsResult = false)]
		[Param("UserFilter", FieldTypeId.Variant, IsResult = false)]
		[Param("FilterCriteria", FieldTypeId.Variant, IsResult = false)]
		[Param("GroupsFilterCriteria", FieldTypeId.Variant, IsResult = false)]
		[Param("ElementsFilterCriteria", FieldTypeId.Variant, IsResult = false)]
		[Param("ResultAsCriteria", FieldTypeId.Boolean, Default = false)]
		[Param("AddNotExistsFields", FieldTypeId.Boolean, Default = true)]
		[Param("Result", FieldTypeId.Variant, IsResult = true)]
		[Param("NoTree", FieldTypeId.Boolean, Default = false)]
		[Param("TreeResult", FieldTypeId.Variant, IsResult = true)]
		public void GetDictionaryListData(MethodContext context)
		{
			// All scalar inputs are unboxed directly, so they rely on the defaults from the Param
			// attributes (or on callers) to be non-null.
			bool noTree = (bool)context["NoTree"];
			bool resultAsCriteria = (bool)context["ResultAsCriteria"];
			bool addNotExistsFields = (bool)context["AddNotExistsFields"];
			string sortBy = (string)context["SortBy"];
			bool sortAsc = (bool)context["SortAsc"];
			bool useGrouping = (bool)context["UseGrouping"];
			int parent = (int)context["Parent"];
			BaseDictionaryListControlMetadata dictListControl = (BaseDictionaryListControlMetadata)context["DictionaryListControl"].GetValue();
			// Missing filters become empty arrays, which makes the AddFilter calls no-ops.
			IEnumerable filter = (IEnumerable)context["Filter"].GetValue() ?? new object[0];
			IEnumerable userFilter = (IEnumerable)context["UserFilter"].GetValue() ?? new object[0];
			QueryCriteria filterCriteria = context["FilterCriteria"].GetValue() as QueryCriteria;
			QueryCriteria groupsCriteria = context["GroupsFilterCriteria"].GetValue() as QueryCriteria;
			QueryCriteria elementsCriteria = context["ElementsFilterCriteria"].GetValue() as QueryCriteria;
			string[] visibleColumns = context["VisibleColumns"].GetValue() as string[];
			// An unknown dictionary name ends the call with neither Result nor TreeResult set.
			DictionaryMetadata dictMetadata = AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictListControl.DictionaryName);
			if (dictMetadata != null)
			{
				// Code, deleted mark and group flag are selected for every list regardless of the
				// visible columns.
				QueryCriteria qc = new QueryCriteria(dictListControl.DictionaryName)
					.Select(DictionaryMetadata.CodeFieldName)
					.Select(DictionaryMetadata.DeletedFieldName)
					.Select(DictionaryMetadata.IsGroupFieldName);
				if (filterCriteria != null)
					qc.WhereIn(DictionaryMetadata.CodeFieldName, filterCriteria);
				// Filter and FilterCriteria are applied before the tree query is cloned, so the
				// group tree obeys them; UserFilter and ElementsFilterCriteria are added later and
				// narrow only the list.
				AddFilter(filter, dictMetadata, qc);
				if (dictMetadata.CountOfLevels > 0)
				{
					if (!noTree)
					{
						// The tree is the group rows only, ordered by name; GroupsFilterCriteria
						// restricts this tree and not the list.
						QueryCriteria qtc = QueryHelper.WhereDictIsGroup(qc.Clone()).OrderBy(DictionaryMetadata.NameFieldName);
						if (groupsCriteria != null)
							qtc.WhereIn(DictionaryMetadata.CodeFieldName, groupsCriteria);
						QueryResult treeResult = AppContext.Repository.ExecuteQuery(qtc);
						// With ResultAsCriteria the caller receives the criteria instead of data,
						// so it can run or combine the query itself.
						if (resultAsCriteria)
						{
							context["TreeResult"].SetValue(qtc);
						}
						else
						{
							TreeGroup tg = new TreeGroup(Prisanix.Metadata.DictionaryMetadata.CodeFieldName, true);
							// BuildTree nests the group rows by code, giving the client a ready
							// hierarchy.
							treeResult = QueryHelper.BuildTree(treeResult, new[] { tg }, null);
							context["TreeResult"].SetValue(treeResult);
						}
					}

					// Grouping shows one level at a time: children of Parent when it is positive,
					// otherwise root items whose Parent1 is NULL. Groups come before elements
					// because of the descending sort on the group flag.
					if (useGrouping)
					{
						if (parent > 0)
							qc.Where("mo.Parent1 = @Parent", parent);
						else
							qc.Where("mo.Parent1 IS NULL");
						qc.OrderByDesc(DictionaryMetadata.IsGroupFieldName);
					}
				}
				DictionaryListField sortField = dictListControl.Fields.FirstOrDefault(f => f.Name == sortBy);
				Field sortMetadataField = dictMetadata.Fields.FirstOrDefault(f => f.LikeIs(sortBy));
				// A SortBy value that matches no metadata field falls back to ascending order by
				// name.
				if (sortMetadataField != null)
				{
					if (sortMetadataField.TypeId == FieldTypeId.LinkToDictionary && (sortField == null || sortField.Type == FieldTypeId.LinkToDictionary))
					{
						DictionaryField dictField = sortMetadataField as DictionaryField;
						//если справочник указанный в поле метаданных не равен справочнику контрола словаря - то получим значение из этого справочника
						//нужно для того, чтобы указывать в метаадатах одно, а при написании контрола - через прокси обращаться к другому.
						if (dictField != null && dictField.DictionaryName != dictMetadata.ObjectName && AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictField.DictionaryName) != null)
						{
							// When a link points at another existing dictionary, the list is
							// sorted by that dictionary's name rather than by the stored code. The
							// joined name column is aliased "<Dictionary>_<NameField>", and sortBy
							// is switched to that alias.
							string dictionaryName = dictField.DictionaryName + "_" + DictionaryMetadata.NameFieldName;
							qc.LeftJoin(dictField.DictionaryName, sortBy, Prisanix.Metadata.DictionaryMetadata.CodeFieldName)
								.SelectAs(dictField.DictionaryName + "." + DictionaryMetadata.NameFieldName, dictionaryName);
							sortBy = dictionaryName;
						}
					}
					if (sortAsc)
						qc.OrderBy(sortBy);
					else
						qc.OrderByDesc(sortBy);
				}
				else
					qc.OrderBy(DictionaryMetadata.NameFieldName);

				// A column is added once per root name: "Customer.Name" and "Customer.Code" both
				// select "Customer" a single time. Status fields are never selected, and
				// VisibleColumns, when given, limits the set further.
				List<string> alreadySelect = new List<string>();
				foreach (DictionaryListField field in dictListControl.Fields)
				{
					if (visibleColumns != null && visibleColumns.All(c => c != field.Name))
						continue;
					if (field is StatusDictionaryListField) continue;
					string fieldName = field.Name.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).First();
					if (alreadySelect.Contains(fieldName))
						continue;
					Field f = dictMetadata.Fields.FirstOrDefault(f2 => f2.LikeIs(fieldName));
					if (f != null)
					{
						User user = AppContext.Users.CurrentUser;
						// A column whose property permission is Denied for the current role is
						// selected through SelectStub instead of Select, so the column is present
						// in the result without the field's value.
						if (user?.Role?.GetPropertyPermission(dictMetadata, f.FieldName)?.Type == Prisanix.Users.PropertyPermission.PermissionType.Denied)
							qc.SelectStub(fieldName);
						else
							qc.Select(fieldName);
					}
					else if (addNotExistsFields)
						qc.SelectStub(fieldName);
					alreadySelect.Add(fieldName);
				}
				AddFilter(userFilter, dictMetadata, qc);
				if (elementsCriteria != null)
					qc.WhereIn(DictionaryMetadata.CodeFieldName, elementsCriteria);
				if (resultAsCriteria)
				{
					// Returns the fully built criteria, including sorting, columns and all
					// filters, without executing it.
					context["Result"].SetValue(qc);
				}
				else
				{
					QueryResult qr = AppContext.Repository.ExecuteQuery(qc);
					context["Result"].SetValue(qr);
				}
			}

		}

		/// <summary>
		/// Each item must be a DictionaryListFilterField, because the foreach cast throws
		/// InvalidCastException for any other type. Items naming a field the dictionary lacks are
		/// skipped silently.
		/// </summary>
		private void AddFilter(IEnumerable filter, DictionaryMetadata metadata, QueryCriteria criteria)
		{
			foreach (DictionaryListFilterField filterItem in filter)
			{
				Field f = metadata.Fields.FirstOrDefault(f2 => f2.LikeIs(filterItem.FieldName));
				if (f != null)
				{
					switch (filterItem.Operation)
					{
						// These operations pass the raw value on, because a null check has no
						// value and In and NotIn carry lists.
						case WhereOperation.IsNotNull:
						case WhereOperation.IsNull:
						// A list of values (the codes a search found) is no value of the field.
						case WhereOperation.In:
						case WhereOperation.NotIn:
							QueryHelper.AddOperation(criteria, AppContext, f.DbFieldName, filterItem.Operation, filterItem.Value, f);
							break;
						// Other operations round-trip the value through the field's own SetValue
						// and GetValue on a one-column KDataRow, so the criteria receive the value
						// in the form the field itself yields.
						default:
							KDataRow dr = new KDataRow(1);
							f.SetValue(dr, filterItem.Value);
							QueryHelper.AddOperation(criteria, AppContext, f.DbFieldName, filterItem.Operation, f.GetValue(dr), f);
							break;
					}
				}
			}
		}
		[ServiceMethod]
		[Param("DictionaryName", FieldTypeId.String)]
		[Param("SearchString", FieldTypeId.String)]
		[Param("Filter", FieldTypeId.Variant, IsResult = false)]
		[Param("UserFilter", FieldTypeId.Variant, IsResult = false)]
		[Param("FilterCriteria", FieldTypeId.Variant, IsResult = false)]
		[Param("IncludeCodes", FieldTypeId.Variant, IsResult = false)]
		[Param("Result", FieldTypeId.Variant, IsResult = true)]
		public void SearchInDictionaryList(MethodContext context)
		{
			// The search string is used without a null check, so it must be supplied.
			string searchString = (string)context["SearchString"];
			string dictionaryName = (string)context["DictionaryName"];
			IEnumerable filter = (IEnumerable)context["Filter"].GetValue() ?? new object[0];
			IEnumerable userFilter = (IEnumerable)context["UserFilter"].GetValue() ?? new object[0];
			IEnumerable<int> includeCodes = (IEnumerable<int>)context["IncludeCodes"].GetValue();
			QueryCriteria filterCriteria = context["FilterCriteria"].GetValue() as QueryCriteria;
			// An unknown dictionary leaves Result unset.
			DictionaryMetadata dictMetadata = AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictionaryName);
			if (dictMetadata != null)
			{
				QueryCriteria qc = new QueryCriteria(dictionaryName)
					.Select(DictionaryMetadata.CodeFieldName)
					.Select(DictionaryMetadata.DeletedFieldName)
					.Select(DictionaryMetadata.IsGroupFieldName)
					.Select(DictionaryMetadata.NameFieldName);
				// Both filters are added outside the OR group, so they narrow every match below.
				AddFilter(filter, dictMetadata, qc);
				AddFilter(userFilter, dictMetadata, qc);
				int code;
				// Digits typed with group separators or spaces still count as a code: with a space
				// group separator, "1 234" parses as 1234.
				bool numIsCode = int.TryParse(searchString.Replace(NumberFormatInfo.CurrentInfo.NumberGroupSeparator, "").Replace(" ", ""), out code);
				// Conditions added from here until EndOrGroup form one group of alternative
				// matches.
				qc.StartOrGroup();
				if (numIsCode)
				{
					qc.Where(DictionaryMetadata.CodeFieldName + " = @Code", code);
					// An exact code match is ordered ahead of all other hits, before the final
					// order by name.
					qc.OrderBy("SQL(CASE WHEN " + DictionaryMetadata.CodeFieldName + " = " +
						code.ToString(CultureInfo.InvariantCulture) + " THEN 0 ELSE 1 END)");
				}
				int searchParam = 0;
				string s = searchString;
				// Shell-style wildcards become SQL LIKE wildcards, e.g. "ab*c?" becomes "ab%c_";
				// each term is still wrapped in % on both sides below.
				if (searchString.Contains("*") || searchString.Contains("?"))
					s = searchString.Replace("*", "%").Replace("?", "_");
				foreach (Field fld in dictMetadata.LikeSearchFields)
				{
					if (fld.TypeId == FieldTypeId.String)
					{
						// Several words must all occur, in any order: "red box" becomes two LIKE
						// conditions joined with AND, "%red%" and "%box%". Each word gets its own
						// parameter index. A blank string yields "1=1", which matches every row
						// inside the group.
						string[] arr = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						if (arr.Length == 1)
							qc.Where("LOWER(mo." + fld.DbFieldName + ") LIKE @SearchParam" + searchParam.ToString(CultureInfo.InvariantCulture), new object[] { "%" + s.ToLower() + "%" });
						else if (arr.Length > 0)
						{
							List<string> cond = new List<string>();
							foreach (string p in arr)
							{
								cond.Add("LOWER(mo." + fld.DbFieldName + ") LIKE @SearchParam" + searchParam.ToString(CultureInfo.InvariantCulture));
								searchParam++;
							}
							qc.Where(String.Join(" AND ", cond.ToArray()), arr.Select(p => "%" + p.ToLower() + "%").ToArray());
						}
						else
							qc.Where("1=1");
					}
					else if (fld.TypeId == FieldTypeId.LinkToDictionary)
					{
						Prisanix.Metadata.Fields.DictionaryField link = (Prisanix.Metadata.Fields.DictionaryField)fld;
						Prisanix.Metadata.DictionaryMetadata m = AppContext.Metadata.Dictionaries.FirstOrDefault(m1 => m1.ObjectName == link.DictionaryName);
						// A link field is matched through a left join on the linked dictionary's
						// name column.
						qc.LeftJoin(link.DictionaryName, fld.FieldName, DictionaryMetadata.CodeFieldName).Where("LOWER(" + m.TableName + "." + DictionaryMetadata.NameFieldName + ") LIKE @SearchParam", "%" + s.ToLower() + "%");
					}
					searchParam++;
				}
				foreach (Field fld in dictMetadata.EqualSearchFields)
				{
					// Numeric and link fields compare against the parsed integer. When the text is
					// not a number, a link field that is not the code field falls through to an
					// exact match on the linked dictionary's name.
					if ((fld.TypeId == FieldTypeId.Int32 || fld.TypeId == FieldTypeId.LinkToDictionary) && int.TryParse(searchString, out code))
						qc.Where(fld.DbFieldName + " = @SearchParam" + searchParam.ToString(CultureInfo.InvariantCulture), code);
					else if (fld.TypeId == FieldTypeId.String)
						qc.Where("mo." + fld.DbFieldName + " = @SearchParam" + searchParam.ToString(CultureInfo.InvariantCulture), searchString);
					else if (fld.TypeId == FieldTypeId.LinkToDictionary && !fld.LikeIs(DictionaryMetadata.CodeFieldName))
					{
						DictionaryField linkField = (DictionaryField)fld;
						DictionaryMetadata linkMetadata = AppContext.Metadata.Dictionaries.FirstOrDefault(m1 => m1.ObjectName == linkField.DictionaryName);
						qc.LeftJoin(linkField.DictionaryName, fld.FieldName, DictionaryMetadata.CodeFieldName).Where(linkMetadata.TableName + "." + DictionaryMetadata.NameFieldName + " = @SearchParam", searchString);
					}
					searchParam++;
				}
				// IncludeCodes sits inside the OR group, so those codes are returned even when
				// their text does not match, while the outer filters still apply.
				if (includeCodes != null)
					qc.WhereIn(DictionaryMetadata.CodeFieldName, includeCodes);
				qc.EndOrGroup();
				foreach (Field fld in dictMetadata.SearchResultFields)
					qc.Select(fld.DbFieldName);
				if (filterCriteria != null)
					qc.WhereIn(DictionaryMetadata.CodeFieldName, filterCriteria);
				// Name order applies after the earlier exact-code ordering.
				qc.OrderBy(DictionaryMetadata.NameFieldName);

				QueryResult qr = AppContext.Repository.ExecuteQuery(qc);
				context["Result"].SetValue(qr);
			}

		}
		/// <summary>
		/// Toggles the deleted mark rather than removing rows: the new flag is the opposite of the
		/// item's current one, so a second call restores the item.
		/// </summary>
		[ServiceMethod]
		public bool DeleteDictionary(string dictionaryName, int code)
		{
			DictionaryMetadata meta = AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictionaryName);
			// An unknown dictionary returns false without touching data.
			if (meta == null)
				return false;
			DictionaryObject dict = AppContext.Repository.GetDictionaryItem(meta.ObjectName, code);
			// Dictionaries owned by this one; their items owned by each marked item are marked
			// too, one ownership level deep.
			var children = AppContext.Metadata.Dictionaries.Where(d => d.OwnerDictionary == dictionaryName).ToList();
			try
			{
				bool isDel = !dict.IsDeleted;
				List<DictionaryObject> objectsToChnageDel = new List<DictionaryObject>();
				// For a group, every item whose code GetAllCodes returns for this group gets the
				// same flag, taken from the group's own state, whatever each item's previous mark
				// was.
				if (dict.IsGroup)
				{
					QueryCriteria qc = new QueryCriteria(dictionaryName).WhereIn(DictionaryMetadata.CodeFieldName, QueryHelper.GetAllCodes(AppContext, dictionaryName, new[] { code }));
					QueryResult qr = AppContext.Repository.ExecuteQuery(qc);
					while (qr.Read())
					{
						DictionaryObject o = (DictionaryObject)qr.GetCurrent();
						o.IsDeleted = isDel;
						objectsToChnageDel.Add(o);
						ProcessChildren(children, isDel, objectsToChnageDel, o);
					}
				}
				else
				{
					dict.IsDeleted = isDel;
					objectsToChnageDel.Add(dict);
					ProcessChildren(children, isDel, objectsToChnageDel, dict);
				}
				// The transaction starts only after all affected objects are collected, and every
				// object gets one shared LastUpdate value.
				AppContext.Data.BeginTransaction();
				DateTime now = AppContext.NowDateTime;
				foreach (DictionaryObject o in objectsToChnageDel)
				{
					o.LastUpdate = now;
					using (new SkipLastUpdateScope())
					{
						Prisanix.Events.EventResult eventResult = AppContext.Repository.SaveChanges(o);
						// A canceled save event aborts the whole batch: everything is rolled back,
						// the cancel reason is reported with the object, and false is returned.
						if (eventResult.Canceled)
						{
							Context.Cancel($"'{o}'. {eventResult.CancelReason}");
							AppContext.Data.RollbackTransaction();
							return false;
						}
					}
				}
				AppContext.Data.CommitTransaction();
				return true;
			}
			catch
			{
				AppContext.Data.RollbackTransaction();
				throw;
			}
		}

		/// <summary>
		/// Marks only items whose Owner equals the owner's code; items owned by those items are not
		/// visited.
		/// </summary>
		private void ProcessChildren(IEnumerable<DictionaryMetadata> children, bool deleted, List<DictionaryObject> objects, DictionaryObject ownerDict)
		{
			foreach (var childMeta in children)
			{
				QueryCriteria qc = new QueryCriteria(childMeta.ObjectName).Where(DictionaryMetadata.OwnerFieldName + "=@Owner", ownerDict.Code);
				QueryResult qr = AppContext.Repository.ExecuteQuery(qc);
				while (qr.Read())
				{
					DictionaryObject child = (DictionaryObject)qr.GetCurrent();
					child.IsDeleted = deleted;
					objects.Add(child);
				}
			}
		}

		[ServiceMethod]
		public void ChangeDictionaryCode(string dictionaryName, int code, int toCode)
		{
			// An unknown dictionary is reported to the console and nothing changes.
			DictionaryMetadata dictMetadata = AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictionaryName);
			if (dictMetadata == null)
			{
				Context.Console.WriteError("Dictionary not found");
				return;
			}

			AppContext.Data.BeginTransaction();
			try
			{
				//объект нулевого кода в замену которому будем менять код
				if (code != toCode)
				{
					// Example: moving 15 to 3. If item 3 exists it receives every field of 15
					// except the code; otherwise a new item with code 3 is built from 15's raw
					// data.
					DictionaryObject fromDict = AppContext.Repository.GetDictionaryItem(dictionaryName, code);
					DictionaryObject toDict = AppContext.Repository.GetDictionaryItem(dictionaryName, toCode);
					if (toDict == null)
					{
						toDict = new DictionaryObject(dictionaryName, AppContext.Name, fromDict.GetRawData(), true);
						toDict.Code = toCode;
					}
					else
					{
						//копирование всех кроме кода объекта
						foreach (Field f in dictMetadata.Fields.Where(f => f.DbFieldName != dictMetadata.CodeField))
							toDict[f.DbFieldName] = fromDict[f.DbFieldName];
					}
					AppContext.Repository.SaveChanges(toDict);
					//заменяем ссылки на этот справочник во всех метаданных таблиц и документов
					foreach (BaseMetadata m in AppContext.Metadata.All.Union(
						fromDict.MetaData.AttachmentMetadata == null ? new BaseMetadata[0] : new[] {fromDict.MetaData.AttachmentMetadata}))
					{
						Action<BaseMetadata> repl = delegate (BaseMetadata m1)
						{
							foreach (Field f in m1.Fields)
							{
								if (f is Prisanix.Metadata.Fields.DictionaryField df && df.DictionaryName == dictionaryName && df.DbFieldName != dictMetadata.CodeField)
								{
									// Every reference column pointing at this dictionary is
									// rewritten from the old code to the new one; the arguments
									// are passed as toCode then code, matching @ToCode and
									// @FromCode.
									string sql = $"UPDATE {m1.TableName} SET {df.DbFieldName}=@ToCode WHERE {df.DbFieldName}=@FromCode";
									AppContext.Data.Execute(sql, toCode, code);
								}
							}
						};
						repl(m);
						// Document tables have their own storage, so their fields are rewritten as
						// well.
						if (m is DocumentMetadata d)
							foreach (DocumentTableMetadata t in d.Tables)
								repl(t);
					}
					//удаляем регистры если в них есть ссылки на удаляемый элемент справочника
					foreach (PriceRegisterMetadata register in AppContext.Metadata.Registers.Select(r => r.IsPrice ? new PriceRegisterMetadata(r) : null).Where(r => r != null))
					{
						if (register.Fields.Any(f => f is Prisanix.Metadata.Fields.DictionaryField df && df.DictionaryName == dictionaryName
							&& df.DbFieldName != dictMetadata.CodeField))
						{
							//очистка регистра перед пересчетом
							if (AppContext.Data.Name != "SQLite")
								AppContext.Data.Execute("TRUNCATE TABLE " + register.TableName);
							else
								AppContext.Data.Execute("DELETE FROM " + register.TableName);
							AppContext.Data.Execute(ServerConfigurator.GetFillPriceRegisterSql(register));
						}
					}
					foreach (RestRegisterMetadata register in AppContext.Metadata.Registers.Select(r => r.IsRest ? new RestRegisterMetadata(r) : null).Where(r => r != null))
					{
						if (register.Fields.Any(f => f is Prisanix.Metadata.Fields.DictionaryField df && df.DictionaryName == dictionaryName
							&& df.DbFieldName != dictMetadata.CodeField))
						{
							//очистка регистра перед пересчетом
							if (AppContext.Data.Name != "SQLite")
								AppContext.Data.Execute("TRUNCATE TABLE " + register.TableName);
							else
								AppContext.Data.Execute("DELETE FROM " + register.TableName);
							AppContext.Data.Execute(ServerConfigurator.GetFillRestRegisterSql(register));
						}
					}
					//удаляем элемент словаря
					AppContext.Data.Execute($"DELETE FROM {dictMetadata.TableName} WHERE {dictMetadata.CodeField} = @Code", code);
					//удаляем все из кэша
					Prisanix.Events.ObjectEventData ed = new Prisanix.Events.ObjectEventData("AfterSaveObject", dictionaryName, code.ToString(CultureInfo.InvariantCulture));
					AppContext.Events.RaiseEvent(ed);
					AppContext.Events.UpdateCache(ed);
				}
				//устанавливаем нумератор справочника по максимальному коду
				int maxCode = DataConverter.ToInt32(AppContext.Data.ExecuteScalar("SELECT MAX(" + dictMetadata.CodeField + ") FROM " + dictMetadata.TableName));
				AppContext.Numerator.Set(dictMetadata.TableName, maxCode);

				AppContext.Data.CommitTransaction();
			}
			catch (Exception err)
			{
				// Errors roll back every change and are logged, not rethrown.
				AppContext.Data.RollbackTransaction();
				WriteErrorToLog(err);
			}
		}

		[ServiceMethod]
		public int GetChildrenMaxLevel(string dictionaryName, int code)
		{
			// Looks only at group rows among the codes GetAllCodes returns and returns their
			// highest Level, or 0 when none are found.
			QueryCriteria qc = QueryHelper.WhereDictIsGroup(new QueryCriteria(dictionaryName)).WhereIn(DictionaryMetadata.CodeFieldName, QueryHelper.GetAllCodes(AppContext, dictionaryName, new[] { code }));
			QueryResult qr = AppContext.Repository.ExecuteQuery(qc);
			int maxLevel = 0;
			while (qr.Read())
				maxLevel = Math.Max(((DictionaryObject)qr.GetCurrent()).Level, maxLevel);
			return maxLevel;
		}

		[ServiceMethod]
		public void MoveGroupTo(string dictionaryName, int code, int toGroup)
		{
			DictionaryObject parentGroup = AppContext.Repository.GetDictionaryItem(dictionaryName, toGroup);
			QueryCriteria qc = new QueryCriteria(dictionaryName).Select(DictionaryMetadata.CodeFieldName).WhereIn(DictionaryMetadata.CodeFieldName, QueryHelper.GetAllCodes(AppContext, dictionaryName, new[] { code }));
			QueryResult qr = AppContext.Repository.ExecuteQuery(qc);
			// The subtree is walked in tree order. Items reached before the moved item are left
			// alone; the moved item gets the new parent; every later group is saved again with its
			// Parent assigned anew.
			qr = QueryHelper.BuildTree(qr, new[] { new TreeGroup(DictionaryMetadata.CodeFieldName, true) }, null);
			bool first = true;
			while (qr.GetNextGroup(DictionaryMetadata.CodeFieldName))
			{
				DictionaryObject o = (DictionaryObject)qr.GetCurrent();
				if (o.Code == code)
				{
					o.Parent = parentGroup;
					AppContext.Repository.SaveChanges(o);
					first = false;
				}
				else if (!first)
				{
					o.Parent = o.Parent;
					AppContext.Repository.SaveChanges(o);
				}
			}
		}

		[ServiceMethod]
		[Param("StartDate", FieldTypeId.DateTime)]
		[Param("EndDate", FieldTypeId.DateTime)]
		[Param("LastDate", FieldTypeId.DateTime, IsResult = true)]
		[Param("JournalControl", FieldTypeId.Variant)]
		[Param("Filter", FieldTypeId.Variant)]
		[Param("HideDeleted", FieldTypeId.Boolean)]
		[Param("VisibleColumns", FieldTypeId.Variant)]
		[Param("Result", FieldTypeId.Variant, IsResult = true)]
		public void GetJournalData(MethodContext context)
		{
			var commonDocMetadata = AppContext.Metadata.CommonDocuments;
			bool hideDeleted = (bool)context["HideDeleted"];
			DateTime periodStart = (DateTime)context["StartDate"];
			DateTime periodEnd = (DateTime)context["EndDate"];
			JournalControl jControl = (JournalControl)context["JournalControl"].GetValue();
			object[] filter = (((IEnumerable)(context["Filter"].GetValue()) ?? new object[0])).Cast<object>().ToArray();
			string[] visibleColumns = context["VisibleColumns"].GetValue() as string[];

			DocumentsQueryTemplate template = new DocumentsQueryTemplate(AppContext);
			// Only documents the current role may read can ever enter the query.
			IEnumerable<string> docsForRead = AppContext.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context, Prisanix.Users.DocumentPermission.PermissionType.Read);
			//если указаны Документы в фильтре - то из них берем которые разрешены для чтения для роли текущего пользователя
			List<string> filteredDocuments = new List<string>();
			// JournalDocument entries in the filter choose documents, while JournalFilterField
			// entries filter values below.
			foreach (object item in filter)
				if (item is JournalDocument doc)
					filteredDocuments.Add(doc.Name);
			if (filteredDocuments.Count == 0)
			{
				if (jControl.IsCommon)
				{
					//для общего журнала - все документы для которых разрешено только чтение из разрешённых для этой роли
					foreach (DocumentMetadata doc in AppContext.Metadata.Documents.Where(doc => docsForRead.Any(d => d == doc.ObjectName)))
						template.AddDocument(doc.ObjectName);
				}
				else
				{
					//для пользовательского журнала - все указанные документы для которых разрешено только чтение из разрешённых для этой роли
					foreach (JournalDocument doc in jControl.Documents.Where(jd => docsForRead.Any(d => d == jd.Name)))
						template.AddDocument(doc.Name);
				}
			}
			else
			{
				//добавляем все указанные в фильтре документы для которых разрешено только чтение из разрешённых для этой роли.
				foreach (string doc in filteredDocuments.Where(jd => docsForRead.Any(d => d == jd)))
					template.AddDocument(doc);
			}
			//такого не должно быть, но если нет разрешенных документов - то ничего не показываем
			if (template.DocumentsCount == 0)
				template.Where(commonDocMetadata.DocCodeField, WhereOperation.Equal, Guid.Empty);

			//столбцы заданные в конфигурации только с учетом видимости для пользователей
			List<string> alreadySelect = new List<string>();
			foreach (JournalField jf in jControl.Fields)
			{
				if (jf is StatusJournalField || jf is DocAuthorJournalField || jf is DocNameJournalField) continue;
				string fieldName = jf.Name.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).First();
				if ((visibleColumns == null || visibleColumns.Contains(fieldName)) && !alreadySelect.Contains(fieldName))
				{
					alreadySelect.Add(fieldName);
					template.Select(fieldName);
				}
			}

			// The period is inclusive at both ends.
			template.Where(commonDocMetadata.DocDateTimeField, WhereOperation.GreatOrEqual, periodStart);
			template.Where(commonDocMetadata.DocDateTimeField, WhereOperation.LessOrEqual, periodEnd);
			// Code, author and status filters map onto the common document columns; other filters
			// use the journal field name. Filters on fields absent from the control are ignored.
			foreach (object item in filter)
				if (item is JournalFilterField fieldFilter)
				{
					JournalField jf = jControl.Fields.FirstOrDefault(f => f.Name == fieldFilter.FieldName);
					if (jf != null)
					{
						if (jf is DocCodeJournalField)
							template.Where(commonDocMetadata.DocCodeField, fieldFilter.Operation, fieldFilter.Value);
						else if (jf is DocAuthorJournalField)
							template.Where(commonDocMetadata.AuthorField, fieldFilter.Operation, fieldFilter.Value);
						else if (jf is StatusJournalField)
							template.Where(commonDocMetadata.StatusField, fieldFilter.Operation, fieldFilter.Value);
						else
							template.Where(jf.Name, fieldFilter.Operation, fieldFilter.Value);
					}
				}
			if (hideDeleted)
				template.Where(commonDocMetadata.StatusField, WhereOperation.NotEqual, (int)Prisanix.Objects.DocumentStatus.Deleted);
			QueryResult qr = AppContext.Repository.ExecuteQuery(template);
			// Only for an unfiltered, empty result, LastDate is set from the maximum DocDateTime
			// of the template's document types under the query's Status condition, so a client can
			// move its period there. LastDate stays unset when that maximum is NULL.
			if (qr.Count == 0 && filteredDocuments.Count == 0 && filter.Length == 0 && template.DocumentsCount > 0)
			{
				//если нет документов - то ищем дату последнего созданного не удаленного документа в этой выборке.
				var docsInTemplate = template.Documents;
				var docs = AppContext.Metadata.Documents.Where(d => docsInTemplate.Any(t => t == d.ObjectName)).ToArray();
				object lastDocumentDate = AppContext.Data.ExecuteScalar("SELECT Max(DocDateTime) FROM aux_documents WHERE Status <> 1 AND typeid IN ARRAY(@docs)", docs.Select(d => d.TypeId).ToList());
				if (lastDocumentDate != DBNull.Value)
					context["LastDate"].SetValue(DataConverter.ToDateTime(lastDocumentDate));
			}
			context["Result"].SetValue(qr);
		}
		[ServiceMethod]
		public int GetNextNumerator(string numerator)
		{
			// Only Next rejects a null name; Cancel and Set ignore a null name silently.
			if (numerator == null)
				throw new ArgumentNullException(nameof(numerator));
			return AppContext.Numerator.Next(numerator);
		}
		[ServiceMethod]
		public void CancelNumerator(string numerator, int value)
		{
			if (numerator != null)
				AppContext.Numerator.Cancel(numerator, value);
		}
		[ServiceMethod]
		public void SetNumerator(string numerator, int value)
		{
			if (numerator != null)
				AppContext.Numerator.Set(numerator, value);
		}
		/// <summary>
		/// Выполняет скрипт
		/// </summary>
		[ServiceMethod(AcceptFormParams = true)]
		[Param("ScriptCode", FieldTypeId.String, MaxLength = 4000000)]
		[Param("ScriptMethod", FieldTypeId.String)]
		[Param("Result", FieldTypeId.Variant, IsResult = true)]
		public void ExecuteScript(MethodContext context)
		{
			// An empty or whitespace-only script returns without setting Result.
			string scriptCode = context["ScriptCode"].GetValue() as string;
			if (string.IsNullOrWhiteSpace(scriptCode))
				return;

			// The method defaults to "Run" only when the property is absent; a present but empty
			// value passes null on.
			string scriptMethod = context.HaveProperty("ScriptMethod") ? context["ScriptMethod"].GetValue() as string : "Run";
			Prisanix.Scripts.ReportScriptResult result = Prisanix.Scripts.ReportScriptEngine.Run(
				scriptCode,
				scriptMethod,
				context,
				new Prisanix.Reports.BaseServiceReportHost(this));

			context["Result"].SetValue(result.ReturnValue);

			// Entries of the returned map are copied onto context parameters of the same name,
			// except the two inputs and Result, which a script cannot overwrite this way.
			if (result.ReturnValue != null)
			{
				System.Collections.Generic.IDictionary<string, object> returned =
					Prisanix.Reports.ReportSpecParser.ToMap(result.ReturnValue);
				if (returned != null)
				{
					foreach (System.Collections.Generic.KeyValuePair<string, object> kv in returned)
					{
						if (kv.Key == "ScriptCode" || kv.Key == "ScriptMethod" || kv.Key == "Result")
							continue;
						context[kv.Key].SetValue(kv.Value);
					}
				}
			}
		}

		/// <summary>
		/// Отправка Email
		/// </summary>
		[ServiceMethod]
		[Param("Subject", FieldTypeId.String)]
		[Param("Body", FieldTypeId.String)]
		[Param("Attachments", FieldTypeId.String)]
		[Param("ToMail", FieldTypeId.String)]
		[Param("ToRole", FieldTypeId.String)]
		[Param("ToUser", FieldTypeId.String)]
		[Param("ToMarker", FieldTypeId.String)]
		public void SendMail(MethodContext context)
		{
			string subj = (string)context["Subject"];
			string body = (string)context["Body"];
			string attachments = (string)context["Attachments"];
			string toAddress = (string)context["ToMail"];
			string toRole = (string)context["ToRole"];
			string toUser = (string)context["ToUser"];
			string toMarker = (string)context["ToMarker"];
			// Загружаем параметры SMTP
			SmtpClientOptions settings = ParametrizedObject.LoadFromResources<SmtpClientOptions>(AppContext, "*.setting").FirstOrDefault();
			if (settings != null)
			{
				SmtpClient client = new SmtpClient(settings.Host);
				// The port is set only when it is configured, so SmtpClient keeps its default port
				// otherwise.
				if (settings.HaveParam("Port"))
					client.Port = settings.Port;
				client.UseDefaultCredentials = false;
				client.Credentials = new NetworkCredential(settings.From, settings.Password);
				client.EnableSsl = settings.Ssl;
				client.DeliveryMethod = SmtpDeliveryMethod.Network;
				// The four recipient kinds are handled independently, so a user reached both by
				// role and by name receives the mail twice. ToMail is a semicolon-separated list.
				if (!string.IsNullOrEmpty(toAddress))
					foreach (string a in toAddress.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
						SendMail(client, settings, a, subj, body, attachments);
				if (!string.IsNullOrEmpty(toRole))
				{
					foreach (User u in AppContext.Users.Users.Where(u => u.Role.Name == toRole && u.ExtData.Any(d => d.Key == "EMail")))
						SendMail(client, settings, u, subj, body, attachments);
				}
				if (!string.IsNullOrEmpty(toUser))
				{
					foreach (User u in AppContext.Users.Users.Where(u => u.Name == toUser && u.ExtData.Any(d => d.Key == "EMail")))
						SendMail(client, settings, u, subj, body, attachments);
				}
				if (!string.IsNullOrEmpty(toMarker))
				{
					foreach (User u in AppContext.Users.Users.Where(u => u.GetAllMarkers().Any(m => m.Name == toMarker) && u.ExtData.Any(d => d.Key == "EMail")))
						SendMail(client, settings, u, subj, body, attachments);
				}

			}			
		}
		private void SendMail(SmtpClient smtpClient, SmtpClientOptions options, User user, string subj, string body, string attachments)
		{
			// A user may hold several "EMail" entries, and each one gets its own message.
			foreach (string toAddress in user.ExtData.Where(d => d.Key == "EMail").Select(d => d.Data))
				SendMail(smtpClient, options, toAddress, subj, body, attachments);
		}
		/// <summary>
		/// One message per address; a failure is logged and does not stop the other recipients.
		/// </summary>
		private void SendMail(SmtpClient smtpClient, SmtpClientOptions options, string toAddress, string subj, string body, string attachments)
		{
			//Отправляем письмо
			try
			{
				using (MailMessage message = new MailMessage(options.From, toAddress)
				{
					Subject = subj,
					Body = body,
				})
				{
					// Attachments are semicolon-separated file paths, read when Attachment is
					// constructed.
					if (!string.IsNullOrEmpty(attachments))
					{
						foreach (string fileName in attachments.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
							message.Attachments.Add(new Attachment(fileName));
					}
					// Disposing the MailMessage also disposes its attachments, releasing the
					// attached files.
					smtpClient.Send(message);
				}
			}
			catch (Exception err)
			{
				WriteErrorToLog(err);
			}
		}

		/// <summary>
		/// Typed view over the parameter dictionary; each property reads and writes the parameter
		/// of the same name.
		/// </summary>
		[Serializable]
		public class SmtpClientOptions : ParametrizedObject
		{
			public SmtpClientOptions(IDictionary<string, object> parameters) : base(parameters) { }

			public string Host
			{
				get { return GetParam<string>("Host"); }
				set { SetParam("Host", value); }
			}

			public int Port
			{
				get { return GetParam<int>("Port"); }
				set { SetParam("Port", value); }
			}

			public string From
			{
				get { return GetParam<string>("From"); }
				set { SetParam("From", value); }
			}

			public string Password
			{
				get { return GetParam<string>("Password"); }
				set { SetParam("Password", value); }
			}

			public bool Ssl
			{
				// The SSL flag is stored under the key "SSL", not "Ssl", and configuration files
				// must use that key.
				get { return GetParam<bool>("SSL"); }
				set { SetParam("SSL", value); }
			}

		}
	}
}

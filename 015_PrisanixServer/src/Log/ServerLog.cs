/*
 * Writes log records through a LogRepository, loading the log settings lazily and making sure the
 * indexes exist once before the first read or write. WriteToLog is the path every record takes: it
 * checks the log mode, maps the source name to an id through a cache, and inserts the row. It
 * reports any insert failure to LogFailureLogger instead of throwing. WriteChanges describes a
 * changed object and writes a Changes record. In Audit mode it then passes the object's raw rows
 * to AuditWriter under that record's id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Server.Database;

namespace Prisanix.Server.Log;

public class ServerLog : Prisanix.Log.Log
{
	private readonly LogRepository _repository;
	private readonly AuditWriter _auditWriter;
	/// <summary>
	/// Starts as disabled defaults and stays so until EnsureSettingsLoaded replaces it with the
	/// stored parameter or with non-disabled defaults.
	/// </summary>
	private LogSettings _settings;
	private bool _settingsResolved;
	private bool _indexesEnsured;

	/// <summary>
	/// Maps source names to ids; this class adds entries and never removes them.
	/// </summary>
	private readonly ConcurrentDictionary<string, Guid> _sourcesCache = new ConcurrentDictionary<string, Guid>();
	private readonly object _sourceCacheLock = new object();
	private readonly object _settingsLock = new object();
	private readonly object _indexesLock = new object();

	public ServerLog(KAppContext context)
	{
		AppContext = context ?? throw new ArgumentNullException(nameof(context));
		_repository = new LogRepository(context);
		_auditWriter = new AuditWriter(_repository);
		_settings = CreateDefaultSettings(true);

		// In the configurator context the stored settings are never read, so the log stays
		// disabled and only SystemSource records are written.
		if (context.Name == ServerConfigurator.ConfiguratorContextName)
		{
			_settingsResolved = true;
		}
	}

	internal ServerLog(KAppContext context, LogRepository repository, AuditWriter auditWriter)
	{
		AppContext = context ?? throw new ArgumentNullException(nameof(context));
		_repository = repository ?? throw new ArgumentNullException(nameof(repository));
		_auditWriter = auditWriter ?? throw new ArgumentNullException(nameof(auditWriter));
		_settings = CreateDefaultSettings(true);
		// Settings count as resolved here too, so this instance keeps the disabled defaults unless
		// they are changed through Settings.
		_settingsResolved = true;
	}

	public KAppContext AppContext { get; }

	public DatabaseAccessor Data => AppContext.DataSecond;

	public LogSettings Settings
	{
		get
		{
			EnsureSettingsLoaded();
			return _settings;
		}
	}

	public void UpdateSettings()
	{
		// Loads first, so that a first call writes back the stored settings, when they can be
		// read, rather than the construction defaults.
		EnsureSettingsLoaded();

		if (AppContext.Repository == null)
		{
			throw new InvalidOperationException("Repository is not available.");
		}

		AppContext.Repository.SetParam("LogSettings", string.Empty, _settings);
	}

	public DateTime GetMinLogDate()
	{
		EnsureIndexes();
		return _repository.GetMinLogDate(DateTime.Today);
	}

	public int ClearByPeriod(DateTime startDate, DateTime endDate)
	{
		EnsureIndexes();
		return _repository.ClearByPeriod(startDate, endDate);
	}

	public int ClearBefore(DateTime clearDateTime)
	{
		EnsureIndexes();
		return _repository.ClearBefore(clearDateTime);
	}

	public override void WriteError(Exception ex)
	{
		if (ex == null)
		{
			throw new ArgumentNullException(nameof(ex));
		}

		// Events may be null, and then only the base write runs.
		AppContext.Events?.RaiseEvent(new ErrorEventData("SystemError", ex));
		base.WriteError(ex);
	}

	public override void Write(Prisanix.Log.LogType type, string source, string message, Prisanix.Log.AddData data)
	{
		WriteToLog(type, null, null, null, source, message, data);
	}

	public override void WriteChanges(string source, BaseObject obj)
	{
		// Objects without changes produce no record.
		if (obj == null || !obj.HaveChanges())
		{
			return;
		}

		WriteChanges(source, obj, null, obj.IsNew ? "Создание" : "Изменение");
	}

	internal void WriteChanges(string source, BaseObject? obj, BaseObject? owner, string operation)
	{
		if (obj == null)
		{
			return;
		}

		if (operation == null)
		{
			throw new ArgumentNullException(nameof(operation));
		}

		// Objects that TryDescribe rejects are skipped silently.
		if (!ObjectChangeDescriptor.TryDescribe(AppContext, obj, out var info))
		{
			return;
		}

		var message = operation + ": " + info.Description;
		var logId = WriteToLog(Prisanix.Log.LogType.Changes, null, info.Code, obj.ObjectName, source, message, null);

		// An empty id means logging was disabled or the insert failed; audit rows are only written
		// in Audit mode.
		if (logId == Guid.Empty || Settings.LogMode != Prisanix.Log.LogMode.Audit)
		{
			return;
		}

		var rawData = obj.GetRawData();
		// Passed by ref through every WriteRowChanges call below, so the audit rows of the object,
		// the document's additional data and the table rows share one running count.
		var actionNumber = 0;
		// Types not matched here pass null metadata.
		Prisanix.Metadata.BaseMetadata metaData = obj switch { DocumentObject d => d.MetaData.CommonMetaData,
			DictionaryObject d => d.MetaData, ConstantsObject c => c.MetaData, AttachmentObject a => a.MetaData, _ => null };

		_auditWriter.WriteRowChanges(logId, ref actionNumber, rawData, obj.GetType().ToString(), null, -1, -1, metaData);

		if (obj is not DocumentObject docObj)
		{
			return;
		}

		rawData = docObj.GetAddRawData();
		_auditWriter.WriteRowChanges(logId, ref actionNumber, rawData, null, new List<string> { docObj.MetaData.DocCodeField }, -1, -1, docObj.MetaData);

		// Table rows are skipped in Base mode, and in AllFiltered mode for documents whose name is
		// not in Settings.Documents.
		if (Settings.AuditMode == Prisanix.Log.LogAuditMode.Base
			|| (Settings.AuditMode == Prisanix.Log.LogAuditMode.AllFiltered && Settings.Documents.All(x => x.Name != docObj.ObjectName)))
		{
			return;
		}

		// Tables without changes are skipped. In a changed table every row is passed, with its
		// table index and the row number read from DocTableNumberField.
		for (var tableIndex = 0; tableIndex < docObj.Tables.Count; tableIndex++)
		{
			var table = docObj.Tables[tableIndex];

			if (!table.HaveChanges())
			{
				continue;
			}

			for (var row = 0; row < table.Count; row++)
			{
				rawData = table.GetRawData(row);
				var number = DataConverter.ToInt32(rawData[table.MetaData.DocTableNumberField]);

				_auditWriter.WriteRowChanges(logId, ref actionNumber, rawData, null,
					new List<string> { table.MetaData.DocTableNumberField, table.MetaData.DocTableOwnerField }, tableIndex, number, table.MetaData);
			}
		}
	}

	public override List<string> LoadSources()
	{
		EnsureIndexes();
		return _repository.LoadSources();
	}

	public override List<Prisanix.Log.LogRecord> LoadLogRecords(DateTime start, DateTime end, List<Prisanix.Log.LogType> types,
		string source, string keywords, string objCode, string objName, string fieldName)
	{
		if (types == null)
		{
			throw new ArgumentNullException(nameof(types));
		}

		EnsureIndexes();
		return _repository.LoadLogRecords(start, end, types, source, keywords, objCode, objName, fieldName);
	}

	public override List<Prisanix.Log.AuditRecord> LoadAuditRecords(Guid id, string fieldName)
	{
		EnsureIndexes();
		return _repository.LoadAuditRecords(id, fieldName);
	}

	public override Guid WriteToLog(Prisanix.Log.LogType type, string? userName, string? objCode, string? objName, string? source,
		string? message, Prisanix.Log.AddData? data)
	{
		EnsureSettingsLoaded();

		// In disabled mode only SystemSource records are written; everything else returns an empty
		// id without touching the repository.
		if (_settings.LogMode == Prisanix.Log.LogMode.Disable && source != SystemSource)
		{
			return Guid.Empty;
		}

		EnsureIndexes();

		var currentUser = AppContext.Users?.CurrentUser;
		// An explicit user name wins, then the current user's name, then an empty string.
		userName = userName ?? currentUser?.Name ?? string.Empty;
		var login = Environment.UserName;
		var computerName = Environment.MachineName;
		var xmlData = data != null ? ParametrizedObject.WriteTree(data) : null;

		// Any failure in source resolution or the insert is reported with the full record details
		// and turned into an empty id; nothing is rethrown to the caller.
		try
		{
			var id = Guid.NewGuid();
			var sourceId = GetSourceId(source);

			_repository.InsertLogRecord(id, type, objCode, objName, userName, login, computerName, sourceId, message, xmlData);
			return id;
		}
		catch (Exception ex)
		{
			var capturedUser = userName;

			LogFailureLogger.Write("Unexpected error occurred during writing to log.", ex, sb =>
			{
				sb.AppendLine("Type: " + type);
				sb.AppendLine("ObjectCode: " + (objCode ?? "<null>"));
				sb.AppendLine("ObjectName: " + (objName ?? "<null>"));
				sb.AppendLine("UserName: " + capturedUser);
				sb.AppendLine("WindowsLogin: " + login);
				sb.AppendLine("ComputerName: " + computerName);
				sb.AppendLine("Source: " + (source ?? "<null>"));
				sb.AppendLine("Message: " + (message ?? "<null>"));
				sb.AppendLine("AdditionalData: " + (xmlData ?? "<null>"));
			});

			return Guid.Empty;
		}
	}

	private Guid? GetSourceId(string? source)
	{
		// Records with a null or empty source are stored without a source id.
		if (string.IsNullOrEmpty(source))
		{
			return null;
		}

		if (_sourcesCache.TryGetValue(source, out var cachedId))
		{
			return cachedId;
		}

		// Double-checked: the lock-free read serves cached names, and the lock keeps two threads
		// from resolving the same new name at once.
		lock (_sourceCacheLock)
		{
			if (_sourcesCache.TryGetValue(source, out cachedId))
			{
				return cachedId;
			}

			var sourceId = _repository.ResolveOrCreateSourceId(source);
			_sourcesCache[source] = sourceId;

			return sourceId;
		}
	}

	private void EnsureSettingsLoaded()
	{
		if (_settingsResolved)
		{
			return;
		}

		// Double-checked, so the parameter is read at most once after the first success.
		lock (_settingsLock)
		{
			if (_settingsResolved)
			{
				return;
			}

			try
			{
				var loaded = ParamsManager.GetParam(AppContext, "LogSettings", Guid.Empty, string.Empty) as LogSettings;
				// A missing parameter gives non-disabled defaults, so logging turns on.
				_settings = loaded ?? CreateDefaultSettings(false);
				_settingsResolved = true;
			}
			catch (Exception)
			{
				// Settings that can not be read keep the current ones until a later read succeeds.
			}
		}
	}

	private void EnsureIndexes()
	{
		if (_indexesEnsured)
		{
			return;
		}

		// The flag is set only after the repository call returns; if it throws, the exception
		// reaches the caller and the next call tries again.
		lock (_indexesLock)
		{
			if (_indexesEnsured)
			{
				return;
			}

			_repository.EnsureIndexes();
			_indexesEnsured = true;
		}
	}

	private static LogSettings CreateDefaultSettings(bool disabled)
	{
		// With disabled false, LogMode keeps whatever value LogSettings gives it on construction.
		var settings = new LogSettings(new Dictionary<string, object>());

		if (disabled)
		{
			settings.LogMode = Prisanix.Log.LogMode.Disable;
		}

		return settings;
	}
}

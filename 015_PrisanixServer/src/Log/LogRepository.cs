/*
 * Runs all SQL for the log, audit and event-source tables. Writes go through the context's
 * DataSecond accessor itself, while each read uses an accessor created from it. Audit rows share
 * the Id of their log row, and log rows point to their source through SourceId. Deletes remove
 * audit rows before the log rows they belong to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Database;

namespace Prisanix.Server.Log;

// Low-level persistence for logging. Owns only SQL: writes, indexes, and reads.
// It knows how to execute against the write/read accessors and convert raw rows
// to log value objects, but holds no cache or business logic.
internal sealed class LogRepository
{
	private readonly KAppContext _context;

	public LogRepository(KAppContext context)
	{
		_context = context ?? throw new ArgumentNullException(nameof(context));
	}

	public DatabaseAccessor SecondDb => _context.DataSecond;

	public DatabaseAccessor GetWriteAccessor()
	{
		return SecondDb;
	}

	public DatabaseAccessor GetReadAccessor()
	{
		return SecondDb.Create();
	}

	public void EnsureIndexes()
	{
		var accessor = GetWriteAccessor();
		try
		{
			// Only SQLite and PostgreSQL get indexes; any other engine name skips index creation.
			// The unique index on source names is created only for SQLite.
			if (accessor.Name == "SQLite")
			{
				accessor.Execute("CREATE INDEX IF NOT EXISTS IX_aux_log_DateTime_Type ON aux_log(DateTime, Type, ObjectCode, ObjectName)");
				accessor.Execute("CREATE INDEX IF NOT EXISTS IX_aux_audit_Id ON aux_audit(Id)");
				accessor.Execute("CREATE UNIQUE INDEX IF NOT EXISTS IX_aux_event_sources_Name ON aux_event_sources(Name)");
			}
			else if (accessor.Name == "PostgreSQL")
			{
				accessor.Execute("CREATE INDEX IF NOT EXISTS IX_aux_log_DateTime_Type ON aux_log(DateTime, Type, ObjectCode, ObjectName)");
				accessor.Execute("CREATE INDEX IF NOT EXISTS IX_aux_audit_Id ON aux_audit(Id)");
			}
		}
		catch (Exception ex)
		{
			// Index creation is an optimization; never fail logging because of it.
			LogFailureLogger.Write("Failed to ensure log indexes.", ex);
		}
	}

	// Returns the source id, creating it on demand.
	// When another connection wins the race for a new source, the insert fails on the unique index: re-read the
	// winner's id instead of failing, so concurrent writers are safe.
	public Guid ResolveOrCreateSourceId(string source)
	{
		// This check sits outside the try, so an empty name throws ArgumentException unwrapped.
		// Database failures below come out wrapped in PrisanixException.
		if (string.IsNullOrEmpty(source))
		{
			throw new ArgumentException("Source name is required.", nameof(source));
		}

		var accessor = GetWriteAccessor();

		try
		{
			var sourceIdKoef = accessor.ExecuteScalar("SELECT Id FROM aux_event_sources WHERE Name = @Name", source);
			var sourceId = DataConverter.ToGuid(sourceIdKoef);

			// An empty Guid from the conversion counts as "no row found".
			if (sourceId != Guid.Empty)
			{
				return sourceId;
			}

			sourceId = Guid.NewGuid();

			try
			{
				accessor.Execute("INSERT INTO aux_event_sources (Id, Name) VALUES (@Id, @Name)", sourceId, source);
				return sourceId;
			}
			catch (System.Data.Common.DbException)
			{
				// Lost the race to another connection: its id is the one that exists now.
				sourceId = DataConverter.ToGuid(accessor.ExecuteScalar("SELECT Id FROM aux_event_sources WHERE Name = @Name", source));

				// If the re-read still finds nothing, the insert failed for some other reason, so
				// the original DbException is rethrown and then wrapped by the outer catch.
				if (sourceId == Guid.Empty)
				{
					throw;
				}

				return sourceId;
			}
		}
		catch (Exception ex)
		{
			throw new PrisanixException($"Can not get source id for '{source}'.", ex);
		}
	}

	public void InsertLogRecord(Guid id, Prisanix.Log.LogType type, string? objCode, string? objName, string userName,
		string windowsLogin, string computerName, Guid? sourceId, string? message, string? additionalData)
	{
		var accessor = GetWriteAccessor();

		// SQLite stamps the row with the context's NowDateTime. Other engines use the database's
		// CURRENT_TIMESTAMP, so that branch passes no DateTime argument and every later argument
		// moves one place earlier. Arguments follow the order in which their placeholders appear
		// in the text.
		if (accessor.Name == "SQLite")
		{
			accessor.Execute(
				@"INSERT INTO aux_log (Id, DateTime, Type, ObjectCode, ObjectName, UserName, WindowsLogin, ComputerName, SourceId, Message, AdditionalData)
					VALUES (@Id, @DateTime, @Type, @ObjectCode, @ObjectName, @UserName, @WindowsLogin, @ComputerName, @SourceId, @Message, @AdditionalData)",
				id, _context.NowDateTime, (int)type, objCode, objName,
				userName, windowsLogin, computerName, sourceId, message, additionalData);
		}
		else
		{
			accessor.Execute(
				@"INSERT INTO aux_log (Id, DateTime, Type, ObjectCode, ObjectName, UserName, WindowsLogin, ComputerName, SourceId, Message, AdditionalData)
					VALUES (@Id, CURRENT_TIMESTAMP, @Type, @ObjectCode, @ObjectName, @UserName, @WindowsLogin, @ComputerName, @SourceId, @Message, @AdditionalData)",
				id, (int)type, objCode, objName,
				userName, windowsLogin, computerName, sourceId, message, additionalData);
		}
	}

	public void InsertAuditRecord(Guid id, string? fieldName, int tableIndex, int number, int actionNumber, string? additionalData)
	{
		var accessor = GetWriteAccessor();

		accessor.Execute(
			@"INSERT INTO aux_audit (Id, FieldName, TableIndex, Number, ActionNumber, AdditionalData)
				VALUES (@Id, @FieldName, @TableIndex, @Number, @ActionNumber, @AdditionalData)",
				id, fieldName, tableIndex, number, actionNumber, additionalData);
	}

	public List<string> LoadSources()
	{
		var accessor = GetReadAccessor();
		var list = accessor.ExecuteToList("SELECT DISTINCT Name FROM aux_event_sources ORDER BY Name");

		return list.Select(x => DataConverter.ToString(x["Name"])!).ToList();
	}

	public List<Prisanix.Log.LogRecord> LoadLogRecords(DateTime start, DateTime end, IReadOnlyList<Prisanix.Log.LogType> types,
		string? source, string? keywords, string? objCode, string? objName, string? fieldName)
	{
		if (types == null)
		{
			throw new ArgumentNullException(nameof(types));
		}

		// An empty ARRAY() literal is not valid SQL, so "no types selected" short-circuits to
		// an empty result instead of producing a predicate that matches everything (or nothing,
		// depending on the engine).
		if (types.Count == 0)
		{
			return new List<Prisanix.Log.LogRecord>();
		}

		// Each filter appends its clause and its value together, keeping the arguments in the same
		// order as the placeholders in the query.
		var typeInts = types.Select(t => (int)t).ToList();
		var args = new List<object?> { start, end, typeInts };
		var query = @"SELECT l.*, s.Name as SourceName FROM aux_log l
				LEFT JOIN aux_event_sources s ON l.SourceId = s.Id
				WHERE l.DateTime BETWEEN @Start AND @End AND l.Type IN ARRAY(@Types)";

		if (!string.IsNullOrEmpty(source))
		{
			query += " AND s.Name = @Source";
			args.Add(source);
		}

		if (!string.IsNullOrEmpty(keywords))
		{
			query += " AND (l.UserName LIKE @Keywords OR l.ComputerName LIKE @Keywords OR l.Message LIKE @Keywords OR l.AdditionalData LIKE @Keywords)";
			// Wrapped for substring matching: keywords "disk" becomes "%disk%" and is tested
			// against user, computer, message and additional data.
			args.Add("%" + keywords + "%");
		}

		if (!string.IsNullOrEmpty(objCode))
		{
			query += " AND l.ObjectCode = @ObjCode";
			args.Add(objCode);
		}

		if (!string.IsNullOrEmpty(objName))
		{
			query += " AND l.ObjectName = @ObjName";
			args.Add(objName);
		}

		if (!string.IsNullOrEmpty(fieldName))
		{
			// Keeps only log rows that have at least one audit row for that field.
			query += " AND EXISTS (SELECT * FROM aux_audit a WHERE a.Id = l.Id AND a.FieldName = @FieldName)";
			args.Add(fieldName);
		}

		// BETWEEN includes both endpoints, and the newest rows come first.
		query += " ORDER BY DateTime DESC";

		var accessor = GetReadAccessor();
		var list = accessor.ExecuteToList(query, args.ToArray());

		return list.Select(x => new Prisanix.Log.LogRecord(x)).ToList();
	}

	public List<Prisanix.Log.AuditRecord> LoadAuditRecords(Guid id, string? fieldName)
	{
		var args = new List<object> { id };
		var query = "SELECT * FROM aux_audit WHERE Id = @Id";

		if (!string.IsNullOrEmpty(fieldName))
		{
			query += " AND FieldName = @FieldName";
			args.Add(fieldName);
		}

		// ActionNumber gives the order in which the changes of one log entry were written.
		query += " ORDER BY ActionNumber";

		var accessor = GetReadAccessor();
		var list = accessor.ExecuteToList(query, args.ToArray());

		return list.Select(x => new Prisanix.Log.AuditRecord(x)).ToList();
	}

	public DateTime GetMinLogDate(DateTime defaultValue)
	{
		var accessor = GetReadAccessor();
		var minDateObj = accessor.ExecuteScalar("SELECT Min(DateTime) FROM aux_log");

		// defaultValue is passed for the conversion to fall back on when the table is empty and
		// MIN returns no date.
		return DataConverter.ToDateTime(minDateObj, defaultValue);
	}

	public int ClearByPeriod(DateTime startDate, DateTime endDate)
	{
		var accessor = GetWriteAccessor();

		// Audit rows are found through their log rows' Ids, so they are deleted first; deleting
		// the log rows first would leave the audit rows unreachable. The returned count comes from
		// the log delete only.
		accessor.Execute(
			"DELETE FROM aux_audit WHERE Id IN (SELECT Id FROM aux_log WHERE DateTime BETWEEN @StartDate AND @EndDate)",
			startDate, endDate);

		return accessor.Execute("DELETE FROM aux_log WHERE DateTime BETWEEN @StartDate AND @EndDate", startDate, endDate);
	}

	public int ClearBefore(DateTime clearDateTime)
	{
		var accessor = GetWriteAccessor();

		// Same order as ClearByPeriod, but this removes rows strictly earlier than clearDateTime.
		accessor.Execute(
			"DELETE FROM aux_audit WHERE Id IN (SELECT Id FROM aux_log WHERE DateTime < @ClearDate)",
			clearDateTime);

		return accessor.Execute("DELETE FROM aux_log WHERE DateTime < @ClearDate", clearDateTime);
	}
}

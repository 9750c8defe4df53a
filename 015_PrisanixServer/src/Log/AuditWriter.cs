using System;
using System.Collections.Generic;
using System.Text;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Log;
using Prisanix.Metadata;
using NLog;

namespace Prisanix.Server.Log;

/// <summary>
/// Writes one audit record for each changed field of a row.
/// </summary>
internal sealed class AuditWriter
{
	private readonly LogRepository _repository;

	public AuditWriter(LogRepository repository)
	{
		_repository = repository ?? throw new ArgumentNullException(nameof(repository));
	}

	/// <summary>
	/// actionNumber is passed by ref and advances only on successful inserts, so across calls
	/// successful records get consecutive numbers. tableIndex and number default to -1. A field is
	/// recorded under its name in metaData (rows read from PostgreSQL carry lower-case column names).
	/// </summary>
	public void WriteRowChanges(Guid id, ref int actionNumber, KDataRow row, string objType, ICollection<string> skipFields = null, int tableIndex = -1, int number = -1, BaseMetadata metaData = null)
	{
		if (row == null || !row.HaveChanges())
		{
			return;
		}

		foreach (string rowFieldName in row.GetChangedFields())
		{
			string fieldName = metaData?.GetFieldByDbName(rowFieldName)?.DbFieldName ?? rowFieldName;
			if (skipFields != null && skipFields.Contains(fieldName))
			{
				continue;
			}

			string oldValue = null;
			string newValue = null;
			try
			{
				// Binary values are recorded as "[]" rather than their contents.
				oldValue = row.GetOldValue(fieldName) is byte[]
					? "[]"
					: DataConverter.ToString(row.GetOldValue(fieldName));
				newValue = row[fieldName] is byte[] ? "[]" : DataConverter.ToString(row[fieldName]);

				FieldChangeData changeData = new FieldChangeData(oldValue, newValue)
				{
					ObjectType = objType
				};

				_repository.InsertAuditRecord(id, fieldName, tableIndex, number, actionNumber,
					ParametrizedObject.WriteTree(changeData));
				actionNumber++;
			}
			catch (Exception ex)
			{
				// Values are copied into locals before the callback so the logged details keep the
				// failing field's state.
				int capturedAction = actionNumber;
				string capturedOld = oldValue;
				string capturedNew = newValue;
				int capturedTable = tableIndex;
				int capturedNumber = number;

				// A failed field is logged and skipped, so the remaining fields are still written
				// and nothing is rethrown.
				LogFailureLogger.Write("Unexpected error occurred during writing changes to log.", ex, sb =>
				{
					sb.AppendLine($"Id: {id}");
					sb.AppendLine($"ActionNumber: {capturedAction}");
					sb.AppendLine($"OldValue: {capturedOld ?? "<null>"}");
					sb.AppendLine($"NewValue: {capturedNew ?? "<null>"}");
					sb.AppendLine($"TableIndex: {capturedTable}");
					sb.AppendLine($"Number: {capturedNumber}");
				});
			}
		}
	}
}

/// <summary>
/// Reports audit-writing failures to NLog and, on Windows, to the system event log.
/// </summary>
internal static class LogFailureLogger
{
	private const string EventLogSource = "Prisanix";
	private static readonly Logger ErrorLog = LogManager.GetLogger("Error");

	public static void Write(string title, Exception ex, Action<StringBuilder> appendDetails = null)
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine(title);
		if (ex != null)
		{
			sb.AppendLine("Exception: " + ex);
		}

		appendDetails?.Invoke(sb);

		string message = sb.ToString();
		ErrorLog.Error(message);
		WriteToWindowsLog(message);
	}

	private static void WriteToWindowsLog(string message)
	{
#if NETFRAMEWORK
		if (Environment.OSVersion.Platform != PlatformID.Win32NT)
#else
		if (!OperatingSystem.IsWindows())
#endif
		{
			return;
		}

		try
		{
			// Registering an event source may need elevated rights; any failure here is swallowed
			// and the write is still attempted.
			if (!System.Diagnostics.EventLog.SourceExists(EventLogSource))
			{
				System.Diagnostics.EventLog.CreateEventSource(EventLogSource, "Application");
			}
		}
		catch (System.Security.SecurityException)
		{
			// No permissions to manage event log source - fall back to writing entry only.
		}
		catch
		{
			// Ignore and still try writing - maybe the source exists already or we can write anyway.
		}

		try
		{
			System.Diagnostics.EventLog.WriteEntry(EventLogSource, message, System.Diagnostics.EventLogEntryType.Error);
		}
		catch
		{
			// Last resort: nothing else we can do - NLog already recorded the error.
		}
	}
}

/*
 * Sends log writes and log queries to the server through the client context's Execute callback.
 * Additional data is packed with ToFastBinary, and query results come back as bytes that
 * Utils.FromFastBinary unpacks. If a remote write throws, the record is rebuilt as plain text with
 * the current user and the OS login and written to the Windows event log instead. On other
 * platforms the record is dropped. WriteChanges and WriteToLog are not supported on this side and
 * throw.
 */
using Prisanix;
using Prisanix.Client;
using Prisanix.Core;
using Prisanix.Log;
using Prisanix.Remote.Abstractions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;

namespace ClientRuntime;

/// <summary>
/// Client-side log: every write is sent to the server.
/// </summary>
internal class RemoteLogWriter : Prisanix.Log.Log {

	/// <summary>
	/// The same source name is used to register the source and to write each entry.
	/// </summary>
	private const string EventLogSource = "PrisanixClient";
	private readonly KClientContext _appContext;

	public RemoteLogWriter(KClientContext appContext) {
		_appContext = appContext;
	}

	public override void Write(LogType type, string source, string message, AddData data) {
		try {
			// The lambda returns true only so that Execute has a result; the value is discarded.
			_appContext.Execute((api) => {
				api.Write((int)type, source, message, data.ToFastBinary());
				return true;
			});
		} catch (Exception ex) {
			// Data may be null here; it is then printed as "<null>" in the fallback text.
			var actualData = data != null ? ParametrizedObject.WriteTree(data) : null;
			var actualUser = KApp.Context.Users.CurrentUser;
			var userName = actualUser?.Name ?? string.Empty;
			var fallbackMessage = new System.Text.StringBuilder();
			fallbackMessage.AppendLine("Unexpected error occurred during writing to log.");
			fallbackMessage.AppendLine("Exception: " + ex);
			fallbackMessage.AppendLine("Type: " + type.ToString());
			fallbackMessage.AppendLine("UserName: " + userName);
			fallbackMessage.AppendLine("WindowsLogin: " + Environment.UserName);
			fallbackMessage.AppendLine("Source: " + (source ?? "<null>"));
			fallbackMessage.AppendLine("Message: " + (message ?? "<null>"));
			fallbackMessage.AppendLine("AdditionalData: " + (actualData ?? "<null>"));
			// Fallback: write to Windows Event Log
			WriteToEventLogFallback(fallbackMessage.ToString());
		}
	}

	/// <summary>
	/// Registration and writing are tried separately, so a failed registration still lets the write
	/// go through to a source that already exists.
	/// </summary>
	private void WriteToEventLogFallback(string logText) {
		// The Windows event log exists only on Windows.
		if (!OperatingSystem.IsWindows()) return;
		try {
			if (!EventLog.SourceExists(EventLogSource)) EventLog.CreateEventSource(EventLogSource, "Application");
		} catch (SecurityException) {
			// Insufficient privileges
		}

		try {
			// Any exception is swallowed, so a failed log write never reaches the caller of Write.
			EventLog.WriteEntry(EventLogSource, logText, EventLogEntryType.Error);
		} catch {
			// Last resort - ignore silently
		}
	}

	public override void WriteChanges(string source, BaseObject obj) {
		throw new NotSupportedException();
	}

	public override Guid WriteToLog(LogType type, string userName, string objCode, string objName, string source, string message, AddData data) {
		throw new NotSupportedException();
	}

	public override List<string> LoadSources() {
		return _appContext.Execute((api) => api.LoadSources()).ToList();
	}

	public override List<LogRecord> LoadLogRecords(DateTime start, DateTime end, List<LogType> types, string source,
		string keywords, string objCode, string objName, string fieldName) {
		// The log types go over the wire as their integer values.
		var bytes = _appContext.Execute((api) => api.LoadLogRecords(start, end, types.Select(t => (int)t).ToList(), source,
			keywords, objCode, objName, fieldName));
		return Utils.FromFastBinary<List<LogRecord>>(bytes);
	}

	public override List<AuditRecord> LoadAuditRecords(Guid id, string fieldName) {
		var bytes = _appContext.Execute((api) => api.LoadAuditRecords(id, fieldName));
		return Utils.FromFastBinary<List<AuditRecord>>(bytes);
	}
}

/*
 * Keeps document drafts in a local SQLite file, one row per document code, so they survive a
 * restart of the process. Each operation opens its own connection through OpenConnection, which
 * sets a busy timeout and creates the table if it is missing, so no separate setup call is needed.
 * A lock held by each instance serializes Upsert, List and Delete. List and Delete treat a missing
 * file as "no drafts"; only Upsert creates the folder and the file.
 */
using System.Data.Common;
using Prisanix.UI.Abstractions.Settings;
using Microsoft.Data.Sqlite;

namespace Prisanix.Client.Drafts
{
	/// <summary>
	/// Копия документа для отправки на сервер после восстановления связи.
	/// </summary>
	/// <remarks>
	/// Файл лежит в <see cref="LocalUserParameter.GetAppDataDirectory"/> и переживает смерть
	/// процесса; запись под тем же кодом документа заменяет предыдущую. После восстановления связи копии
	/// отправляются через <c>Repository.SaveChanges</c> того же подключения, без участия пользователя.
	/// </remarks>
	public sealed class DocumentDraftRecord
	{
		public Guid DocCode { get; set; }
		public Guid UserCode { get; set; }
		public string ObjectName { get; set; }
		public string Number { get; set; }
		/// <summary>
		/// Stored as a tick count; after a read the value keeps its ticks but its Kind is
		/// Unspecified.
		/// </summary>
		public DateTime? LastUpdate { get; set; }
		public DateTime CapturedAt { get; set; }
		/// <summary>
		/// A null payload is saved as an empty array, because the column is NOT NULL.
		/// </summary>
		public byte[] Payload { get; set; }
	}

	/// <summary>
	/// Локальная очередь неотправленных документов: SQLite-файл рядом с параметрами пользователя.
	/// </summary>
	public sealed class DocumentDraftStore
	{
		private readonly string _databasePath;
		private readonly object _sync = new();

		public DocumentDraftStore(string databasePath)
		{
			if (string.IsNullOrWhiteSpace(databasePath)) {
				throw new ArgumentException(nameof(databasePath));
			}
			this._databasePath = databasePath;
		}

		/// <summary>Сохраняет черновик, заменяя запись с тем же кодом документа.</summary>
		public void Upsert(DocumentDraftRecord draft)
		{
			if (draft == null) {
				throw new ArgumentNullException(nameof(draft));
			}
			// The document code is the primary key, so an empty code is refused before any
			// database work.
			if (draft.DocCode == Guid.Empty) {
				throw new ArgumentException(nameof(draft.DocCode));
			}
			lock (this._sync) {
				// CreateDirectory does nothing if the folder already exists; a null directory name
				// falls back to ".".
				Directory.CreateDirectory(Path.GetDirectoryName(this._databasePath) ?? ".");
				using var connection = this.OpenConnection();
				using var command = connection.CreateCommand();
				// A conflict on doc_code overwrites every column, including user_code, so saving
				// the same document again replaces the earlier draft.
				command.CommandText = @"INSERT INTO document_draft
								(doc_code, user_code, object_name, number, last_update_ticks, captured_at, payload)
							  VALUES ($doc, $user, $name, $number, $updated, $captured, $payload)
							  ON CONFLICT(doc_code) DO UPDATE SET
								user_code = excluded.user_code,
								object_name = excluded.object_name,
								number = excluded.number,
								last_update_ticks = excluded.last_update_ticks,
								captured_at = excluded.captured_at,
								payload = excluded.payload";
				command.Parameters.AddWithValue("$doc", draft.DocCode.ToString("D"));
				command.Parameters.AddWithValue("$user", draft.UserCode.ToString("D"));
				command.Parameters.AddWithValue("$name", draft.ObjectName ?? string.Empty);
				command.Parameters.AddWithValue("$number", (object)draft.Number ?? DBNull.Value);
				// The cast to object lets ?? choose between the ticks and DBNull; a null
				// LastUpdate becomes a NULL column.
				command.Parameters.AddWithValue("$updated", (object)draft.LastUpdate?.Ticks ?? DBNull.Value);
				// The "o" format round-trips, and List parses it with RoundtripKind, so the value
				// comes back with Kind Utc.
				command.Parameters.AddWithValue("$captured", draft.CapturedAt.ToUniversalTime().ToString("o"));
				var payload = command.CreateParameter();
				payload.ParameterName = "$payload";
				payload.Value = draft.Payload ?? Array.Empty<byte>();
				command.Parameters.Add(payload);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>Черновики пользователя, по одному на документ.</summary>
		public IList<DocumentDraftRecord> List(Guid userCode)
		{
			lock (this._sync) {
				// Returning early avoids creating an empty database just to read it.
				if (!File.Exists(this._databasePath)) {
					return new List<DocumentDraftRecord>();
				}
				var result = new List<DocumentDraftRecord>();
				using var connection = this.OpenConnection();
				using var command = connection.CreateCommand();
				command.CommandText = @"SELECT doc_code, user_code, object_name, number, last_update_ticks, captured_at, payload
						  FROM document_draft
						  WHERE user_code = $user";
				command.Parameters.AddWithValue("$user", userCode.ToString("D"));
				using var reader = command.ExecuteReader();
				while (reader.Read()) {
					// Every column is read by position, so the order must match the SELECT list
					// above.
					result.Add(new DocumentDraftRecord {
						DocCode = Guid.Parse(reader.GetString(0)),
						UserCode = Guid.Parse(reader.GetString(1)),
						ObjectName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
						Number = reader.IsDBNull(3) ? null : reader.GetString(3),
						LastUpdate = reader.IsDBNull(4) ? null : new DateTime(reader.GetInt64(4)),
						CapturedAt = DateTime.Parse(reader.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
						Payload = (byte[])reader.GetValue(6)
					});
				}
				return result;
			}
		}

		/// <summary>Удаляет черновик документа; отсутствие записи — не ошибка.</summary>
		public void Delete(Guid docCode)
		{
			lock (this._sync) {
				// With no file there is nothing to delete, and the file is not created.
				if (!File.Exists(this._databasePath)) {
					return;
				}
				using var connection = this.OpenConnection();
				using var command = connection.CreateCommand();
				command.CommandText = "DELETE FROM document_draft WHERE doc_code = $doc";
				command.Parameters.AddWithValue("$doc", docCode.ToString("D"));
				command.ExecuteNonQuery();
			}
		}

		private SqliteConnection OpenConnection()
		{
			// With pooling off, disposing the connection really closes it instead of keeping it in
			// a pool.
			var builder = new SqliteConnectionStringBuilder {
				DataSource = this._databasePath,
				Mode = SqliteOpenMode.ReadWriteCreate,
				Cache = SqliteCacheMode.Shared,
				Pooling = false
			};
			var connection = new SqliteConnection(builder.ToString());
			connection.Open();
			using (var pragma = connection.CreateCommand()) {
				// A lock held by another connection is waited on for up to 3000 ms before the
				// command fails as busy.
				pragma.CommandText = "PRAGMA busy_timeout = 3000";
				pragma.ExecuteNonQuery();
			}
			using var schema = connection.CreateCommand();
			// This runs on every open; IF NOT EXISTS makes it do nothing once the table exists.
			schema.CommandText = @"CREATE TABLE IF NOT EXISTS document_draft (
						doc_code TEXT NOT NULL PRIMARY KEY,
						user_code TEXT NOT NULL,
						object_name TEXT NOT NULL,
						number TEXT NULL,
						last_update_ticks INTEGER NULL,
						captured_at TEXT NOT NULL,
						payload BLOB NOT NULL
					)";
			schema.ExecuteNonQuery();
			return connection;
		}
	}
}

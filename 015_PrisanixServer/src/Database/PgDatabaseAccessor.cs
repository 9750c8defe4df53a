/*
 * Runs SQL against PostgreSQL through Npgsql, shares one connection and transaction across calls,
 * streams rows in with binary COPY, and backs up or restores the database by running pg_dump and
 * psql. Every query method passes a callback to DoCommand, which rewrites the SQL, picks the
 * connection and transaction, and binds values through CheckAndAddParameters and AddParameter
 * before the callback runs. While BeginTransaction has set _currentConnection and
 * _currentTransaction, DoCommand and BulkInsert reuse them and leave the end of the transaction to
 * CommitTransaction or RollbackTransaction. Otherwise each call opens, commits and disposes its
 * own. Nested BeginTransaction calls are counted, so each needs a matching Commit or Rollback
 * before the outermost one ends the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Npgsql;
using Prisanix.Database;
using System.Text.RegularExpressions;
using System.Threading;
using Prisanix.Server.Database;
using Prisanix.Core;

namespace Prisanix.Server.Database
{
	public class PgDatabaseAccessor : ServerDatabaseAccessor
	{
		/// <summary>
		/// Shared connection and transaction opened by BeginTransaction and cleared when the
		/// outermost CommitTransaction or RollbackTransaction ends them; while both are set,
		/// DoCommand and BulkInsert run on them without committing.
		/// </summary>
		NpgsqlConnection _currentConnection;
		NpgsqlTransaction _currentTransaction;
		/// <summary>
		/// Number of BeginTransaction calls nested inside the first one; each Commit or Rollback
		/// takes one off, and only a call that finds it at zero ends the transaction.
		/// </summary>
		int _dataAccessCount;
		/// <summary>
		/// Set by an inner RollbackTransaction so that the outermost CommitTransaction rolls back
		/// instead of committing.
		/// </summary>
		bool _wasRollBack;
		/// <summary>
		/// When true, DoCommand wraps each command run outside a shared transaction in its own
		/// transaction; when false, such commands run without one.
		/// </summary>
		readonly bool _autoTransaction;

		/// <summary>
		/// Seconds given to each command and, when above zero, to the bulk copy; the constructor
		/// sets 0, which means no limit for commands.
		/// </summary>
		public sealed override int CommandTimeOut { get; set; }
		public delegate void DoCommandHandler(NpgsqlCommand comm);
		public delegate bool ExecuteReaderHandler(IDataReader reader);

		protected void CheckAndAddParameters(string sql, NpgsqlCommand cmd, object[] parameters)
		{
			// Lazy match of '@' plus at least one character up to the next word boundary, so
			// "@name," gives "@name".
			Regex regex = new Regex(@"@.+?\b");
			var matches = regex.Matches(sql);
			List<string> paramNames = new List<string>(matches.Count);
			foreach(var match in matches)
			{
				if(!paramNames.Contains(match.ToString()))
				{
					paramNames.Add(match.ToString());
				}
			}
			// Pair form: there are twice as many values as names, and exactly half of them are
			// strings starting with '@', e.g. ("@id", 5, "@n", "x"); even entries are names and
			// odd entries are their values.
			if(paramNames.Count * 2 == parameters.Length && parameters.Length > 0 && parameters.Count(p => p != null && p.ToString().StartsWith("@")) == (parameters.Length / 2))
			{
				for (int i = 0; i < parameters.Length; i += 2)
					AddParameter(cmd, parameters[i].ToString(), parameters[i + 1]);
			}
			else if(paramNames.Count != parameters.Length && parameters.Length > 0)
			{
				throw new ArgumentException("Not enough parameters. Parsed: " + paramNames.Count + ". Actual: " + parameters.Length + ".");
			}
			else
			{
				// Positional form: the i-th value goes to the i-th distinct name, so a name
				// repeated in the SQL takes a single value.
				for (int i = 0; i < parameters.Length; i++)
					AddParameter(cmd, paramNames[i], parameters[i]);
			}
		}

		/// <summary>
		/// Converts a value into something Npgsql can bind. A Core.Property is unwrapped first so
		/// its inner value still passes the enum and sequence checks below. Enums become ints.
		/// Sequences of int, string, DateTime or decimal become arrays, which PostgreSQL receives
		/// as array parameters for the =ANY and &lt;&gt;ALL forms that DoCommand produces. Null
		/// becomes DBNull.
		/// </summary>
		private void AddParameter(NpgsqlCommand cmd, string paramName, object value)
		{
			if (value is Core.Property _val)
			{
				value = _val.GetValue();
			}
            
			// Convert enum to int for PostgreSQL
			if (value is Enum enumValue)
			{
				value = (int)value;
			}

			// A string is IEnumerable<char>, not IEnumerable<string>, so it reaches the last
			// branch and binds as a scalar.
			if (value is IEnumerable<int> vi)
				cmd.Parameters.AddWithValue(paramName, vi.ToArray());
			else if (value is IEnumerable<string> vs)
				cmd.Parameters.AddWithValue(paramName, vs.ToArray());
			else if (value is IEnumerable<DateTime> vd)
				cmd.Parameters.AddWithValue(paramName, vd.ToArray());
			else if (value is IEnumerable<decimal> vdc)
				cmd.Parameters.AddWithValue(paramName, vdc.ToArray());
			else
				cmd.Parameters.AddWithValue(paramName, value ?? DBNull.Value);
		}

		/// <summary>
		/// Stores the connection string with its database name lowercased, the same form
		/// CreateDatabase uses when it creates the database under a quoted name.
		/// </summary>
		public PgDatabaseAccessor(string connString, bool autoTransaction)
		{
			CanUseBulkCopy = true;
			ConnectionString = NormalizeConnString(connString);
			NpgsqlConnectionStringBuilder conStrBuilder = new NpgsqlConnectionStringBuilder {ConnectionString = ConnectionString};
			conStrBuilder["database"] = conStrBuilder["database"].ToString().ToLower();
			ConnectionString = conStrBuilder.ToString();

			_autoTransaction = autoTransaction;
			CommandTimeOut = 0; // Default is no timeout, just like SQL
		}

		public override string Name => "PostgreSQL";

		public override DatabaseAccessor Create()
		{
			return Create(ConnectionString);
		}

		public override DatabaseAccessor Create(bool autoTransaction)
		{
			return Create(ConnectionString, autoTransaction);
		}

		/// <summary>
		/// Accessors made by the Create overloads start with no shared transaction; the overloads
		/// without a flag turn auto transactions on.
		/// </summary>
		public override DatabaseAccessor Create(string connString)
		{
			return new PgDatabaseAccessor(connString, true);
		}

		public override DatabaseAccessor Create(string connString, bool autoTransaction)
		{
			return new PgDatabaseAccessor(connString, autoTransaction);
		}

		/// <summary>
		/// Shared path of every query method: rewrites the SQL, chooses the connection and
		/// transaction, binds parameters, runs the handler while everything is open, and then
		/// commits or rolls back only what it created itself.
		/// </summary>
		private void DoCommand(DoCommandHandler doHandler, string sql, params Object[] parameters)
		{
			// Square brackets are removed everywhere in the text. "NOT IN ARRAY(" is rewritten
			// before "IN ARRAY(", because the reverse order would turn "x NOT IN ARRAY(@ids)" into
			// "x NOT =ANY(@ids)" instead of "x <>ALL(@ids)".
			sql = sql.Replace("[", "").Replace("]", "");
			//pgsql не умеет в NOT IN ARRAY
			sql = Regex.Replace(sql, "NOT IN ARRAY\\(", "<>ALL(", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, "IN ARRAY\\(", "=ANY(", RegexOptions.IgnoreCase);

			NpgsqlConnection connection = null;
			NpgsqlTransaction transaction = null;

			try
			{
				// Reuses the shared connection when BeginTransaction opened one; otherwise opens a
				// connection that the finally block disposes.
				connection = _currentConnection ?? new NpgsqlConnection(ConnectionString);
				if (connection.State != ConnectionState.Open)
					connection.Open();

                //если нет текущих транзакций, то создаем
                transaction = _currentTransaction;
				// A per-call transaction is created only when there is no shared one and auto
				// transactions are on; PostgreSQL runs read uncommitted as read committed.
				if(transaction == null && _autoTransaction)
					transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);

				using (NpgsqlCommand command = new NpgsqlCommand(sql, connection, transaction))
				{
					command.CommandTimeout = CommandTimeOut;

					// Names are parsed from the rewritten SQL, which is the text the command
					// actually sends.
					CheckAndAddParameters(sql, command, parameters);

					// Handlers must finish with the command inside this call, as the reader loops
					// in ExecuteToList and ExecuteToOne do, because the connection may be disposed
					// right after.
					if (doHandler != null)
						doHandler(command);
				}
			}
			catch (Exception exception)
			{
				// On failure only a per-call transaction is rolled back, and clearing the variable
				// stops the finally block from committing it. A shared transaction is left for the
				// caller to roll back.
				if (_currentConnection == null && _currentTransaction == null && transaction != null)
				{
					transaction.Rollback();
					transaction.Dispose();
					transaction = null;
				}

				throw;
			}
			finally
			{
				// With no shared connection, the per-call transaction is committed and the
				// connection disposed after a successful run; a shared connection stays open for
				// later calls.
				if (_currentConnection == null && _currentTransaction == null)
				{
					if (transaction != null)
					{
						transaction.Commit();
						transaction.Dispose();
					}

					connection?.Dispose();
				}
			}
		}

		/// <summary>
		/// Opens and closes one connection to classify reachability. SocketException gives
		/// ServerNotFound, PostgreSQL error 3D000 gives DatabaseNotFound, other Npgsql errors give
		/// Unknown, and any other exception propagates.
		/// </summary>
		public override ConnectionError CheckConnect()
		{
			try
			{
				NpgsqlConnectionStringBuilder conStrBuilder = new NpgsqlConnectionStringBuilder {ConnectionString = ConnectionString};
				// Pooling is off so the check really opens a new connection instead of taking an
				// idle pooled one.
				conStrBuilder["pooling"] = "false";
				try
				{
					using (NpgsqlConnection connection = new NpgsqlConnection(conStrBuilder.ToString()))
					{
						connection.Open();
					}
				}
				catch (System.Net.Sockets.SocketException)
				{
					return ConnectionError.ServerNotFound;
				}
				catch (PostgresException ex)
				{
					// PostgresException derives from NpgsqlException, so it must be caught before
					// the more general clause below.
					if (ex.SqlState == "3D000")
						return ConnectionError.DatabaseNotFound;
					return ConnectionError.Unknown;
				}
				catch (NpgsqlException)
				{
					return ConnectionError.Unknown;
				}
				return ConnectionError.None;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Connects to the postgres maintenance database, because the target does not exist yet,
		/// and creates the target owned by the connection's user. Returns true on success;
		/// PostgreSQL errors, such as one for an existing database, propagate.
		/// </summary>
		public override bool CreateDatabase()
		{
			try
			{
				NpgsqlConnectionStringBuilder conStrBuilder = new NpgsqlConnectionStringBuilder {ConnectionString = ConnectionString};

				// Lowercased and then quoted, so the new name matches the lowercased name the
				// constructor keeps.
				string dbName = conStrBuilder["database"].ToString().ToLower();
				conStrBuilder["database"] = "postgres";
				conStrBuilder["pooling"] = "false";
				using (NpgsqlConnection connection = new NpgsqlConnection(conStrBuilder.ToString()))
				{
					connection.Open();
					using (NpgsqlCommand command =
						new NpgsqlCommand($"CREATE DATABASE {QuotePgIdentifier(dbName)} WITH OWNER = {QuotePgIdentifier(conStrBuilder.Username)} ENCODING = 'UTF8' CONNECTION LIMIT=-1", connection))
					{
						command.ExecuteNonQuery();
					}
				}
				return true;
			}
			catch (PostgresException ex)
			{
				throw;
			}
		}

		public override void BeginTransaction()
		{
			BeginTransaction(IsolationLevel.ReadCommitted);
		}

		/// <summary>
		/// Starts a shared transaction or joins one. Example: Begin, Begin leaves the count at 1;
		/// the first Commit lowers it to 0 and returns, and the second Commit really commits.
		/// Joining with a different isolation level throws.
		/// </summary>
		public override void BeginTransaction(IsolationLevel level)
		{
			// If only one of the pair is set, both are disposed and a fresh connection and
			// transaction replace them.
			if (_currentConnection == null || _currentTransaction == null)
			{
				_currentConnection?.Dispose();
				_currentTransaction?.Dispose();

				_wasRollBack = false;
				_currentConnection = new NpgsqlConnection(ConnectionString);
				_currentConnection.Open();
				_currentTransaction = _currentConnection.BeginTransaction(level);
				_dataAccessCount = 0;
			}
			else if (_currentTransaction.IsolationLevel == level)
			{
				_dataAccessCount++;
			}
			else
			{
				throw new PrisanixException("Incorrect isolation level for current transaction.");
			}
		}

		/// <summary>
		/// Returns true only at the outermost level, when the count is already 0; otherwise takes
		/// one off and returns false.
		/// </summary>
		private bool DecreaseAndCheckCount()
		{
			if(_dataAccessCount > 0)
			{
				_dataAccessCount--;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Does nothing without a shared transaction. Example: Begin, Begin, Rollback marks the
		/// rollback and lowers the count to 0, so the following Commit rolls back instead of
		/// committing.
		/// </summary>
		public override void CommitTransaction()
		{
			if (_currentConnection != null && _currentTransaction != null)
			{
				if (!DecreaseAndCheckCount())
					return;

				if (_wasRollBack)
					_currentTransaction.Rollback();
				else
					_currentTransaction.Commit();

				// Clearing the pair sends later DoCommand and BulkInsert calls back to per-call
				// connections.
				_currentConnection.Dispose();
				_currentTransaction.Dispose();

				_currentConnection = null;
				_currentTransaction = null;
				_wasRollBack = false;
				_dataAccessCount = 0;
			}
		}

		public override void RollbackTransaction()
		{
			RollbackTransaction(false);
		}

		/// <summary>
		/// An inner rollback without force only marks the transaction and lowers the count; the
		/// outermost one, or any with force set, rolls back at once. The count is lowered before
		/// force is checked.
		/// </summary>
		public override void RollbackTransaction(bool force)
		{
			if (_currentConnection != null && _currentTransaction != null)
			{
				if(!DecreaseAndCheckCount() && !force)
				{
					_wasRollBack = true;
					return;
				}
				// Errors from Rollback are swallowed so the connection is still disposed and the
				// shared state cleared.
				try
				{
					_currentTransaction.Rollback();
				}
				catch
				{
				}

				_currentConnection.Dispose();

				_currentConnection = null;
				_currentTransaction = null;
				_dataAccessCount = 0;
			}
		}

		/// <summary>
		/// Copies each row into a KDataRow while the reader is open inside DoCommand; no rows give
		/// an empty list.
		/// </summary>
		public override IList<KDataRow> ExecuteToList(string sql, params Object[] parameters)
		{
			var result = new List<KDataRow>();
			DoCommand(comm =>
			{
				using (var reader = comm.ExecuteReader(CommandBehavior.Default))
				{
					while (reader.Read())
						result.Add(new KDataRow(reader));
				}
			}, sql, parameters);
			return result;
		}

		/// <summary>
		/// Returns the first row only, or null when the query returns none.
		/// </summary>
		public override KDataRow ExecuteToOne(string sql, params Object[] parameters)
		{
			KDataRow result = null;
			DoCommand(comm =>
			{
				using (var reader = comm.ExecuteReader(CommandBehavior.SingleRow))
				{
					if (reader.Read())
						result = new KDataRow(reader);
				}
			}, sql, parameters);
			return result;
		}

		/// <summary>
		/// Returns the first column of the first row, following ADO.NET ExecuteScalar: null when
		/// there are no rows and DBNull for a SQL NULL.
		/// </summary>
		public override object ExecuteScalar(string sql, params Object[] parameters)
		{
			object result = null;
			DoCommand(comm =>
			{
				result = comm.ExecuteScalar();
			}, sql, parameters);
			return result;
		}

		public override void UseHints(ParameterHint[] hints)
		{
		}

		public override void ClearHints()
		{
		}

		/// <summary>
		/// Returns the affected row count reported by ExecuteNonQuery.
		/// </summary>
		public override int Execute(string sql, params Object[] parameters)
		{
			int result = 0;
			DoCommand(comm =>
			{
				result = comm.ExecuteNonQuery();
			}, sql, parameters);
			return result;
		}

		/// <summary>
		/// The adapter fills the caller's table from the command DoCommand prepared, so commit and
		/// disposal follow the same rules as the other query methods.
		/// </summary>
		public override void FillTable(System.Data.DataTable table, string sql, params object[] parameters)
		{
			DoCommand(comm =>
			{
				using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(comm))
				{
					da.Fill(table);
				}

			}, sql, parameters);
		}

		/// <summary>
		/// Streams every row of the reader into the table with binary COPY. Unlike DoCommand, it
		/// creates a per-call transaction whenever no shared one exists, whatever the auto
		/// transaction flag says, and commits it only after the copy completes.
		/// </summary>
		public override void BulkInsert(string table, IDataReader reader)
		{
			NpgsqlConnection connection = null;
			NpgsqlTransaction transaction = null;

			try
			{
				connection = _currentConnection ?? new NpgsqlConnection(ConnectionString);
				if (connection.State != ConnectionState.Open)
					connection.Open();

				//если нет текущих транзакций, то создаем
				if (_currentTransaction != null)
					transaction = _currentTransaction;
				
				if (transaction == null)
					transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);

				// Target columns are the reader's field names in reader order; table and column
				// names go into the COPY text exactly as given.
				List<string> cols = new List<string>();
				for (int i = 0; i < reader.FieldCount; i++)
					cols.Add(reader.GetName(i));

				using (var writer = connection.BeginBinaryImport($"COPY {table}({string.Join(",", cols.ToArray())}) FROM STDIN (FORMAT BINARY)"))
				{
					// With CommandTimeOut set to 0 (unlimited) the copy falls back to PgToolTimeout.
					writer.Timeout = TimeSpan.FromSeconds(CommandTimeOut > 0
						? CommandTimeOut
						: (int)PgToolTimeout.TotalSeconds);

					while (reader.Read())
					{

						writer.StartRow();
						for (int i = 0; i < cols.Count; i++)
						{
							var value = reader.GetValue(i);
							// Null and DBNull are written as NULL without looking at the type.
							if (value == null || value == DBNull.Value) { writer.WriteNull(); continue; }

							// The reader's type name is tried first, and the value's CLR type name
							// is the fallback.
							var typeName = reader.GetDataTypeName(i) ?? value.GetType().FullName;
							// Normalise forms like "System.Int64" down to "Int64".
							if (typeName.StartsWith("System.", StringComparison.Ordinal))
								typeName = typeName.Substring("System.".Length);

							// Each case passes a value of the exact .NET type named, converting
							// when the boxed value differs; for example, a long in an "Int32"
							// column goes through Convert.ToInt32. Any type name not listed here,
							// such as Double, is written as NULL.
							switch (typeName)
							{
								case "Guid": writer.Write(value is Guid g ? g : reader.GetGuid(i)); break;
								case "String": writer.Write(value as string ?? Convert.ToString(value)); break;
								case "Byte": writer.Write(value is byte b ? b : Convert.ToByte(value)); break;
								case "Byte[]": writer.Write((byte[])value); break;
								case "Int16": writer.Write(value is short s ? s : Convert.ToInt16(value)); break;
								case "Int32": writer.Write(value is int i32 ? i32 : Convert.ToInt32(value)); break;
								case "Int64": writer.Write(value is long l ? l : Convert.ToInt64(value)); break;
								case "DateTime": writer.Write(value is DateTime dt ? dt : Convert.ToDateTime(value)); break;
								case "Decimal": writer.Write(value is decimal dec ? dec : Convert.ToDecimal(value)); break;
								case "Boolean": writer.Write(value is bool bl ? bl : Convert.ToBoolean(value)); break;
								default: writer.WriteNull(); break;
							}
						}
					}

					// Complete finishes the import; disposing the writer without it cancels the
					// copy, which is what happens when an exception leaves the loop.
					writer.Complete();
				}
			}
			catch (Exception exception)
			{
				// Same ownership rules as DoCommand: only a per-call transaction is rolled back
				// here or committed in the finally block.
				if (_currentConnection == null && _currentTransaction == null && transaction != null)
				{
					transaction.Rollback();
					transaction.Dispose();
					transaction = null;
				}

				throw;
			}
			finally
			{
				if (_currentConnection == null && _currentTransaction == null)
				{
					if (transaction != null)
					{
						transaction.Commit();
						transaction.Dispose();
					}

					connection?.Dispose();
				}
			}
		}

		/// <summary>
		/// Resolves the full path to the given PostgreSQL client tool (pg_dump or psql),
		/// searching first in the directories listed in PATH and then in the standard
		/// per-version install directories under Program Files / Program Files (x86).
		/// The newest installed version wins when none is found on PATH.
		/// </summary>
		private string GetPgCmdPath(string cmd)
		{
			// Only on Windows do the tool names get an .exe suffix.
			string fileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
				? cmd + ".exe"
				: cmd;

			string onPath = FindInPath(fileName);
			if (onPath != null)
				return onPath;

			return FindInPostgreSqlInstallations(fileName);
		}

		/// <summary>
		/// Looks for the executable in every directory listed in the PATH environment variable.
		/// </summary>
		private static string FindInPath(string fileName)
		{
			string pathVariable;
			try
			{
				pathVariable = Environment.GetEnvironmentVariable("PATH");
			}
			catch (SecurityException)
			{
				return null;
			}

			if (string.IsNullOrEmpty(pathVariable))
				return null;

			// Entries are checked in PATH order and the first existing file wins; a malformed
			// entry is skipped through the catches below.
			foreach (string directory in pathVariable.Split(Path.PathSeparator))
			{
				string dir = directory.Trim();
				if (string.IsNullOrEmpty(dir))
					continue;

				try
				{
					string candidate = Path.Combine(dir, fileName);
					if (File.Exists(candidate))
						return candidate;
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
				catch (ArgumentException) { }
				catch (NotSupportedException) { }
			}

			return null;
		}

		/// <summary>
		/// Looks for the executable inside the standard PostgreSQL install locations
		/// (e.g. "C:\Program Files\PostgreSQL\16\bin"), preferring the newest version.
		/// </summary>
		private static string FindInPostgreSqlInstallations(string cmd)
		{
			// Version folders are compared across both Program Files roots; with equal versions
			// the first one found is kept, because only a strictly greater version replaces it.
			string best = null;
			Version bestVersion = null;

			foreach (string root in new[]
			{
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
			})
			{
				if (string.IsNullOrEmpty(root))
					continue;

				string[] versionDirs;
				try
				{
					string postgresRoot = Path.Combine(root, "PostgreSQL");
					if (!Directory.Exists(postgresRoot))
						continue;
					versionDirs = Directory.GetDirectories(postgresRoot);
				}
				catch (IOException) { continue; }
				catch (UnauthorizedAccessException) { continue; }
				catch (SecurityException) { continue; }
				catch (ArgumentException) { continue; }

				foreach (string versionDir in versionDirs)
				{
					try
					{
						string candidate = Path.Combine(versionDir, "bin", cmd);
						if (!File.Exists(candidate))
							continue;

						string dirName = Path.GetFileName(versionDir);
						// Version.TryParse needs at least major.minor, so "9.6" parses directly
						// while "16" fails and is read through int.TryParse as 16.0; any other
						// name becomes 0.0.
						if (!Version.TryParse(dirName, out Version version))
							version = int.TryParse(dirName, out int major) && major >= 0 ? new Version(major, 0) : new Version(0, 0);

						// A folder whose name is not a version counts as 0.0, so it is picked only
						// when no versioned folder holds the tool. For example, "16" is chosen
						// over "15" because a bare number is read as its major version.
						if (bestVersion == null || version > bestVersion)
						{
							bestVersion = version;
							best = candidate;
						}
					}
					catch (IOException) { }
					catch (UnauthorizedAccessException) { }
					catch (ArgumentException) { }
				}
			}

			return best;
		}

		/// <summary>
		/// True when pg_dump can be located; file-system and permission errors during the search
		/// count as not available.
		/// </summary>
		public override bool CanCreateBackup()
		{
			try
			{
				return GetPgCmdPath("pg_dump") != null;
			}
			catch (IOException)
			{
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
			catch (SecurityException)
			{
				return false;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		/// <summary>
		/// Writes a plain SQL dump with pg_dump to the given path, creating its folder first. A
		/// missing or zero-length file after the run is treated as failure even when pg_dump exits
		/// with code 0.
		/// </summary>
		public override void CreateBackup(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				throw new ArgumentNullException(nameof(path));

			string directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
				Directory.CreateDirectory(directory);

			NpgsqlConnectionStringBuilder connection = new NpgsqlConnectionStringBuilder(ConnectionString);
			List<string> arguments = new List<string>();
			AppendPgConnectionArguments(arguments, connection);
			arguments.Add("--format");
			arguments.Add("plain");
			arguments.Add("--file");
			arguments.Add(path);

			RunPgTool("pg_dump", arguments, connection, PgToolTimeout);
			if (!File.Exists(path) || new FileInfo(path).Length == 0)
				throw new PrisanixException("Файл резервной копии не создан или пуст.");
		}

		public override void ShrinkDatabase()
		{
		}

		/// <summary>
		/// Runs through Execute, and a PostgreSQL lock lasts until its transaction ends, so the
		/// lock holds across later calls only inside a transaction started by BeginTransaction.
		/// </summary>
		public override void LockTable(string tableName)
		{
			Execute("LOCK TABLE " + tableName + " IN ROW EXCLUSIVE MODE");
		}

		/// <summary>
		/// Empties the database by dropping and recreating the public schema, then replays a plain
		/// SQL dump with psql.
		/// </summary>
		public override void RestoreBackup(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				throw new ArgumentNullException(nameof(path));
			if (!File.Exists(path))
				throw new PrisanixException("Файл резервной копии не найден: " + path);

			NpgsqlConnectionStringBuilder connection = new NpgsqlConnectionStringBuilder(ConnectionString);
			string owner = connection.Username ?? "postgres";

			// CASCADE removes every object in the schema. psql works over its own connection, so
			// the reset must be committed first; that happens at once when no shared transaction
			// is open.
			Execute("DROP SCHEMA public CASCADE;");
			Execute("CREATE SCHEMA public;");
			// Privileges go to the connection's user, or to postgres when none is set, and to
			// every role through PUBLIC.
			Execute("GRANT ALL ON SCHEMA public TO " + QuotePgIdentifier(owner) + ";");
			Execute("GRANT ALL ON SCHEMA public TO public;");

			List<string> arguments = new List<string>();
			AppendPgConnectionArguments(arguments, connection);
			arguments.Add("--file");
			arguments.Add(path);
			RunPgTool("psql", arguments, connection, PgToolTimeout);
		}

		/// <summary>
		/// A missing host defaults to localhost and a missing user to postgres. --no-password keeps
		/// the tools from prompting; RunPgTool supplies the password through PGPASSWORD.
		/// </summary>
		private static void AppendPgConnectionArguments(IList<string> arguments, NpgsqlConnectionStringBuilder connection)
		{
			arguments.Add("--host");
			arguments.Add(string.IsNullOrEmpty(connection.Host) ? "localhost" : connection.Host);
			arguments.Add("--port");
			arguments.Add(connection.Port.ToString());
			arguments.Add("--username");
			arguments.Add(connection.Username ?? "postgres");
			arguments.Add("--dbname");
			arguments.Add(connection.Database ?? GetDataBaseName(connection.ConnectionString));
			arguments.Add("--no-password");
		}

		/// <summary>
		/// Runs a PostgreSQL client tool with captured output and a time limit. It throws when the
		/// tool cannot be found, runs too long or exits with a nonzero code.
		/// </summary>
		private void RunPgTool(string executable, IList<string> arguments, NpgsqlConnectionStringBuilder connection, TimeSpan timeout)
		{
			string path = GetPgCmdPath(executable);
			if (path == null)
				throw new PrisanixException($"Утилита {executable} не найдена. Установите PostgreSQL client tools или добавьте её в PATH.");

			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = path,
				Arguments = BuildProcessArguments(arguments),
				UseShellExecute = false,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			// The password goes through the child's environment instead of the command line.
			if (!string.IsNullOrEmpty(connection.Password))
				startInfo.EnvironmentVariables["PGPASSWORD"] = connection.Password;

			StringBuilder output = new StringBuilder();
			StringBuilder error = new StringBuilder();
			using (Process process = new Process { StartInfo = startInfo })
			{
				process.OutputDataReceived += (_, e) =>
				{
					if (e.Data != null)
						output.AppendLine(e.Data);
				};
				process.ErrorDataReceived += (_, e) =>
				{
					if (e.Data != null)
						error.AppendLine(e.Data);
				};

				process.Start();
				// Both streams are read asynchronously so a tool that fills one pipe cannot stall
				// waiting for it to be read.
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();

				// With the two-hour PgToolTimeout, a run still going after 7,200,000 ms is killed
				// and reported as over 2 hours.
				if (!process.WaitForExit((int)timeout.TotalMilliseconds))
				{
					try
					{
						process.Kill();
					}
					catch { }
					throw new PrisanixException($"{executable} превысил лимит времени ({timeout.TotalHours:0.#} ч.).");
				}
				// The call without a timeout also waits for the asynchronous output handlers to
				// finish, so the buffers are complete before they are read.
				process.WaitForExit();

				if (process.ExitCode != 0)
				{
					// The error text prefers stderr, then stdout, then a message with the exit
					// code.
					string message = error.ToString().Trim();
					if (string.IsNullOrEmpty(message))
						message = output.ToString().Trim();
					if (string.IsNullOrEmpty(message))
						message = $"{executable} завершился с кодом {process.ExitCode}.";
					throw new PrisanixException(message);
				}
			}
		}

		/// <summary>
		/// Time limit for runs of the PostgreSQL client tools and for bulk copies
		/// made without a command timeout.
		/// </summary>
		private static readonly TimeSpan PgToolTimeout = TimeSpan.FromHours(2);

		private static string BuildProcessArguments(IEnumerable<string> arguments)
		{
			return string.Join(" ", arguments.Select(QuoteProcessArgument));
		}

		/// <summary>
		/// Empty values become a pair of quotes so they still count as an argument. Values without
		/// whitespace or quotes pass unchanged. Others are wrapped in quotes with backslashes and
		/// quotes escaped, so a"b becomes "a\"b".
		/// </summary>
		private static string QuoteProcessArgument(string value)
		{
			if (string.IsNullOrEmpty(value))
				return "\"\"";
			if (value.IndexOfAny(new[] { ' ', '\t', '"', '\n', '\r' }) < 0)
				return value;
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// Wraps a name in double quotes and doubles any embedded quote, so my"db becomes "my""db";
		/// quoting also keeps the name's case.
		/// </summary>
		private static string QuotePgIdentifier(string name)
		{
			return "\"" + name.Replace("\"", "\"\"") + "\"";
		}
	}
}

/*
 * Runs SQL against SQL Server for the base accessor, sending every query method through DoCommand.
 * DoCommand rewrites the IN ARRAY( syntax, picks a connection and a transaction, binds the
 * parameters and passes the prepared command to a callback. BeginTransaction, CommitTransaction
 * and RollbackTransaction keep one explicit connection and transaction in fields, with a nesting
 * counter. While these are set, DoCommand and BulkInsert reuse them and leave commit and disposal
 * to those methods. Otherwise each call opens and disposes its own connection, with its own
 * transaction when one applies. Create, check, backup, restore and shrink open separate
 * connections, and create, check and restore use copies of the connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Prisanix.Core;
using Prisanix.Database;
using Microsoft.Data.SqlClient;

namespace Prisanix.Server.Database
{
	public class MsSqlDatabaseAccessor: ServerDatabaseAccessor
	{
		/// <summary>
		/// Set only by BeginTransaction and cleared by commit or rollback, together with
		/// _currentTransaction. While it is set, DoCommand and BulkInsert run on it and never
		/// dispose it.
		/// </summary>
		private volatile SqlConnection _currentConnection;
		private volatile SqlTransaction _currentTransaction;
		/// <summary>
		/// Counts the BeginTransaction calls made beyond the first. Example: Begin, Begin (count
		/// 1), Commit (count back to 0, nothing sent), Commit (real commit).
		/// </summary>
		private int _dataAccessCount;
		/// <summary>
		/// Set by an inner, non-forced rollback so that the outermost CommitTransaction rolls back
		/// instead of committing.
		/// </summary>
		private bool _wasRollBack;
		/// <summary>
		/// When true and no explicit transaction is open, DoCommand wraps each command in its own
		/// ReadUncommitted transaction.
		/// </summary>
		private readonly bool _autoTransaction;
		/// <summary>
		/// Stays in force for every later command until ClearHints. It is matched by parameter
		/// name, ignoring case, in AddParameter.
		/// </summary>
		private ParameterHint[] _hints;

		/// <summary>
		/// Applied to every DoCommand command and to bulk copy. The constructor sets it to 0, which
		/// SqlCommand and SqlBulkCopy treat as no time limit.
		/// </summary>
		public sealed override int CommandTimeOut
		{
			get;
			set;
		}

		protected void CheckAndAddParameters(string sql, SqlCommand cmd, object[] parameters)
		{
			var reg = new Regex(@"@.+?\b");
			var res = reg.Matches(sql);
			var withdublicates = new List<string>(res.Count);
			foreach (Match match in res)
			{
				if (!withdublicates.Contains(match.ToString()))
				{
					withdublicates.Add(match.ToString());
				}
			}

			if (withdublicates.Count*2 == parameters.Length && parameters.Length != 0)
			{
				if (parameters.Count(p => p != null && p.ToString().StartsWith("@")) == parameters.Length / 2)
				{
					for (var i = 0; i < parameters.Length; i += 2)
					{
						AddParameter(cmd, parameters[i].ToString(), parameters[i + 1]);
					}
					return;
				}
			}

			if (withdublicates.Count != parameters.Length && parameters.Length != 0)
			{
				throw new ArgumentException("Not enough parameters. Parsed: " + withdublicates.Count + ". Actual: "
											+ parameters.Length + ".");
			}

			for (var i = 0; i < parameters.Length; i++)
			{
				AddParameter(cmd, withdublicates[i], parameters[i]);
			}
		}

		/// <summary>
		/// A Property is unwrapped to its value first. A plain string is IEnumerable&lt;char&gt;,
		/// not IEnumerable&lt;string&gt;, and a byte[] matches no branch, so both reach the scalar
		/// branch.
		/// </summary>
		private void AddParameter(SqlCommand cmd, string paramName, object value)
		{
			if (value is Property prop)
			{
				value = prop.GetValue();
			}

			//https://sqlperformance.com/2014/06/t-sql-queries/table-valued-parameters
			if (value is IEnumerable<int> intParam)
			{
				// Becomes a table-valued parameter: a one-column "Value" table with duplicates
				// dropped, typed as the server-side table type named in TypeName. Example: [3, 1,
				// 3] sends rows 3 and 1. The branches below do the same for the other element
				// types.
				var table = new DataTable("IntEnumTypeIndexed");
				table.Columns.Add("Value", typeof(int));
				var intknown = new HashSet<int>();
				foreach (var val in intParam)
				{
					if (!intknown.Contains(val))
					{
						intknown.Add(val);
						table.Rows.Add(val);
					}
				}

				var par = cmd.Parameters.AddWithValue(paramName, table);
				par.SqlDbType = SqlDbType.Structured;
				par.TypeName = "dbo.IntEnumTypeIndexed";
			}
			else if (value is IEnumerable<string> strParam)
			{
				var table = new DataTable("StringEnumTypeIndexed");
				table.Columns.Add("Value", typeof(string));
				// The default string comparer is case-sensitive, so "a" and "A" both become rows.
				var strknow = new HashSet<string>();
				foreach (var val in strParam)
				{
					if (!strknow.Contains(val))
					{
						strknow.Add(val);
						table.Rows.Add(val);
					}
				}

				var par = cmd.Parameters.AddWithValue(paramName, table);
				par.SqlDbType = SqlDbType.Structured;
				par.TypeName = "dbo.StringEnumTypeIndexed";
			}
			else if (value is IEnumerable<DateTime> dtParam)
			{
				var table = new DataTable("DateTimeEnumTypeIndexed");
				table.Columns.Add("Value", typeof(DateTime));
				var dtknow = new HashSet<DateTime>();
				foreach (var val in dtParam)
				{
					if (!dtknow.Contains(val))
					{
						dtknow.Add(val);
						table.Rows.Add(val);
					}
				}

				var par = cmd.Parameters.AddWithValue(paramName, table);
				par.SqlDbType = SqlDbType.Structured;
				par.TypeName = "dbo.DateTimeEnumTypeIndexed";
			}
			else if (value is IEnumerable<decimal> decParam)
			{
				var table = new DataTable("DecimalEnumTypeIndexed");
				table.Columns.Add("Value", typeof(decimal));
				var dtknow = new HashSet<decimal>();
				foreach (var val in decParam)
				{
					if (!dtknow.Contains(val))
					{
						dtknow.Add(val);
						table.Rows.Add(val);
					}
				}

				var par = cmd.Parameters.AddWithValue(paramName, table);
				par.SqlDbType = SqlDbType.Structured;
				par.TypeName = "dbo.DecimalEnumTypeIndexed";
			}
			else if (value is IEnumerable<Guid> guidParam)
			{
				var table = new DataTable("GuidEnumTypeIndexed");
				table.Columns.Add("Value", typeof(Guid));
				var gws = new HashSet<Guid>();
				foreach (var val in guidParam)
				{
					if (!gws.Contains(val))
					{
						gws.Add(val);
						table.Rows.Add(val);
					}
				}

				var par = cmd.Parameters.AddWithValue(paramName, table);
				par.SqlDbType = SqlDbType.Structured;
				par.TypeName = "dbo.GuidEnumTypeIndexed";

			}
			else
			{
				
				SqlParameter parameter;
					// Null is sent as DBNull.Value.
					parameter = cmd.Parameters.AddWithValue(paramName, value ?? DBNull.Value);
					// The hint name is compared with the name as bound, which for positional
					// binding includes the leading "@".
					var hint = _hints?.FirstOrDefault(h => h.Parameter.ToUpper() == parameter.ParameterName.ToUpper());
					if (hint != null)
                {
						// A byte[] hint with Length 0 maps to Image and any other length to
						// Binary. Other hinted types keep the type AddWithValue inferred.
						if (hint.Type == typeof(byte[]) && hint.Length == 0)
	                    parameter.SqlDbType = SqlDbType.Image;
                        else if (hint.Type == typeof(byte[]))
						     parameter.SqlDbType = SqlDbType.Binary;
					}
            }

		}

		public MsSqlDatabaseAccessor(string connString, bool autoTransaction)
		{
	        CanUseBulkCopy = true;
			// MultipleActiveResultSets lets a reader stay open while other commands run on the
			// shared transaction connection.
			var sqlBuilder = new SqlConnectionStringBuilder(NormalizeConnString(connString)) { MultipleActiveResultSets = true };
			// A TrustServerCertificate given in the string is kept; without one the certificate is trusted, as the stored settings expect.
			if (!sqlBuilder.ShouldSerialize("TrustServerCertificate"))
				sqlBuilder.TrustServerCertificate = true;
			
			ConnectionString = sqlBuilder.ToString();
			_autoTransaction = autoTransaction;
            CommandTimeOut = 0;
		}

		public override string Name {
			get
			{
				return "MS SQL";
			}
		}
		
		/// <summary>
		/// Create() and Create(string) always produce accessors with autoTransaction true, whatever
		/// this instance uses.
		/// </summary>
		public override DatabaseAccessor Create()
		{
			return Create(ConnectionString);
		}

		public override DatabaseAccessor Create(bool autoTransaction)
		{
			return Create(ConnectionString, autoTransaction);
		}

		public override DatabaseAccessor Create(string connString)
		{
			return new MsSqlDatabaseAccessor(connString, true);
		}

		public override DatabaseAccessor Create(string connString, bool autoTransaction)
		{
			return new MsSqlDatabaseAccessor(connString, autoTransaction);
		}

		public delegate void DoCommandHandler(SqlCommand comm);

		/// <summary>
		/// The callback runs inside the using block, so it must consume any reader before
		/// returning. The command is disposed afterwards, as is a connection that DoCommand opened
		/// itself.
		/// </summary>
		private void DoCommand(DoCommandHandler doHandler, string sql, params object[] parameters)
		{
			// Example: "Id IN ARRAY(@ids)" becomes "Id IN (SELECT Value FROM @ids)", which reads
			// the table-valued parameter built in AddParameter.
			sql = Regex.Replace(sql, @"NOT IN ARRAY\(", "NOT IN (SELECT Value FROM ", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"IN ARRAY\(", "IN (SELECT Value FROM ", RegexOptions.IgnoreCase);

			SqlConnection connection = null;
			SqlTransaction transaction = null;
			try
			{
				connection = _currentConnection ?? new SqlConnection(ConnectionString);
				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}
				transaction = _currentTransaction;
				if (transaction == null && _autoTransaction)
				{
					transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);
				}

				using (var comm = new SqlCommand(sql, connection, transaction))
				{
					comm.CommandTimeout = CommandTimeOut;
					CheckAndAddParameters(sql, comm, parameters);
					if (doHandler != null)
					{
						doHandler(comm);
					}
				}
			}
			catch
			{
				// Only a transaction that this call created is rolled back. Nulling it stops the
				// finally block from committing it afterwards.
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
				// Without an explicit transaction this call owns both objects. It commits a
				// transaction that survived and disposes the connection; an explicit pair is left
				// for CommitTransaction or RollbackTransaction.
				if (_currentConnection == null && _currentTransaction == null)
				{
					if (transaction != null)
					{
						transaction.Commit();
						transaction.Dispose();
					}
					if (connection != null)
					{
						connection.Dispose();
					}
				}
			}
		}

		public override ConnectionError CheckConnect()
		{
			try
			{
				// Pooling is turned off so that a new physical login is tested, and it fails after
				// 3 seconds.
				var csb = new DbConnectionStringBuilder();
				csb.ConnectionString = ConnectionString;
				csb["pooling"] = "false";
				csb["connection timeout"] = 3;
				using (var conn = new SqlConnection(csb.ToString()))
				{
				    conn.Open();
				}
			}
			catch (SqlException ex)
			{
				// Error 53 is reported as ServerNotFound, and 4060 or 15350 as DatabaseNotFound.
				// Every other error is rethrown.
				if (ex.Number == 53)
				{
					return ConnectionError.ServerNotFound;
				}
				if (ex.Number == 4060 || ex.Number == 15350)
				{
					return ConnectionError.DatabaseNotFound;
				}
				throw;
			}
			catch (Exception)
			{
				throw;
			}
			return ConnectionError.None;
		}

		public override bool CreateDatabase()
		{
			try
			{
				// The target database comes from attachdbfilename, else initial catalog, else
				// database. Example: "Initial Catalog=Main" gives Main. The statements then run
				// against master.
				var csb = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
				var keyName = "database";
				if (csb.ContainsKey("initial catalog"))
				{
					keyName = "initial catalog";
				}
				if (csb.ContainsKey("attachdbfilename"))
				{
					keyName = "attachdbfilename";
				}

				var dbName = csb[keyName].ToString();
				csb.Remove(keyName);
				csb["database"] = "master";
				csb["pooling"] = "false";
				using (var conn = new SqlConnection(csb.ToString()))
				{
					conn.Open();
					if (keyName == "attachdbfilename")
					{
						var filename = dbName;
						// Example: a file path ending in "Main.mdf" gives database Main with a
						// data file whose logical name is Main_data.
						dbName = Path.GetFileNameWithoutExtension(dbName);
						using (var comm =
							new SqlCommand(
								$"CREATE DATABASE [{EscapeName(dbName)}] ON PRIMARY (NAME = [{EscapeName(dbName)}_data], FILENAME = '{EscapeLiteral(filename)}') COLLATE Cyrillic_General_CI_AS",
								conn))
						{
							comm.ExecuteNonQuery();
						}
					}
					else
					{
						using (var comm = new SqlCommand($"CREATE DATABASE [{EscapeName(dbName)}] COLLATE Cyrillic_General_CI_AS", conn))
						{
							comm.ExecuteNonQuery();
						}
					}
					using (var comm = new SqlCommand($"ALTER DATABASE [{EscapeName(dbName)}] SET RECOVERY SIMPLE", conn))
					{
						comm.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException ex)
			{
				// Error 1801 becomes a user-facing PrisanixException. Other SQL errors are
				// rethrown.
				if (ex.Number == 1801)
				{
					throw new PrisanixException("База данных с таким именем уже существует. Попробуйте изменить имя базы данных.");
				}
				throw;
			}

			return true;
		}

		public override void BeginTransaction()
		{
			BeginTransaction(IsolationLevel.ReadCommitted);
		}

		/// <summary>
		/// With no open pair, it disposes any leftover half and opens a new connection and
		/// transaction at the requested level. A nested call at the same level only raises the
		/// counter, and a nested call at a different level throws.
		/// </summary>
		public override void BeginTransaction(IsolationLevel level)
		{
			if (_currentConnection == null || _currentTransaction == null)
			{
				if (_currentConnection != null) _currentConnection.Dispose();
				if (_currentTransaction != null ) _currentTransaction.Dispose();

				_wasRollBack = false;
				_currentConnection = new SqlConnection(ConnectionString);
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
		/// Returns true only when the counter was already zero, that is, when the call closes the
		/// outermost level.
		/// </summary>
		private bool DecreaseAndCheckCount()
		{
			if (_dataAccessCount > 0)
			{
				_dataAccessCount--;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Inner levels only decrement. The outermost level commits, or rolls back if an inner
		/// level asked for it, then disposes and clears all state. With no open transaction this
		/// does nothing.
		/// </summary>
		public override void CommitTransaction()
		{
			if (_currentConnection != null && _currentTransaction != null)
			{
				if (!DecreaseAndCheckCount())
				{
					return;
				}

				if (_wasRollBack)
				{
					_currentTransaction.Rollback();
				}
				else
				{
					_currentTransaction.Commit();
				}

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
		/// A non-forced inner rollback only decrements and marks the outer commit to roll back. A
		/// forced or outermost one rolls back at once, ignores errors from Rollback and clears the
		/// state, so the remaining outer Commit calls find nothing open and do nothing.
		/// </summary>
		public override void RollbackTransaction(bool force)
		{
			if (_currentConnection != null && _currentTransaction != null)
			{
				if (!DecreaseAndCheckCount() && !force)
				{
					_wasRollBack = true;
					return;
				}

				try
				{
					_currentTransaction.Rollback();
				}
				catch (Exception)
				{
					// no matter
				}
				finally
				{
					_currentConnection.Dispose();
					_currentConnection = null;
					_currentTransaction = null;
					_dataAccessCount = 0;
				}
			}
		}

		/// <summary>
		/// Rows are copied into KDataRow while the reader is open, because the command, and
		/// possibly the connection, are gone once DoCommand returns.
		/// </summary>
		public override IList<KDataRow> ExecuteToList(string sql, params object[] parameters)
		{
			var result = new List<KDataRow>();
			DoCommand(comm =>
						{
							using (var reader = comm.ExecuteReader())
							{
								while (reader.Read())
								{
									result.Add(new KDataRow(reader));
								}
							}
						}, sql, parameters);
			return result;
		}

		/// <summary>
		/// Returns null when the query yields no row.
		/// </summary>
		public override KDataRow ExecuteToOne(string sql, params object[] parameters)
		{
			KDataRow result = null;
			DoCommand(comm =>
						{
							using (var reader = comm.ExecuteReader(CommandBehavior.SingleRow))
							{
								if (reader.Read())
								{
									result = new KDataRow(reader);
								}
							}
						}, sql, parameters);
			return result;
		}

		/// <summary>
		/// SqlCommand.ExecuteScalar returns null when there are no rows and DBNull when the first
		/// value is NULL.
		/// </summary>
		public override object ExecuteScalar(string sql, params object[] parameters)
		{
			object result = null;
			DoCommand(comm => { result = comm.ExecuteScalar(); }, sql, parameters);
			return result;
		}


        public override void UseHints(ParameterHint[] hints)
        {
			_hints = hints;
		}

        public override void ClearHints()
        {
	        _hints = null;
        }
        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery.
        /// </summary>
        public override int Execute(string sql, params object[] parameters)
		{
			var result = 0;
			DoCommand(comm => { result = comm.ExecuteNonQuery(); }, sql, parameters);
			return result;
		}

		/// <summary>
		/// The adapter fills the table the caller passed in.
		/// </summary>
		public override void FillTable(DataTable table, string sql, params object[] parameters)
		{
			DoCommand(comm =>
						{
							using (var adpt = new SqlDataAdapter(comm))
							{
								adpt.Fill(table);
							}
						}, sql, parameters);
		}

		/// <summary>
		/// Follows the same connection ownership rules as DoCommand. Without an explicit
		/// transaction it always opens its own ReadUncommitted transaction, whatever
		/// _autoTransaction is set to.
		/// </summary>
		public override void BulkInsert(string table, IDataReader reader)
		{
			SqlConnection connection = null;
			SqlTransaction transaction = null;
			try
			{
				connection = _currentConnection ?? new SqlConnection(ConnectionString);
				if (connection.State != ConnectionState.Open)
				{
					connection.Open();
				}

				if (_currentTransaction != null)
				{
					transaction = _currentTransaction;
				}

				if (transaction == null)
				{
					transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);
				}

				// The copy fires triggers and checks constraints on the target table.
				using (var bulkCopy = new SqlBulkCopy(connection,
				SqlBulkCopyOptions.FireTriggers |
				SqlBulkCopyOptions.CheckConstraints,
				transaction) )
				{
					bulkCopy.BulkCopyTimeout = CommandTimeOut;
					bulkCopy.DestinationTableName = table;
					bulkCopy.WriteToServer(reader);
				}
			}
			catch
			{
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

					if (connection != null)
					{

						connection.Dispose();
					}
				}
			}
		}

		public override bool CanCreateBackup()
		{
			return
				((ExecuteScalar("SELECT @@SERVERNAME").ToString()).Split('\\').FirstOrDefault() ?? string.Empty).Equals(
					Environment.MachineName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Backs up to a GUID-named file in the common application data folder, copies it over
		/// path, and deletes the temporary file even when the copy fails.
		/// </summary>
		public override void CreateBackup(string path)
		{
			var tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prisanix", "TmpBackups");
			if (!Directory.Exists(tempFolder))
			{
				Directory.CreateDirectory(tempFolder);
			}

			var tempFilePath = Path.Combine(tempFolder, Guid.NewGuid() + ".bak");
			using (var conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				using (var comm = conn.CreateCommand())
				{
					comm.CommandTimeout = 0;
					comm.CommandText = $"BACKUP DATABASE [{EscapeName(GetDataBaseName(ConnectionString))}] TO DISK='{EscapeLiteral(tempFilePath)}'";
					comm.ExecuteNonQuery();
				}
			}
			try
			{
				File.Copy(tempFilePath, path, true);
			}
			finally
			{
				File.Delete(tempFilePath);
			}
		}

		public override void ShrinkDatabase()
		{
			using (var conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				using (var comm = conn.CreateCommand())
				{
					comm.CommandTimeout = 0;
					// The second argument is the target percentage of free space left in the
					// files.
					comm.CommandText = "DBCC SHRINKDATABASE ([" + EscapeName(GetDataBaseName(ConnectionString)) + "], 5)";
					comm.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Requests an exclusive application lock named "table_" plus the normalized name, waiting
		/// up to 1000 ms per try. A negative result means the lock was not granted, so the loop
		/// retries until it is. The lock belongs to the transaction the command runs in, so outside
		/// BeginTransaction it lasts only as long as DoCommand's own transaction.
		/// </summary>
		public override void LockTable(string tableName)
		{

			var sql =
				"DECLARE @result int;EXEC @result = sp_getapplock 'table_";
			sql += NormalizeName(tableName);
			sql += "', 'Exclusive', 'Transaction', 1000;SELECT @result;";
			do
			{

			} while (DataConverter.ToInt32(ExecuteScalar(sql)) < 0);
		}

		/// <summary>
		/// Example: "dbo/Item's" becomes "dbo_Item_s", which keeps the quote out of the lock-name
		/// literal.
		/// </summary>
		private string NormalizeName(string name)
		{
			return name.Replace("-", "_").Replace("'", "_").Replace("/", "_").Replace("\\", "_");
		}

		/// <summary>
		/// Doubles "]" for use inside a bracketed identifier. Null is returned as null.
		/// </summary>
		private static string EscapeName(string name)
		{
			return name?.Replace("]", "]]");
		}

		/// <summary>
		/// Doubles single quotes for use inside a quoted SQL literal.
		/// </summary>
		private static string EscapeLiteral(string value)
		{
			return value?.Replace("'", "''");
		}

		/// <summary>
		/// Copies the backup to a temporary file and notes the current database's data and log file
		/// paths. It then switches to master, forces single-user mode, restores over the database
		/// with each backup file moved onto the current path of the same type, and restores
		/// multi-user mode.
		/// </summary>
		public override void RestoreBackup(string path)
		{
			var tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prisanix", "TmpBackups");
			if (!Directory.Exists(tempFolder))
			{
				Directory.CreateDirectory(tempFolder);
			}

			var tempFilePath = Path.Combine(tempFolder, Guid.NewGuid() + ".bak");
			File.Copy(path, tempFilePath);

			var filenames = new Dictionary<string, string>();
			foreach (var e in ExecuteToList("SELECT * FROM sys.database_files;"))
			{
				// Type 0 is keyed "D" and all others "L", to match the Type column of RESTORE
				// FILELISTONLY. If several files share a key, the last one read wins.
				filenames[Convert.ToInt32(e["type"]) == 0 ? "D" : "L"] = e["physical_name"].ToString();
			}

			var csb = new DbConnectionStringBuilder();
			csb.ConnectionString = ConnectionString;
			csb["pooling"] = "false";
			csb["connection timeout"] = 3;
			csb["database"] = "master";
			try
			{
				using (var conn = new SqlConnection(csb.ToString()))
				{
					conn.Open();
					using (var comm = conn.CreateCommand())
					{
						comm.CommandTimeout = 0;
						comm.CommandText = "ALTER DATABASE [" + EscapeName(GetDataBaseName(ConnectionString)) + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
						comm.ExecuteNonQuery();
                        
						comm.CommandText = "RESTORE FILELISTONLY FROM DISK='" + EscapeLiteral(tempFilePath) + "'";
						var dbFileNames = string.Empty;
						using (var reader = comm.ExecuteReader())
						{
							while (reader.Read())
							{
								var type = reader["Type"].ToString();
								// Example: logical files Main (D) and Main_log (L) produce ", MOVE
								// 'Main' TO '<data path>', MOVE 'Main_log' TO '<log path>'".
								dbFileNames += $", MOVE '{EscapeLiteral(reader["LogicalName"].ToString())}' TO '{EscapeLiteral(filenames[type])}'";
							}
						}
						comm.CommandText = $"RESTORE DATABASE [{EscapeName(GetDataBaseName(ConnectionString))}] FROM DISK='{EscapeLiteral(tempFilePath)}' WITH REPLACE {dbFileNames};";
						comm.ExecuteNonQuery();
					}
				}
			}
			finally
			{
				// Multi-user mode is restored and the temporary file deleted even when the restore
				// fails.
				using (var conn = new SqlConnection(csb.ToString()))
				{
					conn.Open();
					using (var comm = conn.CreateCommand())
					{
						comm.CommandTimeout = 0;
						comm.CommandText = "ALTER DATABASE [" + EscapeName(GetDataBaseName(ConnectionString)) + "] SET MULTI_USER WITH ROLLBACK IMMEDIATE";
						comm.ExecuteNonQuery();
					}
				}
				File.Delete(tempFilePath);
			}
		}


		public delegate bool ExecuteReaderHandler(IDataReader reader);
	}
}

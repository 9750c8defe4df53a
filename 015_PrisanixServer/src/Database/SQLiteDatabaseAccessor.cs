/*
 * Runs the program's database calls against a SQLite file through Microsoft.Data.Sqlite. Every
 * query method goes through DoCommand, which strips brackets and rewrites IN ARRAY( to IN (, picks
 * a connection and transaction, binds the arguments through CheckAndAddParameters and
 * AddParameter, then runs a handler on the command. Explicit transactions live in thread-local
 * statics, so every accessor on one thread joins the same connection and transaction.
 * BeginTransaction must be paired with CommitTransaction or RollbackTransaction, and nesting is
 * counted both per thread and per instance. Backup, restore and shrink open separate connections
 * of their own.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using Prisanix.Core;
using Prisanix.Database;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
using System.Dynamic;
using System.Linq;

namespace Prisanix.Server.Database
{
    public class SQLiteDatabaseAccessor : ServerDatabaseAccessor
    {
        /// <summary>
        /// Written into the ForeignKeys setting of every connection string GetConnString builds.
        /// </summary>
        bool _enableForeignKeys;

        /// <summary>
        /// These statics are shared by every instance on a thread. Only BeginTransaction sets them,
        /// and only CommitTransaction and RollbackTransaction clear them. While they are set,
        /// DoCommand reuses them and never commits or disposes them itself.
        /// </summary>
        private static ThreadLocal<SqliteConnection> _currentConnection = new ThreadLocal<SqliteConnection>();
        private static ThreadLocal<SqliteTransaction> _currentTransaction = new ThreadLocal<SqliteTransaction>();
        private static ThreadLocal<int> _dataAccessCount = new ThreadLocal<int>();
        // The scopes this accessor began and has not ended: a commit or rollback of none of its own
        // (the rollback in a finally after its commit) leaves the thread's transaction alone.
        private int _ownCount;
        /// <summary>
        /// Set when an inner scope rolls back without force, so the outermost CommitTransaction
        /// rolls back instead of committing. It is an instance field, unlike the thread-local
        /// depth, and BeginTransaction clears it when it opens a new outermost scope.
        /// </summary>
        private bool _wasRollBack;
        /// <summary>
        /// When true and the thread has no transaction, DoCommand wraps each single command in its
        /// own transaction and commits it in its finally block.
        /// </summary>
        private readonly bool _autoTransaction;

        // SQLite requires certain functions to fold Unicode chars correctly (e.g. upper('á') = 'Á'), like 
        // the ones natively implemented in SQL Server do.
        // https://www.sqlite.org/lang_corefunc.html#lower
        private static void ConfigureConnection(SqliteConnection conn)
        {
            // Functions registered this way exist only on the given connection, so each query path
            // calls this right after Open. ToLower and ToUpper use the current culture. A NULL
            // argument comes back as an empty string, not NULL, so lower(NULL) yields ''.
            conn.CreateFunction("lower", (string arg) => (arg ?? string.Empty).ToLower());
            conn.CreateFunction("upper", (string arg) => (arg ?? string.Empty).ToUpper());
        }

        // used for showing in ConnectionString in error details
        private static string SanitizeConnString(string connString)
        {
            // The generic builder accepts any keyword. Only keys in the allowed set are copied
            // into the SQLite builder, and all others are dropped, so "Data Source=a.db;Foo=1"
            // keeps only its Data Source.
            var fullCsb = new DbConnectionStringBuilder();
            fullCsb.ConnectionString = connString;

            var filteredCsb = new SqliteConnectionStringBuilder();
            var allowedSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "data source", "mode", "cache", "password",
                "foreign keys", "recursive triggers", "default timeout", "pooling", "command timeout"
            };

            foreach (string key in fullCsb.Keys)
            {
                if (allowedSettings.Contains(key))
                {
                    filteredCsb[key] = fullCsb[key];
                }
            }

            return filteredCsb.ToString();
        }
        #region Properties
        /// <summary>
        /// Copied onto each command that DoCommand creates; the constructor starts it at 0.
        /// </summary>
        public sealed override int CommandTimeOut { get; set; }
        #endregion

        #region Constructors
        public SQLiteDatabaseAccessor(string connString, bool autoTransaction, bool enableForeignKeys = true)
        {
            _enableForeignKeys = enableForeignKeys;
            this.ConnectionString = NormalizeConnString(connString);
            _autoTransaction = autoTransaction;
            CommandTimeOut = 0;
        }
        #endregion

        /// <summary>
        /// Rebuilds the stored string from its allowed keys and can point it at another file, which
        /// backup and restore use. Foreign keys always follow this instance's setting, whatever the
        /// stored string says.
        /// </summary>
        public string GetConnString(string databasePath = null)
        {
            string originalConnString = this.ConnectionString;

            SqliteConnectionStringBuilder csb = new SqliteConnectionStringBuilder(SanitizeConnString(originalConnString));
            if (databasePath != null)
                csb.DataSource = databasePath;
            csb.ForeignKeys = _enableForeignKeys;

            string result = csb.ToString();

            // https://stackoverflow.com/questions/23458625/how-can-i-correctly-escape-or-verbatim-quote-my-connection-string
            if (result.Contains(@"\\") && !result.Contains(@"\\\"))
            {
                // A path with a doubled backslash but no tripled one, such as \\host\share\a.db,
                // has each pair doubled to \\\\host\share\a.db. A string that already holds three
                // in a row is returned unchanged.
                result = result.Replace(@"\\", @"\\\\");
            }

            return result;
        }

        #region ServerDatabaseAccessor implementation

        public override string Name
        {
            get { return "SQLite"; }
        }

        #region Factory

        /// <summary>
        /// Creates accessors on the same connection string. Because transaction state is
        /// thread-local, a new accessor on this thread still joins any transaction already open
        /// there.
        /// </summary>
        public override DatabaseAccessor Create()
        {
            return Create(ConnectionString);
        }

        public override DatabaseAccessor Create(bool autoTransaction)
        {
            return Create(ConnectionString, autoTransaction);
        }

        /// <summary>
        /// This form always turns autoTransaction on. Both string forms leave foreign keys at the
        /// constructor default of enabled, not this instance's setting.
        /// </summary>
        public override DatabaseAccessor Create(string connString)
        {
            return new SQLiteDatabaseAccessor(connString, true);
        }

        public override DatabaseAccessor Create(string connString, bool autoTransaction)
        {
            return new SQLiteDatabaseAccessor(connString, autoTransaction);
        }
        #endregion
        #region Parameters
        protected List<string> CheckAndAddParameters(string sql, SqliteCommand cmd, object[] parameters)
        {
            List<string> tempTables = new List<string>();

            // The lazy match runs to the first word boundary, so "@id," yields "@id".
            Regex regex = new Regex(@"@.+?\b");
            MatchCollection matches = regex.Matches(sql);
            List<string> paramNames = new List<string>(matches.Count);
            foreach (Match match in matches)
            {
                if (!paramNames.Contains(match.ToString()))
                {
                    paramNames.Add(match.ToString());
                }
            }

            // parameters may come in pairs: name-value
            bool pairs = paramNames.Count * 2 == parameters.Length && parameters.Length > 0 &&
                         parameters.Count(p => p != null && p.ToString().StartsWith("@")) == parameters.Length / 2;
            // Pairs need exactly twice as many arguments as distinct names, with exactly half of
            // them being non-null values whose text starts with "@". Otherwise the count of
            // arguments must equal the count of names.
            if (pairs)
            {
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    AddParameter(cmd, parameters[i].ToString(), parameters[i + 1], tempTables);
                }
            }
            else
            {
                if (paramNames.Count != parameters.Length && parameters.Length > 0)
                {
                    throw new ArgumentException("Not enough parameters. Parsed: " + paramNames.Count + ". Actual: " + parameters.Length + ".");
                }

                for (int i = 0; i < parameters.Length; i++)
                {
                    AddParameter(cmd, paramNames[i], parameters[i], tempTables);
                }
            }
            return tempTables;
        }

        /// <summary>
        /// Unwraps a Property to its value, turns enums into int and Guids into hyphenated "D"
        /// text. A non-string sequence is expanded only when the SQL uses it right after IN; any
        /// other sequence, such as a byte[], is bound as one value.
        /// </summary>
        private void AddParameter(SqliteCommand cmd, string paramName, object value, List<string> tempTables)
        {
            if (value is Property)
            {
                value = ((Property)value).GetValue();
            }

            if (value is Enum)
            {
                value = (int)value;
            }

            if (value is Guid)
            {
                Guid l = (Guid)value;
                value = l.ToString("D");
            }

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string))
            {
                // Case-insensitive, with at most one whitespace character allowed before and after
                // the parenthesis, so it matches " IN (@ids" and " in(@ids".
                Regex regex = new Regex(@"\sin\s{0,1}\(\s{0,1}" + paramName, RegexOptions.IgnoreCase);
                if (regex.Matches(cmd.CommandText).Count > 0)
                {
                    IEnumerable<int> ints = value as IEnumerable<int>;
                    IEnumerable<string> strings = value as IEnumerable<string>;
                    IEnumerable<DateTime> dates = value as IEnumerable<DateTime>;
                    IEnumerable<decimal> decimals = value as IEnumerable<decimal>;
                    IEnumerable<Guid> guids = value as IEnumerable<Guid>;

                    // Replacing the hyphens in a fresh Guid gives a unique name that is also a
                    // valid bare identifier.
                    string tempTable = "tempTable_" + Guid.NewGuid().ToString().Replace("-", "_");

                    // Typed sequences of more than 10 items go into a temp table, checked in the
                    // order int, string, Guid, DateTime, decimal. With 11 ints, "IN (@ids)"
                    // becomes "IN (SELECT x FROM tempTable_…)". Ten or fewer items, or any other
                    // element type, fall to the final branch.
                    if (ints != null && ints.Count() > 10)
                    {
                        CreateAndFillTempTable(cmd, tempTable, "INTEGER", ints);
                        cmd.CommandText = Regex.Replace(cmd.CommandText, Regex.Escape(paramName) + @"\b",
                                                                 "SELECT x FROM " + tempTable);
                        tempTables.Add(tempTable);
                    }
                    else if (strings != null && strings.Count() > 10)
                    {
                        CreateAndFillTempTable(cmd, tempTable, "TEXT", strings);
                        cmd.CommandText = Regex.Replace(cmd.CommandText, Regex.Escape(paramName) + @"\b",
                                                                 "SELECT x FROM " + tempTable);
                        tempTables.Add(tempTable);
                    }
                    else if (guids != null && guids.Count() > 10)
                    {
                        CreateAndFillTempTable(cmd, tempTable, "TEXT", guids);
                        cmd.CommandText = Regex.Replace(cmd.CommandText, Regex.Escape(paramName) + @"\b",
                                                                 "SELECT x FROM " + tempTable);
                        tempTables.Add(tempTable);
                    }
                    else if (dates != null && dates.Count() > 10)
                    {
                        CreateAndFillTempTable(cmd, tempTable, "TEXT", dates);
                        cmd.CommandText = Regex.Replace(cmd.CommandText, Regex.Escape(paramName) + @"\b",
                                                                 "SELECT x FROM " + tempTable);
                        tempTables.Add(tempTable);
                    }
                    else if (decimals != null && decimals.Count() > 10)
                    {
                        CreateAndFillTempTable(cmd, tempTable, "REAL", decimals);
                        cmd.CommandText = Regex.Replace(cmd.CommandText, Regex.Escape(paramName) + @"\b",
                                                                 "SELECT x FROM " + tempTable);
                        tempTables.Add(tempTable);
                    }
                    else
                    {
                        // Binds each item as its own parameter, so @ids holding [3,5] turns "IN
                        // (@ids)" into "IN (@ids_in0, @ids_in1)". An empty sequence leaves the
                        // parentheses empty.
                        int i = 0;
                        foreach (var item in enumerable)
                        {
                            object convertedItem;
                            if (item is Guid)
                            {
                                Guid asGuid = (Guid)item;
                                convertedItem = asGuid.ToString("D");
                            }
                            else
                            {
                                convertedItem = item;
                            }
                            cmd.Parameters.AddWithValue(paramName + "_in" + i, convertedItem);
                            i++;
                        }
                        // The name is replaced only where it ends, so "@id" inside "@idx" is left.
                        cmd.CommandText = Regex.Replace(cmd.CommandText, Regex.Escape(paramName) + @"\b",
                            string.Join(", ", Enumerable.Range(0, i).Select(r => paramName + "_in" + r).ToArray()));
                    }
                }
                else
                {
                    // A sequence not used with IN is bound whole, as one parameter.
                    cmd.Parameters.AddWithValue(paramName, value);
                }
            }
            else
            {
                // null is sent as DBNull.Value so that the parameter binds as SQL NULL.
                cmd.Parameters.AddWithValue(paramName, value == null ? DBNull.Value : value);
            }
        }
        #endregion

        private void CreateAndFillTempTable(SqliteCommand cmd, string tempTable, string typeName, IEnumerable enumerable)
        {
            using (var tempCmd = cmd.Connection.CreateCommand())
            {
                tempCmd.CommandText = $"CREATE TEMP TABLE {tempTable} (x {typeName})";
                tempCmd.ExecuteNonQuery();
                tempCmd.CommandText = "INSERT INTO " + tempTable + " VALUES(@X)";
                bool first = true;
                foreach (object v in enumerable)
                {
                    object item = v is Guid ? ((Guid)v).ToString("D") : v;
                    if (first)
                    {
                        tempCmd.Parameters.AddWithValue("@X", item);
                        first = false;
                    }
                    else
                    {
                        tempCmd.Parameters[0].Value = item;
                    }
                    tempCmd.ExecuteNonQuery();
                }
            }
        }
        public delegate void DoCommandHandler(SqliteCommand comm);

        private void DoCommand(DoCommandHandler doHandler, string sql, params object[] parameters)
        {
            // SQLite does not have table hints, so we just strip them here
            sql = sql.Replace("[", "").Replace("]", "");

            // SQLite does not support ARRAY (param), so we fix it here
            sql = Regex.Replace(sql, "NOT IN ARRAY\\(", "NOT IN (", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, "IN ARRAY\\(", "IN (", RegexOptions.IgnoreCase);

            SqliteConnection conn = null;
            SqliteTransaction tran = null;

            try
            {
                // A connection from BeginTransaction is already open and configured. Otherwise
                // each call opens its own connection and registers the functions.
                conn = _currentConnection.Value ?? new SqliteConnection(GetConnString());
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                    ConfigureConnection(conn);
                }

                // The thread's transaction takes precedence. Without one, autoTransaction begins a
                // per-call transaction, and if autoTransaction is off the command runs with no
                // transaction.
                tran = _currentTransaction.Value;
                if (tran == null && _autoTransaction)
                {
                    tran = conn.BeginTransaction();
                }

                using (SqliteCommand comm = new SqliteCommand(sql, conn, tran))
                {
                    comm.CommandTimeout = CommandTimeOut;
                    // Parameters are bound after the command exists because AddParameter may
                    // rewrite its CommandText and create temp tables on its connection. The regex
                    // scan still reads the original sql string.
                    CheckAndAddParameters(sql, comm, parameters);
                    if (doHandler != null)
                    {
                        doHandler(comm);
                    }
                }
            }
            catch (Exception)
            {
                // Only a per-call transaction is rolled back here. A thread transaction is left to
                // the caller's RollbackTransaction. Setting tran to null keeps the finally block
                // from committing the rolled-back work.
                if (_currentConnection.Value == null && _currentTransaction.Value == null && tran != null)
                {
                    tran.Rollback();
                    tran.Dispose();
                    tran = null;
                }
                throw;
            }
            finally
            {
                // Cleanup happens only on the per-call path. The commit runs here after a
                // successful handler, and the connection is disposed after it.
                if (_currentConnection.Value == null && _currentTransaction.Value == null)
                {
                    if (tran != null)
                    {
                        tran.Commit();
                        tran.Dispose();
                    }

                    conn?.Dispose();
                    // different from some other DB engines, unused temporary tables do not need to be cleaned, as
                    // they are created on the fly on CheckAndAddParameters and are dropped as soon as the wrapped SqliteConnection
                    // closes, so it's ok to just forget they ever were there. Note that using them cuts the chances
                    // of hitting the 999 params per statement limit.
                }
            }
        }
        #region ServerDatabaseAccessor Members
        public delegate bool ExecuteReaderHandler(IDataReader reader);

        public override DateTime GetServerDateTime()
        {
            // Returns this process's local clock; no query is run.
            return DateTime.Now;
        }

        /// <summary>
        /// Checks that the file exists first, because opening a missing file with the default mode
        /// would create it. The test query goes through ExecuteScalar, so it uses the thread's
        /// transaction if one is open. Other SQLite error codes and any non-SQLite exceptions
        /// propagate to the caller.
        /// </summary>
        public override ConnectionError CheckConnect()
        {
            try
            {
                // SQLite is different in how it can be checked, because of the nature of the engine.
                // Users SHOULD be able to create/choose a database later if needed
                string dbPath = new SqliteConnectionStringBuilder(SanitizeConnString(ConnectionString))["Data Source"].ToString();
                if (!File.Exists(dbPath))
                {
                    return ConnectionError.DatabaseNotFound; // does not exist
                }

                ExecuteScalar("SELECT CURRENT_TIMESTAMP");
            }
            catch (SqliteException e)
            {
                var errorCode = e.SqliteErrorCode;
                // SqliteError.CANTOPEN: happens when the parent folder can't be seen or accessed
                if (errorCode == 14)
                {
                    return ConnectionError.DatabaseNotFound;
                }

                // SqliteError.READONLY: due to user or folder not having corresponding rights
                if (errorCode == 8)
                {
                    return ConnectionError.ReadOnlyDatabase;
                }

                // SqliteError.CORRUPT or NOTADB: something's bad or file is not a database at all
                if (errorCode == 11 || errorCode == 26)
                {
                    return ConnectionError.UnableToOpenDatabase;
                }
                throw;
            }

            return ConnectionError.None;
        }

        /// <summary>
        /// Writes a zero-length file, which SQLite treats as a new, empty database when first
        /// opened. An existing file at that path is truncated. Returns false when the path is empty
        /// or the write throws an IOException.
        /// </summary>
        public override bool CreateDatabase()
        {
            string dbPath;
            try
            {
                dbPath = new SqliteConnectionStringBuilder(SanitizeConnString(ConnectionString))["Data Source"]?.ToString();
                if (string.IsNullOrEmpty(dbPath))
                {
                    return false;
                }
                File.WriteAllBytes(dbPath, new byte[0]);
            }
            catch (SqliteException)
            {
                // cannot create db file (disk full, no write access etc)
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }

        public override void BeginTransaction()
        {
            BeginTransaction(IsolationLevel.Serializable);
        }

        /// <summary>
        /// The outermost call on a thread opens the connection and transaction at depth 0, and each
        /// nested call adds 1. _ownCount goes up every time, so after two calls the depth is 1 and
        /// _ownCount is 2.
        /// </summary>
        public override void BeginTransaction(IsolationLevel level)
        {
            if (_currentConnection.Value == null)
            {
                _wasRollBack = false;
                _currentConnection.Value = new SqliteConnection(GetConnString());
                _currentConnection.Value.Open();
                ConfigureConnection(_currentConnection.Value);
                _currentTransaction.Value = _currentConnection.Value.BeginTransaction();
                // The depth is counted per thread, beside the connection and transaction, so
                // accessors nested on one thread share it.
                _dataAccessCount.Value = 0;
            }
            else
                _dataAccessCount.Value++;
            _ownCount++;
        }

        /// <summary>
        /// Returns true only at depth 0, meaning the outermost scope. At depth 1 it drops to 0 and
        /// returns false, and the next call returns true.
        /// </summary>
        private bool DecreaseAndCheckCount()
        {
            _ownCount--;
            if (_dataAccessCount.Value > 0)
            {
                _dataAccessCount.Value--;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless this instance began a scope. Inner scopes only decrement. The
        /// outermost scope commits, or rolls back if an inner rollback was recorded, then disposes
        /// everything and clears the thread state.
        /// </summary>
        public override void CommitTransaction()
        {
            if (_currentConnection.Value != null && _currentTransaction.Value != null && _ownCount > 0)
            {
                if (!DecreaseAndCheckCount())
                    return;

                if (_wasRollBack)
                    _currentTransaction.Value.Rollback();
                else
                    _currentTransaction.Value.Commit();

                _currentConnection.Value.Dispose();
                _currentTransaction.Value.Dispose();
                _currentConnection.Value = null;
                _currentTransaction.Value = null;
                _wasRollBack = false;
                _dataAccessCount.Value = 0;
                _ownCount = 0;
            }
        }

        public override void RollbackTransaction()
        {
            RollbackTransaction(false);
        }

        /// <summary>
        /// An inner rollback without force only sets _wasRollBack. For example, Begin, Begin,
        /// Rollback, Commit ends in a rollback. With force, the thread's transaction is rolled back
        /// at once at any depth, even if this instance owns no scope.
        /// </summary>
        public override void RollbackTransaction(bool force)
        {
            if (_currentConnection.Value != null && _currentTransaction.Value != null && (_ownCount > 0 || force))
            {
                if (!DecreaseAndCheckCount())
                {
                    if (!force)
                    {
                        _wasRollBack = true;
                        return;
                    }
                }
                try
                {
                    // Errors from Rollback are swallowed so that the connection is still disposed
                    // and the thread state is still reset.
                    _currentTransaction.Value.Rollback();
                }
                catch (Exception)
                {
                }
                _currentConnection.Value.Dispose();
                _currentConnection.Value = null;
                _currentTransaction.Value = null;
                _dataAccessCount.Value = 0;
                _ownCount = 0;
            }
        }

        /// <summary>
        /// Each row is copied into a KDataRow while the reader is open. The reader closes before
        /// DoCommand commits or disposes the connection.
        /// </summary>
        public override IList<KDataRow> ExecuteToList(string sql, params object[] parameters)
        {
            List<KDataRow> result = new List<KDataRow>();
            DoCommand((comm) =>
            {
                using (IDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new KDataRow(reader));
                    }
                }
            }, sql, parameters);

            return result;
        }

        public override KDataRow ExecuteToOne(string sql, params object[] parameters)
        {
            KDataRow result = null;
            DoCommand((comm) =>
            {
                // Returns null when the query yields no row.
                using (IDataReader reader = comm.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        result = new KDataRow(reader);
                    }
                }
            }, sql, parameters);
            return result;
        }

        public override object ExecuteScalar(string sql, params object[] parameters)
        {
            object result = null;
            DoCommand((comm) =>
            {
                // Gives the first column of the first row, or null if there are no rows.
                result = comm.ExecuteScalar();
            }, sql, parameters);
            return result;
        }

        public override void UseHints(ParameterHint[] hints)
        {
            // not needed in SQLite
        }

        public override void ClearHints()
        {
            // not needed in SQLite
        }

        public override int Execute(string sql, params object[] parameters)
        {
            int result = 0;
            DoCommand((comm) =>
            {
                result = comm.ExecuteNonQuery();
            }, sql, parameters);
            return result;
        }

        /// <summary>
        /// DataTable.Load builds columns from the reader's schema if the table has none.
        /// </summary>
        public override void FillTable(DataTable table, string sql, params object[] parameters)
        {
            DoCommand((comm) =>
            {
                using (SqliteDataReader reader = comm.ExecuteReader())
                {
                    table.Load(reader);
                }
            }, sql, parameters);
        }

        public override void BulkInsert(string table, IDataReader reader)
        {
            throw new NotSupportedException();
        }

        public override bool CanCreateBackup()
        {
            return true;
        }

        /// <summary>
        /// Uses SQLite's online backup to copy the whole database into the file at path, replacing
        /// what the file held. The destination keeps every other setting of this connection string.
        /// Both connections are separate from any thread transaction, and both are closed even if
        /// an Open fails.
        /// </summary>
        public override void CreateBackup(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            SqliteConnection sourceConn = new SqliteConnection(GetConnString());
            SqliteConnection destinationConn = new SqliteConnection(GetConnString(path));
            try
            {
                sourceConn.Open();
                destinationConn.Open();
                sourceConn.BackupDatabase(destinationConn);
            }
            finally
            {
                sourceConn.Close();
                destinationConn.Close();
            }
        }

        /// <summary>
        /// VACUUM rebuilds the file to reclaim free pages. It cannot run inside a transaction, so
        /// it uses a fresh connection of its own.
        /// </summary>
        public override void ShrinkDatabase()
        {
            using (SqliteConnection conn = new SqliteConnection(GetConnString()))
            {
                conn.Open();
                using (SqliteCommand comm = conn.CreateCommand())
                {
                    comm.CommandText = "vacuum";
                    comm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs the backup in reverse, overwriting the live database with the contents of the file
        /// at path.
        /// </summary>
        public override void RestoreBackup(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            SqliteConnection sourceConn = new SqliteConnection(GetConnString(path));
            SqliteConnection destinationConn = new SqliteConnection(GetConnString());
            try
            {
                sourceConn.Open();
                destinationConn.Open();
                sourceConn.BackupDatabase(destinationConn);
            }
            finally
            {
                sourceConn.Close();
                destinationConn.Close();
            }
        }
        #endregion
    }
}
#endregion

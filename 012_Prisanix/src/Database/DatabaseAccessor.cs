/*
 * Abstract base for database back ends. Each subclass supplies a connection string and runs SQL,
 * returning KDataRow lists, single rows, scalars or affected-row counts. It also fills DataTables,
 * controls transactions, applies parameter hints and handles backup, restore, shrink and table
 * locking. The Create overloads return a new accessor of the same kind, optionally with another
 * connection string or the autoTransaction flag. Bulk insert is opt-in: the base BulkInsert throws
 * NotSupportedException, and CanUseBulkCopy can be set only from a subclass.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Database
{
	public abstract class DatabaseAccessor
	{
		/// <summary>
		/// Provider display names; the values contain spaces, so they must be compared exactly as
		/// written.
		/// </summary>
		public const string LocalDbProvider = "Local DB";
		public const string MsSqlProvider = "MS SQL";
		public const string PostgresSqlProvider = "PostgreSQL";
		public const string SQLiteProvider = "SQLite";

		public abstract string Name { get; }
		/// <summary>
		/// Only this class or a subclass can assign it, usually through a Create overload that
		/// takes connString.
		/// </summary>
		public string ConnectionString
		{
			get;
			protected set;
		}

		/// <summary>
		/// Callers can test this before calling BulkInsert, because the base implementation throws.
		/// </summary>
		public bool CanUseBulkCopy
		{
			get;
			protected set;
		}

		public abstract DatabaseAccessor Create();
		public abstract DatabaseAccessor Create(bool autoTransaction);
		public abstract DatabaseAccessor Create(string connString);
		public abstract DatabaseAccessor Create(string connString, bool autoTransaction);
		public abstract DateTime GetServerDateTime();
		public abstract IList<KDataRow> ExecuteToList(string sql, params object[] parameters);
		public abstract KDataRow ExecuteToOne(string sql, params object[] parameters);
		public abstract object ExecuteScalar(string sql, params object[] parameters);
		public abstract void UseHints(ParameterHint[] hints);
		public abstract void ClearHints();
		public abstract int Execute(string sql, params object[] parameters);
		public abstract void FillTable(DataTable table, string sql, params object[] parameters);
		public abstract void BeginTransaction();
		public abstract void BeginTransaction(IsolationLevel level);
		public abstract void CommitTransaction();
		public abstract void RollbackTransaction();
		public abstract void RollbackTransaction(bool force);
        public abstract int CommandTimeOut
        {
            get;
            set;
        }
		public abstract ConnectionError CheckConnect();
		public abstract bool CreateDatabase();
		public abstract bool CanCreateBackup();
		public abstract void CreateBackup(String path);
		public abstract void RestoreBackup(String path);
		public abstract void ShrinkDatabase();
		/// <summary>
		/// Throws unless a subclass overrides it, whatever CanUseBulkCopy says.
		/// </summary>
		public virtual void BulkInsert(string table, System.Data.IDataReader reader)
		{
			throw new NotSupportedException();
		}
		public abstract void LockTable(string tableName);
	}
}

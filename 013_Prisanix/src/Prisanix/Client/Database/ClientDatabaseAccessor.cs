/*
 * Gives a client that reaches data only through its server context the database-accessor contract
 * it must offer. The server time is read from the context, and the connection check makes one
 * remote call and turns any failure into ServerNotFound. Every Create overload that takes no
 * connection string returns this same instance, so all callers share one object and its
 * CommandTimeOut. Every member for SQL, transactions, hints, backups, shrinking or locking throws
 * NotSupportedException, and CanCreateBackup reports false so callers can test it before calling
 * CreateBackup.
 */
using System.Data;
using Prisanix.Core;
using Prisanix.Database;

namespace Prisanix.Client.Database;

/// <summary>
/// The client has no database of its own: SQL runs in the server's services, and the facade
/// carries no SQL. Only the server's clock and the connection check are answered.
/// </summary>
public class ClientDatabaseAccessor : DatabaseAccessor
{
    private readonly KClientContext _context;

    public ClientDatabaseAccessor(KClientContext context)
    {
        _context = context;
        // ConnectionString is copied from the context's ConnectionInfo once, here; this class
        // never updates it afterwards.
        ConnectionString = context.ConnectionInfo;
    }

    public override string Name => "Remote";

    public override DateTime GetServerDateTime()
    {
        // The time is whatever the context reports as NowDateTime, not this machine's clock.
        return _context.NowDateTime;
    }

    /// <summary>
    /// A connected server answers with its context name.
    /// </summary>
    public override ConnectionError CheckConnect()
    {
        try
        {
            // The context name that comes back is thrown away; the call only has to succeed, and
            // an exception of any kind becomes ServerNotFound.
            _context.Execute(c => c.GetContextName());
            return ConnectionError.None;
        }
        catch
        {
            return ConnectionError.ServerNotFound;
        }
    }

    public override int CommandTimeOut { get; set; }

    /// <summary>
    /// Both parameterless forms return this accessor, so the autoTransaction argument has no
    /// effect.
    /// </summary>
    public override DatabaseAccessor Create() => this;
    public override DatabaseAccessor Create(bool autoTransaction) => this;
    /// <summary>
    /// Overloads that name a connection string throw, because this accessor has no connection of
    /// its own to open.
    /// </summary>
    public override DatabaseAccessor Create(string connString) => throw new NotSupportedException();
    public override DatabaseAccessor Create(string connString, bool autoTransaction) => throw new NotSupportedException();
    public override IList<KDataRow> ExecuteToList(string sql, params object[] parameters) => throw new NotSupportedException();
    public override KDataRow ExecuteToOne(string sql, params object[] parameters) => throw new NotSupportedException();
    public override object ExecuteScalar(string sql, params object[] parameters) => throw new NotSupportedException();
    public override void UseHints(ParameterHint[] hints) => throw new NotSupportedException();
    public override void ClearHints() => throw new NotSupportedException();
    public override int Execute(string sql, params object[] parameters) => throw new NotSupportedException();
    public override void FillTable(DataTable table, string sql, params object[] parameters) => throw new NotSupportedException();
    public override void BeginTransaction() => throw new NotSupportedException();
    public override void BeginTransaction(IsolationLevel level) => throw new NotSupportedException();
    public override void CommitTransaction() => throw new NotSupportedException();
    public override void RollbackTransaction() => throw new NotSupportedException();
    public override void RollbackTransaction(bool force) => throw new NotSupportedException();
    public override bool CreateDatabase() => throw new NotSupportedException();
    /// <summary>
    /// Reports false so that callers can skip CreateBackup, which throws.
    /// </summary>
    public override bool CanCreateBackup() => false;
    public override void CreateBackup(string path) => throw new NotSupportedException();
    public override void RestoreBackup(string path) => throw new NotSupportedException();
    public override void ShrinkDatabase() => throw new NotSupportedException();
    public override void LockTable(string tableName) => throw new NotSupportedException();
}

using Prisanix.Core;
using Prisanix.Database;

namespace Prisanix.Client.Database;

/// <summary>
/// The server checks and updates its database; the client asks it to.
/// </summary>
public class ClientConfigurator : Configurator
{
    private readonly KClientContext _context;

    public ClientConfigurator(KClientContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The facade has no call for this; an empty database is found by the server at its start.
    /// </summary>
    public override bool IsEmptyDatabase()
    {
        throw new NotSupportedException();
    }

    public override bool FastCheckDatabase()
    {
        return _context.Execute(c => c.FastCheckDatabase());
    }

    public override List<ConfigActionInfo> GetChanges(KAppContext context)
    {
        return Utils.FromFastBinary<List<ConfigActionInfo>>(_context.Execute(c => c.GetDatabaseChanges()));
    }

    public override void ApplyChanges(KAppContext context)
    {
        _context.Execute(c =>
        {
            c.ApplyDatabaseChanges();
            return true;
        });
    }

    public override bool IsDatabaseLocked(Guid userCode)
    {
        return _context.Execute(c => c.IsDatabaseLocked(userCode));
    }

    public override void LockDatabase(Guid userCode)
    {
        _context.Execute(c =>
        {
            c.LockDatabase(userCode);
            return true;
        });
    }

    public override void ReleaseDatabase(Guid userCode)
    {
        _context.Execute(c =>
        {
            c.ReleaseDatabase(userCode);
            return true;
        });
    }
}

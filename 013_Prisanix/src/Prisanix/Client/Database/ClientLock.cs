using Prisanix.Database;

namespace Prisanix.Client.Database;

/// <summary>
/// Locks are held by the server for the user the call is made for.
/// </summary>
public class ClientLock : Lock
{
    private readonly KClientContext _context;

    public ClientLock(KClientContext context) : base(context)
    {
        _context = context;
    }

    public override bool TryLockUser(Guid userCode)
    {
        return _context.Execute(c => c.TryLockUser(userCode));
    }

    public override bool TryLock(string objectName, string code)
    {
        return _context.Execute(c => c.TryLock(objectName, code));
    }

    public override void ReleaseLock(string objectName, string code)
    {
        _context.Execute(c =>
        {
            c.ReleaseLock(objectName, code);
            return true;
        });
    }

    public override void ClearLocks(Guid userCode, int seconds)
    {
        _context.Execute(c =>
        {
            c.ClearLocks(userCode, seconds);
            return true;
        });
    }

    /// <summary>
    /// The server clears every user's locks when it is given no user.
    /// </summary>
    public override void ClearLocks(int seconds)
    {
        ClearLocks(Guid.Empty, seconds);
    }

    public override void UpdateLocks(Guid userCode)
    {
        _context.Execute(c =>
        {
            c.UpdateLocks(userCode);
            return true;
        });
    }
}

using Prisanix.Database;

namespace Prisanix.Client.Database;

/// <summary>
/// Numbers are drawn by the server's services; the facade has no call for the numerator.
/// </summary>
public class ClientNumerator : Numerator
{
    public ClientNumerator(KClientContext context) : base(context)
    {
    }

    public override void Set(string name, long value, DateTime? lastUpdate = null)
    {
        throw new NotSupportedException();
    }

    public override int Get(string name)
    {
        throw new NotSupportedException();
    }

    public override int Next(string name)
    {
        throw new NotSupportedException();
    }

    public override void Cancel(string name, int value)
    {
        throw new NotSupportedException();
    }
}

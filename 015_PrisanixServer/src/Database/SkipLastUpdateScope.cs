using System;

namespace Prisanix.Server.Database;

internal class SkipLastUpdateScope : IDisposable
{
    /// <summary>
    /// ThreadStatic: each thread has its own flag; other threads stay unaffected.
    /// </summary>
    [ThreadStatic]
    public static bool SkipLastUpdate;
    public SkipLastUpdateScope()
    {
        SkipLastUpdate = true;
    }

    public void Dispose()
    {
        // Resets to false, not the prior value, so nested scopes end early.
        SkipLastUpdate = false;
    }
}

/*
 * Sets a per-thread IsActive flag on construction and clears it on Dispose, marking an open scope.
 */
using System;

namespace ThreadScopes
{
    internal class ThreadFlagScope : IDisposable
    {
        [ThreadStatic]
        public static bool IsActive;
        
        public ThreadFlagScope()
        {
            IsActive = true;
        }
        public void Dispose()
        {
            IsActive = false;
        }
    }
}

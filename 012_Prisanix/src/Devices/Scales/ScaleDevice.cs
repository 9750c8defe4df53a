/*
 * Abstract scale that returns a weight for a message and price; Dispose forwards to Disposing.
 */
using System;

namespace Prisanix.Devices.Scales
{
    public abstract class ScaleDevice: IDisposable
    {
        public abstract decimal GetWeight(string message, decimal price);

        protected abstract void Disposing();

        public void Dispose()
        {
            Disposing();
        }
    }
}

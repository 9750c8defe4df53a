/*
 * Abstract base for printers: prints a PrintableDocument and reports device info, with Dispose
 * forwarding to the subclass's Disposing.
 */
using System;

using Prisanix.Database;
using Prisanix.UI;

namespace Prisanix.Devices.Printers
{
    public abstract class PrinterDevice : IDisposable
    {
        public abstract void ProcessDocument(PrintableDocument document);

        public abstract string GetDeviceInfo();

        protected abstract void Disposing();

        public void Dispose()
        {
            Disposing();
        }
    }
}

/*
 * Immutable, serializable status snapshots for a printer and its fiscal part; every field is
 * readonly and set once by its constructor.
 */
using System;

namespace Prisanix.Devices.Printers
{
    [Serializable]
    public class PrinterStatus
    {
        /// <summary>
        /// Printer state: printing in progress, paper state, and whether a document or the drawer
        /// is open.
        /// </summary>
        public readonly bool Printing;
        public readonly PaperOutStatus PaperOut;
        public readonly bool OpenedDocument;
        public readonly bool OpenedDrawer;

        public PrinterStatus(bool printing, PaperOutStatus paperOut, bool openedDocument, bool openedDrawer)
        {
            Printing = printing;
            PaperOut = paperOut;
            OpenedDocument = openedDocument;
            OpenedDrawer = openedDrawer;
        }
    }

    [Serializable]
    public class FiscalStatus
    {
        public readonly bool OpenedShift;
        public readonly bool OverShift;
        public readonly bool Locked;
        public readonly bool Fiscalized;
        /// <summary>
        /// DocumentAmount and CashInDrawer are unsigned 64-bit, so they cannot hold negative
        /// values.
        /// </summary>
        public readonly ulong DocumentAmount;
        public readonly ulong CashInDrawer;

        public FiscalStatus(bool openedShift, bool overShift, bool locked, bool fiscalized, ulong documentAmount, ulong cashInDrawer)
        {
            OpenedShift = openedShift;
            OverShift = overShift;
            Locked = locked;
            Fiscalized = fiscalized;
            DocumentAmount = documentAmount;
            CashInDrawer = cashInDrawer;
        }
    }
}

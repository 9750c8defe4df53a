// Stand-in for the Windows COM class registry as the Shtrih driver reaches it: the driver calls
// Type.GetTypeFromProgID("AddIn.DrvFR") and Marshal.ReleaseComObject from its own namespace.
// Where COM exists (Windows) both hand on to the real registry and interop; elsewhere the ProgID
// names this assembly's DrvFR device stand-in, and releasing it frees nothing.
using System;

namespace Shtrih
{
    public static class Type
    {
        public static System.Type GetTypeFromProgID(string progId)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return System.Type.GetTypeFromProgID(progId);
            return progId == "AddIn.DrvFR" ? typeof(AddIn.DrvFR) : null;
        }
    }

    public static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            return System.Runtime.InteropServices.Marshal.IsComObject(o)
                ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o)
                : 0;
        }
    }
}

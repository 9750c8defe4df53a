// Stand-in for the Windows COM class registry as the Sberbank pin pad driver reaches it: the driver calls
// Type.GetTypeFromProgID("SBRFSRV.Server") and Marshal.ReleaseComObject from its own namespace.
// Where COM exists (Windows) both hand on to the real registry and interop; elsewhere the ProgID
// names this assembly's Server pin pad stand-in, and releasing it frees nothing.
using System;

namespace SberbankPinPad
{
    public static class Type
    {
        public static System.Type GetTypeFromProgID(string progId)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return System.Type.GetTypeFromProgID(progId);
            return progId == "SBRFSRV.Server" ? typeof(SBRFSRV.Server) : null;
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

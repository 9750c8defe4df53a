// Stand-in for the Windows COM class registry as the Atol driver 8 reaches it: the driver calls
// Type.GetTypeFromProgID("AddIn.FPrnM45") and Marshal.ReleaseComObject from its own namespace.
// Where COM exists (Windows) both hand on to the real registry and interop; elsewhere the ProgID
// names this assembly's FPrnM45 device stand-in, and releasing it frees nothing.
using System;

namespace Atol
{
    public static class Type
    {
        public static System.Type GetTypeFromProgID(string progId)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return System.Type.GetTypeFromProgID(progId);
            return progId == "AddIn.FPrnM45" ? typeof(AddIn.FPrnM45) : null;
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

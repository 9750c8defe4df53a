// Stand-in for the Windows COM class registry as the WebCheck drivers reach it: they call
// Type.GetTypeFromProgID("WebCheck.ClassFiscal" / "WebCheck.ClassCardserv") from their own
// namespace, keep the result in a variable of type Type and pass it to Activator.CreateInstance.
// Where COM exists (Windows) the real registry answers; elsewhere the ProgIDs name this
// assembly's ClassFiscal and ClassCardserv stand-ins.
using System;

namespace WebCheck
{
    public class Type
    {
        private readonly System.Type _type;

        private Type(System.Type type)
        {
            _type = type;
        }

        public static Type GetTypeFromProgID(string progId)
        {
            System.Type type;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                type = System.Type.GetTypeFromProgID(progId);
            else if (progId == "WebCheck.ClassFiscal")
                type = typeof(WebCheckCom.ClassFiscal);
            else if (progId == "WebCheck.ClassCardserv")
                type = typeof(WebCheckCom.ClassCardserv);
            else
                type = null;
            return type == null ? null : new Type(type);
        }

        public static implicit operator System.Type(Type type) => type?._type;
    }
}

/*
 * Looks up Windows registry data under HKLM for a device path and for a device setup class GUID.
 */
using Microsoft.Win32;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    static class RegistryAccess
    {
        internal static RegistryKey GetDeviceKey(string device)
        {
            // Drops a four-character prefix, then splits into enumerator, device id and instance.
            // Missing segments become null and leave empty path parts.
            string[] split = device.Substring(4).Split('#');
            string ier = split[0];
            string id = split.Skip(1).FirstOrDefault();

            string opk = split.Skip(2).FirstOrDefault();

            return Registry.LocalMachine.OpenSubKey($"System\\CurrentControlSet\\Enum\\{ier}\\{id}\\{opk}");
        }

        internal static string GetClassType(string classGuid)
        {
            RegistryKey sr = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Control\Class\{classGuid}");
            // An unknown class GUID yields an empty string rather than null.
            if (sr == null)
                return string.Empty;

            return (string)sr.GetValue("Class");
        }
    }
}

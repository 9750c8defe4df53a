using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Prisanix.Licensing;

/// <summary>
/// Identifies this machine for a hardware-bound licence: a hash of the operating system's machine
/// id (Windows MachineGuid, or /etc/machine-id elsewhere), falling back to the machine name.
/// </summary>
public static class HardwareIdProvider
{
	private static string _current;

	public static string GetCurrent()
	{
		return _current ??= Format(ReadMachineId());
	}

	private static string ReadMachineId()
	{
		try
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
				var guid = key?.GetValue("MachineGuid") as string;
				if (!string.IsNullOrEmpty(guid))
					return guid;
			}
			else
			{
				foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
				{
					if (File.Exists(file))
					{
						var id = File.ReadAllText(file).Trim();
						if (id.Length > 0)
							return id;
					}
				}
			}
		}
		catch (Exception)
		{
		}

		return Environment.MachineName;
	}

	/// <summary>
	/// Five groups of four hex digits, e.g. 1A2B-3C4D-5E6F-7081-92A3.
	/// </summary>
	private static string Format(string machineId)
	{
		using var sha = SHA256.Create();
		var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("Prisanix|" + machineId));
		var hex = string.Concat(hash.Take(10).Select(b => b.ToString("X2")));
		return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
	}
}

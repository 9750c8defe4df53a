using System.Collections.Generic;
using System.IO;
using Prisanix.Devices;

namespace Prisanix.UI.Avalonia.Devices;

public static class DeviceDriverBootstrap
{
	/// <summary>
	/// Seeds <see cref="DeviceManager"/> with driver DLL search paths.
	/// Forwards to <see cref="DeviceManager.EnsureDrivers"/>
	/// with the app's working folder (derived from
	/// <paramref name="settingsPath"/>) and caller-supplied paths.
	/// </summary>
	public static void EnsureLoaded(IEnumerable<string> workFolderPaths = null, string settingsPath = null)
	{
		// workFolder stays null when no settings path is given or when resolving it throws an
		// IOException. Other exception types are not caught.
		string workFolder = null;
		if (!string.IsNullOrEmpty(settingsPath))
		{
			try { workFolder = Path.GetDirectoryName(Path.GetFullPath(settingsPath)); }
			catch (IOException) { workFolder = null; }
		}

		DeviceManager.Instance.EnsureDrivers(workFolderPaths, workFolder);
	}
}

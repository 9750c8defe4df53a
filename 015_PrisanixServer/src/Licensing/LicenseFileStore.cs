using System;
using System.IO;

namespace Prisanix.Licensing;

/// <summary>
/// Keeps the licence file in the machine-wide Prisanix folder, shared by every user of the machine.
/// </summary>
public static class LicenseFileStore
{
	public const string FileName = "License.xml";

	public static string GetPath()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Prisanix", FileName);
	}

	/// <summary>
	/// The licence XML, or null when there is no readable licence file.
	/// </summary>
	public static string TryRead()
	{
		try
		{
			var path = GetPath();
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
	}

	public static void Save(string licenseXml)
	{
		var path = GetPath();
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, licenseXml);
	}
}

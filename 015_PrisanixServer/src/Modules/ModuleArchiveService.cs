using System;
using System.IO;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace Prisanix.Server.Modules;

/// <summary>
/// Unpacks module zip archives to disk and checks whether extracted files still match the archive.
/// </summary>
internal sealed class ModuleArchiveService
{
	private const int Oem866CodePage = 866;
	private const int BufferSize = 80 * 1024;
	private static readonly StringCodec Oem866Codec;

	static ModuleArchiveService()
	{
		// Code page 866 is not available on .NET without registering this provider, so it must
		// come before FromCodePage. .NET Framework (Mono) has it built in, and there the package's
		// provider asks Windows for the system code page.
#if !NETFRAMEWORK
		System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
#endif
		Oem866Codec = StringCodec.FromCodePage(Oem866CodePage);
	}

	public void EnsureExtracted(byte[] zipData, string targetDirectory)
	{
		if (zipData == null || zipData.Length == 0)
		{
			throw new ArgumentException("Module archive data is empty.", nameof(zipData));
		}

		if (string.IsNullOrWhiteSpace(targetDirectory))
		{
			throw new ArgumentException("Target directory is required.", nameof(targetDirectory));
		}

		Directory.CreateDirectory(targetDirectory);
		// Extraction is skipped when every file entry already exists on disk with a matching CRC.
		if (NeedsRewrite(zipData, targetDirectory))
		{
			Extract(zipData, targetDirectory);
		}
	}

	public bool NeedsRewrite(byte[] zipData, string targetDirectory)
	{
		using (ZipFile zipFile = OpenZip(zipData))
		{
			foreach (ZipEntry entry in zipFile)
			{
				if (!entry.IsFile)
				{
					continue;
				}

				// An entry whose path is empty or falls outside the target directory counts as
				// needing a rewrite rather than being skipped.
				string absolutePath = GetSafeEntryPath(targetDirectory, entry.Name);
				if (absolutePath == null || !File.Exists(absolutePath))
				{
					return true;
				}

				uint extractedFileCrc = ComputeFileCrc(absolutePath);
				// Only the CRC32 is compared, not size or timestamp; files on disk that are not in
				// the archive are ignored.
				if (extractedFileCrc != (uint)entry.Crc)
				{
					return true;
				}
			}
		}

		return false;
	}

	public void Extract(byte[] zipData, string targetDirectory)
	{
		Directory.CreateDirectory(targetDirectory);

		FastZip fastZip = new FastZip
		{
			StringCodec = Oem866Codec
		};

		using (MemoryStream zipStream = new MemoryStream(zipData, writable: false))
		{
			fastZip.ExtractZip(zipStream, targetDirectory, FastZip.Overwrite.Always, null, null, null, true, true);
		}
	}

	private static ZipFile OpenZip(byte[] zipData)
	{
		// isStreamOwner is false, so disposing the ZipFile leaves the in-memory stream open.
		return new ZipFile(new MemoryStream(zipData, writable: false), leaveOpen: true, Oem866Codec);
	}

	private static string GetSafeEntryPath(string targetDirectory, string entryName)
	{
		if (string.IsNullOrWhiteSpace(entryName))
		{
			return null;
		}

		string normalizedEntryName = entryName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
		// Entry names containing a "..\" segment, or equal to "..", are rejected before any path
		// is built.
		if (string.IsNullOrEmpty(normalizedEntryName) || normalizedEntryName.Contains($"..{Path.DirectorySeparatorChar}") || normalizedEntryName == "..")
		{
			return null;
		}

		var baseDirectory = Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		string fullPath = Path.GetFullPath(Path.Combine(targetDirectory, normalizedEntryName));
		
		// The resolved path must lie under the base directory, compared case-insensitively, or
		// equal the base itself; anything else returns null.
		if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)
			&& !string.Equals(fullPath, Path.GetFullPath(targetDirectory), StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		return fullPath;
	}

	private static uint ComputeFileCrc(string filePath)
	{
		Crc32 crc32 = new Crc32();
		byte[] buffer = new byte[BufferSize];
		using (FileStream stream = File.OpenRead(filePath))
		{
			int bytesRead;
			while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				crc32.Update(new ArraySegment<byte>(buffer, 0, bytesRead));
			}
		}

		return (uint)crc32.Value;
	}
}

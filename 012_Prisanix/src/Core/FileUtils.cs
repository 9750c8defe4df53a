/*
 * Resolves relative paths against the program's folder or a settings file's folder, builds
 * relative paths between folders, and reads whole files into memory.
 */
using System.Reflection;
using NLog;

namespace Prisanix.Core;

public static class FileUtils
{
    public static string GetFullPath(string relativePath)
    {
        if (relativePath is not null && !System.IO.Path.IsPathRooted(relativePath))
        {
            var basedir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // A settingPath command-line argument moves the base to the folder holding that path;
            // otherwise the executing assembly's folder is used.
            var settingPath = Utils.GetCommandLineArgument("settingPath");
            if (settingPath is not null)
            {
                basedir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(settingPath));
            }

            relativePath = System.IO.Path.Combine(basedir, relativePath);
            // GetFullPath collapses '.' and '..' segments left in the combined path.
            relativePath = System.IO.Path.GetFullPath(new System.Uri(relativePath).LocalPath);
        }
        return relativePath;
    }

    public static string GetRelativePath(string fullDestinationPath, string startPath)
    {
        // Compares segments from the left, ignoring case: start C:\a\b and destination
        // C:\a\c\d.txt share two segments, giving one '..' and then c\d.txt, that is ..\c\d.txt.
        var split = System.IO.Path.GetFullPath(startPath).Trim(System.IO.Path.DirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar);
        var split2 = fullDestinationPath.Split(System.IO.Path.DirectorySeparatorChar);

        var i = 0;
        for (; i < split.Length; i++)
        {
            if (i >= split2.Length)
                break;

            if (!split[i].Equals(split2[i], System.StringComparison.InvariantCultureIgnoreCase))
                break;
        }

        // With no common first segment, as for paths on different drives, the destination is
        // returned as given.
        if (i == 0)
            return fullDestinationPath;

        var sb = new System.Text.StringBuilder();
        for (var j = i; j < split.Length; j++)
        {
            sb.Append(".." + System.IO.Path.DirectorySeparatorChar);
        }

        for (var j = i; j < split2.Length; j++)
        {
            sb.Append(split2[j] + System.IO.Path.DirectorySeparatorChar);
        }
        // Drops the trailing separator; if both paths match completely the builder is empty and
        // nothing is dropped.
        if (sb.Length > 0)
            sb.Length--;

        return sb.ToString();
    }

    public static byte[] ReadAllBytes(string filePath, System.IO.FileAccess fileAccess = System.IO.FileAccess.Read, System.IO.FileShare shareMode = System.IO.FileShare.ReadWrite)
    {
        // By default it opens with ReadWrite sharing, so a file another process is writing can
        // still be read.
        using var fsSource = new System.IO.FileStream(filePath, System.IO.FileMode.Open, fileAccess, shareMode);
        using var ms = new System.IO.MemoryStream();
        fsSource.CopyTo(ms);
        return ms.ToArray();
    }
}

/*
 * Helpers for exchanging data packets between database nodes through a shared folder, where each
 * subfolder stands for a peer node. They normalize node names, split sequences into batches and
 * build parameterized IN-clause SQL. Packet files are written under a temporary name, and failed
 * packets are moved into a "failed" subfolder beside them. Two predicates decide when an exchange
 * is recorded and which documents are posted automatically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prisanix.Params;

namespace Prisanix.Server.Services
{
    public static class DistributableDatabaseExchangeHelper
    {
        public const int DefaultBatchSize = 200;
        public const int PacketObjectLimit = 1000;

        /// <summary>
        /// A relative value such as "nodes/east/" is trimmed to "nodes/east" and becomes "east". A
        /// rooted path becomes its last folder name through DirectoryInfo.
        /// </summary>
        public static string NormalizeNodeName(string nodeNameOrPath)
        {
            if (string.IsNullOrWhiteSpace(nodeNameOrPath))
                throw new ArgumentException("Node name is empty.", nameof(nodeNameOrPath));
            // Relative values are reduced to their last segment; rooted paths are reduced to the
            // last folder name.
            if (!Path.IsPathRooted(nodeNameOrPath))
                return Path.GetFileName(nodeNameOrPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return new DirectoryInfo(nodeNameOrPath).Name;
        }

        /// <summary>
        /// A blank folder throws, and a missing folder gives an empty array. currentName is
        /// compared as given, case-insensitively, and names differing only in case collapse into
        /// one.
        /// </summary>
        public static string[] GetPeerNodeNames(string exchangeFolder, string currentName)
        {
            if (string.IsNullOrWhiteSpace(exchangeFolder))
                throw new ArgumentException("Exchange folder is empty.", nameof(exchangeFolder));
            if (!Directory.Exists(exchangeFolder))
                return Array.Empty<string>();
            return Directory.GetDirectories(exchangeFolder)
                .Select(NormalizeNodeName)
                .Where(n => !n.Equals(currentName, StringComparison.InvariantCultureIgnoreCase))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToArray();
        }

        public static IEnumerable<IReadOnlyList<T>> Chunk<T>(IEnumerable<T> source, int size)
        {
            if (size <= 0)
                throw new ArgumentOutOfRangeException(nameof(size));
            // With size 200 and 450 items, this yields batches of 200, 200 and 50; an empty source
            // yields nothing.
            var batch = new List<T>(size);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    // A fresh list is started after each yield, so a batch already handed out is
                    // not changed by later items.
                    batch = new List<T>(size);
                }
            }
            if (batch.Count > 0)
                yield return batch;
        }

        public static string BuildInIntClauseSql(string baseSql, string fieldName, int valueCount)
        {
            if (valueCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(valueCount));
            // valueCount 3 gives "@c0, @c1, @c2", and the caller must bind the values to those
            // names in the same order.
            var values = string.Join(", ", Enumerable.Range(0, valueCount).Select(index => $"@c{index}"));
            // Always adds WHERE, so this fits a baseSql that has no WHERE of its own.
            return $"{baseSql} WHERE {fieldName} IN ({values})";
        }

        public static string BuildInGuidClauseSql(string baseSql, string fieldName, int valueCount)
        {
            if (valueCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(valueCount));
            var values = string.Join(", ", Enumerable.Range(0, valueCount).Select(index => $"@c{index}"));
            // Looks for " WHERE " with surrounding spaces, ignoring case; if it is found, the IN
            // clause is joined with AND instead.
            if (baseSql.IndexOf(" WHERE ", StringComparison.OrdinalIgnoreCase) < 0)
                return $"{baseSql} WHERE {fieldName} IN ({values})";
            return $"{baseSql} AND {fieldName} IN ({values})";
        }

        public static void WritePacketFile(string directory, string fileName, string content)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Directory is empty.", nameof(directory));
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("File name is empty.", nameof(fileName));
            Directory.CreateDirectory(directory);
            string fullFileName = Path.Combine(directory, fileName);
            // The content is written to a .tmp file first, so the final name only appears once the
            // write has finished; null content is written as an empty file.
            string tmpFileName = fullFileName + ".tmp";
            File.WriteAllText(tmpFileName, content ?? String.Empty);
            // File.Move throws when the target exists, so an older packet of the same name is
            // deleted first.
            if (File.Exists(fullFileName))
                File.Delete(fullFileName);
            File.Move(tmpFileName, fullFileName);
        }

        public static bool ShouldUpdateLastExchange(bool exportSuccess, bool importSuccess)
        {
            return exportSuccess && importSuccess;
        }

        public static bool ShouldAutoPostDocument(DistributeDatabaseMetadata parameters, string documentObjectName)
        {
            if (parameters == null || string.IsNullOrWhiteSpace(documentObjectName))
                return false;
            // Document names are matched ignoring case; a null parameter set or a blank name gives
            // false.
            return parameters.AutoPostDocuments
                .Any(d => String.Equals(d.DocumentName, documentObjectName, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetFailedPacketDirectory(string nodeDirectory)
        {
            return Path.Combine(nodeDirectory, "failed");
        }

        public static void QuarantinePacketFile(string packetFilePath)
        {
            if (string.IsNullOrWhiteSpace(packetFilePath))
                throw new ArgumentException("Packet file path is empty.", nameof(packetFilePath));
            // A packet that is already gone is ignored.
            if (!File.Exists(packetFilePath))
                return;
            string failedDirectory = GetFailedPacketDirectory(Path.GetDirectoryName(packetFilePath));
            Directory.CreateDirectory(failedDirectory);
            string fileName = Path.GetFileName(packetFilePath);
            string targetFileName = Path.Combine(failedDirectory, fileName);
            // On a name clash, the file name is prefixed with a 32-digit hex Guid, so an earlier
            // quarantined packet is kept.
            if (File.Exists(targetFileName))
                targetFileName = Path.Combine(failedDirectory, $"{Guid.NewGuid():N}_{fileName}");
            File.Move(packetFilePath, targetFileName);
        }
    }
}

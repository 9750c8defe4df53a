/*
 * Interprets provider-tagged connection strings and builds the matching engine-specific accessor
 * or configurator from them. Such strings may carry two extra keys, provider and uselogdatabase.
 * The static helpers read those keys, derive a companion log-database string, and strip both keys
 * before the string reaches a driver. The factories choose the engine from the untouched primary
 * string, because normalization removes the provider key.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace Prisanix.Server.Database
{
    public abstract class ServerDatabaseAccessor : DatabaseAccessor
    {
        public abstract override void BulkInsert(string table, IDataReader reader);
        /// <summary>
        /// Returns the raw provider value, or null when the key is absent; the factories treat null
        /// as MS SQL.
        /// </summary>
        public static string GetProviderName(string connStr)
        {
            DbConnectionStringBuilder sb = new DbConnectionStringBuilder() { ConnectionString = connStr };

            if (sb.ContainsKey("provider"))
            {
                return sb["provider"].ToString();
            }

            return null;
        }

        /// <summary>
        /// Tries keys in a fixed priority: database, then initial catalog, then the file name of
        /// attachdbfilename without its extension (a path ending in app.mdf gives app), then data
        /// source as a last resort. Returns null if none of them is present.
        /// </summary>
        public static string GetDataBaseName(string connStr)
        {

            DbConnectionStringBuilder sb = new DbConnectionStringBuilder() { ConnectionString = connStr };

            if (sb.Keys is null)
            {
                return null;
            }
            else if (sb.Keys.Cast<string>().Contains("database"))
            {
                return sb["database"].ToString();
            }
            else if (sb.Keys.Cast<string>().Contains("initial catalog"))
            {
                return sb["initial catalog"].ToString();
            }
            else if (sb.Keys.Cast<string>().Contains("attachdbfilename"))
            {
                return Path.GetFileNameWithoutExtension(sb["attachdbfilename"].ToString());
            }
            else if (sb.Keys.Cast<string>().Contains("data source"))
            {
                return sb["data source"].ToString();
            }


            return null;
        }

        public static string GetServerName(string connStr)
        {

            DbConnectionStringBuilder sb = new DbConnectionStringBuilder() { ConnectionString = connStr };

            if (sb.Keys != null && sb.Keys.Cast<string>().Contains("server"))
            {
                return sb["server"].ToString();
            }
            else
            {
                return sb["data source"].ToString();
            }
        }

        /// <summary>
        /// Works as an opt-out flag. The log database is used unless uselogdatabase is present with
        /// a value other than true, compared case-insensitively: a missing key or TRUE means true,
        /// and Yes means false.
        /// </summary>
        public static bool UseLogDatabase(string connStr)
        {

            DbConnectionStringBuilder sb = new DbConnectionStringBuilder() { ConnectionString = connStr };

            if (sb.ContainsKey("uselogdatabase") && sb["uselogdatabase"].ToString().ToLower() != "true")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Strips the two application-only keys so a driver can accept the string; the builder
        /// re-serializes the remaining keys, so formatting may differ from the input.
        /// </summary>
        public static string NormalizeConnString(string connStr)
        {

            DbConnectionStringBuilder sb = new DbConnectionStringBuilder() { ConnectionString = connStr };

            if (sb.ContainsKey("provider"))
            {
                sb.Remove("provider");
            }
            if (sb.ContainsKey("uselogdatabase"))
            {
                sb.Remove("uselogdatabase");
            }


            return sb.ToString();
        }

        /// <summary>
        /// Appends _log to the database name, checking database before initial catalog. For
        /// example, Provider=PostgreSQL;Database=shop yields a string naming shop_log, without the
        /// provider key. When neither key exists the name is unchanged. When the log database is
        /// switched off, the primary string comes back normalized.
        /// </summary>
        public static string GetLogConnString(string connStr)
        {
            if (ServerDatabaseAccessor.UseLogDatabase(connStr))
            {
                DbConnectionStringBuilder logsb = new DbConnectionStringBuilder() { ConnectionString = connStr };

                if (logsb.Keys is not null)
                {
                    if (logsb.Keys.Cast<string>().Contains("database"))
                    {
                        logsb["database"] = (logsb["database"]?.ToString() ?? "") + "_log";
                    }
                    else if (logsb.Keys.Cast<string>().Contains("initial catalog"))
                    {
                        logsb["initial catalog"] = (logsb["initial catalog"]?.ToString() ?? "") + "_log";
                    }
                }
                else
                {
                    throw new ArgumentException(nameof(connStr));
                }

                return NormalizeConnString(logsb.ToString());
            }
            else
            {
                return NormalizeConnString(connStr);
            }

        }

        public override DateTime GetServerDateTime()
        {
            // Reads the time from the database server rather than from the local machine's clock.
            return DataConverter.ToDateTime(ExecuteScalar("SELECT CURRENT_TIMESTAMP;"));
        }

        public static ServerDatabaseAccessor CreateAccessor(string connString)
        {
            // The provider is read from the original string, since the normalized one no longer
            // contains it.
            string realConnStr = NormalizeConnString(connString);
            return CreateDataAccessorInternal(connString, realConnStr);
        }

        public static ServerDatabaseAccessor CreateLogAccessor(string connString, string connStringSecond)
        {
            // Without an explicit log string, one is derived from the primary string. The engine
            // is still chosen from the primary string's provider, not from the second string.
            if (string.IsNullOrEmpty(connStringSecond))
            {
                connStringSecond = ServerDatabaseAccessor.GetLogConnString(connString);
            }

            string realConnStr = NormalizeConnString(connStringSecond);
            return CreateDataAccessorInternal(connString, realConnStr);
        }

        private static ServerDatabaseAccessor CreateDataAccessorInternal(string connString, string realConnStr)
        {
            // store provider
            string providerName = GetProviderName(connString) ?? "MS SQL";

            // Names are matched exactly and case-sensitively; a missing or unrecognized provider
            // falls through to the MS SQL accessor.
            switch (providerName)
            {
                case "Local DB":
                    return new LocalDbDatabaseAccessor(realConnStr, true);
                case "PostgreSQL":
                    return new PgDatabaseAccessor(realConnStr, true);
                case "SQLite":
                    return new SQLiteDatabaseAccessor(realConnStr, true, true);
                default:
                    return new MsSqlDatabaseAccessor(realConnStr, true);
            }
        }

        /// <summary>
        /// Builds a configurator holding both normalized strings and picks its type from the
        /// primary string's provider. Local DB and unknown providers both get the MS SQL
        /// configurator.
        /// </summary>
        public static ServerConfigurator CreateConfigurator(string connString, string connStringSecond, IAppMetadata metadata)
        {
            if (string.IsNullOrEmpty(connStringSecond))
            {
                connStringSecond = ServerDatabaseAccessor.GetLogConnString(connString);
            }

            string realConnStr = ServerDatabaseAccessor.NormalizeConnString(connString);
            string realSecondConnStr = ServerDatabaseAccessor.NormalizeConnString(connStringSecond);

            // store provider
            string providerName = ServerDatabaseAccessor.GetProviderName(connString) ?? "MS SQL";

            switch (providerName)
            {
                case "Local DB":
                    return new MsSqlConfigurator(realConnStr, realSecondConnStr, metadata);
                case "PostgreSQL":
                    return new PgConfigurator(realConnStr, realSecondConnStr, metadata);
                case "SQLite":
                    return new SQLiteConfigurator(realConnStr, realSecondConnStr, metadata);
                default:
                    return new MsSqlConfigurator(realConnStr, realSecondConnStr, metadata);
            }

        }

        public override void LockTable(string tableName)
        {

        }
    }
}

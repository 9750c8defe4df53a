/*
 * Keeps named counters in aux_numerators, one row per name holding the current Code and a
 * LastUpdate time. Each public operation opens a fresh accessor, begins a transaction, takes a
 * per-name lock, runs SQL chosen by the accessor's provider name, and commits. Failures are
 * rethrown as PrisanixException with the cause inside, including the error that the SQL builders
 * throw for provider names they do not handle. The lock and the upsert statements keep concurrent
 * callers of Next from receiving the same number.
 */
using Prisanix.Core;
using Prisanix.Database;
using System;

namespace Prisanix.Server.Database
{
    public class ServerNumerator : Numerator
    {
        /// <summary>
        /// Serves as the first key of PostgreSQL's two-key advisory lock, so numerator locks form
        /// their own class apart from advisory locks that use a different first key.
        /// </summary>
        private const int PostgresNumeratorLockClassId = 1;

        public ServerNumerator(KAppContext context) : base(context)
        {
        }

        /// <summary>
        /// A fresh accessor, so the rollback in each finally ends only this accessor's scope. Other
        /// engines give it its own connection; SQLite shares the thread's connection and transaction.
        /// </summary>
        private DatabaseAccessor CreateData()
        {
            return AppContext.Data.Create();
        }

        private void Lock(DatabaseAccessor data, string name)
        {
            // MS SQL and Local DB lock per name through the accessor. PostgreSQL takes a
            // transaction-scoped advisory lock keyed by the class id and a hash of the name,
            // released automatically at commit or rollback. SQLite takes no explicit lock here.
            if (data.Name == "Local DB" || data.Name == "MS SQL")
                data.LockTable("aux_numerators_" + name);
            else if (data.Name == "PostgreSQL")
                data.Execute(
                    "SELECT pg_advisory_xact_lock(@classId, hashtext(@name))",
                    PostgresNumeratorLockClassId,
                    name);
        }

        public override void Set(string name, long value, DateTime? lastUpdate = null)
        {
            var data = CreateData();
            try
            {
                data.BeginTransaction();
                data.CommandTimeOut = 0;
                Lock(data, name);
                // Overwrites or creates the row; LastUpdate defaults to the application's current
                // time when none is given.
                data.Execute(
                    GetSetUpsertSql(data.Name),
                    name,
                    value,
                    lastUpdate ?? AppContext.NowDateTime);
                data.CommitTransaction();
            }
            catch (Exception ex)
            {
                // The original error is kept as the inner exception.
                throw new PrisanixException("Can not set numerator.", ex);
            }
            finally
            {
                data.RollbackTransaction();
            }
        }

        public override int Next(string name)
        {
            var data = CreateData();
            try
            {
                data.BeginTransaction();
                data.CommandTimeOut = 0;
                Lock(data, name);
                // Returns the value after the upsert: a new name starts at 1, and an existing Code
                // of 5 becomes and returns 6.
                var result = DataConverter.ToInt32(data.ExecuteScalar(
                    GetNextUpsertSql(data.Name),
                    name,
                    AppContext.NowDateTime));
                data.CommitTransaction();
                return result;
            }
            catch (Exception ex)
            {
                throw new PrisanixException("Can not get next numerator.", ex);
            }
            finally
            {
                data.RollbackTransaction();
            }
        }

        public override void Cancel(string name, int value)
        {
            var data = CreateData();
            try
            {
                data.BeginTransaction();
                data.CommandTimeOut = 0;
                Lock(data, name);
                // Decrements only while Code still equals the cancelled value, so only the latest
                // issued number can be handed back: with Code 7, cancelling 7 leaves 6, while
                // cancelling 5 changes nothing.
                data.Execute(GetCancelSql(data.Name), AppContext.NowDateTime, value, name);
                data.CommitTransaction();
            }
            catch (Exception ex)
            {
                throw new PrisanixException("Can not cancel numerator.", ex);
            }
            finally
            {
                data.RollbackTransaction();
            }
        }

        public override int Get(string name)
        {
            var data = CreateData();
            try
            {
                data.BeginTransaction();
                data.CommandTimeOut = 0;
                // Takes the same lock as the writers, so the read is ordered after any writer that
                // holds it.
                Lock(data, name);
                var result = DataConverter.ToInt32(data.ExecuteScalar(
                    GetSelectSql(data.Name),
                    name));
                data.CommitTransaction();
                return result;
            }
            catch (Exception ex)
            {
                throw new PrisanixException("Can not get numerator.", ex);
            }
            finally
            {
                data.RollbackTransaction();
            }
        }

        private static string GetSetUpsertSql(string providerName)
        {
            switch (providerName)
            {
                case "PostgreSQL":
                    return "INSERT INTO aux_numerators (Name, Code, LastUpdate) VALUES (@Name, @Code, @LastUpdate) " +
                        "ON CONFLICT (Name) DO UPDATE SET Code = EXCLUDED.Code, LastUpdate = EXCLUDED.LastUpdate";
                case "SQLite":
                    return "INSERT INTO aux_numerators (Name, Code, LastUpdate) VALUES (@Name, @Code, @LastUpdate) " +
                        "ON CONFLICT(Name) DO UPDATE SET Code = excluded.Code, LastUpdate = excluded.LastUpdate";
                case "MS SQL":
                case "Local DB":
                    // HOLDLOCK gives the MERGE serializable range locking, so two concurrent calls
                    // for a new name cannot both take the insert branch.
                    return "MERGE aux_numerators WITH (HOLDLOCK) AS target " +
                        "USING (SELECT @Name AS Name, @Code AS Code, @LastUpdate AS LastUpdate) AS source " +
                        "ON target.Name = source.Name " +
                        "WHEN MATCHED THEN UPDATE SET Code = source.Code, LastUpdate = source.LastUpdate " +
                        "WHEN NOT MATCHED THEN INSERT (Name, Code, LastUpdate) VALUES (source.Name, source.Code, source.LastUpdate);";
                default:
                    throw new PrisanixException("Numerator upsert is not supported for provider '" + providerName + "'.");
            }
        }

        private static string GetNextUpsertSql(string providerName)
        {
            switch (providerName)
            {
                case "PostgreSQL":
                    // RETURNING hands back the stored Code from either the insert or the update
                    // branch in one round trip.
                    return "INSERT INTO aux_numerators (Name, Code, LastUpdate) VALUES (@Name, 1, @LastUpdate) " +
                        "ON CONFLICT (Name) DO UPDATE SET Code = aux_numerators.Code + 1, LastUpdate = EXCLUDED.LastUpdate " +
                        "RETURNING Code";
                case "SQLite":
                    // Runs as two statements; the trailing SELECT reads the Code this transaction
                    // has just written.
                    return "INSERT INTO aux_numerators (Name, Code, LastUpdate) VALUES (@Name, 1, @LastUpdate) " +
                        "ON CONFLICT(Name) DO UPDATE SET Code = Code + 1, LastUpdate = excluded.LastUpdate; " +
                        "SELECT Code FROM aux_numerators WHERE Name=@Name";
                case "MS SQL":
                case "Local DB":
                    // OUTPUT INSERTED.Code yields the updated or newly inserted value as the
                    // scalar result.
                    return "MERGE aux_numerators WITH (HOLDLOCK) AS target " +
                        "USING (SELECT @Name AS Name) AS source " +
                        "ON target.Name = source.Name " +
                        "WHEN MATCHED THEN UPDATE SET Code = target.Code + 1, LastUpdate = @LastUpdate " +
                        "WHEN NOT MATCHED THEN INSERT (Name, Code, LastUpdate) VALUES (source.Name, 1, @LastUpdate) OUTPUT INSERTED.Code;";
                default:
                    throw new PrisanixException("Numerator upsert is not supported for provider '" + providerName + "'.");
            }
        }

        private static string GetCancelSql(string providerName)
        {
            switch (providerName)
            {
                case "PostgreSQL":
                case "SQLite":
                case "MS SQL":
                case "Local DB":
                    return "UPDATE aux_numerators SET Code=(Code - 1), LastUpdate=@LastUpdate WHERE Code=@Code AND Name=@Name";
                default:
                    throw new PrisanixException("Numerator cancel is not supported for provider '" + providerName + "'.");
            }
        }

        private static string GetSelectSql(string providerName)
        {
            switch (providerName)
            {
                case "PostgreSQL":
                case "SQLite":
                case "MS SQL":
                case "Local DB":
                    return "SELECT Code FROM aux_numerators WHERE Name=@Name";
                default:
                    throw new PrisanixException("Numerator get is not supported for provider '" + providerName + "'.");
            }
        }
    }
}

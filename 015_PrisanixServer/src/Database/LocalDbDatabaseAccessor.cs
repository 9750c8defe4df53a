/*
 * Provides a SQL Server accessor variant named "Local DB" whose factory overloads each return a
 * new LocalDbDatabaseAccessor, so copies made from it stay this type.
 */
using Prisanix.Database;
using Microsoft.Data.SqlClient;

namespace Prisanix.Server.Database
{
    public class LocalDbDatabaseAccessor : MsSqlDatabaseAccessor
    {
        public LocalDbDatabaseAccessor(string connString, bool autoTransaction): base(connString, autoTransaction)
        {
        }

        public override string Name => "Local DB";

        public override DatabaseAccessor Create()
        {
            // The copy always gets automatic transactions on, because the one-argument overload
            // passes true. It does not take this instance's own setting.
            return Create(ConnectionString);
        }

        public override DatabaseAccessor Create(bool autoTransaction)
        {
            return Create(ConnectionString, autoTransaction);
        }


        public override DatabaseAccessor Create(string connString)
        {
            return new LocalDbDatabaseAccessor(connString, true);
        }

        public override DatabaseAccessor Create(string connString, bool autoTransaction)
        {
            return new LocalDbDatabaseAccessor(connString, autoTransaction);
        }
    }

}

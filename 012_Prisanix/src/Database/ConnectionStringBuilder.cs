/*
 * Builds a connection string for the provider named at construction from the Server, Database,
 * Login and Password settings. File-based providers route Database through NormalizeDatabase,
 * which resolves bare file names into a per-user application folder and writes the result back
 * into Database.
 */
using System;
using System.Linq;

using Prisanix.Core;

namespace Prisanix.Database
{
    public class ConnectionStringBuilder
    {
        private readonly string _provider;

        public ConnectionStringBuilder(string provider)
        {
            _provider = provider;
        }

        public string Server { get; set; }

        public string Database { get; set; }

        public string Login { get; set; }

        public bool UseLogDatabase { get; set; }

        public string Password { get; set; }

        public string BuildString()
        {
            // A null provider, like any unrecognised name, takes the MS SQL default branch.
            switch (_provider ?? "MS SQL")
            {
                case "Local DB":
                    // Database must be non-null here; a name ending in .mdf, in any case, is
                    // attached as a file rather than named as a database.
                    if (Database.ToLower().EndsWith(".mdf"))
                    {
                        Database = NormalizeDatabase(Database);

                        return $"Provider=Local DB;UseLogDatabase=false;Persist Security Info=True;server=(localdb)\\MSSQLLocalDB;Integrated Security=True;AttachDBFilename={Database}";
                    }

                    return $"Provider=Local DB;UseLogDatabase=false;Persist Security Info=True;server=(localdb)\\MSSQLLocalDB;Integrated Security=True;database={Database}";

                case "PostgreSQL":
                    // Server may carry a port after a comma or colon: "host:5433" adds Port=5433,
                    // while "host:abc" keeps only the host because the port must be all digits.
                    var pair = Server.Split(new[] { ',', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    var cs = $"Provider=PostgreSQL;UseLogDatabase={UseLogDatabase};Server={pair.First()};User Id={Login};Password={Password};Database={Database}";
                    if (pair.Length > 1)
                    {
                        if (pair[1].All(c => char.IsDigit(c)))
                        {
                            cs += $";Port={pair[1]}";
                        }
                    }
                    return cs;

                case "SQLite":
                    Database = NormalizeDatabase(Database);
                    return $"Provider=SQLite;UseLogDatabase=false;Data Source={Database}";

                default:
                    // MS SQL separates host and port with a comma, so "host:1433" becomes
                    // "host,1433".
                    string server = Server.Replace(":", ",");
                    return $"Provider=MS SQL;UseLogDatabase={UseLogDatabase};Persist Security Info=True;server={server};uid={Login};pwd={Password};database={Database}";
            }
        }

        /// <summary>
        /// Replaces the "|User|" token with the user profile folder. A relative name without a
        /// directory, e.g. "data.db", goes under ApplicationData/AppName, which is created if
        /// missing. Other relative paths go through FileUtils.GetFullPath, and rooted paths stay as
        /// they are.
        /// </summary>
        private string NormalizeDatabase(string database)
        {
            database = database.Replace("|User|", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

            if (!System.IO.Path.IsPathRooted(database))
            {
                if (System.IO.Path.GetDirectoryName(database) == string.Empty)
                {
                    var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                    if (!System.IO.Directory.Exists(System.IO.Path.Combine(appData, Utils.AppName)))
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(appData, Utils.AppName));
                    }

                    database = System.IO.Path.Combine(System.IO.Path.Combine(appData, Utils.AppName), database);
                }
                else
                {
                    database = FileUtils.GetFullPath(database);
                }
            }

            return database;
        }
    }
}

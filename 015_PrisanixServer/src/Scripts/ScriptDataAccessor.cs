/*
 * Wraps a database accessor for scripts, forwarding transaction control and SQL execution. Each
 * execute method takes the JavaScript call's raw arguments. The first argument is the SQL text,
 * and ScriptHelper.TranslateParameters turns every following argument, from index 1 on, into the
 * parameter array.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Scripts;
using NiL.JS.Core;
using System.Linq;

namespace Prisanix.Server.Scripts
{
    public class ScriptDataAccessor
    {
        private readonly DatabaseAccessor _accessor;

        public ScriptDataAccessor(DatabaseAccessor databaseAccessor)
        {
            _accessor = databaseAccessor;
        }

        public string getName()
        {
            return _accessor.Name;
        }

        public ScriptDataAccessor create()
        {
            // Returns a wrapper over a new accessor from the underlying Create call instead of
            // reusing this one.
            return new ScriptDataAccessor(_accessor.Create());
        }

        public void beginTransaction()
        {
            // Scripts pair this with commitTransaction or rollbackTransaction on the same wrapper.
            _accessor.BeginTransaction();
        }

        public void commitTransaction()
        {
            _accessor.CommitTransaction();
        }

        public void rollbackTransaction()
        {
            _accessor.RollbackTransaction();
        }

        public void execute(Arguments args)
        {
            string sql = args[0].ToString();
            object[] parameters = ScriptHelper.TranslateParameters(args, 1);
            _accessor.Execute(sql, parameters);
        }

        public object executeScalar(Arguments args)
        {
            string sql = args[0].ToString();
            object[] parameters = ScriptHelper.TranslateParameters(args, 1);
            return _accessor.ExecuteScalar(sql, parameters);
        }

        public PrisanixJsValue executeToOne(Arguments args)
        {
            string sql = args[0].ToString();
            object[] parameters = ScriptHelper.TranslateParameters(args, 1);

            // For example, executeToOne("select ...", 5) sends 5 as the only parameter, and the
            // single row comes back wrapped as a script value.
            return new PrisanixJsValue(_accessor.ExecuteToOne(sql, parameters));
        }

        public PrisanixJsValue[] executeToArray(Arguments args)
        {
            string sql = args[0].ToString();
            object[] parameters = ScriptHelper.TranslateParameters(args, 1);

            // The list is copied into an array, with each row wrapped on its own.
            return _accessor.ExecuteToList(sql, parameters).Select(r => new PrisanixJsValue(r)).ToArray();
        }
    }
}

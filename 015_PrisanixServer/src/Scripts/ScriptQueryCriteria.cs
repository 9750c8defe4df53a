/*
 * Gives scripts a fluent builder over a QueryCriteria. Every builder method forwards to the
 * wrapped criteria, changes it in place and returns the same wrapper, so calls can be chained. The
 * Criteria property exposes the built object to .NET code. The REST query wrappers read it when a
 * criteria is passed to whereIn or whereNotIn, and ScriptContext.getAllCodes wraps a helper's
 * result in it.
 */
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.Scripts;
using NiL.JS.Core;
using NiL.JS.Core.Interop;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Server.Scripts
{
    /// <summary>
    /// The NiL.JS attribute means scripts must construct this type with new instead of calling it
    /// as a function.
    /// </summary>
    [RequireNewKeyword]
    public class ScriptQueryCriteria
    {
        private readonly QueryCriteria _criteria;

        public ScriptQueryCriteria(string objectName)
        {
            _criteria = new QueryCriteria(objectName);
        }

        /// <summary>
        /// Stores the given criteria itself, so later calls on this wrapper change that same
        /// object.
        /// </summary>
        public ScriptQueryCriteria(QueryCriteria criteria)
        {
            _criteria = criteria;
        }

        public QueryCriteria Criteria
        {
            get
            {
                return _criteria;
            }
        }

        public ScriptQueryCriteria select(string fieldName)
        {
            _criteria.Select(fieldName);
            return this;
        }

        public ScriptQueryCriteria selectAs(string fieldName, string alternativeName)
        {
            _criteria.SelectAs(fieldName, alternativeName);
            return this;
        }

        public ScriptQueryCriteria selectStub(string alternativeName)
        {
            _criteria.SelectStub(alternativeName);
            return this;
        }

        public ScriptQueryCriteria sum(string fieldName, string alternativeName)
        {
            _criteria.Sum(fieldName, alternativeName);
            return this;
        }

        public ScriptQueryCriteria max(string fieldName, string alternativeName)
        {
            _criteria.Max(fieldName, alternativeName);
            return this;
        }

        public ScriptQueryCriteria min(string fieldName, string alternativeName)
        {
            _criteria.Min(fieldName, alternativeName);
            return this;
        }

        public ScriptQueryCriteria where(Arguments args)
        {
            string condition = args[0].ToString();
            // As in ScriptDataAccessor, the first argument is the condition text, and every
            // argument after it is translated into a condition value.
            object[] values = ScriptHelper.TranslateParameters(args, 1);
            _criteria.Where(condition, values);
            return this;
        }

        public ScriptQueryCriteria whereIn(string fieldName, JSValue values)
        {
            // The values must convert to an IEnumerable<object>; any other shape makes the cast
            // throw InvalidCastException.
            _criteria.WhereIn(fieldName, (IEnumerable<object>)values.GetNetValue());
            return this;
        }

        public ScriptQueryCriteria groupBy(string fieldName)
        {
            _criteria.GroupBy(fieldName);
            return this;
        }

        public ScriptQueryCriteria orderBy(string fieldName)
        {
            _criteria.OrderBy(fieldName);
            return this;
        }

        public ScriptQueryCriteria orderByDesc(string fieldName)
        {
            _criteria.OrderByDesc(fieldName);
            return this;
        }
    }
}

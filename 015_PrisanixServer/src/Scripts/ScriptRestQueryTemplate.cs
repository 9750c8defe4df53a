/*
 * Lets scripts build a REST query template by chaining calls, each forwarding to the wrapped
 * RestQueryTemplate and returning the same wrapper. The template is made from a register name and
 * the application context, and the Template property hands the finished object to .NET code. The
 * whereIn and whereNotIn filters accept either a ScriptQueryCriteria, used as a subquery, or a
 * script array converted to a typed .NET collection.
 */
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.Scripts;
using NiL.JS.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Server.Scripts
{
    public class ScriptRestQueryTemplate
    {
        private readonly RestQueryTemplate _template;

        public ScriptRestQueryTemplate(string regName, KAppContext context)
        {
            _template = new RestQueryTemplate(regName, context);
        }

        public RestQueryTemplate Template
        {
            get
            {
                return _template;
            }
        }

        public ScriptRestQueryTemplate select(string fieldName)
        {
            _template.Select(fieldName);
            return this;
        }

        public ScriptRestQueryTemplate sum(string fieldName)
        {
            _template.Sum(fieldName);
            return this;
        }

        public ScriptRestQueryTemplate whereIn(string fieldName, JSValue value)
        {
            // value.Value is the wrapped object itself, so a criteria built with
            // createQueryCriteria or new is recognized before any conversion.
            var queryCriteria = value.Value as ScriptQueryCriteria;
            if (queryCriteria != null)
            {
                _template.WhereIn(fieldName, queryCriteria.Criteria);
            }
            else
            {
                // Each element type is tested in turn, and every match is passed on. If the
                // converted value matches none of the int, DateTime, string or double collections,
                // no filter is added and the builder still returns normally.
                object netValue = value.GetNetValue();

                var intValues = netValue as IEnumerable<int>;
                if (intValues != null)
                    _template.WhereIn(fieldName, intValues);

                var dateValues = netValue as IEnumerable<DateTime>;
                if (dateValues != null)
                    _template.WhereIn(fieldName, dateValues);

                var stringValues = netValue as IEnumerable<string>;
                if (stringValues != null)
                    _template.WhereIn(fieldName, stringValues);

                var doubleValues = netValue as IEnumerable<double>;
                if (doubleValues != null)
                    _template.WhereIn(fieldName, doubleValues.Select(Convert.ToDecimal).ToArray());
            }            

            return this;
        }

        public ScriptRestQueryTemplate whereNotIn(string fieldName, JSValue value)
        {
            var queryCriteria = value.Value as ScriptQueryCriteria;
            if (queryCriteria != null)
            {
                _template.WhereNotIn(fieldName, queryCriteria.Criteria);
            }
            else
            {
                // Same type tests as whereIn, but each match adds an exclusion filter.
                object netValue = value.GetNetValue();

                var intValues = netValue as IEnumerable<int>;
                if (intValues != null)
                    _template.WhereNotIn(fieldName, intValues);

                var dateValues = netValue as IEnumerable<DateTime>;
                if (dateValues != null)
                    _template.WhereNotIn(fieldName, dateValues);

                var stringValues = netValue as IEnumerable<string>;
                if (stringValues != null)
                    _template.WhereNotIn(fieldName, stringValues);

                var doubleValues = netValue as IEnumerable<double>;
                if (doubleValues != null)
                    _template.WhereNotIn(fieldName, doubleValues.Select(Convert.ToDecimal).ToArray());
            }
            return this;
        }

        public ScriptRestQueryTemplate orderBy(string fieldName)
        {
            _template.OrderBy(fieldName);
            return this;
        }

        public ScriptRestQueryTemplate orderByDesc(string fieldName)
        {
            _template.OrderByDesc(fieldName);
            return this;
        }

        public ScriptRestQueryTemplate onDate(JSValue date)
        {
            // The date must convert to a DateTime; any other value throws InvalidCastException.
            _template.OnDate(((DateTime)date.GetNetValue()));
            return this;
        }
    }
}

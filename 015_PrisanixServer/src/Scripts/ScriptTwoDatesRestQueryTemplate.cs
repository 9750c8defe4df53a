/*
 * Mirrors the single-date REST query wrapper for a TwoDatesRestQueryTemplate, which takes a start
 * and an end date through OnDates instead of one date. Each method forwards to the wrapped
 * template and returns the same wrapper for chaining, and the Template property exposes the result
 * to .NET code. Its members use PascalCase names and take some arguments differently. Where
 * receives its values as a params array, and WhereNotIn accepts a plain object.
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
    public class ScriptTwoDatesRestQueryTemplate
    {
        private readonly TwoDatesRestQueryTemplate _template;

        public ScriptTwoDatesRestQueryTemplate(string regName, KAppContext context)
        {
            _template = new TwoDatesRestQueryTemplate(regName, context);
        }

        public TwoDatesRestQueryTemplate Template
        {
            get
            {
                return _template;
            }
        }

        public ScriptTwoDatesRestQueryTemplate Select(string fieldName)
        {
            _template.Select(fieldName);
            return this;
        }

        public ScriptTwoDatesRestQueryTemplate Sum(string fieldName)
        {
            _template.Sum(fieldName);
            return this;
        }

        public ScriptTwoDatesRestQueryTemplate Where(string condition, params object[] values)
        {
            // Values reach the template as given, with no ScriptHelper.TranslateParameters step as
            // in ScriptQueryCriteria.where.
            _template.Where(condition, values);
            return this;
        }

        public ScriptTwoDatesRestQueryTemplate WhereIn(string fieldName, JSValue value)
        {
            // As in the other wrapper, a ScriptQueryCriteria held inside the script value becomes
            // a subquery filter.
            var queryCriteria = value.Value as ScriptQueryCriteria;
            if (queryCriteria != null)
            {
                _template.WhereIn(fieldName, queryCriteria.Criteria);
            }
            else
            {
                // Collections of int, DateTime and string pass through unchanged and doubles
                // become decimals. A value of any other shape adds no filter.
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

        public ScriptTwoDatesRestQueryTemplate WhereNotIn(string fieldName, object value)
        {
            // Here the argument itself is tested for ScriptQueryCriteria rather than a Value
            // property, since the parameter is typed object.
            var queryCriteria = value as ScriptQueryCriteria;
            if (queryCriteria != null)
            {
                _template.WhereNotIn(fieldName, queryCriteria.Criteria);
            }
            else
            {
                // Anything that is neither a ScriptQueryCriteria nor a JSValue makes this cast
                // throw InvalidCastException.
                object netValue = ((JSValue)value).GetNetValue();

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

        public ScriptTwoDatesRestQueryTemplate OrderBy(string fieldName)
        {
            _template.OrderBy(fieldName);
            return this;
        }

        public ScriptTwoDatesRestQueryTemplate OrderByDesc(string fieldName)
        {
            _template.OrderByDesc(fieldName);
            return this;
        }

        public ScriptTwoDatesRestQueryTemplate OnDates(DateTime start, DateTime end)
        {
            // Both dates are passed on unchanged, start first and end second.
            _template.OnDates(start, end);
            return this;
        }
    }
}

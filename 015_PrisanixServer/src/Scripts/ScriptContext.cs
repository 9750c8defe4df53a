/*
 * Exposes the server application's services to JavaScript run by the NiL.JS engine as one context
 * object, whose members scripts call by their lower-case names. The constructor builds every
 * wrapper up front from the server context: two database accessors, a repository, the metadata and
 * the incoming parameters. The read-only properties then hand these out unchanged. The remaining
 * methods either forward to the server context or turn script values into .NET values with
 * GetNetValue before calling query and date helpers. Some return new wrappers, such as query
 * criteria and REST query builders, for scripts to chain further.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Query;
using Prisanix.Scripts;
using NiL.JS.Core;
using NiL.JS.Core.Interop;
using System;
using System.Collections.Generic;

namespace Prisanix.Server.Scripts
{
    public class ScriptContext
    {
        private readonly KServerContext _appContext;

        private readonly ScriptDataAccessor _data;

        private readonly ScriptDataAccessor _dataSecond;

        private readonly ScriptRepository _repository;

        private readonly ScriptAppMetadata _metadata;

        private readonly JSValue _inParams;

        public ScriptContext(KServerContext appContext)
        {
            _appContext = appContext;

            // Each accessor comes from its own Data.Create call, so data and dataSecond are two
            // distinct accessor objects rather than two names for one.
            _data = new ScriptDataAccessor(_appContext.Data.Create());
            _dataSecond = new ScriptDataAccessor(_appContext.Data.Create());

            _repository = new ScriptRepository(_appContext);

            // The metadata is cast to the concrete AppMetadata type, and any other implementation
            // makes construction throw InvalidCastException.
            _metadata = new ScriptAppMetadata((Prisanix.Metadata.AppMetadata)_appContext.Metadata);

            _inParams = new PrisanixJsValue(_appContext.ExecutionContext);
        }

        public string getName()
        {
            return _appContext.Name;
        }

        public DateTime getNowDateTime()
        {
            return _appContext.NowDateTime;
        }

        public void writeToConsole(object message)
        {
            _appContext.ExecutionContext.Console.Write(message?.ToString());
        }

        public void writeStatus(object message)
        {
            _appContext.ExecutionContext.WriteStatus(message?.ToString());
        }

        public ScriptQueryCriteria createQueryCriteria(string objName)
        {
            return new ScriptQueryCriteria(objName);
        }

        public ScriptRestQueryTemplate createRestQuery(string regName)
        {
            return new ScriptRestQueryTemplate(regName, _appContext);
        }

        public ScriptTwoDatesRestQueryTemplate createTwoDatesRestQuery(string regName)
        {
            return new ScriptTwoDatesRestQueryTemplate(regName, _appContext);
        }

        public static DateTime getGroupDate(JSValue date, string groupDateType)
        {
            // The type name is parsed with Enum.Parse, which is case-sensitive and throws
            // ArgumentException for a name not defined in GroupDateType.
            return DataConverter.ToDateTime(date.GetNetValue()).GroupDate((GroupDateType)Enum.Parse(typeof(GroupDateType), groupDateType));
        }

        public bool isMinDate(JSValue date)
        {
            return DataConverter.ToDateTime(date.GetNetValue()) == DateHelper.MinDateTime;
        }

        public string getDictNames(string dictName, JSValue arr)
        {
            // The array must convert to an IEnumerable<int>; otherwise the as-cast hands the
            // helper null.
            return QueryHelper.GetDictNames(_appContext as KAppContext, dictName, arr.GetNetValue() as IEnumerable<int>);
        }

        public ScriptQueryCriteria getAllCodes(string dictName, JSValue arr)
        {
            return new ScriptQueryCriteria(QueryHelper.GetAllCodes(_appContext as KAppContext, dictName, arr.GetNetValue() as IEnumerable<int>));
        }

        public string toShortDateString(JSValue date)
        {
            // A value that does not convert to DateTime throws InvalidCastException, and the text
            // follows the current culture's short date pattern.
            return ((DateTime)date.GetNetValue()).ToShortDateString();
        }

        public string toString(JSValue obj)
        {
            return obj.GetNetValue()?.ToString();
        }

        public ScriptDataAccessor data
        {
            get
            {
                return _data;
            }
        }

        public ScriptDataAccessor dataSecond
        {
            get
            {
                return _dataSecond;
            }
        }

        public ScriptRepository repository
        {
            get
            {
                return _repository;
            }
        }

        public ScriptAppMetadata metadata
        {
            get
            {
                return _metadata;
            }
        }

        public JSValue inParams
        {
            get
            {
                return _inParams;
            }
        }

        public JSValue invokeService(string serviceName, string methodName, JSValue args)
        {
            var service = _appContext.Services[serviceName];
            var context = service.CreateContext(methodName);

            // Only a KDataRow argument is copied field by field. Null args or any other value
            // leaves every parameter of the service context as the service created it.
            var dict = (args != null ? (args.GetNetValue()) : null) as KDataRow;
            if (dict != null)
            {
                foreach (string field in dict.GetFields())
                {
                    context[field].SetValue(dict[field]);
                }
            }
            // The service result is wrapped so the script receives it as a JavaScript value.
            return new PrisanixJsValue(service.Invoke(context));
        }
    }
}

/*
 * Metadata for a computed column whose value comes from a service call rather than from the row.
 * Each read creates a method context, passes the value of the row column named by CodeFieldName as
 * the Code argument, invokes the named service method and returns its Result.
 */
using System;
using System.Data;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Localization;
using Prisanix.Services;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class ServiceField : Field
    {
        public string ServiceName { get; private set; }
        public string MethodName { get; private set; }

        /// <summary>
        /// Set after construction and carried over by Copy; GetValue reads the row by this name.
        /// </summary>
        public string CodeFieldName { get; set; }

        [JsonConstructor]
        public ServiceField(string dbFieldName, string fieldName, string description, string appContext, string serviceName, string methodName)
            : base(dbFieldName, fieldName, description, false, appContext)
        {
            TypeId = FieldTypeId.Service;
            SystemType = typeof(object);
            ServiceName = serviceName;
            MethodName = methodName;
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            // Контекст берется тот же самый, т.к. это только метаданные.
            return new ServiceField(dbFieldName, fieldName, Description, AppContext, ServiceName, MethodName) { CodeFieldName = CodeFieldName };
        }

        /// <summary>
        /// Writes are ignored because the value is computed on each read.
        /// </summary>
        public override void SetValue(KDataRow data, object value)
        {
        }
        
        /// <summary>
        /// Every call invokes the service again; nothing is cached.
        /// </summary>
        public override object GetValue(KDataRow data)
        {
            var context = KApp.GetContext(AppContext);
            MethodContext methodContext = context.Services[ServiceName].CreateContext(MethodName);
            methodContext["Code"].SetValue(data[CodeFieldName]);
            return context.Services[ServiceName].Invoke(methodContext)["Result"].GetValue();
        }
    }
}

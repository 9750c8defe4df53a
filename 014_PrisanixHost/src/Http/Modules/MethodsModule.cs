/*
 * Publishes configured service methods as HTTP endpoints. For each configured entry, a route is
 * registered whose handler looks up the named service, creates a method context, fills its
 * parameters from the query string, the form or the raw body, invokes it and writes the result. A
 * missing service or method yields 404, and a method without a result parameter yields 200 with an
 * empty body. GetMethodParams reuses the same lookup to list a method's input parameter names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prisanix.Core;
using Prisanix.Host.Core;
using Prisanix.Services;
using Nancy;

namespace Prisanix.Host.Http.Modules
{
    public class MethodsModule : NancyModule
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public MethodsModule()
        {
            foreach (HttpSettings settings in HostManager.Settings.HttpSettings)
            {
                // Each handler closes over the settings of its own loop iteration, so every route
                // invokes the service method configured for that entry.
                new RouteBuilder(settings.Method, this)[settings.Url] = x => ProcessRequest(settings);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Response ProcessRequest(HttpSettings settings)
        {
            var response = new Response();
            response.ContentType = settings.ContentType; 
            // The method runs before the body is written, so the status code is decided before
            // the response is sent and only the output is written inside the delegate.
            object o = InvokeMethod(settings.ServiceName, settings.MethodName);
            // A status code comes back when the service or method is not found (404) or when the
            // method has no result parameter (200), and in both cases the body is left empty.
            if (o is HttpStatusCode)
            {
                var code = (HttpStatusCode)o;
                // Setting the status here has effect because the response has not been sent
                // yet.
                response.StatusCode = code;
                return response;
            }

            // The delegate runs only when the response body is written. A string result is written
            // as text, a byte array is copied as is, and any other value, including null, leaves
            // the body empty.
            response.Contents = stream =>
            {
                
                if (o is string)
                {
                    using (var sw = new StreamWriter(stream))
                    {
                        sw.Write(o as string);
                    }
                }

                var bytes = o as byte[];
                if (bytes != null)
                {
                    stream.Write(bytes, 0, bytes.Length);    
                }
            };

            return response;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object InvokeMethod(string serviceName, string methodName)
        {
            BaseService service;
            MethodContext methodContext = CreateMethodContext(serviceName, methodName, out service);
            if (methodContext == null)
            {
                return HttpStatusCode.NotFound;
            }

            SetParams(methodContext);
            methodContext = service.Invoke(methodContext);
            // The parameter flagged IsResult carries the method's return value after Invoke; if
            // several are flagged, only the first is used.
            ServiceMethodParamMetadata result = methodContext.MetaData.Params.FirstOrDefault(x => x.IsResult);
            if (result == null)
            {
                return HttpStatusCode.OK;
            }

            return methodContext[result.Name].GetValue();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetParams(MethodContext methodContext)
        {
            List<string> methodParams = methodContext.GetProperyNames().ToList();
            if (!methodParams.Any())
            {
                return;
            }

            // GET requests take their parameters from the query string, while every other verb
            // takes them from form fields.
            var values = (Request.Method.ToUpper() == "GET" ? Request.Query : Request.Form) as DynamicDictionary;
            if (values != null && values.Keys.Any())
            {
                foreach (string key in values.Keys)
                {
                    string paramKey = key;
                    // Request keys are matched to parameter names ignoring case, so a key "userid"
                    // sets the parameter "UserId"; keys with no matching parameter are skipped.
                    string name = methodParams.FirstOrDefault(x => x.Equals(paramKey, StringComparison.InvariantCultureIgnoreCase));
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    var value = values[key] as DynamicDictionaryValue;
                    // A key that is present without a value leaves the parameter at whatever value
                    // the context already holds.
                    if (value != null && value.HasValue)
                    {
                        methodContext[name].SetValue(value.Value);
                    }
                }
            }
            else if (Request.Body.Length > 0)
            {
                // This branch runs only when there are no query or form values. The whole body is
                // read as text into the first non-result parameter, and the other parameters are
                // left untouched.
                ServiceMethodParamMetadata param = methodContext.MetaData.Params.FirstOrDefault(x => !x.IsResult);
                if (param != null)
                {
                    using (var sr = new StreamReader(Request.Body))
                    {
                        methodContext[param.Name].SetValue(sr.ReadToEnd());
                    }
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static MethodContext CreateMethodContext(string serviceName, string methodName, out BaseService service)
        {
            service = KApp.Context.Services.GetService(serviceName);
            // An unknown service name returns null before any method lookup, and both callers map
            // that null to "not found".
            if (service == null)
            {
                return null;
            }

            try
            {
                // A PrisanixException here is treated as an unknown method name.
                return service.CreateContext(methodName);
            }
            catch (PrisanixException)
            {
                return null;
            }            
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<string> GetMethodParams(string serviceName, string methodName)
        {
            BaseService service;
            MethodContext methodContext = CreateMethodContext(serviceName, methodName, out service);
            if (methodContext == null)
            {
                return new List<string>();
            }

            // Only input parameters are listed; the result parameter is excluded, and an unknown
            // service or method gives an empty list.
            return methodContext.MetaData.Params.Where(x => !x.IsResult).Select(x => x.Name).ToList();
        }
    }
}

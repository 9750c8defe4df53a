/*
 * Exposes each REST-enabled service method as a Nancy route at /{service}/{method}, registered for
 * POST and/or GET according to the method's flags. A request resolves a method context, fills its
 * parameters from the query string (GET) or form, falling back to a JSON body, invokes the
 * service, and writes the result parameter into the response. GetMethodParams reuses the same
 * context lookup to list a method's input parameter names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prisanix.Core;
using Prisanix.Services;
using Nancy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prisanix.Host.Http.Modules
{
	public class JsonServicesModule : NancyModule
	{
		public JsonServicesModule()
		{
			// Routes are built from whatever services are registered when the module is
			// constructed.
			var services = KApp.Context.Services.ActualServices;

			foreach (var serviceMetadata in services)
			{
				foreach (var serviceMethodMetadata in serviceMetadata.Methods.Where(m => m.AllowRest))
				{
					// Only the service name is lowercased, e.g. service "Orders" and method
					// "GetById" give "/orders/GetById".
					var routePath = $"/{serviceMetadata.Name.ToLower()}/{serviceMethodMetadata.Name}";

					if (serviceMethodMetadata.AllowPost)
					{
						// Each foreach iteration has its own serviceMethodMetadata variable, so
						// every route lambda keeps its own method.
						Post[routePath, true] = async (x, ct) => await ProcessRequest(serviceMethodMetadata);
					}

					if (serviceMethodMetadata.AllowGet)
					{
						Get[routePath, true] = async (x, ct) => await ProcessRequest(serviceMethodMetadata);
					}
				}
			}
		}

		private async Task<Response> ProcessRequest(ServiceMethodMetadata methodMetadata)
		{
			// With no result MIME type the header becomes application/json; charset="utf-8".
			var response = new Response
			{
				ContentType = $"{methodMetadata.ResultMimeType ?? "application/json"}; charset=\"utf-8\""
			};


			// The method runs before the body is written, so a status code result is set before
			// the response is sent and leaves the body empty; NotFound comes from an unknown
			// service or method.
			var result = InvokeMethod(methodMetadata.ServiceName, methodMetadata.Name);
			if (result is HttpStatusCode)
			{
				response.StatusCode = (HttpStatusCode)result;
				return response;
			}

			// The delegate runs when Nancy writes the body: strings go through a StreamWriter,
			// byte arrays are copied raw, and any other result type leaves the body empty.
			response.Contents = stream =>
			{
				{
					if (result is string)
					{
						using (var streamWriter = new StreamWriter(stream))
						{
							streamWriter.Write(result as string);
						}
					}
					else
					{
						var bytes = result as byte[];

						if(bytes!=null)
						stream.Write(bytes, 0, bytes.Length);

					}
				}


			};

			return response;


		}

		private object InvokeMethod(string serviceName, string methodName)
		{
			BaseService service;
			var invoker = CreateMethodContext(serviceName, methodName, out service);
			if (invoker == null)
			{


				return HttpStatusCode.NotFound;
			}

			SetParams(invoker);

			invoker = (MethodContext)service.Invoke(invoker);

			// The first parameter flagged IsResult carries the return value; without one the
			// caller gets 200 OK and an empty body.
			var resultMeta = invoker.MetaData.Params.FirstOrDefault(x => x.IsResult);

			if (resultMeta == null)
				return HttpStatusCode.OK;

			return invoker[resultMeta.Name].GetValue();
		}

		private void SetParams(MethodContext methodContext)
		{
			var propsNames = methodContext.GetProperyNames().ToList();

			// A method without parameters never reads the request.
			if (!propsNames.Any())
				return;

			// GET reads the query string and every other verb reads the form.
			var dictionary = ((Request.Method.ToUpper() == "GET") ? (object)Request.Query : (object)Request.Form) as DynamicDictionary;

			if (dictionary != null && dictionary.Keys.Any())
			{
				foreach (var paramKey in dictionary.Keys)
				{
					// Names match case-insensitively, so "ID" fills "id"; keys with no matching
					// parameter are ignored.
					var param = propsNames.FirstOrDefault(x => x.Equals(paramKey, StringComparison.InvariantCultureIgnoreCase));

					if (string.IsNullOrEmpty(param))
						continue;

					var value = dictionary[paramKey] as DynamicDictionaryValue;

					if ((object)value != null && value.HasValue)
						methodContext[param].SetValue(value.Value);
				}
			}
			else
			{
				// An empty body leaves every parameter unset.
				if (Request.Body.Length <= 0)
					return;

				var json = JsonSerializer.Create().Deserialize(new JsonTextReader(new StreamReader(Request.Body))) as JObject;

				// Values are passed as text through ToString, so a nested object arrives as its
				// JSON.
				foreach (var property in json.Properties())
				{
					var param = propsNames.FirstOrDefault(x => x.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase));

					if (!string.IsNullOrEmpty(param) && json[property.Name] != null)
						methodContext[param].SetValue(json[property.Name].ToString());
				}
			}
		}

		private static MethodContext CreateMethodContext(string serviceName, string methodName, out BaseService service)
		{
			service = KApp.Context.Services.GetService(serviceName);

			if (service == null)
				return null;


			try
			{
				return service.CreateContext(methodName);
			}
			catch (PrisanixException) { return null; }
		}

		public static List<string> GetMethodParams(string serviceName, string methodName)
		{
			BaseService service;
			var invoker = CreateMethodContext(serviceName, methodName, out service);
			if (invoker == null)
				return new List<string>();

			// The result parameter is excluded, leaving only the names a caller can send.
			return invoker.MetaData.Params.Where(x => !x.IsResult).Select(x => x.Name).ToList();


		}
	}
}

/*
 * Evaluates service expressions. GetParamValue parses text of the form Service.Method(arg1,arg2)
 * and fills the method's input parameters from properties of the context object or the bound
 * object. It then invokes the service and returns the value of the first result parameter. When
 * the constructor gets no object, the context object is bound if it is a BaseObject.
 */
using CellReport;
using Prisanix.Core;
using Prisanix.Objects;
using System.Linq;

namespace Prisanix.Services;

/// <summary>
/// Выражения сервисов
/// </summary>
public class ServicesSectionObject : ISectionObject
{
	private readonly KAppContext _context;
	private readonly BaseObject _obj;
	private readonly PropertyObject _contextObj;

	public ServicesSectionObject(KAppContext context, PropertyObject contextObj, BaseObject obj = null)
	{
		this._context = context;
		this._contextObj = contextObj;
		_obj = obj == null ? contextObj as BaseObject : obj;
	}

	/// <summary>
	/// Имя параметра без префикса
	/// </summary>
	private string NormalizeParamName(string param)
	{
		// Strips a leading @ only when more than one character follows: "@p1" becomes "p1", but
		// "@a" stays as it is.
		if (param != null && param.Length > 2 && param.StartsWith("@"))
			return param.Substring(1);

		return param;
	}

	/// <summary>
	/// Получить значение параметра
	/// </summary>
	public object GetParamValue(string param)
	{
		if (param == null)
			return null;

		if (param.StartsWith("."))
			param = param.Substring(1); // "Memo.$Services.Math.Add(@param1,param2).$Result"

		// "Math.Add(@param1,param2)" splits into Math, Add and "@param1,param2"; text without a
		// method segment has fewer than three parts, and the indexing below throws.
		var splittedKey = param.Replace("(", ".").Replace(")", "").Split('.');
		var serviceName = splittedKey[0];
		var methodName = splittedKey[1];
		var parameters = splittedKey[2].Split(',');

		var service = _context.Services[serviceName];
		var method = service.MetaData.Methods.FirstOrDefault(m => m.Name == methodName);

		if (method != null)
		{
			var context = service.CreateContext(methodName);
			if (_obj is DocumentObject)
				context.DocObject = (DocumentObject)_obj;
			if (_obj is DictionaryObject)
				context.DictObject = (DictionaryObject)_obj;

			var inParameters = method.Params.Where(p => !p.IsResult).ToList();
			// Arguments bind by position to input parameters, and the context object takes
			// precedence over the bound object. Empty slots and names found on neither object
			// leave that parameter unset.
			for (int i = 0; i < inParameters.Count; i++)
			{
				if (i < parameters.Length)
				{
					if (string.IsNullOrWhiteSpace(parameters[i]))
						continue;

					var paramName = NormalizeParamName(parameters[i]);

					if (_contextObj?.HaveProperty(paramName) == true)
						context[inParameters[i].Name].SetValue(_contextObj[paramName].GetValue());
					else if (_obj?.HaveProperty(paramName) == true)
						context[inParameters[i].Name].SetValue(_obj[paramName].GetValue());
				}
			}
				
			var resultContext = service.Invoke(context);
			// Only the first result parameter is read; an unknown method or one with no result
			// parameter gives null.
			var resultParam = method.Params.FirstOrDefault(p => p.IsResult);
			if (resultParam != null)
				return resultContext[resultParam.Name].GetValue();
		}
		return null;
	}

	public string GetObjectName()
	{
		return null;
	}
}

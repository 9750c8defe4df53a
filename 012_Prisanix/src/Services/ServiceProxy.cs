/*
 * Turns calls on an interface into service invocations. Decorate builds a DispatchProxy for T
 * bound to a BaseService. Each call creates a method context named after the called method, copies
 * the arguments into service parameters matched by name ignoring case, and invokes the service.
 */
using Prisanix.Core;
using System;
using System.Linq;
using System.Reflection;

namespace Prisanix.Services;

public class ServiceProxy : DispatchProxy
{
	private BaseService Service { get; set; }

	public static T Decorate<T>(BaseService target)
	{
		T inter = Create<T, ServiceProxy>();
		(inter as ServiceProxy).Service = target;

		return inter;
	}

	protected override object Invoke(MethodInfo targetMethod, object[] args)
	{
		var context = Service.CreateContext(targetMethod.Name);
		var inParameters = targetMethod.GetParameters();
		for (int i = 0; i < inParameters.Length; i++)
		{
			var serviceParam = context.MetaData.Params.FirstOrDefault(p => p.Name.Equals(inParameters[i].Name, StringComparison.OrdinalIgnoreCase));
			if (serviceParam != null)
				context[serviceParam.Name].SetValue(args[i]);
		}

		var _context = Service.Invoke(context);

		// A declared return type of MethodContext gets the whole result context. Otherwise the
		// value of the parameter named Result is returned, and result parameters that match
		// argument names are written back into args.
		if (targetMethod.ReturnType == typeof(MethodContext))
			return _context;

		if (_context.MetaData.Params.Any(p => p.IsResult))
		{
			object result = null;
			var resultParam = _context.MetaData.Params.FirstOrDefault(p => p.Name.Equals("Result", StringComparison.OrdinalIgnoreCase));
			if (resultParam != null)
				result = _context[resultParam.Name].GetValue();

			for (int i = 0; i < inParameters.Length; i++)
			{
				var serviceParam = context.MetaData.Params.FirstOrDefault(p => p.Name.Equals(inParameters[i].Name, StringComparison.OrdinalIgnoreCase));
				if (serviceParam != null && serviceParam.IsResult)
					args[i] = _context[serviceParam.Name].GetValue();
			}
			return result;
		}
		else
		{
			return null;
		}
	}
}

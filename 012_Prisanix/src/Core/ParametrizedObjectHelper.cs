/*
 * Adds a HaveParam that takes the key from the member a lambda reads, so o => o.Name checks
 * "Name".
 */
using System;
using System.Linq.Expressions;

namespace Prisanix.Core;

public static class ParametrizedObjectHelper
{
	public static bool HaveParam<T, TP>(this T obj, Expression<Func<T, TP>> action) where T : ParametrizedObject
	{
		string name = ((MemberExpression)action.Body).Member.Name;
		return obj.HaveParam(name);
	}
}

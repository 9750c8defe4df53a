// Stand-in for NiL.JS (not served on NuGet): extension methods on script values.
using NiL.JS.Core;
using NiL.JS.JintBridge;

namespace NiL.JS.Extensions
{
	public static class JSValueExtensions
	{
		/// <summary>
		/// The value as the given type: the value itself, the object it holds, or a conversion.
		/// </summary>
		public static T As<T>(this JSValue self)
		{
			return (T)Bridge.As(self, typeof(T));
		}
	}
}

/*
 * Holds the process-wide application contexts: one default context, read through Context, and
 * others registered by name. Context and GetContext(null) return null until SetDefaultCurrent has
 * run.
 */
using System.Collections.Generic;
using NetSerializer;

namespace Prisanix
{
	public static class KApp
	{
		public static KAppContext Context => _defaultContext;

		/// <summary>
		/// Command-line switches read through Utils.HaveCommandLineArgument.
		/// </summary>
		public static class ConsoleParams
		{
			// Start without loading the stored configurations (the same switch ServerRepository reads).
			public const string NoConfiguration = "noconfig";
		}

		private static KAppContext _defaultContext;
		private static readonly Dictionary<string, KAppContext> Contexts;

		/// <summary>
		/// Runs once, before KApp is first used, so fast serialization is set up before any context
		/// is registered.
		/// </summary>
		static KApp()
		{
			Contexts = new Dictionary<string, KAppContext>();

			Core.Utils.InitFastSerialization();
		}

		public static void SetDefaultCurrent(KAppContext context)
		{
			_defaultContext = context;
			AddContext(context);
		}

		public static void AddContext(KAppContext context)
		{
			// A null name is stored under the empty-string key, and a later context with the same
			// name replaces the earlier one.
			Contexts[context.Name ?? string.Empty] = context;
		}

		public static KAppContext GetContext(string contextName)
		{
			if (contextName == null)
			{
				return _defaultContext;
			}
			else
			{
				KAppContext context;
				Contexts.TryGetValue(contextName, out context);
				return context;
			}
		}
	}
}

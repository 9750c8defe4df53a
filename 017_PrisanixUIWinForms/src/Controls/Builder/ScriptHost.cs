/*
 * Script-facing host that reaches the adapter's form context, dates, localization, console and
 * current user markers. It reads and writes context values by normalized names.
 */
#region using

using NiL.JS;
using System;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Metadata;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Users;
using Prisanix.Network;
using Mustache;

#endregion using

namespace Prisanix.UI.WinForms.Controls.Builder
{
	/// <summary>
	/// Хост объекта для адресации скриптов
	/// </summary>
	public class ScriptHost
	{

		private readonly BaseControlAdapter _adapter;

		public ScriptHost(BaseControlAdapter adapter)
		{
			_adapter = adapter;
		}

		/// <summary>
		/// getParam and setParam both pass the name through NormalizeParamName, so a script
		/// addresses the same context entry whichever spelling it uses.
		/// </summary>
		public object getParam(string param)
		{
			return _adapter.FormContext[BaseControlAdapter.NormalizeParamName(param)].GetValue();
		}

		public void setParam(string param, object value)
		{
			_adapter.FormContext[BaseControlAdapter.NormalizeParamName(param)].SetValue(value);
		}

		public object getDate(string type = null)
		{
			// A null or unparsable type fails TryParse, and the current local time is returned
			// instead.
			if (Enum.TryParse(type, out DateForGenerate res))
				return DateHelper.GetDate(res);
			return DateTime.Now;
		}

		public object getLocalString(string str = null)
		{
			return LocalHelper.LocalizeText(str);
		}

		public void writeToConsole(object message)
		{
			// A null message is sent as a message with null text.
			ApplicationBootstrap.WriteToConsole(_adapter.GetForm(), new ConsoleMessage() { Message = message?.ToString() });
		}

		public bool hasMarker(string marker)
		{
			// True when any marker of the current user has exactly this name.
			return KApp.Context.Users.CurrentUser.GetAllMarkers().ToList().Any(md => md.Name == marker);
		}
	}
}

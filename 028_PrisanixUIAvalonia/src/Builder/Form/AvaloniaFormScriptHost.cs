/*
 * Gives form scripts access to the runtime's form context, the current date, localized text, the
 * runtime console and the current user's markers. Parameter names always pass through the
 * runtime's normalizer before the context is read or written.
 */
using System;
using System.Linq;
using Prisanix.Core;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Localization;
using static Prisanix.UI.Console;

namespace Prisanix.UI.Avalonia.Builder.Form
{
    /// <summary>
    /// Доступ к полям и вызовам из форм-скриптов.
    /// </summary>
    public sealed class AvaloniaFormScriptHost
    {
        private readonly AvaloniaFormRuntime _runtime;

        public AvaloniaFormScriptHost(AvaloniaFormRuntime runtime)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        public object? getParam(string param)
        {
            var name = AvaloniaFormRuntime.NormalizeParamName(param);
            // A name the context does not have yields null rather than an error.
            return _runtime.FormContext.HaveProperty(name) ? _runtime.FormContext[name].GetValue() : null;
        }

        public void setParam(string param, object value)
        {
            // Unlike getParam, there is no existence check before the value is set.
            _runtime.FormContext[AvaloniaFormRuntime.NormalizeParamName(param)].SetValue(value);
        }

        public object getDate(string? type = null)
        {
            // A null or unparsable type falls back to the current local time.
            if (Enum.TryParse(type, out DateForGenerate t))
                return DateHelper.GetDate(t);
            return DateTime.Now;
        }

        public object getLocalString(string? str = null)
        {
            return L.Text(str);
        }

        public void writeToConsole(object message)
        {
            _runtime.WriteToConsole(new ConsoleMessage { Message = message?.ToString() });
        }

        public bool hasMarker(string marker)
        {
            // Any null link in the context, users or current-user chain leaves markers null, so
            // the method returns false.
            var markers = KApp.Context?.Users?.CurrentUser?.GetAllMarkers();
            return markers != null && markers.Any(md => md.Name == marker);
        }
    }
}

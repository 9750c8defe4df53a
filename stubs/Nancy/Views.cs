// Part of the Nancy 1.x stand-in: View[...] of a module, views read from embedded resources
// (ResourceViewLocationProvider, the location the bootstrapper names) and a plain view engine.
// Views are .sshtml/.html/.htm files; "@Model.Name" prints a model value (HTML-encoded) and
// "@If.Model.Name ... @EndIf" / "@IfNot.Model.Name ... @EndIf" keep their text when the value is true / not true.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Nancy
{
    public class ViewRenderer
    {
        private readonly NancyModule _module;

        public ViewRenderer(NancyModule module)
        {
            _module = module;
        }

        public dynamic this[string viewName] => Render(viewName, null);

        public dynamic this[string viewName, dynamic model] => Render(viewName, (object)model);

        private Response Render(string viewName, object model)
        {
            var locator = _module.Context.Bootstrapper.CreateViewLocator();
            var template = locator.Locate(viewName);
            // A view that no root namespace holds ends in an InvalidOperationException in this
            // stub, whereas Nancy throws its ViewNotFoundException.
            if (template == null)
                throw new InvalidOperationException("View not found: " + viewName);
            return Response.Text(HttpStatusCode.OK, ViewEngine.Render(template, model), "text/html");
        }
    }

    internal static class ViewEngine
    {
        private static readonly Regex Conditional = new Regex(@"@If(Not)?\.Model\.(\w+)(.*?)@EndIf", RegexOptions.Singleline);
        private static readonly Regex Value = new Regex(@"@Model\.(\w+)");

        public static string Render(string template, object model)
        {
            var text = Conditional.Replace(template, m => IsTrue(Get(model, m.Groups[2].Value)) != m.Groups[1].Success ? m.Groups[3].Value : string.Empty);
            return Value.Replace(text, m => WebUtility.HtmlEncode(Get(model, m.Groups[1].Value)?.ToString() ?? string.Empty));
        }

        private static bool IsTrue(object value) => value is bool b ? b : value != null;

        private static object Get(object model, string name)
        {
            if (model == null)
                return null;
            if (model is IDictionary<string, object> dictionary)
                return dictionary.TryGetValue(name, out var value) ? value : null;
            return model.GetType().GetProperty(name)?.GetValue(model);
        }
    }
}

namespace Nancy.ViewEngines
{
    /// <summary>Views from the embedded resources of the assemblies in RootNamespaces: "Menu/Index" is the resource "&lt;root&gt;.Menu.Index.&lt;ext&gt;".</summary>
    public class ResourceViewLocationProvider
    {
        public static IDictionary<Assembly, string> RootNamespaces = new Dictionary<Assembly, string>();

        private static readonly string[] Extensions = { "sshtml", "html", "htm" };

        internal string Locate(string viewName)
        {
            foreach (var root in RootNamespaces)
            {
                var names = root.Key.GetManifestResourceNames();
                foreach (var extension in Extensions)
                {
                    var wanted = root.Value + "." + viewName.Replace('/', '.').Replace('\\', '.') + "." + extension;
                    var name = names.FirstOrDefault(n => n.Equals(wanted, StringComparison.OrdinalIgnoreCase));
                    if (name == null)
                        continue;
                    using (var reader = new StreamReader(root.Key.GetManifestResourceStream(name)))
                        return reader.ReadToEnd();
                }
            }
            return null;
        }
    }
}

/*
 * Resolves a report form by name and builds its output either through the XML report builder or
 * through a script run against a host that wraps this service. Run takes FormName from the request
 * and finds the matching ReportFormMetadata case-insensitively. It cancels the context with a
 * message when the name, the form or any script is missing. The DSL path wins whenever
 * metadata.Report is set. Otherwise the script text is taken from the inline script, then the
 * named file, then FormName.js, and LoadScript reads those files from the application resources as
 * UTF-8.
 */
using Prisanix.Reports;
using Prisanix.Scripts;
using Prisanix.Services;
using Prisanix.UI;
using System;
using System.Linq;

namespace Prisanix.Server.Services
{
    /// <summary>
    /// Runs a declarative Prisanix report (a "Report" form). The form carries the report in one
    /// of two ways:
    /// <list type="bullet">
    ///   <item><c>&lt;Report&gt;</c> — the XML DSL interpreted by <see cref="ReportBuilder"/>;</item>
    ///   <item><c>&lt;ReportScript&gt;</c> / a sibling <c>.js</c> — script against
    ///   <see cref="IReportHost"/>. Inline script in
    ///   <c>&lt;ReportScript&gt;/&lt;Script&gt;</c> wins over <c>File</c>, which defaults to
    ///   <c>&lt;FormName&gt;.js</c>.</item>
    /// </list>
    /// </summary>
    [Service("ReportEngine")]
    public class ReportEngineService : BaseService
    {
        /// <summary>
        /// Generates the report of the <c>FormName</c> <see cref="ReportFormMetadata"/>, parameterised
        /// from the request parameters by <see cref="PropertyObjectParamSource"/>.
        /// </summary>
        [ServiceMethodAttribute(AcceptFormParams = true)]
        [ParamAttribute("FormName", Prisanix.Metadata.Fields.FieldTypeId.String)]
        public void Run(MethodContext context)
        {
            string formName = context.HaveProperty("FormName") ? context["FormName"].GetValue() as string : null;
            if (string.IsNullOrWhiteSpace(formName))
            {
                context.Cancel("FormName is required to run a declarative report.");
                return;
            }

            // A null Metadata makes metadata null through ?., so the missing-form branch also
            // covers metadata that is not loaded.
            ReportFormMetadata metadata = AppContext.Metadata?.Forms
                .OfType<ReportFormMetadata>()
                .FirstOrDefault(f => string.Equals(f.Name, formName, StringComparison.OrdinalIgnoreCase));
            if (metadata == null)
            {
                context.Cancel($"Report form '{formName}' was not found.");
                return;
            }

            IReportParamSource paramSource = new PropertyObjectParamSource(context);
            ReportBuilder builder = new ReportBuilder(this);
            if (metadata.Report != null)
            {
                builder.Execute(metadata.Report, paramSource);
                return;
            }

            string script = null;
            string method = "Run";
            if (metadata.ReportScript != null)
            {
                script = metadata.ReportScript.Script;
                // The entry method defaults to Run; an empty Method keeps that default.
                if (!string.IsNullOrEmpty(metadata.ReportScript.Method))
                {
                    method = metadata.ReportScript.Method;
                }

                if (string.IsNullOrEmpty(script) && !string.IsNullOrEmpty(metadata.ReportScript.File))
                {
                    script = LoadScript(metadata.ReportScript.File);
                }
            }

            // For example, a form named Sales with no inline script and no File ends up loading
            // Sales.js; the same fallback runs when the named File yields nothing.
            if (string.IsNullOrEmpty(script))
            {
                script = LoadScript(formName + ".js");
            }

            if (string.IsNullOrEmpty(script))
            {
                context.Cancel($"Report '{formName}' has no <Report> DSL, <ReportScript> or sibling .js file.");
                return;
            }

            IReportHost host = new BaseServiceReportHost(this);
            ReportScriptEngine.Run(script, method, context, host);
        }

        private string LoadScript(string resourceName)
        {
            if (string.IsNullOrWhiteSpace(resourceName) || AppContext?.Resources == null)
            {
                return null;
            }

            try
            {
                byte[] bytes = AppContext.Resources.GetResourceAsBytes(resourceName);
                if (bytes == null || bytes.Length == 0)
                {
                    return null;
                }

                // A leading byte-order mark, decoded as U+FEFF, is stripped so the script text
                // starts with code.
                return System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            }
            catch
            {
                // Any failure while reading the resource is treated like a missing file, so Run
                // falls through to the next source or cancels.
                return null;
            }
        }
    }
}

/*
 * Runs saved report definitions on a minute schedule or at application shutdown, and writes each
 * resulting report document to an Excel file. Settings come from the "autoreports" config and are
 * cached in static fields shared by every instance. They load on first use and reload only when a
 * config change event for that extension arrives. Both schedule checks call RunReport through the
 * service registry with a definition's Id. RunReport then finds the report form's default button
 * action, invokes it with the stored parameters and exports each returned document.
 */
using System;
using System.Linq;
using System.IO;
using Prisanix.Services;
using Prisanix.Core;
using Prisanix.Params;
using Prisanix.UI;
using Prisanix.Events;
using CellReport.Export.Excel;

namespace Prisanix.Server.Services
{
    [Service]
    public class AutoReportsService : BaseService, IAutoReportsService
    {
        /// <summary>
        /// Set after the first load attempt even when no config was found, so a missing config is
        /// not queried again on every check until a change event forces a reload.
        /// </summary>
        private static bool _wasLoad = false;
        private static AutoReportsParameters _autoReportsParameters = null;

        [ServiceMethod]
        public void CheckSchedule()
        {
            ReloadParametersInternal();
            if (_autoReportsParameters == null)
                return;
            var reports = _autoReportsParameters.Reports.ToList();
            DateTime now = DateTime.Now;
            // Minutes since local midnight, from 0 to 1439; with Minutes = 15 a report runs at 630
            // (10:30) because 630 % 15 == 0, but not at 631. Every interval also fires at 0:00,
            // since the count restarts at midnight.
            int timeInMinutes = now.Hour * 60 + now.Minute;
            foreach (ReportStartParameters p in reports)
            {
                if (p.Schedule.EveryMinutes && p.Schedule.Minutes > 0 && timeInMinutes % p.Schedule.Minutes == 0)
                {
                    // Goes through the service registry rather than calling RunReport directly,
                    // using InvokeAsync here where the closing path uses Invoke.
                    var svc = AppContext.Services.GetService("AutoReportsService");
                    var ctx = svc.CreateContext("RunReport");
                    ctx["Id"] = p.Id;
                    svc.InvokeAsync(ctx);
                }
            }
        }

        [Event("ConfigChangeEventData")]
        [ServiceMethod]
        public void ReloadParameters(MethodContext context)
        {
            // Events for other config extensions, and payloads that are not ConfigChangeEventData,
            // leave the cache untouched.
            if ((context.EventData as ConfigChangeEventData)?.Ext == "autoreports")
                ReloadParametersInternal(true);
        }

        private void ReloadParametersInternal(bool force = false)
        {
            if (force || !_wasLoad)
            {
                // Only the first config entry is used; if there is none, or it is not
                // AutoReportsParameters, the cache becomes null and both schedule checks return
                // early.
                _autoReportsParameters = AppContext.Repository.GetConfigs("autoreports")?.FirstOrDefault() as AutoReportsParameters;
                _wasLoad = true;
            }
        }

        [ServiceMethod]
        public void CheckScheduleOnClosing()
        {
            ReloadParametersInternal();
            if (_autoReportsParameters == null)
                return;
            var reports = _autoReportsParameters.Reports.ToList();
            foreach (ReportStartParameters p in reports)
            {
                if (p.Schedule.BeforeApplicationClosing)
                {
                    var svc = AppContext.Services.GetService("AutoReportsService");
                    var ctx = svc.CreateContext("RunReport");
                    ctx["Id"] = p.Id;
                    svc.Invoke(ctx);
                }
            }
        }

        [ServiceMethod]
        public void RunReport(string id)
        {
            // RunReport does not load parameters itself, so it does nothing until a schedule check
            // or a config event has filled the cache.
            if (_autoReportsParameters == null)
                return;
            var report = _autoReportsParameters.Reports.FirstOrDefault(r => r.Id == id);
            // An unknown Id, a missing target folder, or a lock that cannot be taken for this Id
            // all skip the run silently. The lock is released in finally only after it was
            // acquired.
            if (report != null && Directory.Exists(report.Folder) && AppContext.Lock.TryLock("AutoReportsService", id))
            {
                try
                {
                    var reportMetadata = AppContext.Metadata.Forms.OfType<ReportFormMetadata>().FirstOrDefault(f => f.Name == report.ReportName);
                    if (reportMetadata != null)
                    {
                        string serviceName = reportMetadata.DefaultServiceName;

                        var buttonMetadata = FindDefaultButtonServiceAction(reportMetadata);
                        if (buttonMetadata != null)
                        {
                            // The action's own service name takes precedence; the form's
                            // DefaultServiceName is used only when the action names none.
                            serviceName = buttonMetadata.ServiceName ?? serviceName;

                            var svc = AppContext.Services.GetService(serviceName);
                            var ctx = svc.CreateContext(buttonMetadata.MethodName);
                            ctx.FillFromParametrizedObject(report.ReportParameters);
                            ctx["FormName"].SetValue(report.ReportName);
                            foreach (var p in ctx.GetProperyNames())
                            {
                                // Parameters stored as DateForGenerate are replaced with a
                                // concrete date from DateHelper.GetDate before the call.
                                if (!ctx[p].IsNull() && ctx[p].GetValue() is DateForGenerate dgen)
                                {
                                    ctx[p] = DateHelper.GetDate(dgen);
                                }
                            }

                            MethodContext passCtx = svc.Invoke(ctx);
                            int n = 0;
                            foreach (var reportDocument in passCtx.Reports)
                            {
                                n++;
                                // The number suffix is added only when several documents come
                                // back: three give Name1.xlsx, Name2.xlsx and Name3.xlsx, while
                                // one gives Name.xlsx. File.Create overwrites an existing file of
                                // that name.
                                var index = passCtx.Reports.Count > 1 ? n.ToString() : string.Empty;

                                var exporter = new ExcelExporter(reportDocument);

                                var fullName = Path.Combine(report.Folder, report.Name) + index + ".xlsx";
                                // A failed export is logged, and the loop goes on with the
                                // remaining documents.
                                try
                                {
                                    using (var fs = File.Create(fullName))
                                    {
                                        exporter.ExportTo(fs);
                                    }
                                }
                                catch (System.Exception exp)
                                {
                                    AppContext.Log.WriteError(exp);
                                }
                            }
                            passCtx.CleanupReportStore();
                        }
                    }
                }
                finally
                {
                    AppContext.Lock.ReleaseLock("AutoReportsService", id);
                }
            }
        }

        /// <summary>
        /// Searches the control tree depth-first, checking a control before its children. It
        /// returns the first service action of the first Click event on the first default button it
        /// meets. If that Click event holds no service action, that control yields null without its
        /// children being searched, and the caller moves on to the next sibling.
        /// </summary>
        private ServiceActionMetadata FindDefaultButtonServiceAction(ControlMetadata metadata)
        {
            if (metadata is ButtonMetadata btnMeta && btnMeta.IsDefault)
            {
                foreach (var evtMeta in btnMeta.Events)
                {
                    if (evtMeta.EventType == "Click")
                    {
                        return evtMeta.Actions.OfType<ServiceActionMetadata>().FirstOrDefault();
                    }
                }
            }
            foreach (var child in metadata.Children)
            {
                var childBtnMeta = FindDefaultButtonServiceAction(child);
                if (childBtnMeta != null)
                    return childBtnMeta;
            }
            return null;
        }
    }
}

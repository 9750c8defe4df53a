/*
 * Wraps a ReportDocument so scripts can add or join sections, set parameters and change column
 * widths. Each call is passed straight to the report.
 */
using CellReport;
using Prisanix.Database;
using NiL.JS.Core;
using System;
using Prisanix.Scripts;

namespace Prisanix.Server.Scripts
{
    public class ScriptReportDocument
    {
        ReportDocument _report;

        public ScriptReportDocument(ReportDocument report)
        {
            _report = report;
        }

        public void addSection(string sectionName)
        {
            _report.AddSection(sectionName);
        }

        public void joinSection(string sectionName)
        {
            _report.JoinSection(sectionName);
        }

        public void setParameter(string paramName, JSValue value)
        {
            // A null JSValue becomes a null parameter. JavaScript numbers arrive as double and are
            // stored as decimal.
            object v = value == null ? null : ScriptHelper.GetNetValue(value);
            if(v is double)
            {
                v = DataConverter.ToDecimal(v);
            }
            _report.SetParameter(paramName, v);
        }

        public void setColumnWidth(int index, double width)
        {
            // The width is narrowed to float, because that is the type the report manager takes.
            _report.Manager.SetColumnWidth(index, Convert.ToSingle(width));
        }
    }
}

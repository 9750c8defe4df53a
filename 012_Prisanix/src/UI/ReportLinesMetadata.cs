/*
 * Describes a report-lines control with string Lines and CheckedLines, a dictionary name, and
 * nested ReportLineMetadata entries read through DefinedLines. Each entry is a plain parametrized
 * object with its own label, value and checked flag, not a control.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("ReportLine")]
    public class ReportLineMetadata : ParametrizedObject
    {
        public string Label
        {
            get { return GetParameter<string>("Label"); }
            set { SetParameter(value, "Label"); }
        }

        public string Value
        {
            get { return GetParameter<string>("Value"); }
            set { SetParameter(value, "Value"); }
        }

        public bool Checked
        {
            get { return GetParameter<bool>("Checked"); }
            set { SetParameter(value, "Checked"); }
        }
    }

    [Serializable]
    [ParametrizedAlias("ReportLines")]
    public class ReportLinesMetadata : ControlMetadata
    {
        public string DictionaryName
        {
            get { return GetParameter<string>("DictionaryName"); }
            set { SetParameter(value, "DictionaryName"); }
        }

        public string Lines
        {
            get { return GetParameter<string>("Lines"); }
            set { SetParameter(value, "Lines"); }
        }

        public string CheckedLines
        {
            get { return GetParameter<string>("CheckedLines"); }
            set { SetParameter(value, "CheckedLines"); }
        }

        /// <summary>
        /// DefinedLines reads child objects of type ReportLineMetadata on every access. The Lines
        /// and CheckedLines strings are separate parameters and are not merged with these entries
        /// here.
        /// </summary>
        public IEnumerable<ReportLineMetadata> DefinedLines { get { return GetChildren<ReportLineMetadata>(); } }
    }
}

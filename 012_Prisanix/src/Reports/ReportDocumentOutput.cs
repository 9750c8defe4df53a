/*
 * Forwards report output calls to a CellReport ReportDocument that is supplied at construction. A
 * section object is passed through only when it implements ISectionObject. When it is null or of
 * any other type, an add or join falls back to the name-only overload, and SetSectionObject makes
 * no call at all. Callers can therefore hand over arbitrary group values without checking their
 * types first.
 */
using System;
using CellReport;

namespace Prisanix.Reports
{
    public sealed class ReportDocumentOutput : IReportOutput
    {
        private readonly ReportDocument _document;

        public ReportDocumentOutput(ReportDocument document)
        {
            // A null document is rejected here, so no later method needs its own null check.
            _document = document ?? throw new ArgumentNullException("document");
        }

        public ReportDocument Document
        {
            get { return _document; }
        }

        public void AddSection(string name)
        {
            _document.AddSection(name);
        }

        public void AddSection(string name, object sectionObject)
        {
            if (sectionObject == null)
            {
                _document.AddSection(name);
                return;
            }

            // For example, a plain string group value is not an ISectionObject, so only the
            // section name reaches the document.
            if (sectionObject is ISectionObject)
                _document.AddSection(name, sectionObject);
            else
                _document.AddSection(name);
        }

        public void JoinSection(string name)
        {
            _document.JoinSection(name);
        }

        public void JoinSection(string name, object sectionObject)
        {
            if (sectionObject == null)
            {
                _document.JoinSection(name);
                return;
            }

            if (sectionObject is ISectionObject)
                _document.JoinSection(name, sectionObject);
            else
                _document.JoinSection(name);
        }

        public void SetParameter(string name, object value)
        {
            _document.SetParameter(name, value);
        }

        public void SetSectionObject(object sectionObject)
        {
            // Null and objects that are not section objects are dropped, and no call reaches the
            // document.
            if (sectionObject is ISectionObject section)
                _document.SetSectionObject(section);
        }
    }
}

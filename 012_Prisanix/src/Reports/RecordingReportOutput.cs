/*
 * Implements the report output interface by appending one Call record per invocation to a public
 * list, without writing to any document, so the order of section, parameter and section-object
 * calls can be inspected afterwards. Each method stores a fixed method label, and the name-only
 * section overloads store a null value.
 */
using System.Collections.Generic;

namespace Prisanix.Reports
{
    /// <summary>
    /// Backend-free output that records what would be passed to the report backend.
    /// </summary>
    public sealed class RecordingReportOutput : IReportOutput
    {
        /// <summary>
        /// Calls are kept in invocation order, and this class only ever appends to the list.
        /// </summary>
        public List<Call> Calls { get; } = new List<Call>();

        public void AddSection(string name)
        {
            Calls.Add(new Call("AddSection", name, null));
        }

        public void AddSection(string name, object sectionObject)
        {
            Calls.Add(new Call("AddSection", name, sectionObject));
        }

        public void JoinSection(string name)
        {
            Calls.Add(new Call("JoinSection", name, null));
        }

        public void JoinSection(string name, object sectionObject)
        {
            Calls.Add(new Call("JoinSection", name, sectionObject));
        }

        public void SetParameter(string name, object value)
        {
            Calls.Add(new Call("SetParameter", name, value));
        }

        public void SetSectionObject(object sectionObject)
        {
            // Name is null because a section-object call carries no section name.
            Calls.Add(new Call("SetSectionObject", null, sectionObject));
        }

        /// <summary>
        /// Value holds the section object for section calls and the parameter value for
        /// SetParameter.
        /// </summary>
        public sealed class Call
        {
            public Call(string method, string name, object value)
            {
                Method = method;
                Name = name;
                Value = value;
            }

            public string Method { get; }
            public string Name { get; }
            public object Value { get; }
        }
    }
}

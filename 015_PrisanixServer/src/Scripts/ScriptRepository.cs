/*
 * Forwards script calls to _context.Repository. Methods that take a PrisanixJsValue unwrap it with
 * GetInnerObject and cast it to the repository type. A wrong inner type throws
 * InvalidCastException.
 */
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Scripts;
using NiL.JS.Core;
using System;

namespace Prisanix.Server.Scripts
{
    /// <summary>
    /// Exposes repository operations to scripts, wrapping each returned object in a
    /// PrisanixJsValue.
    /// </summary>
    public class ScriptRepository
    {
        KServerContext _context;

        public ScriptRepository(KServerContext context)
        {
            _context = context;
        }

        public PrisanixJsValue getConstants()
        {
            return new PrisanixJsValue(_context.Repository.GetConstants());
        }
        public PrisanixJsValue createDictionaryItem(string name)
        {
            return new PrisanixJsValue(_context.Repository.CreateDictionaryItem(name));
        }
        public PrisanixJsValue getDictionaryItem(string name, int code)
        {
            return new PrisanixJsValue(_context.Repository.GetDictionaryItem(name, code));
        }
        public PrisanixJsValue createDocument(string name)
        {
            return new PrisanixJsValue(_context.Repository.CreateDocument(name));
        }
        public PrisanixJsValue getDocument(Guid code)
        {
            return new PrisanixJsValue(_context.Repository.GetDocument(code));
        }
        public PrisanixJsValue getDocumentHeader(Guid code)
        {
            return new PrisanixJsValue(_context.Repository.GetDocumentHeader(code));
        }
        public void processDocumentTo(PrisanixJsValue doc, string status, bool checkSequence)
        {
            // Enum.Parse matches the status name case-sensitively. An unknown name throws
            // ArgumentException before the repository is called.
            _context.Repository.ProcessDocumentTo((DocumentObject)doc.GetInnerObject(), (DocumentStatus)Enum.Parse(typeof(DocumentStatus), status), checkSequence);
        }
        public void saveChanges(PrisanixJsValue obj)
        {
            // Any object derived from Core.BaseObject can be passed here, including the documents
            // and dictionary items returned above.
            _context.Repository.SaveChanges((Core.BaseObject)obj.GetInnerObject());
        }
        /// <summary>
        /// Three criteria wrappers are accepted. The two REST templates are cast to QueryCriteria
        /// before the query runs. Any other value, such as a plain JavaScript object, returns null
        /// rather than throwing.
        /// </summary>
        public JSValue executeQuery(JSValue criteria)
        {
            if (criteria.Value is ScriptQueryCriteria)
            {
                return new PrisanixJsValue(_context.Repository.ExecuteQuery(((ScriptQueryCriteria)criteria.Value).Criteria));
            }
            else if (criteria.Value is ScriptRestQueryTemplate)
            {
                return new PrisanixJsValue(_context.Repository.ExecuteQuery((QueryCriteria)((ScriptRestQueryTemplate)criteria.Value).Template));
            }
            else if (criteria.Value is ScriptTwoDatesRestQueryTemplate)
            {
                return new PrisanixJsValue(_context.Repository.ExecuteQuery((QueryCriteria)((ScriptTwoDatesRestQueryTemplate)criteria.Value).Template));
            }
            return null;
        }
    }
}

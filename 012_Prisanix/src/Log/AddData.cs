/*
 * Base for extra payloads attached to log entries: values live in the inherited parameter
 * dictionary, and subclasses override GetFormattedData to render them as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Prisanix.Core;


namespace Prisanix.Log
{
    [Serializable]
    public abstract class AddData : ParametrizedObject
    {
        protected AddData() : base()
        {
        }

        protected AddData(IDictionary<string, object> parameters) : base(parameters)
        {
        }

        /// <summary>
        /// Writes one "key: value" line per parameter, in key enumeration order, and skips the
        /// NameSpace key; with no parameters the result is an empty string.
        /// </summary>
        public virtual string GetFormattedData()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string param in Parameters.Keys)
            {
                if (param != "NameSpace")
                {
                    sb.AppendLine(String.Format("{0}: {1}", param, GetParamAsString(param)));
                }
            }
            return sb.ToString();
        }

    }
}

/*
 * Log payload that stores a field's old and new values as strings in the parameter dictionary;
 * AuditRecord rebuilds it from stored text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Prisanix.Core;


namespace Prisanix.Log
{
    [Serializable]
    public class FieldChangeData : AddData
    {
        public FieldChangeData() : base()
        { }

        public FieldChangeData(IDictionary<string, object> parameters) : base(parameters)
        {
        }

        /// <summary>
        /// ObjectType is left unset here and has to be assigned separately.
        /// </summary>
        public FieldChangeData(string oldValue, string newValue) : this()
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        /// <summary>
        /// Prints exactly two lines, old value then new value, with Russian labels; ObjectType and
        /// any other parameters are left out, unlike the base key-per-line rendering.
        /// </summary>
        public override string GetFormattedData()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("Старое значение: {0}", OldValue));
            sb.AppendLine(String.Format("Новое значение: {0}", NewValue));
            return sb.ToString();
        }

        public string OldValue
        {
            get
            {
                return GetParam<string>("OldValue");
            }
            set
            {
                SetParam("OldValue", value);
            }
        }

        public string NewValue
        {
            get
            {
                return GetParam<string>("NewValue");
            }
            set
            {
                SetParam("NewValue", value);
            }
        }

        public string ObjectType
        {
            get
            {
                return GetParam<string>("ObjectType");
            }
            set
            {
                SetParam("ObjectType", value);
            }
        }
    }
}

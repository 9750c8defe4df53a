/*
 * Log payload that holds one free-text string under the Data parameter and prints it as is.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;


namespace Prisanix.Log
{
    [Serializable]
    public class StringData : AddData
    {
        /// <summary>
        /// Chains to the dictionary constructor with a new empty dictionary, then stores the text.
        /// </summary>
        public StringData(string data) : this(new Dictionary<string, object>())
        {
            Data = data;
        }

        public StringData(IDictionary<string, object> parameters) : base(parameters)
        {
        }

        public override string GetFormattedData()
        {
            return Data;
        }

        public string Data
        {
            get
            {
                return GetParam<string>("Data");
            }
            set
            {
                SetParam("Data", value);
            }
        }
    }
}

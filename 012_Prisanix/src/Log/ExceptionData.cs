/*
 * Log payload that keeps an exception's full ToString() text (type, message and stack trace) as a
 * single parameter and prints that text verbatim.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;


namespace Prisanix.Log
{
    [Serializable]

    public class ExceptionData : AddData
    {
        public ExceptionData() : base()
        { }

        public ExceptionData(IDictionary<string, object> parameters) : base(parameters)
        {
        }

        /// <summary>
        /// A null ex throws NullReferenceException here.
        /// </summary>
        public ExceptionData(Exception ex) : this()
        {
            ExceptionString = ex.ToString();
        }

        public override string GetFormattedData()
        {
            return ExceptionString;
        }

        public string ExceptionString
        {
            get
            {
                return GetParameter<string>("ExceptionString");
            }

            set
            {
                SetParameter(value, "ExceptionString");
            }
        }
    }
}

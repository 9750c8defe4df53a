/*
 * Describes a date-time period control placed at a given order, with a default format of
 * day.month.year and 24-hour time with seconds. Format, StartValue and EndValue are kept as named
 * parameters in the base attribute and are read and written through GetParam and SetParam.
 */
using System;
using Prisanix.Core;
using System.Reflection.Emit;

namespace Prisanix.UI 
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class UIDateTimePeriodAttribute :  UIAttribute
    {
        public UIDateTimePeriodAttribute(int order) : base(order)
        {
            this.ControlType = typeof(DateTimePeriodMetadata);
            this.Format = "dd.MM.yyyy HH:mm:ss";
        }
        
        public string Format
        {
            get { return this.GetParam<string>("Format");}
            set { SetParam("Format", value); }
        }
        public string StartValue{
            get { return this.GetParam<string>("StartValue");}
            set { SetParam("StartValue", value); }
        }
        public string EndValue{
            get { return this.GetParam<string>("EndValue");}
            set { SetParam("EndValue", value); }
        }
 
  
    }
}

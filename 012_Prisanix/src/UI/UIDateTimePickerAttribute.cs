/*
 * Describes a single date-time picker control placed at a given order, with the same default
 * format as the period control. Format and Value live as named parameters in the base attribute.
 */
using System;
using Prisanix.Core;
using System.Reflection.Emit;

namespace Prisanix.UI 
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class UIDateTimePickerAttribute :  UIAttribute
    {
        public UIDateTimePickerAttribute(int order) : base(order)
        {
            this.ControlType = typeof(DateTimePickerMetadata);
            this.Format= "dd.MM.yyyy HH:mm:ss";
        }
        
        public string Format{
            get { return this.GetParam<string>("Format");}
            set { SetParam("Format", value); }
        }
        public string Value{
            get { return this.GetParam<string>("Value");}
            set { SetParam("Value", value); }
        }
 
  
    }
}

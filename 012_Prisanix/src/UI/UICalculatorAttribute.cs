/*
 * Describes a calculator control placed at a given order, with a default height of 24. Scale and
 * Value are stored as named parameters in the base attribute, not as fields.
 */
using System;
using Prisanix.Core;

namespace Prisanix.UI 
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class UICalculatorAttribute : UIAttribute
    {
        public UICalculatorAttribute(int order) : base(order)
        {
            this.ControlType = typeof(CalculatorMetadata);
            this.Height = 24;
        }

        public int Scale{
            get { return this.GetParam<int>("Scale");}
            set { SetParam("Scale", value); }
        }
        public string Value{
            get { return this.GetParam<string>("Value");}
            set { SetParam("Value", value); }
        }

    }
}

/*
 * Describes a text box control placed at a given order, with a height of 24 and a default maximum
 * length. Text and MaxLength are stored as named parameters in the base attribute.
 */
using System;
using Prisanix.Core;

namespace Prisanix.UI 
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class UITextBoxAttribute : UIAttribute
    {
        public UITextBoxAttribute(int order) : base(order)
        {
            this.Height = 24;
            this.ControlType = typeof(TextBoxMetadata);
            // Int16.MaxValue minus 900 gives 32767 - 900 = 31867 characters.
            this.MaxLength = Int16.MaxValue-900;
        }

        public string Text{
            get { return this.GetParam<string>("Text");}
            set { SetParam("Text", value); }
        }
        public int MaxLength{
            get { return this.GetParam<int>("MaxLength");}
            set { SetParam("MaxLength", value); }
        }

    }
}

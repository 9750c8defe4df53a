/*
 * Describes a calculator control with Scale and Value kept as string parameters. Its load step
 * fills width 200, margin "3" and height 22 wherever the definition gave none.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable, ParametrizedAlias("Calculator")]
    public class CalculatorMetadata : ControlMetadata
    {
        /// <summary>
        /// Each default is checked on its own. A definition that gives only Width keeps its width
        /// and still receives margin "3" and height 22.
        /// </summary>
        protected override void OnLoad()
        {
            if (!HaveParam("Width"))
                Width = 200;
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "3";
            if (!HaveParam("Height"))
                Height = 22;
            base.OnLoad();
        }

        /// <summary>Число десятичных знаков в результатах вычислений.
        /// Можно также указывать в виде формата отображения числа. Например, "n4".</summary>
        public string Scale
        {
            get { return GetParameter<string>("Scale"); }
            set { SetParameter(value, "Scale"); }
        }

        public string Value
        {
            get { return GetParameter<string>("Value"); }
            set { SetParameter(value, "Value"); }
        }
    }

}

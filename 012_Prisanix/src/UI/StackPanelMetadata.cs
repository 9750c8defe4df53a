/*
 * Describes a stack panel with an orientation and size limits. On load it supplies "Vertical" only
 * when no Orientation was given.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [ParametrizedAlias("StackPanel")]
    [Serializable]
    public class StackPanelMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!HaveParam("Orientation"))
                Orientation = "Vertical";
            base.OnLoad();
        }

        public string Orientation
        {
            get { return GetParameter<string>("Orientation"); }
            set { SetParameter(value, "Orientation"); }
        }

        /// <summary>
        /// MaxHeight and MaxWidth get no default and are independent of the Width and Height
        /// inherited from ControlMetadata.
        /// </summary>
        public int MaxHeight
        {
            get { return GetParameter<int>("MaxHeight"); }
            set { SetParameter(value, "MaxHeight"); }
        }

        public int MaxWidth
        {
            get { return GetParameter<int>("MaxWidth"); }
            set { SetParameter(value, "MaxWidth"); }
        }
    }
}

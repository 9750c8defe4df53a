/*
 * Describes a flow panel with a direction, size limits, an item width and an auto-scroll flag. Its
 * load step supplies the direction "LeftToRight" only when none was given and sets no size
 * defaults.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("FlowPanel")]
    public class FlowPanelMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!HaveParam("Direction"))
                Direction = "LeftToRight";
            base.OnLoad();
        }

        public string Direction
        {
            get { return GetParameter<string>("Direction"); }
            set { SetParameter(value, "Direction"); }
        }

        /// <summary>
        /// MaxHeight, MaxWidth and ItemWidth are plain ints with no defaults here.
        /// StackPanelMetadata declares its own MaxHeight and MaxWidth separately.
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

        public int ItemWidth
        {
            get { return GetParameter<int>("ItemWidth"); }
            set { SetParameter(value, "ItemWidth"); }
        }

        public bool AutoScroll
        {
            get { return GetParameter<bool>("AutoScroll"); }
            set { SetParameter(value, "AutoScroll"); }
        }
    }
}

/*
 * Describes a toolbar and the kinds of item placed in it. The toolbar gets a default height of 32
 * and exposes its items through Items, which reads child objects of type ToolItemMetadata.
 * ToolItemMetadata carries no alias and is the common base for separators, labels, buttons and
 * menus. ToolMenuMetadata inherits the button's image and text handling unchanged.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;
using System.Collections.Generic;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("ToolBar")]
    public class ToolBarMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Height))
                Height = 32;
            base.OnLoad();
        }
        public IEnumerable<ToolItemMetadata> Items { get { return GetChildren<ToolItemMetadata>(); } }
    }

    [Serializable]
    public class ToolItemMetadata : ControlMetadata
    {

    }

    [Serializable]
    [ParametrizedAlias("ToolSeparator")]
    public class ToolSeparatorMetadata : ToolItemMetadata
    {

    }

    [Serializable]
    [ParametrizedAlias("ToolLabel")]
    public class ToolLabelMetadata : ToolItemMetadata
    {

    }

    [Serializable]
    [ParametrizedAlias("ToolButton")]
    public class ToolButtonMetadata : ToolItemMetadata
    {
        protected override void OnLoad()
        {
            // ShowImage becomes true only when an Image is given and ShowImage itself is not. For
            // example, Image set with ShowImage absent gives ShowImage true, while neither present
            // leaves ShowImage unset. ShowText follows the same rule with Label.
            if (!HaveParam("ShowImage") && HaveParam("Image"))
                ShowImage = true;
            if (!HaveParam("ShowText") && HaveParam("Label"))
                ShowText = true;
            base.OnLoad();
        }

        public string Image
        {
            get { return GetParameter<string>("Image"); }
            set { SetParameter(value, "Image"); }
        }
        public bool ShowImage
        {
            get { return GetParameter<bool>("ShowImage"); }
            set { SetParameter(value, "ShowImage"); }
        }

        public bool ShowText
        {
            get { return GetParameter<bool>("ShowText"); }
            set { SetParameter(value, "ShowText"); }
        }
    }

    [Serializable]
    [ParametrizedAlias("ToolMenu")]
    public class ToolMenuMetadata : ToolButtonMetadata
    {

    }

}

/*
 * Describes an image selector that adds one string Image parameter and sets no load-time defaults.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("ImageSelector")]
    public class ImageSelectorMetadata : ControlMetadata
    {
        public string Image
        {
            get { return GetParameter<string>("Image"); }
            set { SetParameter(value, "Image"); }
        }


    }
}

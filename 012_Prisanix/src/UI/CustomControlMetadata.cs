/*
 * Control definition that adds only a string Type parameter to ControlMetadata, with no load
 * defaults.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("CustomControl")]
    public class CustomControlMetadata : ControlMetadata
    {
        public string Type
        {
            get { return GetParameter<string>("Type"); }
            set { SetParameter(value, "Type"); }
        }
    }
}

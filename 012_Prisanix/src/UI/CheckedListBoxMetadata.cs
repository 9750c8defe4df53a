/*
 * Describes a checked list box whose item list and checked subset are both plain string
 * parameters. It sets no defaults on load.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("CheckedListBox")]
    public class CheckedListBoxMetadata : ControlMetadata
    {
        public string Items
        {
            get { return GetParameter<string>("Items"); }
            set { SetParameter(value, "Items"); }
        }

        public string CheckedItems
        {
            get { return GetParameter<string>("CheckedItems"); }
            set { SetParameter(value, "CheckedItems"); }
        }
    }
}

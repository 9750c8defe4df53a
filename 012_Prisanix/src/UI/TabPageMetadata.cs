/*
 * Control definition under the TabPage alias, adding nothing to ControlMetadata.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("TabPage")]
    public class TabPageMetadata : ControlMetadata
    {

    }
}

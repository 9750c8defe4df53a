/*
 * Control definition under the HtmlLabel alias, adding nothing to ControlMetadata.
 */
using System;
using Prisanix.Core;
using Prisanix.UI;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("HtmlLabel")]
    public class HtmlLabelMetadata : ControlMetadata
    {
    }
}

/*
 * Describes a group box whose only load-time default is margin "2 5", set when the definition
 * lacks one.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable, ParametrizedAlias("GroupBox")]
    public class GroupBoxMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "2 5";
            base.OnLoad();
        }
    }
}

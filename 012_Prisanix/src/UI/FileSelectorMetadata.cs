/*
 * Describes a file selector with no parameters of its own. On load it fills margin "3" and height
 * 22 when absent, then calls the base.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("FileSelector")]
    public class FileSelectorMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "3";
            if (!ParametrizedObjectHelper.HaveParam(this, p => Height))
                Height = 22;
            base.OnLoad();
        }
    }
}

/*
 * Describes a panel that fills height 34 and the margin string "2 3 2 5" on load, but only when
 * those parameters are absent, and then defers to the base.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("ButtonsPanel")]
    public class ButtonsPanelMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Height))
                Height = 34;
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "2 3 2 5";
            base.OnLoad();
        }
    }
}

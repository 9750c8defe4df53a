/*
 * Describes a tab control that carries two aliases, TabControl and Tab. On load it fills margin
 * "3" when absent.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("TabControl"), ParametrizedAlias("Tab")]
    public class TabControlMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "3";
            base.OnLoad();
        }
    }
}

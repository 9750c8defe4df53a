using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    /// <summary>
    /// Handles actions whose metadata is of type T.
    /// </summary>
    public abstract class BaseMetadataAction<T> : BaseAction where T : ActionMetadata
    {
        public abstract bool Process(BaseControlAdapter adapter);

        protected T Metadata { get; private set; }

        public override bool CanProcess(ActionMetadata metadata)
        {
            return metadata is T;
        }
    }
}

/*
 * Adapts the callback contract to a typed one: subclasses return a bool from Process(adapter), and
 * the base casts and stores the metadata, then maps that bool to the callbacks.
 */
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public abstract class BaseMetadataAction<T> : BaseAction where T : ActionMetadata
    {
        public abstract bool Process(BaseControlAdapter adapter);

        public override void Process(BaseControlAdapter adapter, ActionMetadata metadata, System.Action successfull, System.Action fail)
        {
            // Must be assigned before the typed Process runs, since it reads Metadata; the cast
            // throws if the metadata is not a T, so CanProcess should be checked first.
            Metadata = (T)metadata;
            if (Process(adapter))
                successfull?.Invoke();
            else
                fail?.Invoke();
        }

        protected T Metadata { get; private set; }

        public override bool CanProcess(ActionMetadata metadata)
        {
            return metadata is T;
        }
    }
}

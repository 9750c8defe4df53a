/*
 * Runs the metadata script and treats its result as the action's success.
 */
using Prisanix.Database;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class ScriptAction : BaseMetadataAction<ScriptActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            object result = adapter.RunExpression(Metadata.Script);
            // A null result counts as success.
            return result == null || DataConverter.ToBoolean(result);
        }
    }
}

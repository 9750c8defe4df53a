
/*
 * Creates a document table-part control and, when the control loads, passes it this adapter so
 * that it configures itself from the metadata.
 */
namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class DocTablePartAdapter : ControlAdapter<DocTablePartMetadata, CommonControls.DocTablePart>
    {
        public DocTablePartAdapter(DocTablePartMetadata metadata, FormContext context, BaseControlAdapter parent) 
            : base(metadata, new CommonControls.DocTablePart(), context, parent)
        {
            Control.Load += (s, a) =>
            {
                Control.ProcessMetadata(this);
            };
        }
    }
}

/*
 * Binds a BaseForm to its FormMetadata: the form becomes the root of the adapter tree, takes its
 * title and the form context, offers its Content as the container, and sees each context property
 * change before the base adapter does.
 */
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class FormControlAdapter : ControlAdapter<FormMetadata, BaseForm>
    {
        public FormControlAdapter(FormMetadata metadata, BaseForm control, FormContext context, BaseControlAdapter parent)
            : base(metadata, control, context, parent)
        {
            Control.Root = this;
            Control.Text = Metadata.GetFormTitle();
            control.Context = context;
        }

        public override System.ComponentModel.Component GetContainer()
        {
            return Control.Content;
        }

        protected override void ContextPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Control.ContextOnPropertyChanged(sender, e);
            base.ContextPropertyChanged(sender, e);
        }
    }
}

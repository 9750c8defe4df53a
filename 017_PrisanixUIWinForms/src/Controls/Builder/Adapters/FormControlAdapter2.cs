/*
 * Binds a BaseForm to its FormMetadata as the root adapter, giving it the form context and
 * offering its Content as the container, and passes context property changes to the form before
 * the base adapter; unlike FormControlAdapter, it leaves the form's title untouched.
 */
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class FormControlAdapter2 : ControlAdapter<FormMetadata, BaseForm>
    {
        public FormControlAdapter2(FormMetadata metadata, BaseForm control, FormContext context, BaseControlAdapter parent)
            : base(metadata, control, context, parent)
        {
            Control.Root = this;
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

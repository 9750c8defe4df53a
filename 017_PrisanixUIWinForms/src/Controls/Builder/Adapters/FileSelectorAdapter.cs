/*
 * Keeps a file selector's file name in step with the form's Value property in both directions. The
 * selector counts as empty when the name is null or empty.
 */
using System;
using System.Globalization;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class FileSelectorAdapter : ControlAdapter<FileSelectorMetadata, FileSelectorControl>
    {
        public FileSelectorAdapter(FileSelectorMetadata metadata, FormContext context, BaseControlAdapter parent): base(metadata, new FileSelectorControl(), context, parent)
        {
            // The Filter parameter is copied to the control only when it is present.
            if (metadata.HaveParam("Filter"))
            {
                Control.Filter = Metadata.GetParam<string>("Filter");
            }

            Control.FileNameChanged += (s, e) =>
            {
                // The name is read into a local when the event fires, so the deferred value
                // factory sees the name from that moment.
                var file = Control.FileName;
                SetPropertyValue(ValueProperty, () => file);
            };
            
            PropertyChanged += (p, v) =>
            {
                switch (p)
                {
                    case ValueProperty:
                        // A null or non-string value becomes an empty file name.
                        Control.FileName = (v as string ?? string.Empty).ToString(CultureInfo.InvariantCulture);
                        return true;
                }
                return false;
            };
        }

        public override bool IsEmpty() => 
            String.IsNullOrEmpty(Control.FileName);
    }
}

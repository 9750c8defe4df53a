/*
 * Mirrors a PathSelectorControl's path into the Value property and writes incoming values back as
 * the path.
 */
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class PathSelectorAdapter : ControlAdapter<PathSelectorMetadata, PathSelectorControl>
    {
        public PathSelectorAdapter(PathSelectorMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new PathSelectorControl(), context, parent)
        {
            Control.PathChanged += (s, e) =>
            {
                // Copying the path first means the published value is the one current at this
                // change, even if the lambda runs later.
                var path = Control.Path;
                SetPropertyValue(ValueProperty, () => path);
            };

            PropertyChanged += (p, v) =>
            {
                if (p == ValueProperty)
                {
                    // Non-string values, including null, become an empty path.
                    Control.Path = (v as string ?? string.Empty).ToString(CultureInfo.InvariantCulture);
                    return true;
                }
                return false;
            };
        }
    }
}

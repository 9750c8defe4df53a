/*
 * Shows a label's value as plain text in a non-autosizing, middle-left Label, formats decimals and
 * dates with the metadata format, and resolves parameters in the resulting text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class LabelAdapter : LabelAsTextControlAdapter
    {
        public LabelAdapter(LabelMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new Label(), context, parent)
        {
            var labelCtrl = (Label)Control;
            labelCtrl.AutoSize = false;
            labelCtrl.TextAlign = ContentAlignment.MiddleLeft;

            PropertyChanged += (p, v) =>
                {
                    if (p == LabelProperty)
                    {
                        // The format applies only to decimal and DateTime values, and only when it
                        // is set; for example, 12.5m with the format "0.00" shows "12.50".
                        if (v is decimal && !string.IsNullOrEmpty(metadata.Format))
                        {
                            Control.Text = ((decimal)v).ToString(metadata.Format);
                        }
                        else if (v is DateTime && !string.IsNullOrEmpty(metadata.Format))
                        {
                            Control.Text = ((DateTime)v).ToString(metadata.Format);
                        }
                        else if (DataIsParameter(metadata.Label))
                        {
                            // When the label itself names a parameter, the text is read from that
                            // context property rather than from the incoming value.
                            Control.Text = ((PropertyObject)FormContext)[NormalizeParamName(metadata.Label)].ToString();
                        }
                        else
                        {
                            // A null value becomes an empty string.
                            Control.Text = Convert.ToString(v);
                        }

                        ProcessParams(Control.Text);
                        ApplyParameters();
                        return true;
                    }

                    return false;
                };
        }
    }
}

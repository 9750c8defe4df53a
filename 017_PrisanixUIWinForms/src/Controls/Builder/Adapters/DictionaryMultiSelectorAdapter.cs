/*
 * Binds a multi-select dictionary picker to ValueProperty as a list of integer codes. User changes
 * store a new list copied from Control.Codes. Incoming values are either a sequence of codes or a
 * single int.
 */
using System.Collections.Generic;
using System.Linq;
using Control = System.Windows.Forms.Control;
using Prisanix.UI;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class DictionaryMultiSelectorAdapter : ControlAdapter<DictionaryMultiSelectorMetadata, DictionaryMultiSelector>
    {
        /// <summary>
        /// Set while a property value is pushed into the control, so SelectedCodesChanged does not
        /// write the same codes straight back.
        /// </summary>
        private bool _dontRaiseEvent;

        public DictionaryMultiSelectorAdapter(DictionaryMultiSelectorMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new DictionaryMultiSelector(metadata.DictionaryName, metadata.DictionaryStatus, metadata.DictionaryType), context, parent)
        {
            Control.DictionaryName = Metadata.DictionaryName;
            Control.DictionaryFormName = Metadata.DictionaryFormName;
            Control.DictionaryStatus = Metadata.DictionaryStatus;
            Control.DictionaryType = Metadata.DictionaryType;

            Control.SelectedCodesChanged += (s, e) => { if (!_dontRaiseEvent) SetPropertyValue(ValueProperty, () => Control.Codes.ToList()); };

            PropertyChanged += (p, v) =>
            {
                if (p == ValueProperty)
                {
                    _dontRaiseEvent = true;

                    // A single int becomes a one-element selection; any other type, including
                    // null, leaves the codes unchanged.
                    if (v is IEnumerable<int>)
                      Control.Codes = (IEnumerable<int>) v;

                    if (v is int)
                    {
                      var i = (int) v;
                      Control.Codes = new int[]{i};
                    }

                    _dontRaiseEvent = false;
                }
                else
                    return false;

                return true;
            };
        }
    }
}

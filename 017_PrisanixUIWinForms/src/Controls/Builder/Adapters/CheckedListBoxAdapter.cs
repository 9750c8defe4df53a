/*
 * Binds a CheckedListBoxEx to an Items list and a CheckedItems list of strings, and reports the
 * user's checks back as an array.
 */
using Prisanix.Core;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class CheckedListBoxAdapter : ControlAdapter<CheckedListBoxMetadata, CheckedListBoxEx>
    {
        public const string ItemsProperty = "Items";
        public const string CheckedItemsProperty = "CheckedItems";

        /// <summary>
        /// Set while a property value is being applied, so a CheckedItemsChanged raised by setting
        /// Items or CheckedItems is not echoed back as a user change.
        /// </summary>
        private bool _dontRaiseEvent;
        public CheckedListBoxAdapter([NotNull] CheckedListBoxMetadata metadata,
            [NotNull] FormContext context, BaseControlAdapter parent) :
            base(metadata, new CheckedListBoxEx(), context, parent)
        {
            Control.CheckedItemsChanged += (s, e) =>
            {
                if (!_dontRaiseEvent)
                    SetPropertyValue(CheckedItemsProperty, () => Control.CheckedItems.ToArray());
            };

            PropertyChanged += (p, v) =>
            {
                _dontRaiseEvent = true;

                // Finally clears the flag on every return and on an exception. A value that is not
                // a sequence of strings throws on the cast, and null throws in ToArray.
                try
                {
                    switch (p)
                    {
                        case ItemsProperty:
                            {
                                Control.Items = ((IEnumerable<string>)v).ToArray();
                                return true;
                            }
                        case CheckedItemsProperty:
                            Control.CheckedItems = ((IEnumerable<string>)v).ToArray();
                            return true;
                        default: return false;
                    }
                }
                finally
                {
                    _dontRaiseEvent = false;
                }
            };
        }
    }
}

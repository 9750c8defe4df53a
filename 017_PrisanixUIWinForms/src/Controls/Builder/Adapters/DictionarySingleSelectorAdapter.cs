/*
 * Binds a dictionary single-selector control to its metadata and to the form context. The
 * constructor copies display settings onto the control and then wires the event handlers. When the
 * selection changes, the code and text go into the form's Value and Text properties. Incoming
 * property changes are applied back to the control. A form field named as the owner can clear a
 * selection that no longer belongs to it. Before each selection the metadata filter is rebuilt
 * from current form values, and a selected code of 0 means nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Prisanix.Core;
using Prisanix.Objects;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class DictionarySingleSelectorAdapter : ControlAdapter<DictionarySingleSelectorMetadata, CommonControls.DictionarySingleSelector>
    {
        public DictionarySingleSelectorAdapter(DictionarySingleSelectorMetadata metadata, FormContext context, BaseControlAdapter parent) 
            : base(metadata, new CommonControls.DictionarySingleSelector(metadata.DictionaryName), context, parent)
        {
            Control.ParamForState = Metadata.ParamForState;
            Control.DictionaryFormName = Metadata.DictionaryFormName;
            Control.ServiceName = Metadata.ServiceName;
            Control.MethodName = Metadata.MethodName;
            Control.DictionaryStatus = Metadata.DictionaryStatus;
            Control.DictionaryType = Metadata.DictionaryType;
            Control.SelectMode = Metadata.SelectMode;
            Control.ShowClearButton = Metadata.ShowClearButton;
            Control.ShowOpenButton = Metadata.ShowOpenButton;
            Control.ShowSelectButton = Metadata.ShowSelectButton;
            Control.CompleteLength = Metadata.CompleteLength;
            // Autocomplete headers are shown only when DictionaryListField children are defined,
            // and those same children become the control's columns below.
            Control.ShowHeadersInAutoComplete = Metadata.GetChildren<DictionaryListField>().Any();
            Control.SkipLostFocusSelection = Metadata.SkipLostFocusSelection;
            if (Metadata.GetChildren<DictionaryListField>().Any())
            {
                Control.SetColumns(Metadata.GetChildren<DictionaryListField>().ToArray());
            }

            Control.Load += (s, e) =>
            {
                // The placeholder is applied on Load, and only while an application context
                // exists, because the text is looked up through localization.
                if (Metadata.HaveParam(m => m.Placeholder) && KApp.Context != null)
                {
                    Control.SetPlaceHolder(Localization.LocalHelper.GetLocalString(metadata.Placeholder));
                }
            };

            const string ownerProperty = "Owner";
            // Owner tracking is wired only when the Owner parameter refers to form data rather
            // than a literal value.
            if (Metadata.HaveParam(ownerProperty) && DataIsParameter(metadata.GetParam<string>(ownerProperty)))
            {
                var propertyName = NormalizeParamName(metadata.GetParam<string>(ownerProperty));
                FormContext.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
                {
                    if (args.PropertyName == propertyName)
                    {
                        // When the watched owner property changes, a selection is kept only if its
                        // dictionary item still exists and that item's Owner equals the new owner
                        // code. For example, if the owner switches from 5 to 7 while the selected
                        // item's Owner is 5, SelectedCode is reset to 0.
                        if (Control.SelectedCode > 0)
                        {
                            var ownerCode = (int)FormContext[propertyName];
                            var selectedItem = KApp.Context.Repository.GetDictionaryItem(Control.DictionaryName, Control.SelectedCode);
                            if (selectedItem == null || ownerCode != (int)selectedItem[ownerProperty])
                            {
                                Control.SelectedCode = 0;
                            }
                        }
                    }
                };
            }

            Control.BeforeSelect += (sender, args) =>
            {
                var filter = new List<DictionaryListFilterField>();
                foreach (var field in Metadata.Filter)
                {
                    // Each filter field is cloned, so resolving a parameter writes into the copy
                    // and the metadata keeps its parameter names for the next selection.
                    var newField = (DictionaryListFilterField)field.Clone();
                    if (DataIsParameter(field.Value))
                    {
                        // Parameter references are resolved when the selector is opened, so the
                        // filter uses the form values current at that moment.
                        newField.Value = FormContext[NormalizeParamName(field.Value.ToString())].GetValue();
                    }

                    filter.Add(newField);
                }

                Control.CustomFilter = filter;
            };

            Control.SelectedCodeChanged += (s, e) =>
            {
                // A code of 0 is written to the form as null for both Value and Text, so clearing
                // the selector clears both properties.
                SetPropertyValue(ValueProperty, () => Control.SelectedCode != 0 ? (object)Control.SelectedCode : null);
                SetPropertyValue(TextProperty, () => Control.SelectedCode != 0 ? Control.Text : null);

                if (Control.SelectedCode != 0)
                {
                    // The Selected actions run only for a real selection, not when the selection
                    // is cleared.
                    TryToDoActions("Selected");
                }
            };


            PropertyChanged += (p, v) =>
            {
                // Returns true when the property was applied to the control, and false to leave it
                // unhandled.
                switch (p)
                {
                    case nameof(Control.ShowOpenButton):
                        Control.ShowOpenButton = Convert.ToBoolean(v);
                        return true;
                    case nameof(Control.ShowSelectButton):
                        Control.ShowSelectButton = Convert.ToBoolean(v);
                        return true;
                    case nameof(Control.ShowClearButton):
                        Control.ShowClearButton = Convert.ToBoolean(v);
                        return true;
                    case TextProperty:
                        Control.Focus();
                        Control.Text = v as string;
                        return true;
                    case ValueProperty:
                        Control.SelectedCode = Convert.ToInt32(v);
                        return true;
                    case ownerProperty:
                        Control.OwnerCode = Convert.ToInt32(v);
                        return true;
                    default: return false;
                }
            };
        }

        public override bool RaiseCreate()
        {
            if (ShortCut != 0)
            {
                // The shortcut is hooked into the form's key processing. A matching key focuses
                // the selector and is consumed by returning true, while other keys pass through.
                GetForm().CustomProcessCmdKeys += keyData =>
                {
                    if (keyData == ShortCut)
                    {
                        Control.Focus();
                        return true;
                    }

                    return false;
                };
            }

            return base.RaiseCreate();
        }

        public override bool IsEmpty()
        {
            return Control.SelectedCode == 0;
        }

        public override void ProcessPermissions()
        {
            PermissionReadOnly = IsReadOnlyParam(ValueProperty);
            PermissionDisabled = IsDeniedParam(ValueProperty);
            // Denied access clears the selection, disables the control and hides every button.
            // Read-only access hides only select and clear, so the open button stays available.
            if (PermissionDisabled)
            {
                Control.SelectedCode = 0;
                Control.Enabled = false;
                Control.ShowSelectButton = false;
                Control.ShowClearButton = false;
                Control.ShowSelectButton = false;
                Control.ShowOpenButton = false;
            }
            if (PermissionReadOnly)
            {
                Control.ShowSelectButton = false;
                Control.ShowClearButton = false;
            }
        }
    }
}

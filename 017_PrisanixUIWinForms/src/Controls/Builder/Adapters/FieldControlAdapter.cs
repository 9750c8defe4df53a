/*
 * Builds a labelled field wrapper and the editing control inside it. The inner control is chosen
 * from the data field that Value names, looked up by its normalized name in the root form's kind:
 * a dictionary, users, org structure or document. Forms of any other kind fall back to
 * CreateControl, which picks the inner control from the explicit Control parameter instead. Each
 * Create…Adapter method builds child metadata that carries over Value, Required, Enabled and
 * ReadOnly. The resulting adapter is added to Children and docked into the wrapper.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Database.Metadata;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class FieldControlAdapter : ControlAdapter<FieldControlMetadata, CommonControls.FieldControl>
    {
        public FieldControlAdapter(FieldControlMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new CommonControls.FieldControl(), context, parent)
        {
            // Label and LabelWidth are applied only when they are set in metadata, and the width
            // is scaled for the display DPI. An empty label is filled later from the field.
            if (metadata.HaveParam(p => p.Label))
            {
                Control.Label = metadata.Label;
            }

            if (metadata.HaveParam(p => p.LabelWidth))
            {
                Control.LabelWidth = DpiHelper.TranslateWidth(metadata.LabelWidth);
            }

            // The field is resolved against the root form's metadata, so a field nested inside
            // panels still finds its dictionary, user, org structure or document definition.
            var topAdapter = GetTopAdapter(parent);

            if (topAdapter.BaseMetadata is DictionaryFormMetadata dictForm)
            {
                var dictionary = KApp.Context.Metadata.Dictionaries.FirstOrDefault(d => d.ObjectName == dictForm.DictionaryName);

                // If the dictionary or the field is not found, field is null and
                // CreateControlByField returns without adding a control.
                var field = dictionary?.Fields.FirstOrDefault(f => f.LikeIs(NormalizeParamName(metadata.Value)));

                CreateControlByField(field, context);
            }
            else if (topAdapter.BaseMetadata is UserFormMetadata)
            {
                UserMetadata user = KApp.Context.Metadata.Users;

                var field = user?.Fields.FirstOrDefault(f => f.LikeIs(NormalizeParamName(metadata.Value)));

                CreateControlByField(field, context);
            }
            else if (topAdapter.BaseMetadata is OrgStructFormMetadata)
            {
                OrgStructMetadata user = KApp.Context.Metadata.OrgStructs;

                var field = user?.Fields.FirstOrDefault(f => f.LikeIs(NormalizeParamName(metadata.Value)));

                CreateControlByField(field, context);
            }
            else if (topAdapter.BaseMetadata is DocumentFormMetadata docForm)
            {
                // Common document fields are checked first, then the fields of the specific
                // document, and each lookup that finds a field adds its own inner control.
                var field = KApp.Context.Metadata.CommonDocuments.Fields.FirstOrDefault(f => f.LikeIs(NormalizeParamName(metadata.Value)));

                CreateControlByField(field, context);

                var document = KApp.Context.Metadata.Documents.FirstOrDefault(d => d.ObjectName == docForm.DocumentName);

                if (document != null)
                {
                    field = document.Fields.FirstOrDefault(f => f.LikeIs(NormalizeParamName(metadata.Value)));
                    CreateControlByField(field, context);
                }
            }
            else
            { 
                CreateControl(context);
            }

            PropertyChanged += (p, v) =>
            {
                // Only Label is handled here, and returning false leaves every other property
                // unhandled by this adapter.
                if (p == LabelProperty)
                {
                    Control.Label = Convert.ToString(v);
                    return true;
                }

                return false;
            };
        }

        /// <summary>
        /// Walks up the Parent chain recursively and returns the adapter that has no parent. The
        /// parent passed in must not be null.
        /// </summary>
        private BaseControlAdapter GetTopAdapter(BaseControlAdapter parent)
        {
            if (parent.Parent == null)
            {
                return parent;
            }

            return GetTopAdapter(parent.Parent);
        }

        private DictionarySingleSelectorAdapter CreateDictionarySingleSelectorAdapter(string dictionaryName, FormContext context)
        {
            var ctrl = new DictionarySingleSelectorMetadata
            {                
                DictionaryName = dictionaryName,
                Value = Metadata.Value, 
                Required = Metadata.Required,
                Enabled = Metadata.Enabled,
                ReadOnly = Metadata.ReadOnly
            };
            ctrl.InitLoad();

            // Button flags can only be switched off here. The value left by InitLoad is ANDed with
            // the parameter, and a missing parameter counts as true. For example, true with
            // ShowOpenButton=false gives false, while a missing parameter keeps true.
            ctrl.ShowClearButton &= !Metadata.HaveParam("ShowClearButton") || Metadata.GetParam<bool>("ShowClearButton");
            ctrl.ShowOpenButton &= !Metadata.HaveParam("ShowOpenButton") || Metadata.GetParam<bool>("ShowOpenButton");
            ctrl.ShowSelectButton &= !Metadata.HaveParam("ShowSelectButton") || Metadata.GetParam<bool>("ShowSelectButton");
            if (Metadata.HaveParam("CompleteLength"))
            {
                ctrl.CompleteLength = Metadata.GetParam<int>("CompleteLength");
            }

            if(Metadata.HaveParam("DictionaryType"))
            {
                ctrl.DictionaryType = Metadata.GetParam<DictionaryTypeFilter>("DictionaryType");
            }
            if (Metadata.HaveParam("DictionaryStatus"))
            {
                ctrl.DictionaryStatus = Metadata.GetParam<DictionaryStatusFilter>("DictionaryStatus");
            }

            // A required field never shows the clear button, because this runs after the
            // parameters are applied.
            if (DataConverter.ToBoolean(Metadata.Required))
            {
                ctrl.ShowClearButton = false;
            }

            return new DictionarySingleSelectorAdapter(ctrl, context, this);
        }

        private DocumentControlAdapter CreateDocumentControlAdapter(FormContext context)
        {
            var ctrl = new DocumentControlMetadata
            {
                Value = Metadata.Value,
                Required = Metadata.Required,
                Enabled = Metadata.Enabled,
                ReadOnly = Metadata.ReadOnly
            };
            ctrl.InitLoad();

            return new DocumentControlAdapter(ctrl, context, this);
        }

        private TextBoxAdapter CreateTextBoxAdapter(int maxLength, FormContext context)
        {
            var ctrl = new TextBoxMetadata
            {
                MaxLength = maxLength,
                Text = Metadata.Value,
                Required = Metadata.Required,
                Enabled = Metadata.Enabled,
                ReadOnly = Metadata.ReadOnly
            };
            ctrl.InitLoad();

            // Multiline and IsPassword are read unconditionally. A MaxLength parameter, when
            // present, replaces the length passed in from the field.
            ctrl.Multiline = Metadata.GetParam<bool>("Multiline");
            ctrl.IsPassword = Metadata.GetParam<bool>("IsPassword");
            if (Metadata.HaveParam("MaxLength"))
            {
                ctrl.MaxLength = Metadata.GetParam<int>("MaxLength");
            }
            return new TextBoxAdapter(ctrl, context, this);
        }

        private ComboBoxAdapter CreateComboBoxAdapter(string domainName, string dictionaryName, FormContext context)
        {
            var ctrl = new ComboBoxMetadata
            {
                Value = Metadata.Value,
                DomainName = domainName,
                DictionaryName = dictionaryName,
                Required = Metadata.Required,
                Enabled = Metadata.Enabled,
                ReadOnly = Metadata.ReadOnly
            };
            ctrl.InitLoad();

            return new ComboBoxAdapter(ctrl, context, this);
        }

        private DateTimePickerAdapter CreateDateTimePickerAdapter(FormContext context)
        {
            var ctrl = new DateTimePickerMetadata
            {
                Value = Metadata.Value,
                Required = Metadata.Required,
                Enabled = Metadata.Enabled,
                ReadOnly = Metadata.ReadOnly
            };
            ctrl.InitLoad();

            if (Metadata.HaveParam("Format"))
            {
                ctrl.Format = Metadata.GetParam<string>("Format");
            }

            return new DateTimePickerAdapter(ctrl, context, this);
        }

        private CheckBoxAdapter CreateCheckBoxAdapter(string label, FormContext context)
        {
            // The wrapper's label is cleared so that the text appears only once, on the check box
            // itself. A non-empty metadata Label takes precedence over the field name.
            Control.Label = string.Empty;
            var ctrl = new CheckBoxMetadata
            {
                Label = string.IsNullOrEmpty(Metadata.Label) ? label : Metadata.Label,
                Checked = Metadata.Value,
                Required = Metadata.Required,
                Enabled = Metadata.Enabled,
                ReadOnly = Metadata.ReadOnly
            };
            ctrl.InitLoad();

            return new CheckBoxAdapter(ctrl, context, this);
        }

        private CalculatorAdapter CreateCalculatorAdapter(int scale, FormContext context)
        {
            var ctrl = new CalculatorMetadata
            {
                Value = Metadata.Value,
                Required = Metadata.Required,
                Enabled = Metadata.Enabled,
                Scale = scale.ToString(),
                ReadOnly = Metadata.ReadOnly
            };

            // When a width is given, the calculator gets the width left after the label. For
            // example, Width 300 with LabelWidth 100 gives 200.
            if (Metadata.HaveParam(p => p.Width))
            {
                ctrl.Width = Metadata.Width - Metadata.LabelWidth;
            }

            ctrl.InitLoad();

            // A Scale parameter, assigned after InitLoad, replaces the scale taken from the field.
            if (Metadata.HaveParam("Scale"))
            {
                ctrl.Scale = Metadata.GetParam<string>("Scale");
            }
            
            return new CalculatorAdapter(ctrl, context, this);
        }

        private NumericUpDownAdapter CreateNumericUpDownAdapter(FormContext context)
        {
            var ctrl = new NumericUpDownMetadata
            {
                Value = Metadata.Value,
                Required = Metadata.Required,
                Enabled = Metadata.Enabled,
                ReadOnly = Metadata.ReadOnly
            };

            // Max, Min and Increment are copied only when present, and they are assigned before
            // InitLoad runs.
            if (Metadata.HaveParam("Max"))
            {
                ctrl.Max = Metadata.GetParam<decimal>("Max");
            }
            if (Metadata.HaveParam("Min"))
            {
                ctrl.Min = Metadata.GetParam<decimal>("Min");
            }
            if (Metadata.HaveParam("Increment"))
            {
                ctrl.Increment = Metadata.GetParam<decimal>("Increment");
            }
            
            ctrl.InitLoad();

            return new NumericUpDownAdapter(ctrl, context, this);
        }

        private void CreateControlByField(Field field, FormContext context)
        {
            // A missing field adds no inner control, leaving the wrapper with only its label.
            if (field == null)
            {
                return;
            }

            // Only an empty label is filled, using the field's local name or, if there is none,
            // its field name.
            if (string.IsNullOrEmpty(Control.Label))
            {
                Control.Label = field.LocalName ?? field.FieldName;
            }

            BaseControlAdapter adapter = null;
            // Inner controls fill the wrapper by default. Date and up-down controls dock left and
            // keep their own width.
            DockStyle dockStyle = DockStyle.Fill;
            try
            {
                // The field's type picks the control. A field of any type not listed here leaves
                // adapter null, so nothing is added.
                if (field is DictionaryField dictField)
                {
                    adapter = CreateDictionarySingleSelectorAdapter(dictField.DictionaryName, context);
                }
                else if (field is DocumentField docField)
                {
                    adapter = CreateDocumentControlAdapter(context);
                }
                else if (field is StringField stringField)
                {
                    adapter = CreateTextBoxAdapter(stringField.MaxLength, context);
                }
                else if (field is DomainField domainField)
                {
                    adapter = CreateComboBoxAdapter(domainField.DomainName, null, context);
                }
                else if (field is DateTimeField)
                {
                    adapter = CreateDateTimePickerAdapter(context);
                    dockStyle = DockStyle.Left;
                }
                else if (field is BooleanField)
                {
                    adapter = CreateCheckBoxAdapter(field.LocalName ?? field.FieldName, context);
                }
                else if ((field is DecimalField) || (field is IntField) || (field is LongField))
                {
                    // Numeric fields get a calculator unless the Control parameter asks for
                    // NumericUpDown or TextBox. The calculator's scale is the DecimalField's
                    // scale, or 0 for int and long; a decimal field with scale 2 gives Scale "2".
                    switch (Metadata.Control)
                    {
                        case "NumericUpDown":
                            adapter = CreateNumericUpDownAdapter(context);
                            dockStyle = DockStyle.Left;
                            break;

                        case "TextBox":
                            // A number edited as text gets int.MaxValue as its length, so the
                            // field imposes no practical limit.
                            adapter = CreateTextBoxAdapter(int.MaxValue, context);
                            break;

                        default:
                            adapter = CreateCalculatorAdapter((field as DecimalField)?.Scale ?? 0, context);
                            break;
                    }
                }
            }
            finally
            {
                // The finally block attaches whatever adapter was built. If a Create method
                // throws, the exception still propagates and adapter stays null.
                if (adapter != null)
                {
                    Children.Add(adapter);
                    Control.SetContent(adapter.GetControl(), dockStyle);
                }
            }
        }

        private void CreateControl(FormContext context)
        {
            // Without a Control parameter, no inner control is created.
            if (!Metadata.HaveParam(m => m.Control))
            {
                return;
            }

            BaseControlAdapter adapter = null;
            DockStyle dockStyle = DockStyle.Fill;
            try
            {
                // The Control name picks the inner control, and an unknown name leaves adapter
                // null. Calculator is checked with a separate if and always gets scale 0.
                if (Metadata.Control == "DictionarySingleSelector")
                {
                    adapter = CreateDictionarySingleSelectorAdapter(Metadata.DictionaryName, context);
                }
                else if (Metadata.Control == "TextBox")
                {
                    adapter = CreateTextBoxAdapter(Metadata.MaxLength, context);
                }
                else if (Metadata.Control == "ComboBox")
                {
                    adapter = CreateComboBoxAdapter(Metadata.DomainName, Metadata.DictionaryName, context);
                }
                else if (Metadata.Control == "DateTimePicker")
                {
                    adapter = CreateDateTimePickerAdapter(context);
                    dockStyle = DockStyle.Left;
                }
                else if (Metadata.Control == "CheckBox")
                {
                    adapter = CreateCheckBoxAdapter(null, context);
                }
                else if (Metadata.Control == "NumericUpDown")
                {
                    adapter = CreateNumericUpDownAdapter(context);
                    dockStyle = DockStyle.Left;
                }
                if (Metadata.Control == "Calculator")
                {
                    adapter = CreateCalculatorAdapter(0, context);
                }
            }
            finally
            {
                if (adapter != null)
                {
                    Children.Add(adapter);
                    Control.SetContent(adapter.GetControl(), dockStyle);
                }
            }
        }
    }
}

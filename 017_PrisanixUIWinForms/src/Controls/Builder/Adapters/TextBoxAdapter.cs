/*
 * Binds a text box to the form context. Typing and validation write the text to the Value
 * property, and changes to Value, Text, ReadOnly and CompleteList update the control. On focus it
 * finds the bound field in the hosting dictionary or document form, caps MaxLength at that field's
 * length and selects all text. ProcessPermissions clears and disables the box when access is
 * denied and makes it read-only when restricted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
	public class TextBoxAdapter : ControlAdapter<TextBoxMetadata, CustomAutoCompleteTextBox>
	{
		public TextBoxAdapter(TextBoxMetadata metadata, FormContext context, BaseControlAdapter parent)
			: base(metadata, new CustomAutoCompleteTextBox(), context, parent)
		{
			Control.GotFocus += ControlOnGotFocus;

			Control.MaxLength = Metadata.MaxLength;

			// Text and ReadOnly are read once here; later changes arrive through PropertyChanged.
			Control.Text = DataConverter.ToString(GetValue<string>(TextProperty));

			Control.ReadOnly = DataConverter.ToBoolean(GetValue<bool>("ReadOnly"));

			Control.UseSystemPasswordChar = metadata.IsPassword;

			Control.Multiline = metadata.Multiline;

			// Font resizing applies only to single-line boxes.
			if (!Control.Multiline)
			{
				ControlsHelper.ResizeFontFor(Control);
			}

			// The value is pushed both on every text change and on validation.
			Control.Validating += (s, e) =>
			{
				SetPropertyValue(ValueProperty, () => Control.Text);
			};

			Control.TextChanged += (s, e) =>
			{
				SetPropertyValue(ValueProperty, () => Control.Text);
			};

			PropertyChanged += (p, v) =>
			{
				if (p == ValueProperty || p == TextProperty)
				{
					// Text is assigned only when it differs, so the value the control itself just
					// pushed is not assigned back; an equal value falls through and ends as
					// unhandled.
					if (Control.Text != Convert.ToString(v))
					{
						Control.Text = Convert.ToString(v);
						return true;
					}
				}

				if (p == "ReadOnly")
				{
                    // A read-only state imposed by permissions cannot be lifted through the
                    // ReadOnly property; the change then counts as unhandled.
                    if (!PermissionReadOnly)
                    {
						Control.ReadOnly = Convert.ToBoolean(v);
                        return true;
                    }
				}
				if (p == "CompleteList")
				{
					// Any value that is not a sequence of strings, including null, becomes an
					// empty list.
					Control.CompleteList = ((v as IEnumerable<string>) ?? new string[0]).Select(s => (object)s).ToList();
					return true;
				}

				return false;
			};
		}

		
		void ControlOnGotFocus(object sender, EventArgs eventArgs)
		{
			// The bound name comes from the Value metadata, or else from Text; only parameter
			// references get the length lookup.
			string value = Metadata.GetParam<string>(ValueProperty) ?? Metadata.GetParam<string>(TextProperty);
			if (value == null)
			{
				value = String.Empty;
			}
			if (DataIsParameter(value))
			{
				value = NormalizeParamName(value);
				var parentForm = ControlsHelper.FindBaseForm(Control);
				var dictionaryForm = parentForm as DictionaryForm;
				if (dictionaryForm != null)
				{
					// Fields are matched with LikeIs against the normalized parameter name, and
					// only string fields supply a MaxLength.
					var field = dictionaryForm.Object.MetaData.Fields.FirstOrDefault(f => f.LikeIs(value)) as StringField;
					if (field != null)
					{
						Control.MaxLength = field.MaxLength;
					}
				}

				var documentForm = parentForm as DocumentForm;
				if (documentForm != null)
				{
					var field = documentForm.Object.MetaData.Fields.FirstOrDefault(f => f.LikeIs(value)) as StringField;
					if (field != null)
					{
						Control.MaxLength = field.MaxLength;
					}

					// For documents the common fields are checked after the document's own, so a
					// match there overrides the earlier length.
					field = documentForm.Object.MetaData.CommonMetaData.Fields.FirstOrDefault(f => f.LikeIs(value)) as StringField;
					if (field != null)
					{
						Control.MaxLength = field.MaxLength;
					}
				}
			}
			// Runs on every focus, whether or not the box is bound to a parameter.
			Control.SelectAll();
		}

		public override bool IsEmpty()
		{
			// Text made only of whitespace counts as empty.
			return String.IsNullOrEmpty(Control.Text.Trim());
		}

		public override void ProcessPermissions()
		{
			PermissionReadOnly = IsReadOnlyParam(TextProperty) || IsReadOnlyParam(ValueProperty);
			PermissionDisabled = IsDeniedParam(TextProperty) || IsDeniedParam(ValueProperty);

			// When access is denied the text is cleared as well, so the value is neither shown nor
			// editable.
			if (PermissionDisabled)
			{
				Control.Text = String.Empty;
				Control.Enabled = false;
			}
			if (PermissionReadOnly)
			{
				Control.ReadOnly = true;
			}
		}
	}
}

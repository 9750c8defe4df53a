/*
 * Builds an editor for a dictionary element on the first object assignment: one label and text box
 * for each string or integer or decimal field, leaving out the code field and obsolete fields.
 * Every later assignment refills the boxes from the element's values, formatted with the invariant
 * culture. A non-null Tag mutes the TextChanged handler while a box is filled. Typed text is
 * parsed and written to the element at once, which sets HaveChanges. The boxes are read-only when
 * the form is read-only or the element is deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// The dictionary element form used when the configuration has no form for the dictionary:
    /// a text box for the name and for each plain field (text or number) of the dictionary that
    /// the user enters, each written back to the element as it is typed.
    /// </summary>
    public class DefaultDictionaryForm : DictionaryForm
    {
        private TableLayoutPanel _fieldsPanel;

        /// <summary>The editors of the element's fields by the fields' stored (database) names.</summary>
        public Dictionary<string, TextBox> Editors { get; } = new Dictionary<string, TextBox>();

        protected override void OnObjectChanged()
        {
            base.OnObjectChanged();
            if (Object == null || IsDisposed)
                return;

            // The panel and editors are built only once, from the first object's metadata. Later
            // objects reuse them and are read through the stored field names kept in Editors.
            if (_fieldsPanel == null)
            {
                _fieldsPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
                _fieldsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                _fieldsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                foreach (Field field in Object.MetaData.Fields.Where(IsEdited))
                {
                    var label = new Label { Text = LocalHelper.LocalizeText(field.LocalName) ?? field.FieldName, AutoSize = true, Anchor = AnchorStyles.Left };
                    var editor = new TextBox { Name = field.DbFieldName, Dock = DockStyle.Fill };
                    // Each handler captures the stored name and the text box of its own field.
                    string fieldName = field.DbFieldName;
                    editor.TextChanged += (s, e) => EditorChanged(fieldName, editor);
                    _fieldsPanel.Controls.Add(label);
                    _fieldsPanel.Controls.Add(editor);
                    Editors[fieldName] = editor;
                }
                Content.Controls.Add(_fieldsPanel);
            }

            foreach (var pair in Editors)
            {
                // A non-null Tag marks a programmatic fill. EditorChanged returns early on it, so
                // loading values does not mark the element as changed.
                pair.Value.Tag = true;
                pair.Value.Text = Object[pair.Key].Field.ConvertToString(Object[pair.Key].GetValue(), CultureInfo.InvariantCulture);
                pair.Value.Tag = null;
            }
            OnReadOnlyChanged();
        }

        protected override void OnReadOnlyChanged()
        {
            // This runs when the form's read-only state changes and after every object load. A
            // deleted element's boxes are therefore read-only even when the form itself is not.
            base.OnReadOnlyChanged();
            foreach (TextBox editor in Editors.Values)
                editor.ReadOnly = ReadOnly || (Object?.IsDeleted ?? false);
        }

        private static bool IsEdited(Field field)
        {
            // The code field and obsolete fields get no editor. Of the rest, only String, Decimal,
            // Int16, Int32 and Int64 fields get one.
            if (field.LikeIs(DictionaryMetadata.CodeFieldName) || field.IsObsolete)
                return false;
            switch (field.TypeId)
            {
                case FieldTypeId.String:
                case FieldTypeId.Decimal:
                case FieldTypeId.Int32:
                case FieldTypeId.Int16:
                case FieldTypeId.Int64:
                    return true;
            }
            return false;
        }

        private void EditorChanged(string fieldName, TextBox editor)
        {
            if (editor.Tag != null)
                return;

            Field field = Object[fieldName].Field;
            string text = editor.Text.Trim();
            object value;
            // A string field keeps the untrimmed text. For a number, blank text stores null, a
            // comma is read as the decimal point, and text that does not parse leaves the stored
            // value unchanged. Example: "1,5" parses as 1.5; a Decimal field stores 1.5, while an
            // Int32 or Int16 field stores the int 1.
            if (field.TypeId == FieldTypeId.String)
                value = editor.Text;
            else if (text.Length == 0)
                value = null;
            else if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
                value = field.TypeId == FieldTypeId.Decimal ? (object)number : field.TypeId == FieldTypeId.Int64 ? (object)(long)number : (int)number;
            else
                return;

            // This point is reached only after a value was chosen, so unparsable text leaves both
            // the value and HaveChanges as they were.
            Object[fieldName].SetValue(value);
            HaveChanges = true;
        }
    }
}

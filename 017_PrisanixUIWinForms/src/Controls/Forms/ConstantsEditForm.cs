/*
 * Builds an editor for the database constants: one labelled text box per String, Decimal or Int32
 * constant that is not obsolete. Each box is filled from the current value formatted with the
 * invariant culture. Save writes every box back into the same constants object, parsing numbers,
 * and only then submits that object to the repository. A canceled save shows its reason and keeps
 * the form open, so the user can correct the values and press OK again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Edits the constants of the database: a text box for each plain (text or number) constant;
    /// OK saves them through the repository, a refused save is shown and keeps the window open.
    /// </summary>
    public class ConstantsEditForm : Form
    {
        private readonly ConstantsObject _constants;
        private readonly Button _okButton;

        /// <summary>The editors of the constants by their stored (database) names.</summary>
        public Dictionary<string, TextBox> Editors { get; } = new Dictionary<string, TextBox>();

        public ConstantsEditForm()
        {
            Text = Localization.LocalHelper.GetLocalString("#Constants");
            StartPosition = FormStartPosition.CenterParent;
            Width = 500;
            Height = 400;

            // The constants are read once when the form is built; the boxes and Save both work on
            // this object.
            _constants = KApp.Context.Repository.GetConstants();
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (Field field in _constants.MetaData.Fields.Where(f => !f.IsObsolete && (f.TypeId == FieldTypeId.String || f.TypeId == FieldTypeId.Decimal || f.TypeId == FieldTypeId.Int32)))
            {
                // The value is formatted with the invariant culture so that Save can parse it back
                // with the same culture.
                var editor = new TextBox { Name = field.DbFieldName, Dock = DockStyle.Fill,
                    Text = field.ConvertToString(_constants[field.DbFieldName].GetValue(), CultureInfo.InvariantCulture) };
                panel.Controls.Add(new Label { Text = LocalHelper.LocalizeText(field.LocalName) ?? field.FieldName, AutoSize = true, Anchor = AnchorStyles.Left });
                panel.Controls.Add(editor);
                // The dictionary keys are the names used to look the constants up again in Save.
                Editors[field.DbFieldName] = editor;
            }

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
            var cancelButton = new Button { Text = LocalHelper.GetLocalString("#Cancel"), DialogResult = DialogResult.Cancel };
            _okButton = new Button { Text = LocalHelper.GetLocalString("#OK") };
            // OK does not close by itself; Save sets DialogResult only after a save that was not
            // canceled.
            _okButton.Click += (s, e) => Save();
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(_okButton);
            Controls.Add(panel);
            Controls.Add(buttons);
            AcceptButton = _okButton;
            CancelButton = cancelButton;
        }

        private void Save()
        {
            foreach (var pair in Editors)
            {
                Field field = _constants[pair.Key].Field;
                string text = pair.Value.Text.Trim();
                // String constants keep their text untrimmed; an empty or blank numeric box stores
                // null; a decimal takes a comma as the separator, so "2,75" is stored as 2.75; any
                // other text makes Parse throw FormatException before anything is saved.
                if (field.TypeId == FieldTypeId.String)
                    _constants[pair.Key].SetValue(pair.Value.Text);
                else if (text.Length == 0)
                    _constants[pair.Key].SetValue(null);
                else if (field.TypeId == FieldTypeId.Decimal)
                    _constants[pair.Key].SetValue(decimal.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture));
                else
                    _constants[pair.Key].SetValue(int.Parse(text, CultureInfo.InvariantCulture));
            }

            var result = KApp.Context.Repository.SaveChanges(_constants);
            // On a canceled save the parsed values stay set on the constants object, and a later
            // OK submits them again.
            if (result.Canceled)
            {
                Abstractions.UiServices.Current.Dialogs.ShowError(result.CancelReason);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

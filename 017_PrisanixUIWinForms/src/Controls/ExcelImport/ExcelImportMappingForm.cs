/*
 * Shows a modal dialog that pairs each header of an extracted Excel region with a target field
 * chosen from a drop-down list. The constructor builds one table row per header. Each row has its
 * own combo box holding the shared list of field choices, whose first entry means the column is
 * not imported, and each header is preselected by name-based auto-matching. Pressing the forward
 * button turns every row into an ExcelColumnMapping and closes with OK only if at least one column
 * has a target. The static ShowDialog wraps creation, display and disposal and returns either the
 * mappings or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.UI.Abstractions.Localization;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
    /// <summary>
    /// Standardartiges Zuordnungsfenster für Excel-Spalten auf Tabellenteil-Felder.
    /// </summary>
    internal partial class ExcelImportMappingForm : Form
    {
        /// <summary>
        /// Holds one entry per header, in header order; NextButtonClick reads the selected choice
        /// back from each entry's combo box.
        /// </summary>
        private readonly List<MappingRow> _rows = new List<MappingRow>();
        /// <summary>
        /// Holds the choices offered in every combo box; index 0 is the entry with a null field
        /// name that leaves the column out, followed by the fields in the order given.
        /// </summary>
        private readonly List<FieldChoice> _targetFields = new List<FieldChoice>();
        public ExcelImportMappingForm(ExcelDataRegion region, IEnumerable<DocTablePartField> fields)
        {
            if (region == null)
            {
                throw new ArgumentNullException(nameof(region));
            }

            // InitializeComponent must run first because BuildMappingRows fills _mappingsTable,
            // which InitializeComponent creates; a null fields sequence is accepted and yields
            // only the leave-out choice.
            InitializeComponent();
            BuildMappingRows(region, fields);
        }

        /// <summary>
        /// Set only when the forward button succeeds, so it stays null if the dialog is cancelled
        /// or closed any other way.
        /// </summary>
        public IReadOnlyList<ExcelColumnMapping> ResultMappings { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LocalHelper.LocalizeForm(this);
        }

        private void BuildMappingRows(ExcelDataRegion region, IEnumerable<DocTablePartField> fields)
        {
            _targetFields.Clear();
            // The leave-out choice is added first so that the default selectedIndex of 0 means an
            // unmatched header is not imported.
            _targetFields.Add(new FieldChoice(null, LocalHelper.GetLocalString("#ExcelImport/DoNotImport")));
            foreach (DocTablePartField field in fields ?? Array.Empty<DocTablePartField>())
            {
                _targetFields.Add(new FieldChoice(field.Name, BuildFieldTitle(field)));
            }

            // Layout is suspended while the table is rebuilt and resumed once after all rows are
            // added. Controls, row styles and the row list are cleared so that a rebuild starts
            // empty.
            _mappingsTable.SuspendLayout();
            _mappingsTable.Controls.Clear();
            _mappingsTable.RowStyles.Clear();
            _mappingsTable.RowCount = 0;
            _rows.Clear();

            for (int i = 0; i < region.Headers.Count; i++)
            {
                string sourceHeader = region.Headers[i];
                Label sourceLabel = new Label
                {
                    Text = sourceHeader,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 8, 8, 8)
                };

                ComboBox target = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Dock = DockStyle.Fill,
                    DisplayMember = nameof(FieldChoice.Title),
                    Margin = new Padding(0, 4, 0, 4)
                };

                // Every combo box receives the same FieldChoice instances, and the shown text
                // comes from Title.
                foreach (FieldChoice choice in _targetFields)
                {
                    target.Items.Add(choice);
                }

                // AutoMatch returns a FieldName taken from _targetFields, so FindIndex locates the
                // first choice with that name; without a match the row stays on index 0.
                string autoMatch = AutoMatch(sourceHeader);
                int selectedIndex = 0;
                if (autoMatch != null)
                {
                    int match = _targetFields.FindIndex(f => f.FieldName == autoMatch);
                    if (match >= 0)
                    {
                        selectedIndex = match;
                    }
                }

                if (target.Items.Count > 0)
                {
                    target.SelectedIndex = selectedIndex;
                }

                // Row i of the table holds the header label in column 0 and its combo box in
                // column 1. SourceColumnIndex is the header position i, which is also the cell
                // position within each entry of region.Rows.
                _mappingsTable.RowCount = i + 1;
                _mappingsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                _mappingsTable.Controls.Add(sourceLabel, 0, i);
                _mappingsTable.Controls.Add(target, 1, i);
                _rows.Add(new MappingRow
                {
                    SourceColumnIndex = i,
                    SourceHeader = sourceHeader,
                    Combo = target
                });
            }

            _mappingsTable.ResumeLayout(true);
        }

        private void NextButtonClick(object sender, EventArgs e)
        {
            // A selection that is not a FieldChoice, or the leave-out choice, yields a null
            // TargetFieldName, meaning the column is not imported.
            List<ExcelColumnMapping> mappings = _rows
                .Select(r => new ExcelColumnMapping
                {
                    SourceColumnIndex = r.SourceColumnIndex,
                    SourceHeader = r.SourceHeader,
                    TargetFieldName = (r.Combo.SelectedItem as FieldChoice)?.FieldName
                })
                .ToList();

            // If no column has a target, the message is shown and the dialog stays open. This
            // includes a region without headers, because All is true on an empty list.
            if (mappings.All(m => string.IsNullOrEmpty(m.TargetFieldName)))
            {
                _statusLabel.Text = LocalHelper.GetLocalString("#ExcelImport/NoColumnsMapped");
                return;
            }

            ResultMappings = mappings;
            // Setting DialogResult to OK is what makes the static ShowDialog return
            // ResultMappings.
            DialogResult = DialogResult.OK;
            Close();
        }

        private string AutoMatch(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                return null;
            }

            // Choices are checked in list order against both the normalized field name and the
            // normalized title, and the first hit wins; a header " Article No " normalizes to
            // "articleno" and would match a field named "ArticleNo".
            string normalized = Normalize(header);
            foreach (FieldChoice choice in _targetFields)
            {
                if (choice.FieldName == null)
                {
                    continue;
                }

                if (Normalize(choice.FieldName) == normalized || Normalize(choice.Title) == normalized)
                {
                    return choice.FieldName;
                }
            }

            return null;
        }

        private static string Normalize(string value)
        {
            // Null becomes empty, then the value is trimmed, lower-cased with the invariant
            // culture and stripped of space characters, so letter case, surrounding whitespace and
            // spaces do not affect the comparison.
            return (value ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty);
        }

        private static string BuildFieldTitle(DocTablePartField field)
        {
            // Uses Label first, then AltName, each passed through UiLocalizer.Text, and falls back
            // to the raw Name when both are null or empty.
            if (!string.IsNullOrEmpty(field.Label))
            {
                return UiLocalizer.Text(field.Label);
            }

            if (!string.IsNullOrEmpty(field.AltName))
            {
                return UiLocalizer.Text(field.AltName);
            }

            return field.Name;
        }

        /// <summary>
        /// Zeigt die Zuordnung als modales Fenster an. Liefert null bei Abbruch.
        /// </summary>
        public static IReadOnlyList<ExcelColumnMapping> ShowDialog(IWin32Window owner, ExcelDataRegion region, IEnumerable<DocTablePartField> fields)
        {
            // The using block disposes the form after ResultMappings has been read. Any result
            // other than OK, such as the Cancel result set by the cancel button, returns null.
            using (ExcelImportMappingForm form = new ExcelImportMappingForm(region, fields))
            {
                DialogResult result = form.ShowDialog(owner);
                return result == DialogResult.OK ? form.ResultMappings : null;
            }
        }

        /// <summary>
        /// Links a header position and its text to the combo box that holds the chosen target.
        /// </summary>
        private sealed class MappingRow
        {
            public int SourceColumnIndex { get; set; }
            public string SourceHeader { get; set; }
            public ComboBox Combo { get; set; }
        }

        /// <summary>
        /// A null fieldName marks the leave-out choice; ToString returns Title, the same text shown
        /// through DisplayMember.
        /// </summary>
        private sealed class FieldChoice
        {
            public FieldChoice(string fieldName, string title)
            {
                FieldName = fieldName;
                Title = title;
            }

            public string FieldName { get; }
            public string Title { get; }

            public override string ToString()
            {
                return Title;
            }
        }
    }
}

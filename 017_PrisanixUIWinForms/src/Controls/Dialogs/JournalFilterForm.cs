/*
 * Lets the user build journal conditions by moving columns from a field grid into a condition
 * grid, choosing an operation and a value for each, and ticking the documents to show; the result
 * is read back as a JournalFilterTemplate. Setting Journal fills the field list and the document
 * list, and setting Template loads saved conditions against them. Init restores the lists saved by
 * the last Apply before the dialog is shown again. Selecting a condition rebuilds its operation
 * choices and value editors from the type of its field. Both the delete button and Apply close
 * with OK, and DeleteTemplate tells the two apart.
 */
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.UI.WinForms.GridView;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Dialogs {
	/// <summary>
	/// Builds a filter template of a journal: conditions on the journal's columns and the
	/// documents to show; the template can be saved under a name or deleted.
	/// </summary>
	public partial class JournalFilterForm : Form {
		/// <summary>
		/// Null until the Journal setter runs; that setter reads its Fields, IsCommon and
		/// Documents.
		/// </summary>
		private JournalControl _journal;
		/// <summary>
		/// One row per offered journal column, holding Order, Field and Name; it is the field
		/// grid's data source and Init replaces it with a copy.
		/// </summary>
		private List<KDataRow> _fields = new List<KDataRow>();
		/// <summary>
		/// Condition rows in condition-grid order, each with Name, Field, Order, Operation, Value
		/// and a cached "PrisanixField"; Template emits them in this order.
		/// </summary>
		private List<KDataRow> _selectedFields = new List<KDataRow>();
		/// <summary>
		/// These are the lists saved by the last Apply and restored by Init; they stay null until
		/// the first Apply.
		/// </summary>
		private List<KDataRow> _lastFields;
		private List<KDataRow> _lastSelectedFields;

		/// <summary>
		/// Its item list is rebuilt for each selected condition, so the choices always match that
		/// row's field type.
		/// </summary>
		private readonly ComboBoxColumn _operationColumn;
		/// <summary>
		/// Its view and edit columns are swapped per row to suit the type of the row's field.
		/// </summary>
		private readonly AggregateColumn _valueColumn;
		/// <summary>
		/// Set only by the delete button; the caller gets DialogResult.OK either way and must check
		/// this flag to tell a delete from an apply.
		/// </summary>
		public bool DeleteTemplate { get; private set; }

		public JournalFilterForm() {
			InitializeComponent();

			_fieldsGrid.Columns.Add(new TextColumn {
				HeaderText = LocalHelper.GetLocalString("#Dialogs/JournalFilter/Fields"),
				FieldName = "Name"
			});
			// The grid is bound to this list object, so replacing the list (as Init does) needs a
			// new DataSource assignment.
			_fieldsGrid.DataSource = _fields;

			_fieldCondGrid.Columns.Add(new TextColumn {
				HeaderText = LocalHelper.GetLocalString("#Dialogs/JournalFilter/Field"),
				FieldName = "Name",
				ReadOnly = true
			});

			_operationColumn = new ComboBoxColumn {
				HeaderText = LocalHelper.GetLocalString("#Dialogs/JournalFilter/Operation"),
				Width = 120,
				FieldName = "Operation"
			};
			_fieldCondGrid.Columns.Add(_operationColumn);
			// Stored WhereOperation values are shown through FilterFormFormatting as display text
			// rather than as enum names.
			_operationColumn.Formatting += FilterFormFormatting;

			_valueColumn = new AggregateColumn {
				HeaderText = LocalHelper.GetLocalString("#Value"),
				FieldName = "Value"
			};
			_fieldCondGrid.Columns.Add(_valueColumn);
			// The value cell reads and writes the row through these handlers, so the editor can
			// change with the row's field type.
			_valueColumn.GetCustomData += ValueColumnCustomData;
			_valueColumn.SetCustomData += ValueColumnSetCustomData;

			_fieldCondGrid.SelectedRowChanged += FieldCondGridSelectedRowChanged;
			_fieldCondGrid.DataSource = _selectedFields;

			// Each command pairs an availability check with its action and button: adding needs at
			// least one offered field, removing at least one condition.
			_commandManager.Commands.Add(new Command(AddFieldUpdate, AddField, _addFieldButton));
			_commandManager.Commands.Add(new Command(RemFieldUpdate, RemoveField, _remFieldButton));

			LocalHelper.LocalizeForm(this);
		}

		/// <summary>
		/// The journal's metadata: its columns are offered for conditions, its documents (all
		/// documents for a common journal) for the document choice.
		/// </summary>
		public JournalControl Journal {
			get { return _journal; }
			set {
				_journal = value;
				// Without a context nothing is loaded and both lists stay empty.
				if (KApp.Context != null) {
					foreach (JournalField @field in _journal.Fields) {
						string f_Name = GetFieldName(@field);
						if (f_Name != null) {
							_fields.Add(new KDataRow(2));
							// Order is set after Add, so it is 1-based: the first offered column
							// gets 1, the third gets 3; skipped columns take no number.
							_fields.Last()["Order"] = _fields.Count;
							_fields.Last()["Field"] = @field;
							_fields.Last()["Name"] = f_Name;
						}
					}
					_fieldsGrid.RefreshStates();

					// A common journal offers every document known to metadata, any other only its
					// own documents.
					IEnumerable<string> documents = _journal.IsCommon
						? KApp.Context.Metadata.Documents.Select(d => d.ObjectName)
						: _journal.Documents.Select(d => d.Name);
					// Repeated names are shown once; a name without document metadata is left out,
					// and a document without a local name is titled by its name.
					foreach (string document in documents.Distinct()) {
						DocumentMetadata metadata = KApp.Context.Metadata.Documents.FirstOrDefault(d => d.ObjectName == document);
						if (metadata != null)
							_documentsListBox.Items.Add(new DocumentItem(document, LocalHelper.LocalizeText(metadata.LocalName) ?? document));
					}
				}
			}
		}

		public string TemplateName { get { return _templateTextBox.Text; } set { _templateTextBox.Text = value; } }

		/// <summary>
		/// A new template is built on each read: the conditions in condition-grid order, then the
		/// checked documents (none checked: the journal's own documents are shown).
		/// </summary>
		public JournalFilterTemplate Template {
			get {
				JournalFilterTemplate template = new JournalFilterTemplate() {
					Name = TemplateName
				};
				foreach (KDataRow item in _selectedFields) {
					template.ChildObjects.Add(new JournalFilterField() {
						FieldName = ((JournalField)item["Field"]).Name,
						Operation = (WhereOperation)item["Operation"],
						Value = item["Value"] == DBNull.Value ? null : item["Value"]
					});
				}
				foreach (DocumentItem item in _documentsListBox.CheckedItems) {
					template.ChildObjects.Add(new JournalDocument() {
						Name = item.Name
					});
				}
				return template;
			}
			// Journal must be set first: conditions are matched against its columns, documents
			// against its list. Null changes nothing.
			set {
				if (value != null) {
					TemplateName = value.Name;
					foreach (JournalFilterField fieldFilter in value.Fields) {
						// A condition on a column this journal does not offer finds no row and is
						// left out.
						KDataRow fieldRow = _fields.FirstOrDefault(r => ((JournalField)r["Field"]).Name == fieldFilter.FieldName);
						if (fieldRow != null) {
							// The condition row copies the offered field row's columns, as
							// AddField does, plus the saved operation and value.
							KDataRow newRow = new KDataRow(4);
							newRow["Name"] = fieldRow["Name"];
							newRow["Field"] = fieldRow["Field"];
							newRow["Order"] = fieldRow["Order"];
							newRow["Operation"] = fieldFilter.Operation;
							newRow["Value"] = fieldFilter.Value;
							_selectedFields.Add(newRow);
						}
					}
					// Every item is set, so a document the template does not name ends up
					// unchecked.
					for (int i = 0; i < _documentsListBox.Items.Count; i++) {
						string name = ((DocumentItem)_documentsListBox.Items[i]).Name;
						_documentsListBox.SetItemChecked(i, value.Documents.Any(d => d.Name == name));
					}
					_fieldCondGrid.RefreshStates();
				}
			}
		}

		private string GetFieldName(JournalField field) {
			// The document name column is chosen by the document list, not by a condition.
			if (field is DocNameJournalField) {
				return null;
			}
			// A column without a localized label is shown by its name.
			return field.Label.LocalizeText() ?? field.Name;
		}

		/// <summary>
		/// Restores copies of the lists saved by Apply, so add/remove changes made after a cancel
		/// are discarded.
		/// </summary>
		public void Init() {
			_fieldsGrid.SelectedRow = 0;
			if (_lastFields != null) {
				_fields = _lastFields.ToArray().ToList();
			}
			if (_lastSelectedFields != null) {
				_selectedFields = _lastSelectedFields.ToArray().ToList();
			}
			// The lists may have been replaced above, so both grids are rebound and refreshed.
			_fieldsGrid.DataSource = _fields;
			_fieldsGrid.RefreshStates();
			_fieldCondGrid.DataSource = _selectedFields;
			_fieldCondGrid.RefreshStates();
		}

		private bool AddFieldUpdate() {
			return _fields.Count > 0;
		}

		private void AddField() {
			if (AddFieldUpdate()) {
				// Index 2 is the value column, the third column added in the constructor.
				_fieldCondGrid.SelectedColumn = 2;
				_fieldCondGrid.EndEdit();
				// With no field row selected (-1) the first offered field is used.
				KDataRow selectedRow = _fields[Math.Max(0, _fieldsGrid.SelectedRow)];
				JournalField field = (JournalField)selectedRow["Field"];
				KDataRow newRow = new KDataRow(4);
				newRow["Name"] = selectedRow["Name"];
				newRow["Field"] = selectedRow["Field"];
				newRow["Order"] = selectedRow["Order"];

				// Text fields default to Contain and all others to Equal; decimal fields start at 0.
				switch (field.Type) {
					case FieldTypeId.String:
					case FieldTypeId.Text:
						newRow["Operation"] = WhereOperation.Contain;
						break;
					default:
						newRow["Operation"] = WhereOperation.Equal;
						break;
				}
				// Decimal conditions start at 0 instead of an empty value.
				if (field.Type == FieldTypeId.Decimal) {
					newRow["Value"] = 0;
				}
				_selectedFields.Add(newRow);
				_fieldCondGrid.RefreshStates();

				// Builds the value view column for the new row and caches its editor field before
				// the row is selected and edited.
				ValueColumnCustomData(newRow);

				_fieldCondGrid.SelectedRow = _selectedFields.Count - 1;
				// The last column is the value column, so editing opens directly on the value.
				_fieldCondGrid.StartEdit(_fieldCondGrid.SelectedRow, _fieldCondGrid.Columns.Count - 1);
			}
		}

		private bool RemFieldUpdate() {
			return _selectedFields.Count > 0;
		}

		private void RemoveField() {
			// The selected index must fall inside the list; with nothing selected (-1) nothing is
			// removed.
			if (_selectedFields.Count > 0 && _selectedFields.Count > _fieldCondGrid.SelectedRow && _fieldCondGrid.SelectedRow >= 0) {
				// Any open edit is ended before its row leaves the list.
				_fieldCondGrid.EndEdit();
				KDataRow selectedRow = _selectedFields[_fieldCondGrid.SelectedRow];
				_selectedFields.Remove(selectedRow);

				_fieldCondGrid.RefreshStates();
			}
		}

		/// <summary>
		/// The field of a condition row as the value editor knows it; built once per row and kept
		/// on it.
		/// </summary>
		private static Field GetPrisanixField(KDataRow row) {
			// A row without a JournalField yields null, and callers then clear the value editor.
			JournalField field = row["Field"] as JournalField;
			if (field == null) {
				return null;
			}
			Field prisanixField = row["PrisanixField"] as Field;
			// Built once and stored under "PrisanixField"; a type not listed below, such as
			// LinkToDocument, yields null, which is stored and tried again on the next call.
			if (prisanixField == null) {
				string name = row["Name"].ToString();
				switch (field.Type) {
					case FieldTypeId.Guid:
						prisanixField = new GuidField(name, name, false);
						break;
					case FieldTypeId.Int32:
						prisanixField = new IntField(name, name);
						break;
					case FieldTypeId.Decimal:
						// The decimal places come from the journal column, which sets the editor's
						// scale.
						prisanixField = new DecimalField(name, name, 0, field.Scale);
						break;
					case FieldTypeId.DateTime:
						prisanixField = new DateTimeField(name, name);
						break;
					case FieldTypeId.Boolean:
						prisanixField = new BooleanField(name, name);
						break;
					case FieldTypeId.String:
					case FieldTypeId.Text:
						prisanixField = new StringField(name, name, 1024);
						break;
					case FieldTypeId.Domain:
						// Domain and dictionary fields are tied to the current context's name.
						prisanixField = new DomainField(name, name, field.ObjectName, KApp.Context.Name);
						break;
					case FieldTypeId.LinkToDictionary:
						prisanixField = new DictionaryField(name, name, field.ObjectName, KApp.Context.Name);
						break;
				}
				row["PrisanixField"] = prisanixField;
			}
			return prisanixField;
		}

		private object ValueColumnCustomData(object item) {
			// Acts only while a condition row is selected; otherwise the view column is left as it
			// is and an empty string is returned.
			if (0 <= _fieldCondGrid.SelectedRow && _fieldCondGrid.SelectedRow < _selectedFields.Count) {
				KDataRow row = item as KDataRow;
				if (row != null) {
					Field prisanixField = GetPrisanixField(row);
					if (prisanixField != null) {
						switch (prisanixField.TypeId) {
							case FieldTypeId.Int32:
								_valueColumn.ViewColumn = new DecimalColumn { FieldName = "Value", DecimalScale = 0, Host = _fieldCondGrid };
								break;
							case FieldTypeId.Decimal:
								_valueColumn.ViewColumn = new DecimalColumn { FieldName = "Value", DecimalScale = ((DecimalField)prisanixField).Scale, Host = _fieldCondGrid };
								break;
							case FieldTypeId.DateTime:
								_valueColumn.ViewColumn = new DateTimeColumn { FieldName = "Value", Host = _fieldCondGrid };
								break;
							case FieldTypeId.Boolean:
								_valueColumn.ViewColumn = new CheckBoxColumn { FieldName = "Value", Host = _fieldCondGrid };
								break;
							case FieldTypeId.Guid:
							case FieldTypeId.String:
							case FieldTypeId.Text:
								// A GuidField is not a StringField, so Guid values fall back to 36
								// characters, while strings use their StringField's MaxLength.
								_valueColumn.ViewColumn = new TextColumn { FieldName = "Value", MaxLength = (prisanixField as StringField)?.MaxLength ?? 36, Host = _fieldCondGrid };
								break;
							case FieldTypeId.Domain:
								_valueColumn.ViewColumn = new ComboBoxColumn { FieldName = "Value", DomainName = ((DomainField)prisanixField).DomainName, Host = _fieldCondGrid };
								break;
							case FieldTypeId.LinkToDictionary:
								_valueColumn.ViewColumn = new LinkToDictionaryColumn { FieldName = "Value", DictionaryName = ((DictionaryField)prisanixField).DictionaryName, Host = _fieldCondGrid };
								break;
						}
					} else {
						_valueColumn.ViewColumn = null;
					}
					// A stored DBNull is handed to the grid as null.
					return row["Value"] == DBNull.Value ? null : row["Value"];
				}
			}
			return string.Empty;
		}

		/// <summary>A document of the document choice, shown by its local name.</summary>
		private class DocumentItem {
			public DocumentItem(string name, string title) {
				Name = name;
				Title = title;
			}
			public string Name { get; }
			public string Title { get; }
			public override string ToString() => Title;
		}

		/// <summary>
		/// The operation list and the value editor follow the type of the selected condition.
		/// </summary>
		void FieldCondGridSelectedRowChanged(object sender, EventArgs e) {
			// The list starts empty, so with no condition selected the operation combo is given no
			// choices.
			List<DictionaryFilterForm.OperationItem> operations = new List<DictionaryFilterForm.OperationItem>();
			if (0 <= _fieldCondGrid.SelectedRow && _fieldCondGrid.SelectedRow < _selectedFields.Count) {
				JournalField field = _selectedFields[_fieldCondGrid.SelectedRow]["Field"] as JournalField;
				// This returns before the data source is set, so the previous operation list stays
				// in place.
				if (field == null) {
					return;
				}
				switch (field.Type) {
					case FieldTypeId.Int32:
					case FieldTypeId.Decimal:
					case FieldTypeId.DateTime:
						DictionaryFilterForm.AddOperation(operations, WhereOperation.Equal);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.NotEqual);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.Great);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.GreatOrEqual);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.Less);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.LessOrEqual);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.IsNull);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.IsNotNull);
						break;
					case FieldTypeId.Boolean:
						DictionaryFilterForm.AddOperation(operations, WhereOperation.Equal);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.NotEqual);
						break;
					case FieldTypeId.String:
					case FieldTypeId.Text:
						DictionaryFilterForm.AddOperation(operations, WhereOperation.Contain);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.Equal);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.NotEqual);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.IsNull);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.IsNotNull);
						break;
					// Document-link types get operations here, but GetPrisanixField builds no
					// field for them, so their edit column is cleared below.
					case FieldTypeId.Guid:
					case FieldTypeId.Domain:
					case FieldTypeId.LinkToDocument:
					case FieldTypeId.LinkToAnyDocument:
						DictionaryFilterForm.AddOperation(operations, WhereOperation.Equal);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.NotEqual);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.IsNull);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.IsNotNull);
						break;
					case FieldTypeId.LinkToDictionary:
						DictionaryFilterForm.AddOperation(operations, WhereOperation.Equal);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.NotEqual);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.InGroup);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.NotInGroup);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.IsNull);
						DictionaryFilterForm.AddOperation(operations, WhereOperation.IsNotNull);
						break;
				}

				Field prisanixField = GetPrisanixField(_selectedFields[_fieldCondGrid.SelectedRow]);
				if (prisanixField != null) {
					switch (prisanixField.TypeId) {
						case FieldTypeId.Int32:
							_valueColumn.EditColumn = new DecimalColumn { DecimalScale = 0 };
							break;
						case FieldTypeId.Decimal:
							_valueColumn.EditColumn = new DecimalColumn { DecimalScale = ((DecimalField)prisanixField).Scale };
							break;
						case FieldTypeId.DateTime:
							_valueColumn.EditColumn = new DateTimeColumn();
							break;
						case FieldTypeId.Boolean:
							_valueColumn.EditColumn = new CheckBoxColumn();
							break;
						case FieldTypeId.String:
						case FieldTypeId.Text:
						case FieldTypeId.Guid:
							_valueColumn.EditColumn = new TextColumn { MaxLength = (prisanixField as StringField)?.MaxLength ?? 36 };
							break;
						case FieldTypeId.Domain:
							_valueColumn.EditColumn = new ComboBoxColumn { DomainName = ((DomainField)prisanixField).DomainName };
							break;
						case FieldTypeId.LinkToDictionary:
							_valueColumn.EditColumn = new LinkToDictionaryColumn { DictionaryName = ((DictionaryField)prisanixField).DictionaryName };
							break;
					}
				} else {
					_valueColumn.EditColumn = null;
				}
			}

			// The combo stores each item's Operation and shows its DisplayOperation.
			_operationColumn.DataSource = operations;
			_operationColumn.ValueMember = "Operation";
			_operationColumn.DisplayMember = "DisplayOperation";
		}

		private string FilterFormFormatting(object data) {
			// An empty operation cell shows as an empty string.
			return data != null ? DictionaryFilterForm.GetDisplayOeration((WhereOperation)data) : string.Empty;
		}

		private void ValueColumnSetCustomData(BaseColumn sender, object item, object data) {
			// A value edited while no condition is selected is not written anywhere.
			if (0 <= _fieldCondGrid.SelectedRow && _fieldCondGrid.SelectedRow < _selectedFields.Count) {
				KDataRow row = item as KDataRow;
				if (row != null) {
					row["Value"] = data;
				}
			}
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			_fieldsGrid.Focus();
		}

		void DeleteTemplateButtonClick(object sender, EventArgs e) {
			// DialogResult is set before Close so the caller sees OK together with the flag.
			DeleteTemplate = true;
			DialogResult = DialogResult.OK;
			Close();
		}

		void AcceptButtonClick(object sender, EventArgs e) {
			Apply();
		}

		private void Apply() {
			// Ending the edit first commits a value still being typed, both into the saved lists
			// and into what Template reads.
			_fieldCondGrid.EndEdit();
			// These snapshots are what Init restores after a later cancel.
			_lastFields = _fields.ToArray().ToList();
			_lastSelectedFields = _selectedFields.ToArray().ToList();
			DialogResult = DialogResult.OK;
			Close();
		}

		void FieldsGridDoubleClick(object sender, EventArgs e) {
			AddField();
		}

		/// <summary>
		/// Space adds the highlighted field; Ctrl+Enter applies from either grid.
		/// </summary>
		void FieldsGridKeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Space) {
				AddField();
			}
			if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.Control) {
				Apply();
			}
		}

		void FieldCondGridKeyDown(object sender, KeyEventArgs e) {
			// Space in the condition grid removes the selected condition, mirroring Space adding
			// in the field grid.
			if (e.KeyCode == Keys.Space) {
				RemoveField();
			}
			if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.Control) {
				Apply();
			}
		}
	}
}

/*
 * Lets the user build filter conditions for a dictionary list: the left grid lists the fields that
 * can be filtered, and the right grid holds one condition row per added field with an operation
 * and a value. Setting DictionaryList fills the available fields, so it must come before the
 * Template setter, which looks its rows up by field name. Init then rebinds both grids, swapping
 * in the lists saved by the last Apply if there are any. The value column has no fixed editor:
 * ValueColumnCustomData and the selected-row handler rebuild its view and edit columns from a
 * typed Field cached on each condition row. Apply saves copies of both lists and closes with OK,
 * and the caller reads Template or DeleteTemplate.
 */
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System;
using Prisanix.Core;
using Prisanix.UI.WinForms.GridView;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Localization;





namespace Prisanix.UI.WinForms.Controls.Dialogs {
	public partial class DictionaryFilterForm : Form {
		/// <summary>
		/// Source of the available fields. It is only read when the DictionaryList setter runs.
		/// </summary>
		private DictionaryListControlMetadata _dictionaryList;
		/// <summary>
		/// Available-field rows with the keys Order, Field and Name, bound to the left grid.
		/// </summary>
		private List<KDataRow> _fields = new List<KDataRow>();
		/// <summary>
		/// Condition rows bound to the right grid. They copy Name, Field and Order from an
		/// available row and add Operation, Value and a lazily cached PrisanixField.
		/// </summary>
		private List<KDataRow> _selectedFields = new List<KDataRow>();
		/// <summary>
		/// Copies taken by Apply and restored by Init. Both are null until the first Apply, and
		/// Init then keeps the current lists.
		/// </summary>
		private List<KDataRow> _lastFields;
		private List<KDataRow> _lastSelectedFields;
		
		/// <summary>
		/// The one Operation column shared by all rows. Its drop-down list is rebuilt for the
		/// selected row's field type.
		/// </summary>
		private readonly ComboBoxColumn _operationColumn;
		/// <summary>
		/// The one Value column shared by all rows. Its ViewColumn and EditColumn are replaced to
		/// match whichever row is being read or selected.
		/// </summary>
		private readonly AggregateColumn _valueColumn;
		/// <summary>
		/// Lets the caller tell a delete request from an apply, since both close the dialog with
		/// DialogResult.OK.
		/// </summary>
		public bool DeleteTemplate { get; private set; }
		
		public DictionaryFilterForm() {
			InitializeComponent();
			
			_fieldsGrid.Columns.Add(new TextColumn {
				HeaderText = LocalHelper.GetLocalString("#Dialogs/JournalFilter/Fields"),
				FieldName = "Name"
			});
			_fieldsGrid.DataSource = _fields;
			
			_fieldCondGrid.Columns.Add(new TextColumn {
				HeaderText = LocalHelper.GetLocalString("#Dialogs/JournalFilter/Field"),
				FieldName = "Name",
				ReadOnly = true
			});
			
			// Stored values are WhereOperation members. FilterFormFormatting turns them into
			// localized text for display.
			_operationColumn = new ComboBoxColumn {
				HeaderText = LocalHelper.GetLocalString("#Dialogs/JournalFilter/Operation"),
				Width = 120,
				FieldName = "Operation"
			};
			_fieldCondGrid.Columns.Add(_operationColumn);
			_operationColumn.Formatting += FilterFormFormatting;
			
			// This column reads and writes values through the custom data handlers below rather
			// than straight from the row.
			_valueColumn = new AggregateColumn {
				HeaderText = LocalHelper.GetLocalString("#Value"),
				FieldName = "Value"
			};
			_fieldCondGrid.Columns.Add(_valueColumn);
			_valueColumn.GetCustomData += ValueColumnCustomData;
			_valueColumn.SetCustomData += ValueColumnSetCustomData;

			// The operation choices and the value editor depend on the selected row, so they are
			// rebuilt each time the selection changes.
			_fieldCondGrid.SelectedRowChanged += FieldCondGridSelectedRowChanged;
			_fieldCondGrid.DataSource = _selectedFields;
			
			// Each command pairs a predicate with an action and a button. AddFieldUpdate and
			// RemFieldUpdate report whether the matching action can run.
			_commandManager.Commands.Add(new Command(AddFieldUpdate, AddField, _addFieldButton));
			_commandManager.Commands.Add(new Command(RemFieldUpdate, RemoveField, _remFieldButton));
			
			LocalHelper.LocalizeForm(this);
		}
		
		public DictionaryListControlMetadata DictionaryList {
			get { return _dictionaryList; }
			set {
				_dictionaryList = value;
				if (KApp.Context != null) {
					// Only fields marked for the filter dialog are offered, and nothing is added
					// while there is no application context.
					foreach (DictionaryListField @field in _dictionaryList.Fields.Where(f => f.CanFilterDialog)) {
						string f_Name = GetFieldName(@field);
						if (f_Name != null) {
							// Order is the 1-based position in the list. For example, the third
							// field that passes both filters gets Order 3, because Count is 3
							// after it is added.
							_fields.Add(new KDataRow(2));
							_fields.Last()["Order"] = _fields.Count;
							_fields.Last()["Field"] = @field;
							_fields.Last()["Name"] = f_Name;
						}
					}

					_fieldsGrid.RefreshStates();
				}
			}
		}
		public string TemplateName { get { return _templateTextBox.Text; } set { _templateTextBox.Text = value; } }
		
		/// <summary>
		/// Builds a new template on every read. Each condition row becomes one filter field, keyed
		/// by the DictionaryListField name.
		/// </summary>
		public DictionaryFilterTemplate Template {
			get {
				DictionaryFilterTemplate template = new DictionaryFilterTemplate() {
					Name = TemplateName
				};
				foreach (KDataRow item in _selectedFields) {
					template.ChildObjects.Add(new DictionaryListFilterField() {
						FieldName = ((DictionaryListField)item["Field"]).Name,
						Operation = (WhereOperation)item["Operation"],
						Value = item["Value"]
					});
				}
				return template;
			}
			// A null template changes nothing. Conditions are added to the existing ones, not put
			// in their place.
			set {
				if (value != null) {
					TemplateName = value.Name;
					foreach (DictionaryListFilterField fieldFilter in value.Fields) {
						// A saved condition whose field is no longer available, or has no display
						// name, is dropped without notice.
						KDataRow fieldRow = _fields.FirstOrDefault(r => ((DictionaryListField)r["Field"]).Name == fieldFilter.FieldName);
						if (fieldRow != null) {
							
							// PrisanixField is not set here. ValueColumnCustomData creates it the
							// first time the row's value is read.
							KDataRow newRow = new KDataRow(4);
							newRow["Name"] = fieldRow["Name"];
							newRow["Field"] = fieldRow["Field"];
							newRow["Order"] = fieldRow["Order"];
							
							
							newRow["Operation"] = fieldFilter.Operation;
							newRow["Value"] = fieldFilter.Value;
							
							_selectedFields.Add(newRow);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Status fields get null and are never offered. Any other field uses its localized label,
		/// or its raw name when the label gives null.
		/// </summary>
		private string GetFieldName(DictionaryListField field) {
			if (field is StatusDictionaryListField) {
				return null;
			}
			return field.Label.LocalizeText() ?? field.Name;
		}
		
		/// <summary>
		/// Meant to run before the dialog is shown. When a previous Apply saved lists, it binds new
		/// copies of them, so edits that are later cancelled don't reach the saved lists.
		/// </summary>
		public void Init() {
			_fieldsGrid.SelectedRow = 0;
			if (_lastFields != null) {
				_fields = _lastFields.ToArray().ToList();
			}
			if (_lastSelectedFields != null) {
				_selectedFields = _lastSelectedFields.ToArray().ToList();
			}
			_fieldsGrid.DataSource = _fields;
			_fieldsGrid.RefreshStates();
			_fieldCondGrid.DataSource = _selectedFields;
			_fieldCondGrid.RefreshStates();
		}

		/// <summary>
		/// Enables the add command whenever any field is available. Fields are never taken out of
		/// _fields, so the same field can be added more than once.
		/// </summary>
		private bool AddFieldUpdate() {
			return _fields.Count > 0;
		}
		
		private void AddField() {
			if (AddFieldUpdate()) {
				// Ends any edit in progress in the conditions grid before a row is added to it.
				_fieldCondGrid.SelectedColumn = 3;
				_fieldCondGrid.EndEdit();
				KDataRow selectedRow = _fields[_fieldsGrid.SelectedRow];
				DictionaryListField field = (DictionaryListField)selectedRow["Field"];
				KDataRow newRow = new KDataRow(4);
				newRow["Name"] = selectedRow["Name"];
				newRow["Field"] = selectedRow["Field"];
				newRow["Order"] = selectedRow["Order"];
				
				// Text fields default to a substring match, and every other type defaults to
				// equality.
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
				
				// This caches PrisanixField on the new row and picks the value view before editing
				// starts. Its guard checks the grid's current selection, which moves to the new
				// row only on the next line.
				ValueColumnCustomData(newRow);
				
				_fieldCondGrid.SelectedRow = _selectedFields.Count - 1;
				// Opens the editor on the last column, which is the value column, of the new row.
				_fieldCondGrid.StartEdit(_fieldCondGrid.SelectedRow, _fieldCondGrid.Columns.Count - 1);
			}
		}
		
		private bool RemFieldUpdate() {
			return _selectedFields.Count > 0;
		}
		
		/// <summary>
		/// Removes only the selected condition. The field itself stays in the left grid.
		/// </summary>
		private void RemoveField() {
			if (_selectedFields.Count > 0 && _selectedFields.Count > _fieldCondGrid.SelectedRow) {
				_fieldCondGrid.EndEdit();
				KDataRow selectedRow = _selectedFields[_fieldCondGrid.SelectedRow];
				_selectedFields.Remove(selectedRow);

				_fieldCondGrid.RefreshStates();
			}
		}

		/// <summary>
		/// Called by the value column to read a cell, and by AddField. It sets the shared view
		/// column for the row's field type and returns the stored value.
		/// </summary>
		private object ValueColumnCustomData(object item) {
			// With no valid selected row in the conditions grid, nothing is built and an empty
			// string is returned.
			if (0 <= _fieldCondGrid.SelectedRow && _fieldCondGrid.SelectedRow < _selectedFields.Count) {
				KDataRow row = item as KDataRow;
				if (row != null) {
					DictionaryListField field = row["Field"] as DictionaryListField;
					if (field == null) {
						return null;
					}
					// The typed Field is built once per row and cached. Types with no case here
					// leave it null, so they are tried again on each read.
					Field prisanixField = row["PrisanixField"] as Field;
					if (prisanixField == null) {
						switch (field.Type) {
							case FieldTypeId.Guid:
								prisanixField = new GuidField(row["Name"].ToString(), row["Name"].ToString(), false);
								break;
							case FieldTypeId.Int32:
								prisanixField = new IntField(row["Name"].ToString(), row["Name"].ToString());
								break;
							case FieldTypeId.Decimal:
								prisanixField = new DecimalField(row["Name"].ToString(), row["Name"].ToString(), 0, field.Scale);
								break;
							case FieldTypeId.DateTime:
								prisanixField = new DateTimeField(row["Name"].ToString(), row["Name"].ToString());
								break;
							case FieldTypeId.Boolean:
								prisanixField = new BooleanField(row["Name"].ToString(), row["Name"].ToString());
								break;
							case FieldTypeId.String:
							case FieldTypeId.Text:
								prisanixField = new StringField(row["Name"].ToString(), row["Name"].ToString(), 1024);
								break;
							case FieldTypeId.Domain:
								prisanixField = new DomainField(row["Name"].ToString(), row["Name"].ToString(), field.ObjectName, KApp.Context.Name);
								break;
							case FieldTypeId.LinkToDictionary:
								prisanixField = new DictionaryField(row["Name"].ToString(), row["Name"].ToString(), field.ObjectName, KApp.Context.Name);
								break;
						}
						row["PrisanixField"] = prisanixField;
					}
					// A null Field clears the view column. A Field type with no case below keeps
					// whatever view column was set before.
					if (prisanixField != null) {
						switch (prisanixField.TypeId) {
							case FieldTypeId.Int32:
								_valueColumn.ViewColumn = new DecimalColumn {
									FieldName = "Value",
									DecimalScale = 0,
									Host = _fieldCondGrid
								};
								break;
							case FieldTypeId.Decimal:
								_valueColumn.ViewColumn = new DecimalColumn {
									FieldName = "Value",
									DecimalScale = ((DecimalField)prisanixField).Scale,
									Host = _fieldCondGrid
								};
								break;
							case FieldTypeId.DateTime:
								_valueColumn.ViewColumn = new DateTimeColumn {
									FieldName = "Value",
									Host = _fieldCondGrid
								};
								break;
							case FieldTypeId.Boolean:
								_valueColumn.ViewColumn = new CheckBoxColumn {
									FieldName = "Value",
									Host = _fieldCondGrid
								};
								break;
							case FieldTypeId.Guid:
							case FieldTypeId.String:
							case FieldTypeId.Text:
								_valueColumn.ViewColumn = new TextColumn {
									FieldName = "Value",
									MaxLength = ((StringField)prisanixField).MaxLength,
									Host = _fieldCondGrid
								};
								break;
							case FieldTypeId.Domain:
								_valueColumn.ViewColumn = new ComboBoxColumn {
									FieldName = "Value",
									DomainName = ((DomainField)prisanixField).DomainName,
									Host = _fieldCondGrid
								};
								break;
							case FieldTypeId.LinkToDictionary:
								_valueColumn.ViewColumn = new LinkToDictionaryColumn {
									FieldName = "Value",
									DictionaryName = ((DictionaryField)prisanixField).DictionaryName,
									Host = _fieldCondGrid
								};
								break;
							default:
								break;
						}
					} else {
						_valueColumn.ViewColumn = null;
					}
					// DBNull from the row is returned as null.
					return row["Value"] == DBNull.Value ? null : row["Value"];
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Maps an operation to its localized label. Any operation not listed gives an empty
		/// string.
		/// </summary>
		internal static string GetDisplayOeration(WhereOperation operation) {
			switch (operation) {
				case WhereOperation.Equal:
					return LocalHelper.GetLocalString("#Operations/Equal");
				case WhereOperation.EqualIgnoreCase:
					return LocalHelper.GetLocalString("#Operations/EqualIgnoreCase");
				case WhereOperation.NotEqual:
					return LocalHelper.GetLocalString("#Operations/NotEqual");
				case WhereOperation.Contain:
					return LocalHelper.GetLocalString("#Operations/Contain");
				case WhereOperation.Great:
					return LocalHelper.GetLocalString("#Operations/Great");
				case WhereOperation.GreatOrEqual:
					return LocalHelper.GetLocalString("#Operations/GreatOrEqual");
				case WhereOperation.Less:
					return LocalHelper.GetLocalString("#Operations/Less");
				case WhereOperation.LessOrEqual:
					return LocalHelper.GetLocalString("#Operations/LessOrEqual");
				case WhereOperation.IsNull:
					return LocalHelper.GetLocalString("#Operations/IsNull");
				case WhereOperation.IsNotNull:
					return LocalHelper.GetLocalString("#Operations/IsNotNull");
				case WhereOperation.InGroup:
					return LocalHelper.GetLocalString("#Operations/InGroup");
				case WhereOperation.NotInGroup:
					return LocalHelper.GetLocalString("#Operations/NotInGroup");
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Drop-down item for the Operation column. The value is kept as an int and used as the
		/// ValueMember.
		/// </summary>
		internal class OperationItem {
			public int Operation { get; set; }
			public string DisplayOperation { get; set; }
		}

		internal static void AddOperation(List<OperationItem> operations, WhereOperation operation) {
			operations.Add(new OperationItem {
				Operation = (int)operation,
				DisplayOperation = GetDisplayOeration(operation)
			});
		}

		/// <summary>
		/// Rebuilds the operation choices for the selected row. For example, a String field gets
		/// five: Contain, Equal, NotEqual, IsNull and IsNotNull.
		/// </summary>
		void FieldCondGridSelectedRowChanged(object sender, EventArgs e) {
			List<OperationItem> operations = new List<OperationItem>();
			if (0 <= _fieldCondGrid.SelectedRow && _fieldCondGrid.SelectedRow < _selectedFields.Count) {
				DictionaryListField field = _selectedFields[_fieldCondGrid.SelectedRow]["Field"] as DictionaryListField;
				// A row with no field returns early, so the previous operation list and edit
				// column stay as they were.
				if (field == null) {
					return;
				}
				switch (field.Type) {
					case FieldTypeId.Int32:
					case FieldTypeId.Decimal:
					case FieldTypeId.DateTime:
						AddOperation(operations, WhereOperation.Equal);
						AddOperation(operations, WhereOperation.NotEqual);
						AddOperation(operations, WhereOperation.Great);
						AddOperation(operations, WhereOperation.GreatOrEqual);
						AddOperation(operations, WhereOperation.Less);
						AddOperation(operations, WhereOperation.LessOrEqual);
						AddOperation(operations, WhereOperation.IsNull);
						AddOperation(operations, WhereOperation.IsNotNull);
						break;
					case FieldTypeId.Boolean:
						AddOperation(operations, WhereOperation.Equal);
						AddOperation(operations, WhereOperation.NotEqual);
						break;
					case FieldTypeId.String:
					case FieldTypeId.Text:
						
						AddOperation(operations, WhereOperation.Contain);
						
						
						AddOperation(operations, WhereOperation.Equal);
						AddOperation(operations, WhereOperation.NotEqual);
						AddOperation(operations, WhereOperation.IsNull);
						AddOperation(operations, WhereOperation.IsNotNull);
						break;
					case FieldTypeId.Domain:
					case FieldTypeId.LinkToDocument:
					case FieldTypeId.LinkToAnyDocument:
						AddOperation(operations, WhereOperation.Equal);
						AddOperation(operations, WhereOperation.NotEqual);
						AddOperation(operations, WhereOperation.IsNull);
						AddOperation(operations, WhereOperation.IsNotNull);
						break;
					case FieldTypeId.LinkToDictionary:
						AddOperation(operations, WhereOperation.Equal);
						AddOperation(operations, WhereOperation.NotEqual);
						AddOperation(operations, WhereOperation.InGroup);
						AddOperation(operations, WhereOperation.NotInGroup);
						AddOperation(operations, WhereOperation.IsNull);
						AddOperation(operations, WhereOperation.IsNotNull);
						break;
					default:
						break;
				}

				// The edit column depends on the PrisanixField cached by ValueColumnCustomData. A
				// row that hasn't been read yet has none, so the edit column is cleared.
				Field prisanixField = _selectedFields[_fieldCondGrid.SelectedRow]["PrisanixField"] as Field;
				if (prisanixField != null) {
					switch (prisanixField.TypeId) {
						case FieldTypeId.Int32:
							_valueColumn.EditColumn = new DecimalColumn {
								DecimalScale = 0
							};
							break;
						case FieldTypeId.Decimal:
							_valueColumn.EditColumn = new DecimalColumn {
								DecimalScale = ((DecimalField)prisanixField).Scale
							};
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
							_valueColumn.EditColumn = new TextColumn {
								MaxLength = ((StringField)prisanixField).MaxLength
							};
							break;
						case FieldTypeId.Domain:
							_valueColumn.EditColumn = new ComboBoxColumn {
								DomainName = ((DomainField)prisanixField).DomainName
							};
							break;
						case FieldTypeId.LinkToDictionary:
							_valueColumn.EditColumn = new LinkToDictionaryColumn {
								DictionaryName = ((DictionaryField)prisanixField).DictionaryName
							};
							break;
						default:
							break;
					}
				} else {
					_valueColumn.EditColumn = null;
				}
			}
			
			// With no valid selection, this binds an empty list, so no operation can be chosen.
			_operationColumn.DataSource = operations;
			_operationColumn.ValueMember = "Operation";
			_operationColumn.DisplayMember = "DisplayOperation";
		}
		
		/// <summary>
		/// A null operation is shown as empty text.
		/// </summary>
		private string FilterFormFormatting(object data) {
			return data != null ? GetDisplayOeration((WhereOperation)data) : string.Empty;
		}
		
		/// <summary>
		/// Stores the edited value only while the grid has a valid selected row. The focus move is
		/// started only in that case as well.
		/// </summary>
		private void ValueColumnSetCustomData(BaseColumn sender,object item, object data) {
			if (0 <= _fieldCondGrid.SelectedRow && _fieldCondGrid.SelectedRow < _selectedFields.Count) {
				KDataRow row = item as KDataRow;
				if (row != null) {
					row["Value"] = data;
				}
				// Posts the focus change from a pool thread. BeginInvoke then queues SwitchFocus
				// on the UI thread, where it runs after the current edit handling has finished.
				System.Threading.Tasks.Task.Run(new Action(StartSwitchFocus));
			}
		}

		private void StartSwitchFocus() {
			BeginInvoke(new Action(SwitchFocus));
		}

		/// <summary>
		/// Focuses the form first and pumps pending messages, then moves focus to the Apply button.
		/// </summary>
		private void SwitchFocus() {
			Focus();
			System.Windows.Forms.Application.DoEvents();
			_acceptButton.Focus();
		}

		protected override void OnActivated(EventArgs e) {
			base.OnActivated(e);
			_fieldsGrid.Focus();
		}
		
		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			_fieldsGrid.Focus();
		}
		
		/// <summary>
		/// Sets DeleteTemplate and closes with OK. The caller reads the flag to tell this case from
		/// an apply.
		/// </summary>
		void DeleteTemplateButtonClick(object sender, EventArgs e) {
			DeleteTemplate = true;
			DialogResult = DialogResult.OK;
			Close();
		}
		
		void AcceptButtonClick(object sender, EventArgs e) {
			Apply();
		}

		/// <summary>
		/// Saves copies of both lists for the next Init, then closes with OK. The copies hold the
		/// same row objects, so removing rows later doesn't change them, but editing values inside
		/// a row does.
		/// </summary>
		private void Apply() {
			_lastFields = _fields.ToArray().ToList();
			_lastSelectedFields = _selectedFields.ToArray().ToList();
			DialogResult = DialogResult.OK;
			Close();
		}
		
		void FieldsGridDoubleClick(object sender, EventArgs e) {
			AddField();
		}
		
		/// <summary>
		/// Space adds the selected field, and Ctrl+Enter applies the filter.
		/// </summary>
		void FieldsGridKeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Space) {
				AddField();
			}
			if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.Control) {
				Apply();
			}
		}
		
		/// <summary>
		/// Space removes the selected condition, and Ctrl+Enter applies the filter.
		/// </summary>
		void FieldCondGridKeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Space) {
				RemoveField();
			}
			if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.Control) {
				Apply();
			}
		}
	}
}

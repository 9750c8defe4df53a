/*
 * Shows one table of a document object in an editable grid, with a toolbar for adding, deleting,
 * clearing, reordering and printing rows. ProcessMetadata must run first: it stores the adapter
 * and metadata, builds the columns, tool buttons, add menu and search boxes. OnLoad then binds the
 * grid to the table chosen by TableIndex and subscribes the selection, key and edit handlers. Each
 * change to the rows runs named action hooks through the adapter and then RecalcAmount, which
 * writes the column total into the form context. The table's SelectedIndex follows the grid
 * selection through DataRow, and the row-changing commands act on that index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Grid;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.ExcelImport;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.GridView;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	public class DocTablePart : UserControl
	{
		private DocumentForm _docForm;
		/// <summary>
		/// Looked up by walking to the base form and cached once found; while the lookup gives null
		/// it is retried on the next access, so it stays null until the control sits inside a
		/// DocumentForm.
		/// </summary>
		private DocumentForm DocForm => _docForm ?? (_docForm = ControlsHelper.FindBaseForm(this) as DocumentForm);

		private IGridView Grid
		{
			get { return _gridView; }
		}

		/// <summary>
		/// When there is no application context, the constructor registers no commands and OnLoad
		/// attaches no selection, key or edit handlers.
		/// </summary>
		private KAppContext AppContext => KApp.Context;

		private DocTablePartMetadata _controlMetadata;
		private DocTablePartAdapter _adapter;

		public DocTablePart()
		{
			InitializeComponent();

			if (AppContext != null)
			{
				// Each Command pairs an availability check with its action and the toolbar item it
				// belongs to.
				_commandManager.Commands.Add(new Command(AddUpdate, Add, _addSplitButton));
				_commandManager.Commands.Add(new Command(DeleteUpdate, Delete, _delButton));
				_commandManager.Commands.Add(new Command(ClearUpdate, Clear, _clearButton));
				_commandManager.Commands.Add(new Command(PrintUpdate, Print, _printListButton));
				_commandManager.Commands.Add(new Command(MoveUpUpdate, MoveUp, _upButton));
				_commandManager.Commands.Add(new Command(MoveDownUpdate, MoveDown, _downButton));
			}

			_gridView.AllowDrop = true;
			_gridView.DragEnter += GridViewOnDragEnter;
			_gridView.DragDrop += GridViewOnDragDrop;

			Grid.AllowMultiSelect = true;

			// Removed again in Dispose; the handler re-evaluates the add menu items each time the
			// message queue goes idle.
			Application.Idle += ApplicationOnIdle;
		}

		/// <summary>
		/// Only menu items tagged with a sequence that defines an Enabled parameter are touched;
		/// the adapter evaluates that value or expression, and the result is converted to bool.
		/// Search boxes are toolbar hosts, not drop-down items, so they are not affected.
		/// </summary>
		private void ApplicationOnIdle(object o, EventArgs eventArgs)
		{
			foreach (ToolStripMenuItem menuItem in _addSplitButton.DropDownItems)
			{
				var seq = menuItem.Tag as AddSequenceMetadata;

				if (seq != null)
				{
					if (seq.HaveParam(s => s.Enabled))
					{
						menuItem.Enabled = _adapter.GetValueOrRunExpression(seq.Enabled).ToBoolean();
					}
				}
			}
		}

		/// <summary>
		/// Uses the first sequence marked FromExcel and imports each dropped file on its own; a
		/// file that throws is logged and the remaining files are still processed.
		/// </summary>
		private void GridViewOnDragDrop(object sender, DragEventArgs dragEventArgs)
		{
			var seq = _adapter.Metadata.Sequences.FirstOrDefault(s => s.FromExcel);

			if (seq == null)
			{
				return;
			}

			var files = (string[])dragEventArgs.Data.GetData(DataFormats.FileDrop);

			foreach (var file in files)
			{
				try
				{
					ProcessSequence(seq, file);

				}
				catch(Exception e)
				{
					AppContext.Log.WriteError(e);
				}
			}


		}

		/// <summary>
		/// Copy is offered only when a FromExcel sequence exists and the data holds files;
		/// otherwise the effect stays unset and the drop is refused.
		/// </summary>
		private void GridViewOnDragEnter(object sender, DragEventArgs dragEventArgs)
		{

			if (!_adapter.Metadata.Sequences.Any(s => s.FromExcel))
			{
				return;
			}

			if (dragEventArgs.Data.GetDataPresent(DataFormats.FileDrop))
			{
				dragEventArgs.Effect = DragDropEffects.Copy;
			}
		}


		/// <summary>
		/// Both end-of-edit hooks run before the total is recomputed, so values they change are
		/// included in the sum.
		/// </summary>
		private void GridViewOnEndEdit(object sender, EventArgs eventArgs)
		{
			_adapter.TryToDoActions("EndEdit", false);
			_adapter.TryToDoActions("TableEndEdit", false);

			RecalcAmount();
		}

		/// <summary>
		/// Sums ColumnForAmount over every row of the table, unboxing each cell as decimal, so that
		/// column must hold decimal values. Rows holding 10.5 and 4.5 give 15; an empty table gives
		/// 0. The total is stored in the form context under both the field name and the database
		/// field name of the document's amount field; nothing is written when that field is not
		/// found.
		/// </summary>
		public void RecalcAmount()
		{
			if (!string.IsNullOrEmpty(_controlMetadata.ColumnForAmount))
			{
				var amount = Document.Tables[_controlMetadata.TableIndex].CreateIterator().AsEnumerable().Select(t => t[_controlMetadata.ColumnForAmount]).Sum(p => (decimal)p);

				var field = Document.MetaData.CommonMetaData.Fields.FirstOrDefault(f => f.LikeIs(Document.MetaData.CommonMetaData.AmountField));
				
				if (field != null)
				{
					DocForm.Context[field.FieldName] = amount;
					DocForm.Context[field.DbFieldName] = amount;
				}

			}
		}

		private DocumentObject Document => DocForm?.Object;
		/// <summary>
		/// Fast-add search boxes in creation order; F3 focuses the first one.
		/// </summary>
		private List<DictionarySingleSelector> _searchSelectors = new List<DictionarySingleSelector>();


		/// <summary>
		/// Adding is possible only with a loaded document and at least one add sequence in the
		/// metadata.
		/// </summary>
		private bool AddUpdate()
		{
			if (Document != null)
			{
				var list = _controlMetadata?.Sequences;

				if (list != null)
				{
					return list.Any();
				}
			}

			return false;
		}

		private void Add()
		{
		}

		private bool DeleteUpdate()
		{
			return Document != null && _controlMetadata != null && Document.Tables[_controlMetadata.TableIndex].Count > 0;
		}

		/// <summary>
		/// BeforeRowDelete can stop the deletion. The question is asked only when grid rows are
		/// selected; otherwise the table's current row is removed without asking.
		/// </summary>
		private void Delete()
		{
			if (DeleteUpdate() && _adapter.TryToDoActions("BeforeRowDelete", false))
			{

				Grid.CancelEdit();

				if (Grid.SelectedRows.Any())
				{
					if (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Document/Table/DeleteSelectedRowsQuestion"), LocalHelper.GetLocalString("#Delete"), UiDialogButtons.YesNo) == Prisanix.UI.Abstractions.UiDialogResult.No)
					{
						return;
					}
				}

				// Selected grid rows are mapped to table positions and sorted descending so each
				// removal leaves the remaining positions valid. With positions 2 and 5, removing 5
				// then 2 is correct; in ascending order the second removal would hit the old row
				// 6.
				var list = Grid.SelectedRows.Any() ? Grid.SelectedRows.Select(DataRow).OrderByDescending(i => i).ToArray() : new[] { Document.Tables[_controlMetadata.TableIndex].SelectedIndex };

				foreach (var index in list)
				{

					// Out-of-range positions, such as -1 with no current row, are skipped, but the
					// after-delete hooks still run once per listed position.
					if (index >= 0 && index < Document.Tables[_controlMetadata.TableIndex].Count)
					{
						Document.Tables[_controlMetadata.TableIndex].Remove(index);
					}

					_adapter.TryToDoActions("AfterRowDelete", false);
					_adapter.TryToDoActions("TableDelete", false);
				}
				Grid.ClearSelectedRows();
				Grid.RestoreSort();
				Grid.RefreshStates();
				RecalcAmount();
			}
		}

		private bool MoveUpUpdate()
		{
			// Requires a current row that has a row above it, that is SelectedIndex of at least 1.
			return Document != null && _controlMetadata != null && Document.Tables[_controlMetadata.TableIndex].Count > 0 && Document.Tables[_controlMetadata.TableIndex].SelectedIndex > 0;
		}

		/// <summary>
		/// Rows are swapped by copying field values instead of moving row objects; the row number
		/// and owner fields are left out so they stay with their positions.
		/// </summary>
		private void MoveUp()
		{
			if (MoveUpUpdate())
			{
				//--------------Обмен между строками---------------

				Grid.CancelEdit();

				var tableMetadata = Document.Tables[_controlMetadata.TableIndex].MetaData;

				var table = Document.Tables[_controlMetadata.TableIndex];

				var fields = tableMetadata.Fields.Where(f => f.DbFieldName != tableMetadata.DocTableNumberField && f.FieldName != tableMetadata.DocTableOwnerField).ToList();

				// Both rows are cloned before any write, because writing through the table indexer
				// changes the raw data the second loop would otherwise read.
				var rowCurrent = (KDataRow)table.GetRawData(table.SelectedIndex).Clone();

				var rowPrev = (KDataRow)table.GetRawData(table.SelectedIndex - 1).Clone();

				foreach(var field in fields)
				{
					// The table indexer addresses the current row, so this loop fills it with the
					// values of the row above.
					table[field.FieldName].SetValue(rowPrev[field.DbFieldName]);
				}

				// Moving the selection lets the next loop write to the row above; with row 3
				// selected, row 3 takes row 2's values, the selection moves to 2, and row 2 takes
				// row 3's old values.
				Grid.SetRawSelectedRow(table.SelectedIndex - 1);
				
				foreach (var field in fields)
				{
					table[field.FieldName].SetValue(rowCurrent[field.DbFieldName]);
				}

				Grid.ClearSelectedRows();
				Grid.RefreshStates();

			}
		}

		private bool MoveDownUpdate()
		{
			// The current row must lie between 0 and Count - 2 so that a row below exists.
			return Document != null && _controlMetadata != null && Document.Tables[_controlMetadata.TableIndex].Count > 0 && Document.Tables[_controlMetadata.TableIndex].SelectedIndex >= 0 && Document.Tables[_controlMetadata.TableIndex].SelectedIndex < Document.Tables[_controlMetadata.TableIndex].Count - 1;
		}

		/// <summary>
		/// Same value swap as MoveUp, with the row below: the current row takes the next row's
		/// values, the selection moves down, and the moved values land there.
		/// </summary>
		private void MoveDown()
		{
			if (MoveDownUpdate())
			{
				//--------------Обмен между строками---------------

				Grid.CancelEdit();

				var tableMetadata = Document.Tables[_controlMetadata.TableIndex].MetaData;

				var table = Document.Tables[_controlMetadata.TableIndex];

				var fields = tableMetadata.Fields.Where(f => f.DbFieldName != tableMetadata.DocTableNumberField && f.FieldName != tableMetadata.DocTableOwnerField).ToList();

				var rowCurrent = (KDataRow)table.GetRawData(table.SelectedIndex).Clone();

				var rowNext = (KDataRow)table.GetRawData(table.SelectedIndex + 1).Clone();

				foreach (var field in fields)
				{
					table[field.FieldName].SetValue(rowNext[field.DbFieldName]);
				}

				Grid.SetRawSelectedRow(table.SelectedIndex + 1);

				foreach (var field in fields)
				{
					table[field.FieldName].SetValue(rowCurrent[field.DbFieldName]);
				}

				Grid.ClearSelectedRows();
				Grid.RefreshStates();
			}
		}

		private bool ClearUpdate()
		{
			return Document != null && _controlMetadata != null && Document.Tables[_controlMetadata.TableIndex].Count > 0;
		}

		private void Clear()
		{
			// BeforeClear can stop the operation, and the user must confirm before anything is
			// removed.
			if (ClearUpdate() && _adapter.TryToDoActions("BeforeClear", false))
			{
				if (UiServices.Current.Dialogs.Confirm(LocalHelper.GetLocalString("#Document/Table/ClearQuestion"), LocalHelper.GetLocalString("#Clear")))
				{
					Grid.CancelEdit();
					Document.Tables[_controlMetadata.TableIndex].Clear();
					Grid.RestoreSort();
					Grid.RefreshStates();
					// Clearing runs the same TableDelete hook as deleting single rows, after
					// AfterClear.
					_adapter.TryToDoActions("AfterClear", false);
					_adapter.TryToDoActions("TableDelete", false);
					Grid.ClearSelectedRows();
					RecalcAmount();
				}
			}
		}

		private bool PrintUpdate()
		{
			return Document != null && _controlMetadata != null && Document.Tables[_controlMetadata.TableIndex].Count > 0;
		}

		private void Print()
		{
			// Exports the grid's current view under the document's object name, renders it and
			// shows it as a report owned by the enclosing form.
			ReportHelper.ShowReport(GridViewExporter.Render(Grid.Export(Document.MetaData.ObjectName, null)), this.FindForm());
		}

		/// <summary>
		/// Climbs the adapter's parent chain, starting from its parent, and returns the nearest
		/// form adapter, or null when the chain ends without one.
		/// </summary>
		private FormControlAdapter GetForm(BaseControlAdapter adapter)
		{
			var form = adapter.Parent as FormControlAdapter;

			if (form != null)
			{
				return form;
			}

			if (adapter.Parent != null)
			{
				return GetForm(adapter.Parent);
			}

			return null;
		}

		internal void ProcessMetadata(DocTablePartAdapter adapter)
		{
			// Stores the adapter and its metadata for every later handler; a null adapter or null
			// metadata throws here rather than failing later in OnLoad or a command.
			_adapter = adapter ?? throw new ArgumentNullException();

			_gridView.Tag = adapter;


			_controlMetadata = adapter.Metadata;

			if (_controlMetadata == null)
			{
				throw new PrisanixException("DocTable metadata is null.");
			}

			// Only button and separator tool items are shown; button captions are localized, and
			// the tooltip repeats the caption.
			foreach (var t in _controlMetadata.ToolItems)
			{
				if (t.Is<ToolButtonMetadata>())
				{
					var ctrl = (ToolStripItem)ControlsFactory.CreateControl(t, adapter.FormContext, adapter).GetControl();

					ctrl.Text = LocalHelper.LocalizeText(ctrl.Text);
					ctrl.ToolTipText = ctrl.Text;

					_toolBar.Items.Add(ctrl);
				}
				else if (t.Is<ToolSeparatorMetadata>())
				{
					_toolBar.Items.Add(new ToolStripSeparator());
				}
			}


			// The document name comes from the nearest document form's metadata; the document
			// metadata found by that name supplies column captions and the developer field list,
			// so it must be present.
			var formName = GetForm(adapter)?.Metadata is DocumentFormMetadata form ? form.DocumentName : null;
			var documentMetadata = Prisanix.KApp.Context.Metadata.Documents.FirstOrDefault(d => d.ObjectName == formName);

			Grid.BeforeRowEdit += GridViewBeforeStartEdit;

			// Grid state is kept per table index, for example "Table0" for the first table.
			Grid.ParamForState = string.Format("Table{0}", _controlMetadata.TableIndex);
			Grid.AllowColumnsHide = true;
			Grid.RowBackgroundColorField = _controlMetadata.RowBackgroundColorField;

			// The row number column is added before any metadata column.
			Grid.AddColumn(new DecimalColumn() { IsRowNumber = true, HeaderText = "№", Width = 50, DecimalScale = 0, ReadOnly = true });

			foreach (DocTablePartField columnField in _controlMetadata.Fields)
			{

				var field = documentMetadata.Tables[_controlMetadata.TableIndex].Fields.FirstOrDefault(f => f.LikeIs(columnField.Name));

				// The grid receives a copy of the metadata field, not the field object held by the
				// metadata.
				DocTablePartField col = (DocTablePartField)(columnField.Clone());

				ControlsHelper.AddColumn(Grid, col, field?.LocalName);

				// The column just added is the last one in the grid's column list.
				var gridColumn = (BaseColumn)Grid.Columns[Grid.Columns.Count - 1];

				gridColumn.BeforeStartEdit += ColumnOnBeforeStartEdit;

				// Sorting is allowed only for plain columns: no dotted path, no alternate name and
				// no view field.
				if (!gridColumn.FieldName.Contains('.') && string.IsNullOrEmpty(columnField.AltName) && string.IsNullOrEmpty(columnField.ViewField))
				{
					gridColumn.CanSort = true;
				}

			}

			// A footer appears as soon as any column has footer text or a footer type.
			Grid.ShowFooter = Grid.Columns.Any(c => c.FooterText != null || c.FooterType != GridFooterType.None);

			//--------------Меню добавления строк-------------

			var list = _controlMetadata.Sequences.Where(s => !string.IsNullOrEmpty(s.Name) && !s.IsClipboard).ToList();

			// Named sequences other than clipboard ones are considered; fast sequences become
			// search boxes and the rest become add menu items carrying the sequence in their Tag.
			foreach (var sequence in list)
			{
				string seqName = LocalHelper.LocalizeText(sequence.Name);

				if (sequence.IsFast)
				{
					AddSearchBox(sequence, seqName);
					continue;
				}

				var item = new ToolStripMenuItem(seqName);
				item.Tag = sequence;
				item.Click += AddItemClick;

				_addSplitButton.DropDownItems.Add(item);

				// The item is bold and default when marked IsDefault or when it is the only listed
				// sequence; the count includes fast sequences, so one fast and one plain sequence
				// give no automatic default.
				if (sequence.IsDefault || list.Count == 1)
				{
					_addSplitButton.DefaultItem = item;
					item.Font = new Font(item.Font, FontStyle.Bold);
				}

				if (sequence.FromExcel)
				{
					item.Image = Properties.Resources.document_flat_add_excel;
				}
				else if (sequence.HaveParam(s => s.Image))
				{
					item.Image = ControlsHelper.GetImageOrDefault(sequence.Image);
				}
				
				
			}

			// In development mode for admins, lists the table's non-obsolete field names; clicking
			// one copies the name. The empty-menu check keeps a repeated call from adding the
			// names twice.
			if (Utils.IsDevelop && KApp.Context.Users.CurrentUser.IsAdmin() && _propertiesButton.DropDownItems.Count == 0)
			{
				_propertiesSeparator.Visible = true;
				_propertiesButton.Visible = true;

				foreach (var field in documentMetadata.Tables[_controlMetadata.TableIndex].Fields.Where(f => !f.IsObsolete))
				{
					var item = new ToolStripMenuItem(field.FieldName);
					item.Click += (sender, e) =>
					{
						Clipboard.SetText(((ToolStripMenuItem)sender).Text);
					};

					_propertiesButton.DropDownItems.Add(item);
				}
			}
		}

		private void AddSearchBox(AddSequenceMetadata sequence, string name)
		{

			// The box is a dictionary selector that hides its own buttons and keeps its text on
			// selection; sizes are scaled for the screen DPI, and its state key combines table
			// index and dictionary name.
			DictionarySingleSelector searchSelector = new DictionarySingleSelector(sequence.DictionaryName)
			{
				SelectMode = true,
				ShowSelectButton = false,
				ShowClearButton = false,
				ChangeTextOnSelect = false,
				Width = DpiHelper.TranslateWidth(200),
				DropDownWidth = DpiHelper.TranslateWidth(700),
				AutoSize = false,
				ParamForState = string.Format("Table{0}_search_{1}", _controlMetadata.TableIndex, sequence.DictionaryName),
				MinimumSize = new Size(DpiHelper.TranslateWidth(200), DpiHelper.TranslateHeight(25)),
				ShowHeadersInAutoComplete = true,
				SkipLostFocusSelection = true,
				DictionaryType = sequence.DictionaryType,
				DictionaryStatus = DictionaryStatusFilter.NotDeleted,
				ServiceName = sequence.ServiceName,
				MethodName = sequence.MethodName
			};


			_searchSelectors.Add(searchSelector);

			// Columns come from the sequence's own dictionary list fields when it has any,
			// otherwise from the dictionary's metadata.
			if (sequence.GetChildren<DictionaryListField>().Any())
			{
				searchSelector.SetColumns(sequence.GetChildren<DictionaryListField>().ToArray());
			}
			else
			{
				searchSelector.SetColumnsFromMetadata();
			}
			

			searchSelector.SetPlaceHolder(name);
			// Escape and Tab are consumed and send focus back to the grid.
			searchSelector.CustomProcessCmdKey += delegate(ref Message msg, Keys keyData)
				{
					if (keyData == Keys.Escape || keyData == Keys.Tab)
					{
						_gridView.Focus();
						return true;
					}

					return false;
				};
			// A code of 0 is ignored. Otherwise the code goes into the sequence's parameter when
			// that is a parameter reference, the sequence actions run, and their completion posts
			// the TableInsert hook and the total to the main form's message loop. Focus returns to
			// the box for the next entry; the handler returns false in every case.
			searchSelector.BeforeSelectedCodeChanged += delegate(int dictCode)
				{
					if (dictCode != 0)
					{

						if (BaseControlAdapter.DataIsParameter(sequence.Param))
						{
							DocForm.Context[BaseControlAdapter.NormalizeParamName(sequence.Param)].SetValue(dictCode);
						}


						_adapter.DoActions(sequence.Actions, true, DocForm, delegate() { ControlsHelper.MainForm.BeginInvoke(new Action(delegate() { _adapter.TryToDoActions("TableInsert", false); RecalcAmount(); })); }, null);


						searchSelector.Focus();
					}

					return false;
				};

			ToolStripControlHost cHost = new ToolStripControlHost(searchSelector) { Visible = true, AutoSize = false };

			// Boxes are inserted at position 1, right after the add button, and each one makes the
			// toolbar 2 scaled pixels taller.
			_toolBar.Items.Insert(1, cHost);
			_toolBar.Height += DpiHelper.TranslateHeight(2);
		}

		private void AddItemClick(object sender, EventArgs args)
		{
			var item = sender as ToolStripMenuItem;

			if (item != null)
			{
			
				var seq = item.Tag as AddSequenceMetadata;

				if (seq != null)
				{

					ProcessSequence(seq);
				
				}
			}
		}

		/// <summary>
		/// Excel sequences open the import wizard, with the dropped file when there is one; nothing
		/// happens without a document or when the wizard returns false. Other sequences run their
		/// actions, and the completion callback is posted to the main form so the hook and the
		/// total run after the current handler returns.
		/// </summary>
		private void ProcessSequence(AddSequenceMetadata sequence, string excelFilePath = null)
		{
			if (sequence.FromExcel)
			{
				var table = Document?.Tables[_controlMetadata.TableIndex];

				if (table == null)
				{
					return;
				}

				if (!ExcelImportWizard.Run(DocForm ?? (IWin32Window)ControlsHelper.MainForm, table, _controlMetadata, Document?.ObjectName ?? string.Empty, excelFilePath))
				{
					return;
				}


				_adapter.TryToDoActions("TableInsert", false);
				RecalcAmount();
				Grid.RefreshStates();
			}
			else
			{
				_adapter.DoActions(sequence.Actions, true, DocForm, delegate()
				{
					ControlsHelper.MainForm.BeginInvoke(new Action(delegate()
					{
						_adapter.TryToDoActions("TableInsert", false);
						RecalcAmount();
					}));
				}, null);
			}
		}


		/// <summary>
		/// Returning true consumes the key. Ctrl+Enter processes the document; plain Enter is
		/// swallowed on a read-only grid or read-only column; Insert runs the default sequence and
		/// is consumed even without one; Delete works only outside editing; Ctrl+V and Shift+Insert
		/// paste.
		/// </summary>
		private bool GridViewCustomProcessCmdKey(ref Message msg, Keys keyData)
		{

			KeyEventArgs args = new KeyEventArgs(keyData);

			if (!args.Alt && args.Control && !args.Shift && args.KeyCode == Keys.Return)
			{
				DocForm.TryProcessObject(false);
				return true;
			}

			if (!args.Alt && !args.Control && !args.Shift && args.KeyCode == Keys.Return)
			{
				if (Grid.ReadOnly)
				{
					return true;
				}

				if (Grid.Columns.Count > 0 && Grid.VisibleColumns[Grid.SelectedColumn].ReadOnly)
				{
					return true;
				}

			}

			if (keyData == Keys.Insert)
			{
				var sequence = _controlMetadata.Sequences.FirstOrDefault(s => s.IsDefault);

				if (sequence != null)
				{

					ProcessSequence(sequence);
				
				}

				return true;
			}

			if (keyData == Keys.F3)
			{
				_searchSelectors.FirstOrDefault()?.Focus();

				return true;
			}

			if (keyData == Keys.Delete && DeleteUpdate() && !Grid.IsInEdit())
			{
				Delete();

				return true;
			}

			if (!args.Alt && args.Control && !args.Shift && args.KeyCode == Keys.V)
			{
				ProcessClipBoardData();

				return true;
			}
			if (!args.Alt && !args.Control && args.Shift && args.KeyCode == Keys.Insert)
			{
				ProcessClipBoardData();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Needs a clipboard sequence with a dictionary name; a missing name only writes a warning.
		/// A list of codes is preferred; otherwise a single positive integer is used, so clipboard
		/// text 5 gives the list [5].
		/// </summary>
		private void ProcessClipBoardData()
		{
			var sequence = _controlMetadata.Sequences.FirstOrDefault(s => s.IsClipboard);

			if (sequence == null)
			{
				return;
			}

			if (string.IsNullOrEmpty(sequence.DictionaryName))
			{
				ApplicationBootstrap.WriteToConsole(DocForm, new ConsoleMessage { Type = MessageType.Warning, Message = "DictionaryName not selected." });
				return;
			}

			var codes = ApplicationBootstrap.GetClipBoardDataAsEnumerable();

			if (codes == null)
			{
				var code = ApplicationBootstrap.GetClipBoardDataAsInt();

				if (code > 0)
				{
					codes = new[] { code };
				}
			}

			// Only codes that resolve to an item of the sequence's dictionary count. The
			// parameter receives only those codes, and only when at least one code is valid.
			var list = codes != null ? codes.Where(code => KApp.Context.Repository.GetDictionaryItem(sequence.DictionaryName, code) != null).ToList() : null;

			if (list?.Count > 0)
			{

				// The parameter receives the filtered codes as an array before the sequence runs.
				DocForm.Context[BaseControlAdapter.NormalizeParamName(sequence.Param)].SetValue(list.ToArray());

				ProcessSequence(sequence);
			}
		}

		private bool GridViewBeforeStartEdit(IGridView arg)
		{
			// The result of the BeforeRowEdit hook is returned to the grid.
			return _adapter.TryToDoActions("BeforeRowEdit", false);
		}

		/// <summary>
		/// Runs before each cell edit, so the dictionary selector of a link column always reflects
		/// the current form context: owner code, filter values and display options. FormName is
		/// applied after DictionaryFormName and Status after DictionaryStatus, so those win when
		/// both are given. Always returns true.
		/// </summary>
		private bool ColumnOnBeforeStartEdit(BaseColumn sender)
		{
			LinkToDictionaryColumn linkToDictionaryColumn = sender as LinkToDictionaryColumn;

			if (linkToDictionaryColumn != null)
			{
				if (linkToDictionaryColumn.Selector != null)
				{

					DocTablePartField columnField = _controlMetadata.Fields.FirstOrDefault(f => f.Name == linkToDictionaryColumn.FieldName && f.Type == FieldTypeId.LinkToDictionary);

					if (columnField != null)
					{

						// The owner code stays 0 unless the Owner parameter refers to a context
						// value, which is then unboxed as int.
						int ownerId = 0;

						if (BaseControlAdapter.DataIsParameter(columnField.GetParam<string>("Owner")))
						{
							ownerId = (int)DocForm.Context[BaseControlAdapter.NormalizeParamName(columnField.GetParam<string>("Owner"))];
						}

						List<DictionaryListFilterField> customFilter = new List<DictionaryListFilterField>();

						foreach (DictionaryListFilterField r in columnField.GetChildren<DictionaryListFilterField>())
						{
							// Filters are cloned so resolved context values never overwrite the
							// metadata's own filter values.
							var field = (DictionaryListFilterField)r.Clone();

							if (BaseControlAdapter.DataIsParameter(r.Value))
							{
								field.Value = DocForm.Context[BaseControlAdapter.NormalizeParamName(r.Value.ToString())].GetValue();
							}

							customFilter.Add(field);

						}


						if (columnField.HaveParam("ShowClearButton"))
						{
							linkToDictionaryColumn.Selector.ShowClearButton = columnField.GetParam<bool>("ShowClearButton");
						}
						if (columnField.HaveParam("ShowOpenButton"))
						{
							linkToDictionaryColumn.Selector.ShowOpenButton = columnField.GetParam<bool>("ShowOpenButton");
						}

						if (columnField.HaveParam("ShowSelectButton"))
						{
							linkToDictionaryColumn.Selector.ShowSelectButton = columnField.GetParam<bool>("ShowSelectButton");
						}

						if (columnField.HaveParam("DictionaryFormName"))
						{
							linkToDictionaryColumn.Selector.DictionaryFormName = columnField.GetParam<string>("DictionaryFormName");
						}

						if (columnField.HaveParam("DictionaryFormName"))
						{
							linkToDictionaryColumn.Selector.DictionaryFormName = columnField.GetParam<string>("DictionaryFormName");
						}

						if (columnField.HaveParam("FormName"))
						{
							linkToDictionaryColumn.Selector.DictionaryFormName = columnField.GetParam<string>("FormName");
						}

						if (columnField.HaveParam("DictionaryStatus"))
						{
							linkToDictionaryColumn.Selector.DictionaryStatus = columnField.GetParam<DictionaryStatusFilter>("DictionaryStatus");
						}

						if (columnField.HaveParam("Status"))
						{
							linkToDictionaryColumn.Selector.DictionaryStatus = columnField.GetParam<DictionaryStatusFilter>("Status");
						}

						if (columnField.HaveParam("DictionaryType"))
						{
							linkToDictionaryColumn.Selector.DictionaryType = columnField.GetParam<DictionaryTypeFilter>("DictionaryType");
						}

						linkToDictionaryColumn.Selector.OwnerCode = ownerId;

						linkToDictionaryColumn.Selector.CustomFilter = customFilter;

					}
				}
			}

			var decimalColumn = sender as DecimalColumn;

			if (decimalColumn != null)
			{
				var columnField = _controlMetadata.Fields.FirstOrDefault(f => f.Name == decimalColumn.FieldName && f.Type == FieldTypeId.Decimal);

				if (columnField != null)
				{
					// The decimal scale is taken from the context only when Scale names a
					// parameter; otherwise the column keeps its own scale.
					if (BaseControlAdapter.DataIsParameter(columnField.GetParam<string>("Scale")))
					{
						decimalColumn.DecimalScale = (int)DocForm.Context[BaseControlAdapter.NormalizeParamName(columnField.GetParam<string>("Scale"))];
					}
				}
			}


			return true;
		}

		/// <summary>
		/// Binding needs TableIndex, so ProcessMetadata must have run before the control loads.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			if (Document != null)
			{

				Grid.DataSource = Document.Tables[_controlMetadata.TableIndex];
			}

			if (DocForm != null)
			{
				DocForm.ObjectChanged += DocFormOnObjectChanged;
			}

			if (AppContext != null)
			{
				_lastSelectedRow = Grid.SelectedRow;

				Grid.SelectedRowChanged += GridViewOnSelectedRowChanged;
				// Sorting reuses the row-change handler, because after a sort the same grid row
				// can show a different table row.
				Grid.Sorted += GridViewOnSelectedRowChanged;
				_gridView.CustomProcessCmdKey += GridViewCustomProcessCmdKey;
				Grid.EditEnded += GridViewOnEndEdit;

				Grid.SelectedColumnChanged += delegate (object sender, EventArgs args)
				{
					if (!string.IsNullOrEmpty(_controlMetadata.CurrentColumnName))
					{
						// Publishes the field name of the focused column to the configured context
						// parameter.
						DocForm.Context[BaseControlAdapter.NormalizeParamName(_controlMetadata.CurrentColumnName)] = Grid.VisibleColumns[Grid.SelectedColumn].FieldName;
					}
				};

				Grid.SelectedRowsChanged += delegate (object sender, EventArgs args)
				{
					if (!string.IsNullOrEmpty(_controlMetadata.SelectedRowsParamName))
					{
						// Publishes the table positions of the selected grid rows, not their
						// on-screen indexes.
						DocForm.Context[BaseControlAdapter.NormalizeParamName(_controlMetadata.SelectedRowsParamName)].SetValue(Grid.SelectedRows.Select(DataRow).ToArray());
					}
				};
			}


		}

		/// <summary>
		/// Grid row seen by the previous selection event, used to tell a real row change from a
		/// repeat.
		/// </summary>
		private int _lastSelectedRow;

		/// <summary>The table's row shown at a grid row: a sorted grid shows the table's rows in another order.</summary>
		private int DataRow(int shownRow) => shownRow < 0 || shownRow >= Grid.GetCount() ? shownRow : ((DocumentTableIterator)Grid.Data.GetRow(shownRow)).Position;

		/// <summary>
		/// Keeps the table's current row equal to the grid selection and copies each field with a
		/// CurrentName into the form context. The SelectedRowChanged hook runs only when the grid
		/// row index actually changed and the table has rows, so a sort that keeps the same grid
		/// row updates the values without running the hook.
		/// </summary>
		private void GridViewOnSelectedRowChanged(object sender, EventArgs eventArgs)
		{
			if (Document != null && _controlMetadata != null)
			{
				Document.Tables[_controlMetadata.TableIndex].SelectedIndex = DataRow(Grid.SelectedRow);

				foreach (var field in _controlMetadata.Fields.Where(f => !string.IsNullOrEmpty(f.CurrentName)))
				{
					_adapter.FormContext[BaseControlAdapter.NormalizeParamName(field.CurrentName)] = Document.Tables[_controlMetadata.TableIndex][field.Name];
				}

				if (_lastSelectedRow != Grid.SelectedRow && Document.Tables[_controlMetadata.TableIndex].Count > 0)
				{
					_adapter.TryToDoActions("SelectedRowChanged", true);
				}
			}

			_lastSelectedRow = Grid.SelectedRow;
		}


		/// <summary>
		/// Rebinds the grid to the changed document; the current row is read before the rebind and
		/// reapplied after it, then the total is recomputed.
		/// </summary>
		private void DocFormOnObjectChanged(object sender, EventArgs eventArgs)
		{
			int selIndex = Document.Tables[_controlMetadata.TableIndex].SelectedIndex;

			Grid.DataSource = Document.Tables[_controlMetadata.TableIndex];

			Grid.SetRawSelectedRow(selIndex);

			Grid.RefreshStates();

			RecalcAmount();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();

				// The Idle handler is detached only on this disposing branch.
				Application.Idle -= ApplicationOnIdle;
			}



			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out the toolbar above a grid that fills the rest of the control; the developer
		/// field menu and its separator start hidden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._toolBar = new System.Windows.Forms.ToolStrip();
			this._addSplitButton = new System.Windows.Forms.ToolStripSplitButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this._delButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this._clearButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this._upButton = new System.Windows.Forms.ToolStripButton();
			this._downButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this._printListButton = new System.Windows.Forms.ToolStripButton();
			this._propertiesSeparator = new System.Windows.Forms.ToolStripSeparator();
			this._propertiesButton = new System.Windows.Forms.ToolStripSplitButton();
			this._gridView = new Prisanix.UI.WinForms.GridView.GridView();
			this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
			this._toolBar.SuspendLayout();
			this.SuspendLayout();
			// 
			// _toolBar
			// 
			this._toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addSplitButton,
            this.toolStripSeparator1,
            this._delButton,
            this.toolStripSeparator2,
            this._clearButton,
            this.toolStripSeparator3,
            this._upButton,
            this._downButton,
            this.toolStripSeparator4,
            this._printListButton,
            this._propertiesSeparator,
            this._propertiesButton});
			this._toolBar.Location = new System.Drawing.Point(0, 0);
			this._toolBar.Name = "_toolBar";
			this._toolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._toolBar.Size = new System.Drawing.Size(644, 25);
			this._toolBar.TabIndex = 0;
			// 
			// _addSplitButton
			// 
			this._addSplitButton.DropDownButtonWidth = 18;
			this._addSplitButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.add;
			this._addSplitButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._addSplitButton.Name = "_addSplitButton";
			this._addSplitButton.Size = new System.Drawing.Size(75, 22);
			this._addSplitButton.Text = "#Add";
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// _delButton
			// 
			this._delButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.remove;
			this._delButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._delButton.Name = "_delButton";
			this._delButton.Size = new System.Drawing.Size(67, 22);
			this._delButton.Text = "#Delete";
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// _clearButton
			// 
			this._clearButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.delete;
			this._clearButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._clearButton.Name = "_clearButton";
			this._clearButton.Size = new System.Drawing.Size(61, 22);
			this._clearButton.Text = "#Clear";
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
			// 
			// _upButton
			// 
			this._upButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._upButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.arrow_up;
			this._upButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._upButton.Name = "_upButton";
			this._upButton.Size = new System.Drawing.Size(23, 22);
			this._upButton.Text = "#Up";
			// 
			// _downButton
			// 
			this._downButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._downButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.arrow_down;
			this._downButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._downButton.Name = "_downButton";
			this._downButton.Size = new System.Drawing.Size(23, 22);
			this._downButton.Text = "#Down";
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
			// 
			// _printListButton
			// 
			this._printListButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._printListButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.report_open;
			this._printListButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._printListButton.Name = "_printListButton";
			this._printListButton.Size = new System.Drawing.Size(23, 22);
			this._printListButton.Text = "#PrintList";
			// 
			// _propertiesSeparator
			// 
			this._propertiesSeparator.Name = "_propertiesSeparator";
			this._propertiesSeparator.Size = new System.Drawing.Size(6, 25);
			this._propertiesSeparator.Visible = false;
			// 
			// _propertiesButton
			// 
			this._propertiesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._propertiesButton.DropDownButtonWidth = 18;
			this._propertiesButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.table;
			this._propertiesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._propertiesButton.Name = "_propertiesButton";
			this._propertiesButton.Size = new System.Drawing.Size(39, 22);
			this._propertiesButton.Visible = false;
			// 
			// _gridView
			// 
			this._gridView.AllowAutoColumns = false;
			this._gridView.AllowColumnsHide = false;
			this._gridView.AllowDelete = false;
			this._gridView.AllowMultiSelect = false;
			this._gridView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._gridView.CustomSort = false;
			this._gridView.DataSource = null;
			this._gridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this._gridView.Location = new System.Drawing.Point(0, 25);
			this._gridView.Name = "_gridView";
			this._gridView.ParamForState = null;
			this._gridView.ReadOnly = false;
			this._gridView.SelectedColumn = -1;
			this._gridView.SelectedRow = -1;
			this._gridView.SelectedRowItem = null;
			this._gridView.Selector = null;
			this._gridView.ShowFooter = false;
			this._gridView.ShowHeader = true;
			this._gridView.Size = new System.Drawing.Size(644, 410);
			this._gridView.TabIndex = 1;
			// 
			// DocTablePart
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._gridView);
			this.Controls.Add(this._toolBar);
			this.Name = "DocTablePart";
			this.Size = new System.Drawing.Size(644, 435);
			this._toolBar.ResumeLayout(false);
			this._toolBar.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		private Prisanix.UI.WinForms.GridView.GridView _gridView;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolStrip _toolBar;
		private System.Windows.Forms.ToolStripSplitButton _addSplitButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton _delButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripButton _clearButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripButton _upButton;
		private System.Windows.Forms.ToolStripButton _downButton;
		private Commands.CommandManager _commandManager;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripButton _printListButton;
		private System.Windows.Forms.ToolStripSeparator _propertiesSeparator;
		private System.Windows.Forms.ToolStripSplitButton _propertiesButton;
	}
}

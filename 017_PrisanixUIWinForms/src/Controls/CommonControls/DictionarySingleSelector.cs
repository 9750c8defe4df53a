/*
 * Lets the user pick one dictionary item by code, either by typing into an autocomplete text box
 * or through a selection dialog, with optional buttons to open or clear the item. Typing starts a
 * two-stage asynchronous search: a search service returns the matching codes in order, then a list
 * service fetches the display columns for just those codes, and the rows are re-sorted into search
 * order for the drop-down grid. State is shared through _selectedObject, _lastResult and
 * _requestId. Every selection path ends in OnSelect, which drops any pending search, consults
 * BeforeSelectedCodeChanged and raises SelectedCodeChanged. DictionaryName must be set before the
 * column setup and searches, because both look up the dictionary metadata by it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Params;
using System.ComponentModel;
using Prisanix.Database;
using Prisanix.Core;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.Query;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.GridView;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using FormStartPosition = System.Windows.Forms.FormStartPosition;
using Prisanix.Metadata.Fields;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Builder;
using Keys = System.Windows.Forms.Keys;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	/// <summary>
	/// Serves both as a single-value selector and as a grid selector; IsSelected compares grid rows
	/// against the current code.
	/// </summary>
	public class DictionarySingleSelector : UserControl, ISelector, IGridSelector
	{
		/// <summary>
		/// Runs on the first-stage search context after SearchString, DictionaryName and
		/// HideDeleted are set and before the form context fills it; the second-stage list request
		/// does not go through it.
		/// </summary>
		public Action<MethodContext> AddSearchFilter { get; set; }
		
		/// <summary>
		/// Raised only from SelectElement, after the dictionary name check and before the dialog
		/// opens.
		/// </summary>
		public event EventHandler BeforeSelect;

		/// <summary>
		/// Matches metadata by ObjectName; SetColumns, SetColumnsFromMetadata and the search all
		/// use it to find the current dictionary.
		/// </summary>
		private bool IsCurrentDictionary(DictionaryMetadata m) => (m.ObjectName == (this.DictionaryName));

		/// <summary>
		/// Time the text box last got focus; TextOnClick compares clicks against it.
		/// </summary>
		private DateTime _lastFocused = DateTime.MinValue;
		/// <summary>
		/// Current selection; null means nothing is selected, and SelectedCode then reports 0.
		/// </summary>
		private DictionaryObject _selectedObject;
		/// <summary>
		/// Rows from the last completed second-stage search; it is reset to null when a new search
		/// starts and on every OnSelect, and read by Enter handling and by focus loss.
		/// </summary>
		private QueryResult _lastResult = null;

		/// <summary>
		/// Identifies the newest search. A new Guid is issued per search and Guid.Empty is set on
		/// selection, so a second-stage response carrying an older id is ignored.
		/// </summary>
		private Guid _requestId = Guid.Empty;

		/// <summary>
		/// Owns the tooltip so that Dispose releases it.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private CustomAutoCompleteTextBox _text;
		private NoFocusCueButton _clearButton;
		private NoFocusCueButton _openButton;
		private NoFocusCueButton _selectButton;
		private System.Windows.Forms.ToolTip _toolTip;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;

		/// <summary>
		/// 0 - start complete after any symbol input
		/// 1,2,3 - start complete after input 1 (2,3) symbol
		/// </summary>
		public int CompleteLength { get; set; }

        /// <summary>
        /// When true, losing focus neither picks a row from the results nor rewrites the text.
        /// </summary>
        public bool SkipLostFocusSelection { get; set; }
		
		/// <summary>
		/// name of config parameter, where the size of the drop down list will be stored if the drop down list is resized
		/// </summary>
		public string ParamForState { get; set; }
		
		/// <summary>
		/// Columns requested from the list service; they are sent both as child objects of the list
		/// metadata and as the VisibleColumns names.
		/// </summary>
		private DictionaryListField[] _fields;

		public string DictionaryName { get; set; }
		
		/// <summary>
		/// Passed to the selection dialog together with DictionaryName.
		/// </summary>
		public string DictionaryFormName { get; set; }
        /// <summary>
        /// Init defaults this to NotDeleted. It sets HideDeleted on the first stage, adds a Deleted
        /// filter on the second, and is checked again when a selection is made with checkStatus.
        /// </summary>
        public DictionaryStatusFilter DictionaryStatus { get; set; }
		
		public DictionaryTypeFilter DictionaryType { get; set; }
		/// <summary>
		/// Copied into a fresh list for each search, so the per-search type, status and code
		/// filters never accumulate in it; it is also handed to the selection dialog.
		/// </summary>
		public IEnumerable<DictionaryListFilterField> CustomFilter { get; set; }

        /// <summary>
        /// Service for the second search stage only; when empty it becomes "System", and MethodName
        /// falls back to "GetDictionaryListData". The first stage takes its service from the
        /// dictionary metadata instead.
        /// </summary>
        public string ServiceName { get; set; }
        public string MethodName { get; set; }

		public bool ShowOpenButton
		{
			get => this._openButton.Visible;
			set => this._openButton.Visible = value;
		}

		public bool ShowClearButton
		{
			get => this._clearButton.Visible;
			set => this._clearButton.Visible = value;
		}

		/// <summary>
		/// Read only inside the ShowSelectButton setter, so it must be set before ShowSelectButton
		/// to affect ReadOnly.
		/// </summary>
		public bool SelectMode { get; set; }
		
		public bool ShowSelectButton
		{
			get => this._selectButton.Visible;
			
			set
			{
				this._selectButton.Visible = value;
				
				// The text is typed into only while SelectMode is on or the select button is
				// shown; with both off it becomes read-only.
				this._text.ReadOnly = !SelectMode && !value;
			}
		}

		[Browsable(false)]
		public int SelectedCode
		{
			get
			{
				// Code 0 stands for no selection everywhere here; OnSelect treats a code of 0 as a
				// clear.
				if (_selectedObject == null)
				{
					return 0;
				}
				else
				{
					return _selectedObject.Code;
				}
			}
			set
			{
				// Setting the current code again does nothing. Otherwise the item is loaded from
				// the repository and applied without the status check; a null item or code 0
				// clears the selection.
				if (_selectedObject == null || _selectedObject.Code != value)
				{
					this.OnSelect(KApp.Context.Repository.GetDictionaryItem(this.DictionaryName, value), false);
				}
			}
		}

		[Browsable(false)]
		public string Text
		{
			get
			{
				// The null-conditional returns null when the inner text box does not exist yet.
				return this._text?.Text;
			}
			set
			{
				this._text.Text = value;
			}
		}
		
		[Browsable(false)]
		public int OwnerCode { get; set; }
		
		public event EventHandler SelectedCodeChanged;

		/// <summary>
		/// Receives the code about to be selected, 0 for a clear; returning false cancels the
		/// change in OnSelect.
		/// </summary>
		public event Func<int, bool> BeforeSelectedCodeChanged;

		public bool ShowHeadersInAutoComplete
		{
			get
			{
				return this._text.ShowHeaders;
			}
			set
			{
				this._text.ShowHeaders = value;
			}
		}

		public bool ChangeTextOnSelect
		{
			get => _text.ChangeTextOnSelect;
			set => _text.ChangeTextOnSelect = value;
		}
		
		[System.ComponentModel.Browsable(false)]
		public int DropDownWidth
		{
			get => this._text.DropDownWidth;
			
			// Also raises the minimum width, so the drop-down cannot shrink below the requested
			// width.
			set => _text.DropDownWidth = _text.MinDropDownWidth = value;
		}

		public event ProcessCmdKeyHandler CustomProcessCmdKey;

		/// <summary>
		/// Hooked to the inner text box's key hook. It returns true only when a CustomProcessCmdKey
		/// subscriber reports the key as handled; with several subscribers the delegate yields the
		/// last one's result.
		/// </summary>
		protected bool TextBoxProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (CustomProcessCmdKey != null)
			{
				if (CustomProcessCmdKey(ref msg, keyData))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// A grid row counts as selected when its "Code" column, which must hold a boxed int for
		/// the cast, equals SelectedCode.
		/// </summary>
		public bool IsSelected(object item)
		{
			var result = item as QueryResult;
			if (result != null)
			{
				return ((int) result["Code"] == this.SelectedCode);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// DictionaryName is assigned before Init so that SetColumns inside Init can find this
		/// dictionary's metadata for its labels.
		/// </summary>
		public DictionarySingleSelector(string dictionaryName)
		{
			InitializeComponent();
			
			this.DictionaryName = dictionaryName;

			this.Init();
		}

		public DictionarySingleSelector()
		{
			InitializeComponent();

			this.Init();
		}

		private void Init()
		{
            // The open button starts hidden and must be turned on by the host.
            ShowOpenButton = false;
            DictionaryStatus = DictionaryStatusFilter.NotDeleted;

			this._text.UseGridView = true;
			// Default columns are Code and Name; Name is flagged as the start column, so typed
			// text is matched against it.
			DictionaryListField[] columns = 
			{
				new DictionaryListField
				{
					Name = "Code",
					Label = LocalHelper.GetLocalString("#SystemFields/Code"),
					Width = 70,
					Type = FieldTypeId.Int32,
				},
				new DictionaryListField
				{
					Name = "Name",
					Label = LocalHelper.GetLocalString("#SystemFields/Name"),
					StartColumn = true,
				},
			};
			
			this.SetColumns(columns);

			this._text.AutoSize = false;
			this._text.GotFocus += this.TextOnGotFocus;
			this._text.LostFocus += this.TextOnLostFocus;
			this._text.GettingCompleteList += this.TextOnGettingCompleteList;
			this._text.CompleteSelected += this.TextOnCompleteSelected;
			this._text.Click += this.TextOnClick;
			// The drop-down gets its rows from CompleteQueryResult, filled by the search; this
			// list stays empty.
			this._text.CompleteList = new List<object>();

			this._text.CustomProcessCmdKey += TextBoxProcessCmdKey;
			
			// Autocomplete starts after three characters, except for pure digit input (see
			// TextOnGettingCompleteList).
			this.CompleteLength = 3;
			
			ControlsHelper.ResizeFontFor(_text);
			
			_toolTip.SetToolTip(_selectButton, LocalHelper.GetLocalString("#Dictionary/Selector/SelectFromList"));
			_toolTip.SetToolTip(_openButton, LocalHelper.GetLocalString("#Dictionary/Selector/OpenElement"));
			_toolTip.SetToolTip(_clearButton, LocalHelper.GetLocalString("#Dictionary/Selector/ClearProperty"));
			
			// The button images are scaled to 16x16 at the current DPI.
			this._selectButton.Image   = DpiHelper.AdjustImage(this._selectButton.Image,   16, 16);
			this._clearButton.Image    = DpiHelper.AdjustImage(this._clearButton.Image, 16, 16);
			this._openButton.Image = DpiHelper.AdjustImage(this._openButton.Image, 16, 16);
		}

		public void SetPlaceHolder(string text)
		{
			_text.SetPlaceHolder(text);
		}

		/// <summary>
		/// Builds grid columns in a throwaway GridView through ControlsHelper.AddColumn and hands
		/// clones to the text box, since the grid is disposed when the using block ends.
		/// </summary>
		public void SetColumns(DictionaryListField[] columns)
		{
			this._fields = columns;

			using (var grid = new GridView.GridView())
			{
				var startColumn = 0;
				var dictionaryMetadata = KApp.Context.Metadata.Dictionaries.FirstOrDefault(IsCurrentDictionary);
				
				foreach (DictionaryListField col in columns)
				{
					// A status field becomes the image column bound to ImageIndex, which the
					// search callback computes. It does not advance startColumn, so for [status,
					// Code, Name] the Name column gets StartColumn 1.
					if (col is StatusDictionaryListField)
					{
						grid.Columns.Add(new DictStatusColumn
						{
							FieldName = "ImageIndex"	
						});
					}
					else
					{
						// Metadata is used to label columns that have no explicit Label: the first
						// field for which LikeIs(col.Name) holds supplies its localized name,
						// otherwise the column name is used.
						var field = dictionaryMetadata?.Fields?.FirstOrDefault(f => f.LikeIs(col.Name));

						if (!col.HaveParam(f => f.Label))
						{
							col.Label = string.IsNullOrEmpty(field?.LocalName) ? col.Name : LocalHelper.LocalizeText(field?.LocalName);
						}

						ControlsHelper.AddColumn(grid, col, null);
						
						// Only a StartColumn that was explicitly set counts; if several are set,
						// the last one wins.
						if (col.HaveParam(i => i.StartColumn) && col.StartColumn)
						{
							this._text.StartColumn = startColumn;
							this._text.QueryResultFieldName = col.Name;
						}

						startColumn++;
					}
				}

				this._text.GridViewColumns =
					grid.Columns.Select(c => c.Clone()).ToArray();
			}
        }

		/// <summary>
		/// Requires DictionaryName to match a dictionary in metadata, because the metadata is
		/// dereferenced directly. It builds two parallel lists: _fields for the list service and
		/// grid columns for the drop-down, which also begin with a status column.
		/// </summary>
		public void SetColumnsFromMetadata()
		{
			var dictionaryMetadata = KApp.Context.Metadata.Dictionaries.FirstOrDefault(IsCurrentDictionary);

			var columns = new List<DictionaryListField>();

			columns.Add( new DictionaryListField
			{
				Name = dictionaryMetadata.CodeField,
				Label = LocalHelper.GetLocalString("#SystemFields/Code"),
				Width = 70,
				Type = FieldTypeId.Int32,
			}	);

			columns.Add( new DictionaryListField
			{
				Name = dictionaryMetadata.NameField,
				Label = LocalHelper.GetLocalString("#SystemFields/Name"),
				StartColumn = true,
			}	);

            var cols = new List<BaseColumn>();
            
            cols.Add(new DictStatusColumn
            {
                FieldName = "ImageIndex"	
            });
            
            cols.Add(new DecimalColumn
            {
                HeaderText = LocalHelper.GetLocalString("#SystemFields/Code"), 
                FieldName = DictionaryMetadata.CodeFieldName, 
                DecimalScale = 0,
                Width = 70
                    
            });
            cols.Add(new TextColumn
            {
                HeaderText = LocalHelper.GetLocalString("#SystemFields/Name"), 
                FieldName = DictionaryMetadata.NameFieldName
                    
            });
            this._text.StartColumn = 1;
            this._text.QueryResultFieldName = DictionaryMetadata.NameFieldName;

			// Each search-result field is requested from the service. Only the types handled in
			// the switch get a grid column; other types are fetched but not shown.
			foreach (var field in dictionaryMetadata.SearchResultFields)
			{
				columns.Add(new DictionaryListField
				{
					Name = field.DbFieldName,
				});

				switch (field.TypeId)
				{
					case FieldTypeId.Boolean:
						cols.Add(new CheckBoxColumn()
						{
							HeaderText = LocalHelper.LocalizeText(field.LocalName) ?? field.FieldName, 
							FieldName = field.DbFieldName,
							Width = 30
						});
						break;
					case FieldTypeId.Date:
					case FieldTypeId.Guid:
					case FieldTypeId.String:
						cols.Add(new TextColumn()
						{
							HeaderText = LocalHelper.LocalizeText(field.LocalName) ?? field.FieldName, 
							FieldName = field.DbFieldName,
							Width = 100
						});
						break;
					case FieldTypeId.LinkToDictionary:
						// Link and decimal fields are cast to their concrete field types to read
						// the target dictionary name and the scale.
						var dictField = (DictionaryField) field;
						cols.Add(new LinkToDictionaryColumn()
						{
							HeaderText = LocalHelper.LocalizeText(field.LocalName) ?? field.FieldName, 
							FieldName = field.DbFieldName,
							DictionaryName = dictField.DictionaryName,
							Width = 100
						});
						break;
					case FieldTypeId.Int32:
					case FieldTypeId.Int64:
					case FieldTypeId.Int16:
					case FieldTypeId.Byte:
						cols.Add(new DecimalColumn()
						{
							HeaderText = LocalHelper.LocalizeText(field.LocalName) ?? field.FieldName, 
							FieldName = field.DbFieldName, 
							DecimalScale = 0,
							Width = 70
						});
						break;
					case FieldTypeId.Decimal:
						cols.Add(new DecimalColumn()
						{
							HeaderText = LocalHelper.LocalizeText(field.LocalName) ?? field.FieldName,
							FieldName = field.DbFieldName, 
							DecimalScale = ((DecimalField) field).Scale,
							Width = 70
						});
						break;
				}
			}
			
			this._fields = columns.ToArray();
			this._text.GridViewColumns = cols.ToArray();
		}

		private void TextOnGotFocus(object sender, EventArgs eventArgs)
		{
			this._text.SelectAll();
			// The time is recorded for TextOnClick.
			this._lastFocused = DateTime.Now;
		}

		private void TextOnClick(object sender, EventArgs eventArgs)
		{
			// A click within 300 ms of gaining focus is taken as the click that gave focus, so the
			// whole text stays selected instead of the caret being placed.
			if ((DateTime.Now - this._lastFocused).TotalMilliseconds < 300)
			{
				this._text.SelectAll();
			}
		}

		private void TextOnCompleteSelected(object sender, object o)
		{
			if (o is QueryResult result)
			{
				// Goes through the SelectedCode setter, so the item is reloaded from the
				// repository and selected without the status check.
				this.SelectedCode = (int) result["Code"];
			}
		}

		private void TextOnLostFocus(object sender, EventArgs eventArgs)
		{
			if (!this.SkipLostFocusSelection && !string.IsNullOrEmpty(this._text.Text))
			{
				// Typed text that differs from the current selection's name is resolved from the
				// last results. A single result row is taken directly. Because OnSelect resets
				// _lastResult to null, the digit branch below is skipped after that.
				if (this._selectedObject?.Name != this._text.Text)
				{
					if (this._lastResult?.Count == 1)
					{
						this._lastResult.Position = 0;
						this.OnSelect((DictionaryObject) this._lastResult["Code"], true);
					}
					// For all-digit text, the first result row is selected.
					if (this._text.Text.All(char.IsDigit))
					{
						if (this._lastResult?.Count > 0)
						{
							int code = DataConverter.ToInt32(this._text.Text);
							this._lastResult.ToBegin();

							var dict = this._lastResult.AsEnumerable()
								.Select(r => (DictionaryObject)r["Code"])
								.FirstOrDefault();
							
							if (dict != null)
							{
								this.OnSelect(dict, true);
							}
						}
					}
				}
			}
			if (!this.SkipLostFocusSelection)
			{
				// Whatever was typed is then replaced by the selection's text, or emptied, so
				// unresolved input does not survive focus loss.
				this._text.Text = this._selectedObject?.ToString() ?? string.Empty;
			}
		}

		private void TextOnGettingCompleteList(
			object sender,
			EventArgs eventArgs)
		{
			// A search starts when the trimmed text reaches CompleteLength and differs from the
			// selected name, or when the text is all digits with length 2 or more. With
			// CompleteLength 3, "ab" does not search, "abc" does, and "12" does as well.
			if ((this._text.Text.Trim().Length >= this.CompleteLength &&
				 this._selectedObject?.Name != this._text.Text) ||
				(this._text.Text.All(char.IsDigit) &&
				this._text.Text.Length >= 2))
			{
				var filter = CustomFilter?.ToList() ?? new List<DictionaryListFilterField>();
				
				if (DictionaryType == DictionaryTypeFilter.Elements)
				{
					filter.Add(new DictionaryListFilterField
					{
						FieldName = DictionaryMetadata.IsGroupFieldName, 
						Operation = WhereOperation.Equal, 
						Value = false
					});
				}
				if (DictionaryType == DictionaryTypeFilter.Groups)
				{
					filter.Add(new DictionaryListFilterField
					{
						FieldName = DictionaryMetadata.IsGroupFieldName, 
						Operation = WhereOperation.Equal, 
						Value = true
					});
				}
				if (DictionaryStatus == DictionaryStatusFilter.Deleted)
				{
					filter.Add(new DictionaryListFilterField
					{
						FieldName = DictionaryMetadata.DeletedFieldName, 
						Operation = WhereOperation.Equal,
						Value = true
					});
				}
				if (DictionaryStatus == DictionaryStatusFilter.NotDeleted)
				{
					filter.Add(new DictionaryListFilterField
					{
						FieldName = DictionaryMetadata.DeletedFieldName, 
						Operation = WhereOperation.Equal,
						Value = false
					});
				}

				// If no metadata matches DictionaryName, no search is made.
				var dictionaryMetadata = KApp.Context.Metadata.Dictionaries.FirstOrDefault(IsCurrentDictionary);
				if (dictionaryMetadata != null)
				{
					var form = ControlsHelper.FindBaseForm(this);
					// The first stage uses the dictionary's own search service and method, falling
					// back to "System" and "SearchInDictionaryList".
					var serviceName = string.IsNullOrEmpty(dictionaryMetadata.SearchService) ? "System" : dictionaryMetadata.SearchService;
					var methodName = string.IsNullOrEmpty(dictionaryMetadata.SearchMethod) ? "SearchInDictionaryList" : dictionaryMetadata.SearchMethod;
					var service = KApp.Context.Services.GetService(serviceName);
					var context = service.CreateContext(methodName);
					
					context["SearchString"] = _text.Text;
					context["DictionaryName"] = this.DictionaryName;
					context["HideDeleted"] = DictionaryStatus == DictionaryStatusFilter.NotDeleted;
					
					AddSearchFilter?.Invoke(context);

					form?.Context.FillMethodContext(context);

					// Old rows are cleared and the text box is signalled before the new request id
					// is issued, so the previous search's rows are not left in place.
					this._text.CompleteQueryResult = null;
					this._lastResult = null;
					
					this._text.GettingCompleteListFinished();
					this._requestId = Guid.NewGuid();

					var request = new AsyncFormRequest(KApp.Context, form);
					request.InvokeServiceMethod(
						service,
						context,
						this._requestId.ToString(),
						(requestId, resultContext) =>
						{
							// The first-stage callback has no stale check. It forwards console
							// messages to the form and collects the matching codes in the order
							// the search returned them.
							if (resultContext != null)
							{
								if (form != null)
								{
									foreach (var message in resultContext.Console.GetMessages())
									{
										ApplicationBootstrap.WriteToConsole(form, message);
									}	
								}

								var result = resultContext["Result"].GetValue() as QueryResult;

								var codes = new List<int>();
								while (result != null && result.Read())
								{
									var code = (int)result[DictionaryMetadata.CodeFieldName];
									codes.Add(code);
								}

								// With no codes, _lastResult stays null and no second request is
								// made.
								if (codes.Count == 0)
								{
									return;
								}
								
								serviceName = string.IsNullOrEmpty(ServiceName) ? "System" : ServiceName;
								methodName = string.IsNullOrEmpty(MethodName) ? "GetDictionaryListData" : MethodName;
								service = KApp.Context.Services.GetService(serviceName);
								context = service.CreateContext(methodName);
								form?.Context.FillMethodContext(context);
								
								// The list request asks for a flat list, without tree or grouping,
								// sorted by Name and limited to the _fields columns.
								var metadata = new DictionaryListControlMetadata()
								{
									DictionaryName = DictionaryName,
								};
								foreach (var field in _fields)
								{
									metadata.ChildObjects.Add(field);
								}
								
								context["DictionaryListControl"].SetValue(metadata);
						
								context["NoTree"] = true;
								context["UseGrouping"] = false;
								context["SortBy"] = "Name";
								context["SortAsc"] = true;
								context["VisibleColumns"].SetValue(_fields.Select(c => c.Name).ToArray());
								
								// Restricts the list to the codes found; this modifies the filter
								// list built for this search only.
								filter.Add(new DictionaryListFilterField
								{
									Operation = WhereOperation.In, 
									Value = codes.ToArray(), 
									FieldName = DictionaryMetadata.CodeFieldName
								});
						
								context["Filter"].SetValue(filter);

								// The same request id is passed on, so the second callback can
								// check it against the current _requestId.
								request = new AsyncFormRequest(KApp.Context, form);
								request.InvokeServiceMethod(
									service,
									context,
									requestId,
									(requestId1, resultContext1) =>
									{
										// The response is dropped if a newer search started or a
										// selection reset the id to Guid.Empty.
										if (requestId1 != this._requestId.ToString())
										{
											return;
										}

										var result1 = resultContext1?["Result"].GetValue() as QueryResult;
										if (result1 == null)
										{
											return;
										}

										// Two computed fields are added when missing: ImageIndex
										// for the status column and $SortIndex for ordering.
										if (!result1.HaveProperty("ImageIndex"))
										{
											result1.AddField(new IntField("ImageIndex", "ImageIndex"));
										}

										if (!result1.HaveProperty("$SortIndex"))
										{
											result1.AddField(new IntField("$SortIndex", "$SortIndex"));
										}
										
										result1.ToBegin();

										while (result1 != null && result1.Read())
										{
											// Image index: 0 is an active element, 1 a deleted
											// element, 2 an active group and 3 a deleted group.
											int imageIndex = 0;
											
											if (DataConverter.ToBoolean(result1[DictionaryMetadata.DeletedFieldName]) == true &&
											    DataConverter.ToBoolean(result1[DictionaryMetadata.IsGroupFieldName]) == false)
											{
												imageIndex = 1;
											
											}
											else if (DataConverter.ToBoolean(result1[DictionaryMetadata.DeletedFieldName]) == false &&
											         DataConverter.ToBoolean(result1[DictionaryMetadata.IsGroupFieldName]) == true)
											{
												imageIndex = 2;
											}
											else if (DataConverter.ToBoolean(result1[DictionaryMetadata.DeletedFieldName]) == true &&
											         DataConverter.ToBoolean(result1[DictionaryMetadata.IsGroupFieldName]) == true)
											{
												imageIndex = 3;
											}

											result1["ImageIndex"] = imageIndex;

											// $SortIndex restores the search order. With codes
											// [42, 7, 19], the row for code 7 gets 1; a code not
											// in the list gets -1.
											result1["$SortIndex"] = codes.IndexOf(DataConverter.ToInt32(result1[DictionaryMetadata.CodeFieldName]));
										}

										result1.SortBy("$SortIndex", true, false);
										
										// The rows are published to both the drop-down and
										// _lastResult before the text box is told the list is
										// ready.
										_text.CompleteQueryResult = result1;
										_lastResult = result1;
										
										this._text.GettingCompleteListFinished();
									});
							}
						});
				}
			}
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			// Focus given to the control is passed on to the text box.
			this._text.Focus();
		}

		protected override void OnResize(EventArgs e)
		{
			// Each button is made square, as wide as the control is tall, before base layout runs.
			this._selectButton.Width = this.Height;
			this._openButton.Width = this.Height;
			this._clearButton.Width = this.Height;

			base.OnResize(e);
		}

		/// <summary>
		/// Clears through the SelectedCode setter, then empties the text directly as well.
		/// </summary>
		private void ClearElement(object sender, EventArgs e)
		{
			this.SelectedCode = 0;
			this._text.Text = string.Empty;
		}

		private void OpenElement(object sender, EventArgs e)
		{
			var form = ControlsHelper.FindBaseForm(this);
			// Opens the item only when one is selected; it opens modal when the hosting form is
			// modal.
			if (this.SelectedCode != 0)
				DictionaryUtils.Open(this.DictionaryName, this.SelectedCode, form != null && form.Modal, false, form);
		}
		
		/// <summary>
		/// Opens the same selection dialog as the select button.
		/// </summary>
		public void StartEdit()
		{
			SelectElement(this, EventArgs.Empty);
		}

		private void SelectElement(object sender, EventArgs e) 
		{
			if (string.IsNullOrEmpty(this.DictionaryName))
			{
				UiServices.Current.Dialogs.ShowError("Dictionary not selected.");
				return;
			}
			
			this.BeforeSelect?.Invoke(this, EventArgs.Empty);
			
			var form = ControlsHelper.FindBaseForm(this);
			// The dialog runs in a new FormContext chained to the hosting form's context, when
			// there is one.
			var context = new FormContext(KApp.Context, form?.Context);

			UiServices.Current.Dialogs.SelectDictionary(this.DictionaryName,
				this.DictionaryFormName,
				this.SelectedCode,
				this.OwnerCode,
				this.OnSelect, context, CustomFilter, true, null, this, false);
		}

		/// <summary>
		/// Dialog callback. The first chosen item is applied; a null or empty array clears the
		/// selection.
		/// </summary>
		private bool OnSelect(DictionaryObject[] dicts)
		{
			return this.OnSelect(dicts != null ? dicts.FirstOrDefault() : null);
		}

		/// <summary>
		/// Pending results and the request id are reset first, even when the change is later
		/// cancelled or rejected. It returns false when the change is applied or cancelled by
		/// BeforeSelectedCodeChanged, and true when the status check rejects the item, leaving the
		/// selection unchanged and raising no event.
		/// </summary>
		private bool OnSelect(DictionaryObject dict, bool checkStatus = true)
		{
			this._text.CompleteQueryResult = null;
			this._lastResult = null;
			
			this._requestId = Guid.Empty;
			
			this._text.HideDropDown();
			
			if (BeforeSelectedCodeChanged != null)
			{
				if (!BeforeSelectedCodeChanged(dict?.Code ?? 0))
				{
					return false;
				}	
			}
			
			if (dict == null || dict.Code == 0)
			{
				this._text.Text = string.Empty;
				this._selectedObject = null;
			}
			else
			{
				if (checkStatus)
				{
					if (!DictionaryUtils.CheckDictionarySelect(this.DictionaryStatus, this.DictionaryType, dict))
					{
						return true;	
					}
				}

				this._selectedObject = dict;
				this._text.Text = dict.ToString();
				this._text.SelectAll();
			}

			SelectedCodeChanged?.Invoke(this, EventArgs.Empty);
			return false;
		}
		
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			var e = new KeyEventArgs(keyData); 
			// Only unmodified keys are handled here. F4 without a select button falls through to
			// normal processing, and Delete is reported as handled whether or not the clear button
			// is shown.
			if (!e.Control && !e.Alt && !e.Shift)
			{
				switch (e.KeyCode)
				{
					case Keys.F4:
					{
						if (ShowSelectButton)
						{
							SelectElement(this, EventArgs.Empty);

							return true;
						}
					} break;
					case Keys.Delete:
					{
						if (this.ShowClearButton) 
						{
							this.ClearElement(this, EventArgs.Empty);
						}
						return true;
					}
					case Keys.Return:
					{
						// The direct code lookup runs only after a search that completed with zero
						// rows. Typing "15" with no finished search leaves _lastResult null;
						// null?.Count == 0 is false, so the lookup is skipped.
						if (int.TryParse(_text.Text, out int code))
						{
							if (_lastResult?.Count == 0)
							{
								var dict = KApp.Context.Repository.GetDictionaryItem(this.DictionaryName, (int) code);

								if (dict != null)
								{
									this.OnSelect(dict);

									return true;
								}
							}
						}
						
						// Otherwise the first result row is reloaded from the repository and
						// selected with the status check. Enter always returns from this branch,
						// so OnKeyDown and base processing never see it.
						if (_lastResult?.Count > 0 && !string.IsNullOrEmpty(_text.Text))
						{
							this._lastResult.Position = 0;
							this.OnSelect(KApp.Context.Repository.GetDictionaryItem(this.DictionaryName, (int) this._lastResult["Code"]));
							
							return true;
						}

						return false;
					}
				}
			}
			
			// Keys not handled above raise the control's KeyDown, then get default processing.
			OnKeyDown(e);

			return base.ProcessCmdKey(ref msg, keyData);
		}

		private void TextDoubleClick(object sender, EventArgs e)
		{
			// Only Ctrl alone counts, so Ctrl+Shift+double-click does not open the item.
			if (ModifierKeys == Keys.Control)
			{
				this.OpenElement(sender, e);
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			// The stored size is restored before the resize handler is attached, so a size applied
			// here is set before any save handler exists.
			this.TryToLoadState();

			this._text.DropDownResize += (s, a) =>
			{
				TryToSaveState();
			};
			
			base.OnLoad(e);
		}
		
		/// <summary>
		/// Saves the drop-down height and actual width under ParamForState, keyed by the current
		/// user's code and the hosting form's root metadata name. Nothing is saved without a
		/// context, a parameter name or a hosting form, and exceptions are swallowed so resizing
		/// continues.
		/// </summary>
		private void TryToSaveState()
		{
			if (KApp.Context == null || ParamForState == null)
			{
				return;
			}
			
			try
			{
				var form = ControlsHelper.FindBaseForm(this);
				if (form != null)
				{
					var meta = form.Root.BaseMetadata;

					var data = new FormSizeMetadata
					{
						Height = this._text.DropDownHeight,
						Width = this._text.GetActualWidth()
					};
					
					KApp.Context.Repository.SetParam(ParamForState, KApp.Context.Users.CurrentUser.Code, meta.Name, data);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Mirrors TryToSaveState with the same key; it applies the value only when the stored
		/// parameter is a FormSizeMetadata, and swallows exceptions.
		/// </summary>
		private void TryToLoadState()
		{
			if (KApp.Context == null || ParamForState == null)
			{
				return;
			}
			
			try
			{
				var form = ControlsHelper.FindBaseForm(this);
				if (form != null)
				{
					var meta = form.Root.BaseMetadata;

					if (KApp.Context.Repository.GetParam(ParamForState, KApp.Context.Users.CurrentUser.Code, meta.Name) is FormSizeMetadata param)
					{
						this._text.DropDownHeight = param.Height;
						this._text.DropDownWidth = param.Width;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out a one-row, four-column table: the select, open and clear buttons size to their
		/// content and the text box takes the remaining width. The buttons are out of the tab
		/// order. Init later overrides UseGridView, CompleteList and, through SetColumns,
		/// StartColumn.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._text = new CustomAutoCompleteTextBox();
			this._selectButton = new NoFocusCueButton();
			this._openButton = new NoFocusCueButton();
			this._clearButton = new NoFocusCueButton();
			this._toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// _text
			// 
			this._text.ChangeTextOnSelect = true;
			this._text.CompleteList = new List<object>();
			this._text.CompleteQueryResult = null;
			this._text.Dock = System.Windows.Forms.DockStyle.Fill;
			this._text.DropDownHeight = 0;
			this._text.GridViewColumns = null;
			this._text.Location = new System.Drawing.Point(75, 0);
			this._text.Margin = new System.Windows.Forms.Padding(0);
			this._text.Name = "_text";
			this._text.QueryResultFieldName = null;
			this._text.ShowHeaders = false;
			this._text.Size = new System.Drawing.Size(200, 24);
			this._text.StartColumn = 1;
			this._text.TabIndex = 0;
			this._text.UseGridView = false;
			this._text.DoubleClick += new System.EventHandler(this.TextDoubleClick);
			// 
			// _selectButton
			// 
			this._selectButton.Dock = System.Windows.Forms.DockStyle.Left;
			this._selectButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.ButtonShadow;
			this._selectButton.FlatAppearance.BorderSize = 0;
			this._selectButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._selectButton.HideLeftBorder = false;
			this._selectButton.HideRightBorder = true;
			this._selectButton.Image = Properties.Resources.documents_flat;
			this._selectButton.Location = new System.Drawing.Point(0, 0);
			this._selectButton.Margin = new System.Windows.Forms.Padding(0, 0, 1, 0);
			this._selectButton.Name = "_selectButton";
			this._selectButton.Size = new System.Drawing.Size(24, 24);
			this._selectButton.TabIndex = 3;
			this._selectButton.TabStop = false;
			this._selectButton.UseVisualStyleBackColor = true;
			this._selectButton.Click += new System.EventHandler(this.SelectElement);
			// 
			// _openButton
			// 
			this._openButton.Dock = System.Windows.Forms.DockStyle.Left;
			this._openButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.ButtonShadow;
			this._openButton.FlatAppearance.BorderSize = 0;
			this._openButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._openButton.HideLeftBorder = false;
			this._openButton.HideRightBorder = true;
			this._openButton.Image = Properties.Resources.document_flat_edit;
			this._openButton.Location = new System.Drawing.Point(25, 0);
			this._openButton.Margin = new System.Windows.Forms.Padding(0, 0, 1, 0);
			this._openButton.Name = "_openButton";
			this._openButton.Size = new System.Drawing.Size(24, 24);
			this._openButton.TabIndex = 2;
			this._openButton.TabStop = false;
			this._openButton.UseVisualStyleBackColor = true;
			this._openButton.Click += new System.EventHandler(this.OpenElement);
			// 
			// _clearButton
			// 
			this._clearButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this._clearButton.Dock = System.Windows.Forms.DockStyle.Left;
			this._clearButton.FlatAppearance.BorderColor = System.Drawing.SystemColors.ButtonShadow;
			this._clearButton.FlatAppearance.BorderSize = 0;
			this._clearButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._clearButton.HideLeftBorder = false;
			this._clearButton.HideRightBorder = true;
			this._clearButton.Image = Properties.Resources.delete;
			this._clearButton.Location = new System.Drawing.Point(50, 0);
			this._clearButton.Margin = new System.Windows.Forms.Padding(0, 0, 1, 0);
			this._clearButton.Name = "_clearButton";
			this._clearButton.Size = new System.Drawing.Size(24, 24);
			this._clearButton.TabIndex = 1;
			this._clearButton.TabStop = false;
			this._clearButton.UseVisualStyleBackColor = true;
			this._clearButton.Click += new System.EventHandler(this.ClearElement);
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.ColumnCount = 4;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.Controls.Add(this._selectButton, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this._text, 3, 0);
			this.tableLayoutPanel1.Controls.Add(this._openButton, 1, 0);
			this.tableLayoutPanel1.Controls.Add(this._clearButton, 2, 0);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(2);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 1;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.Size = new System.Drawing.Size(275, 24);
			this.tableLayoutPanel1.TabIndex = 7;
			// 
			// DictionarySingleSelector
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.Controls.Add(this.tableLayoutPanel1);
			this.Name = "DictionarySingleSelector";
			this.Size = new System.Drawing.Size(275, 24);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}

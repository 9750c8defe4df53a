/*
 * Hosts a document journal: a toolbar, a context menu and a read-only grid whose rows come from an
 * asynchronous service call for the chosen period, filter template and hide-deleted setting.
 * ProcessMetadata must run first to build the columns and store the metadata; OnLoad then computes
 * the user's permitted document types, loads saved templates and issues the first refresh.
 * Commands read the current grid row and call document operations, storing a new document's code
 * so a later refresh selects it. Save events and window activation reload the journal or mark it
 * stale, and a background task moves every listed document to a chosen status, pausing on the
 * first refusal.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prisanix;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Exchange;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Grid;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Properties;
using Prisanix.UI.WinForms.GridView;
using Prisanix.Users;
using Newtonsoft.Json;

#endregion

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
	/// <summary>
	/// Представляет журнал документов
	/// </summary>
	public class Journal : UserControl, IEventSubscriber, IActiveReceiver
	{
		#region Public Members

		/// <summary>
		/// Использует ли журнал глобальные даты (одни для всех журналов)
		/// </summary>
		internal static DateTime GlobalStartDate;
		/// <summary>
		/// Period shared by every journal instance; written by SetInterval while UseGlobalDates is
		/// on and copied into a journal's own dates by Active when they differ.
		/// </summary>
		internal static DateTime GlobalEndDate;
		/// <summary>
		/// Static like the dates, so turning it on in one journal's period dialog switches every
		/// journal, including ones already open, to the shared period when they next become active
		/// or refresh.
		/// </summary>
		internal static bool UseGlobalDates;

		/// <summary>
		/// Date returned by the service as "LastDate" on the latest refresh, or null;
		/// SetLastDateInterval measures its periods back from it.
		/// </summary>
		DateTime? _lastDate;

		/// <summary>
		/// Список шаблонов используемых в журнале
		/// </summary>
		List<JournalFilterTemplate> _templates;

		/// <summary>
		/// Текущий шаблон журнала
		/// </summary>
		JournalFilterTemplate _currentTemplate;

		/// <summary>
		/// Метаданные журнала
		/// </summary>
		JournalControl _journalMetadata;

		/// <summary>
		/// Результат запроса из журнала
		/// </summary>
		private QueryResult _data;

		/// <summary>
		/// Список документов журнала (кого можно создать)
		/// </summary>
		IEnumerable<string> _docsForCreate;

		/// <summary>
		/// Список документов журнала (кого можно удалять)
		/// </summary>
		IEnumerable<string> _docsForDelete;

		/// <summary>
		/// Список документов журнала (кого можно отменить)
		/// </summary>
		IEnumerable<string> _docsForUnregister;

		/// <summary>
		///Какой последний код был создан в этом журнале
		/// </summary>
		Guid? _newDocCode;

		/// <summary>
		/// Обновляется ли журнал
		/// </summary>
		bool _inRefresh;

		/// <summary>
		/// Неактуальный ли журнал
		/// </summary>
		bool _isNoActual;

		/// <summary>
		/// Скрыть удаленные
		/// </summary>
		bool _hideDeleted;

		/// <summary>
		/// Хостящая форма
		/// </summary>
		BaseForm _baseForm;

		/// <summary>
		/// Drop-down holding the last-date chooser; RefreshJournal shows it when the service
		/// reports a last date, SetLastDateInterval hides it after a choice, and the Disposed
		/// handler releases it.
		/// </summary>
		private readonly ToolStripDropDown _toolDrop;

		/// <summary>
		/// Set on the UI thread and read by the background processing task and by RefreshJournal,
		/// which refuses to run while it is set; volatile so each thread sees the latest value.
		/// </summary>
		private volatile bool _inGroupProcessing;
		/// <summary>
		/// Position in _groupCodes of the document being processed; left at a refused document so
		/// continuing retries it, and reset to zero by every fresh group command, by break and on
		/// finish.
		/// </summary>
		private int _lastGroupIndex;
		/// <summary>
		/// Target status of the current run, reused by ContinueGroupProcessing.
		/// </summary>
		private DocumentStatus _lastGroupStatus;
		/// <summary>
		/// Document codes captured at the start of a run; null when no run has been started since
		/// the last finish or failure.
		/// </summary>
		private List<Guid> _groupCodes;
		/// <summary>
		/// Progress window of the current group run, created anew each time ToStatus starts or
		/// resumes a run.
		/// </summary>
		private Progress _progress;
		/// <summary>
		/// Cache of localized document names keyed by type id, filled by DocNameColumnCustomData
		/// and kept for the life of this control.
		/// </summary>
		private Dictionary<string, string> _docNames;

		/// <summary>
		/// The same designer grid as _gridView seen through its interface; both names are used
		/// below.
		/// </summary>
		private IGridView Grid { get { return _gridView; } }
		/// <summary>
		/// When set, the journal acts as a picker: the create, copy, edit, delete and unregister
		/// checks all return false, and Enter or double-click raise Selected instead of opening the
		/// document.
		/// </summary>
		public bool ForSelect { get; set; }
		/// <summary>
		/// Raised by SelectDocument with the document loaded from the repository for the current
		/// row.
		/// </summary>
		public event Action<DocumentObject> Selected;

		/// <summary>
		/// Journal's own period; RefreshJournal and Print use the global dates instead while
		/// UseGlobalDates is on.
		/// </summary>
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }

		public Journal()
		{
			InitializeComponent();

			_templates = new List<JournalFilterTemplate>();
			_docNames = new Dictionary<string, string>();

			// The journal opens on today, or on the period shared by all journals.
			StartDate = UseGlobalDates ? GlobalStartDate : DateTime.Today;
			// End of today: midnight of tomorrow minus one second, so a day starting at 00:00:00
			// ends at 23:59:59 of the same day.
			EndDate = UseGlobalDates ? GlobalEndDate : DateTime.Today.AddDays(1).AddSeconds(-1);

			// The quick choice of a period back from the last document's date, shown when the
			// period has no documents.
			var lastData = new JournalLastDataControl();
			lastData.LastDateSelected += SetLastDateInterval;
			_toolDrop = new ToolStripDropDown();
			_toolDrop.Items.Add(new ToolStripControlHost(lastData));

			// Commands are wired only with an application context, since their checks read
			// metadata and user rights from it; each pairs the method that tells whether an action
			// is allowed with the action and the button or menu items that trigger it.
			if (KApp.Context != null)
			{
				_commandManager.Commands.Add(new Command(EnterUpdate, EnterDoc, _enter, _enterMenu));
				_commandManager.Commands.Add(new Command(EnterOnUpdate, EnterOn, _enterOn, _enterOnMenu));
				_commandManager.Commands.Add(new Command(CopyUpdate, Copy, _copy, _copyMenu));
				_commandManager.Commands.Add(new Command(EditUpdate, Edit, _edit, _editMenu));
				_commandManager.Commands.Add(new Command(DeleteUpdate, Delete, _delete, _deleteMenu));
				_commandManager.Commands.Add(new Command(Interval, _interval, _intervalMenu));
				_commandManager.Commands.Add(new Command(Filter, _filterButton, _filterMenu));
				_commandManager.Commands.Add(new Command(ClearFilterUpdate, ClearFilter, _clearFilter, _clearFilterMenu));
				_commandManager.Commands.Add(new Command(RefreshJournal, _refresh, _refreshMenu));
				_commandManager.Commands.Add(new Command(UnregistUpdate, Unregist, _unregisterMenu));
				_commandManager.Commands.Add(new Command(ShowActionsUpdate, ShowActions, _showActionsMenu));
				_commandManager.Commands.Add(new Command(ShowEventLogUpdate, ShowEventLog, _showEventsLogMenu));
				// These use a five-argument form; the methods passed for the group-processing
				// items return _inGroupProcessing or true, and HideDeleted returns the current
				// toggle state.
				_commandManager.Commands.Add(new Command(null, HideDeleted, null, HideDeletedSwitch, _hideDeletedToolMenu));
				_commandManager.Commands.Add(new Command(ContinueGroupProcessingVisible, null, ContinueGroupProcessingUpdate, ContinueGroupProcessing, _continueGroupProcessingMenuItem));
				_commandManager.Commands.Add(new Command(BreakGroupProcessingVisible, null, BreakGroupProcessingUpdate, BreakGroupProcessing, _breakGroupProcessingMenuItem));
				_commandManager.Commands.Add(new Command(GroupRegUpdate, GroupReg, _groupRegMenuItem));
				_commandManager.Commands.Add(new Command(GroupUnregUpdate, GroupUnreg, _groupUnregMenuItem));
				_commandManager.Commands.Add(new Command(GroupDeleteUpdate, GroupDelete, _groupDeleteMenuItem));
				_commandManager.Commands.Add(new Command(GroupUndeleteUpdate, GroupUndelete, _groupUndeleteMenuItem));
				_commandManager.Commands.Add(new Command(GroupSaveDocumentsUpdate, GroupSaveDocuments, _groupSaveMenuItem));
				_commandManager.Commands.Add(new Command(GroupLoadDocumentsUpdate, GroupLoadDocuments, _groupLoadMenuItem));
				// Print and search are bound only to toolbar buttons, with no context-menu item.
				_commandManager.Commands.Add(new Command(PrintUpdate, Print, _printJournal));
				_commandManager.Commands.Add(new Command(SearchUpdate, Search, _searchButton));
			}

			// Escape or Tab in the search box returns focus to the grid through ProcessSearchKey.
			_searchTextBox.CustomProcessCmdKey += ProcessSearchKey;

			// The journal leaves the application's subscribers with its window.
			Disposed += (s, e) =>
			{
				KApp.Context?.Events.RemoveSubscriber(this);
				_toolDrop.Dispose();
			};
		}


		/// <summary>
		/// Called with the metadata before OnLoad, which reads _journalMetadata for permission
		/// filtering and for every refresh. Adds one grid column per journal field in metadata
		/// order, turns on column hiding and multi-select and sets the grid's state parameter name
		/// to "Journal".
		/// </summary>
		internal void ProcessMetadata(JournalControlAdapter adapter)
		{
			_journalMetadata = adapter.Metadata;

			Grid.AllowColumnsHide = true;
			Grid.ParamForState = "Journal";
			Grid.AllowMultiSelect = true;
			Grid.RowBackgroundColorField = adapter.Metadata.RowBackgroundColorField;

			// Fallback column names used when there is no application context; with one, the names
			// come from the common document metadata.
			string author = "Author";
			string type = "Type";
			// Как бы не обращались к контексту после обновления проге
			if (KApp.Context != null)
			{
				author = KApp.Context.Metadata.CommonDocuments.AuthorField;
				type = KApp.Context.Metadata.CommonDocuments.TypeIdField;
			}

			foreach (JournalField jField in _journalMetadata.Fields)
			{
				// Поля специальные
				if (jField is StatusJournalField)
				{
					// The status column is bound to the fixed field name "Status" and has no
					// header text.
					var gridColumn = new DocStatusColumn
					                 {
					                 	FieldName = "Status",
					                 	Width = 35,
					                 	HeaderText = string.Empty
					                 };
					Grid.AddColumn(gridColumn);
				}
				else if (jField is DocAuthorJournalField)
				{
					AuthorColumn gridColumn = new AuthorColumn
					                          {
					                          	FieldName = author,
					                          	HeaderText = LocalHelper.GetLocalString("#Author"),
					                          	Width = jField.Width
					                          };
					Grid.AddColumn(gridColumn);
				}
				else if (jField is DocNameJournalField)
				{
					// Bound to the type id field; DocNameColumnCustomData turns each id into the
					// document's localized name for display.
					TextColumn gridColumn = new TextColumn
					                        {
					                        	FieldName = type,
					                        	HeaderText = LocalHelper.GetLocalString("#Document")
					                        };
					gridColumn.GetCustomData += DocNameColumnCustomData;
					Grid.AddColumn(gridColumn);
				}
					// Просто поле - создаем колонку с параметрами описанными в метаданных
				else
				{
					// Ordinary fields get their column from ControlsHelper using the field's own
					// metadata.
					ControlsHelper.AddColumn(Grid, jField);
				}
			}
			// The footer is shown only if at least one column has footer text or a non-zero footer
			// type.
			Grid.ShowFooter = Grid.Columns.Any(c => (c.FooterText != null) || c.FooterType != 0);
		}

		# endregion

		#region Protected Overrides

		/// <summary>
		/// При загрузке
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Without an application context nothing is subscribed or loaded and the grid stays
			// empty; the visibility handler below is still attached.
			if (KApp.Context != null)
			{
				// Registers for the events listed in Events. Each of the three lists below holds
				// the document names the user's role permits for one action, kept only when the
				// journal is common or lists that document, sorted by name and materialized with
				// ToList so later Any and Count calls reuse it; a role allowed to create three
				// types, of which the journal lists two, leaves two names.
				KApp.Context.Events.AddSubscriber(this);


				// Определим, какие документы можно создавать, удалять и отменять
				_docsForCreate =
					KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context,
					                                                           DocumentPermission.PermissionType.Create)
						.Where(d => _journalMetadata.IsCommon || _journalMetadata.Documents.Any(doc => doc.Name == d)).OrderBy(d => d).ToList
						();
				// Delete rights are narrowed again per row in DeleteUpdate to administrators or
				// documents IsOurDocument accepts.
				_docsForDelete =
					KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context,
					                                                           DocumentPermission.PermissionType.Delete)
						.Where(d => _journalMetadata.IsCommon || _journalMetadata.Documents.Any(doc => doc.Name == d)).OrderBy(d => d).ToList
						();
				// UnregistUpdate checks this list together with the row's Registered status.
				_docsForUnregister =
					KApp.Context.Users.CurrentUser.Role.GetDocumentsWhichCanBe(KApp.Context,
					                                                           DocumentPermission.PermissionType.UnRegistration)
						.Where(d => _journalMetadata.IsCommon || _journalMetadata.Documents.Any(doc => doc.Name == d)).OrderBy(d => d).ToList
						();

				# region Шаблоны

				// Загрузим шаблоны
				TryLoadTemplates();

				// Построим меню шаблонов
				RebuildTemplates();

				# endregion

				// Загрузим данные журнала
				RefreshJournal(true);
			}

			// A newly shown column may be missing from the current result, so a string field of
			// that name is added first and a refresh is requested; RefreshJournal sends the
			// visible column names with the request.
			Grid.ColumnVisibilityChanged += (column) =>
			                                {
			                                	if (column.Visible)
			                                	{
													if (_data != null && !_data.HaveProperty(column.FieldName)) 
														_data.AddField(new StringField(column.FieldName, column.FieldName, 4096));
			                                        RefreshJournal(true);
			                                	}
			                                };
		}

		# endregion

		#region Private Members

		#region Templates

		/// <summary>
		/// Reads the templates stored for the current user and the hosting form's metadata name,
		/// and restores the last used one by name. Needs the control to sit on a BaseForm, so it
		/// runs from OnLoad; when no form is found, nothing is stored or the call fails, the list
		/// stays as it was and no template is current.
		/// </summary>
		void TryLoadTemplates()
		{
			try
			{
				var form = ControlsHelper.FindBaseForm(this);
				if (form != null)
				{
					var formMetadata = form.Root.BaseMetadata;

					var param = KApp.Context.Repository.GetParam("JournalTemplates", KApp.Context.Users.CurrentUser.Code,
					                                             formMetadata.Name);

					var templatesContainer = param as JournalTemplateContainer;

					if (templatesContainer != null)
					{
						// A new list built from the stored templates, so adding or removing
						// templates changes only this journal until TrySaveTemplates writes it
						// back.
						_templates = new List<JournalFilterTemplate>(templatesContainer.Templates);
						// Null when the saved name matches no template in the list.
						_currentTemplate =
							_templates.FirstOrDefault(
								t => t.Name == templatesContainer.LastTemplateName);
					}
				}
			}
			catch (Exception)
			{}
		}

		/// <summary>
		/// Writes the whole template list with the current template's name under the same key
		/// TryLoadTemplates reads; an empty list stores null instead. Any failure is ignored, so
		/// the menus keep working with unsaved templates.
		/// </summary>
		void TrySaveTemplates()
		{
			try
			{
				var form = ControlsHelper.FindBaseForm(this);
				if (form != null)
				{
					var formMetadata = form.Root.BaseMetadata;

					if (_templates.Any())
					{
						var container = new JournalTemplateContainer();
						container.LastTemplateName = _currentTemplate?.Name;
						foreach (var template in _templates)
							container.ChildObjects.Add(template);

						KApp.Context.Repository.SetParam("JournalTemplates", KApp.Context.Users.CurrentUser.Code, formMetadata.Name, container);
					}
					else
					{
						KApp.Context.Repository.SetParam("JournalTemplates", KApp.Context.Users.CurrentUser.Code, formMetadata.Name, null);
					}
				}
			}
			catch (Exception)
			{}
		}
	
		/// <summary>
		/// Rebuilds both template menus, the filter split button's drop-down and the context menu's
		/// filter item, from _templates; each template gets one item in each menu, checked when it
		/// is the current template by reference. Old items are disposed before Clear removes them.
		/// </summary>
		void RebuildTemplates()
		{
			for (int i = 0; i < _filterButton.DropDownItems.Count; i++)
			{
				_filterButton.DropDownItems[i].Dispose();
			}
			_filterButton.DropDownItems.Clear();

			for (int i = 0; i < _filterMenu.DropDownItems.Count; i++)
			{
				_filterMenu.DropDownItems[i].Dispose();
			}
			_filterMenu.DropDownItems.Clear();

			foreach (var template in _templates)
			{
				var menuItem = new ToolStripMenuItem(template.Name);
				menuItem.Tag = template;
				menuItem.Checked = _currentTemplate == template;
				menuItem.Click += ApplyTemplate;
				_filterButton.DropDownItems.Add(menuItem);

				// A ToolStripItem can belong to only one strip, so the context menu gets its own
				// item for the same template.
				menuItem = new ToolStripMenuItem(template.Name);
				menuItem.Tag = template;
				menuItem.Checked = _currentTemplate == template;
				menuItem.Click += ApplyTemplate;
				_filterMenu.DropDownItems.Add(menuItem);
			}
		}

		/// <summary>
		/// Handles a click in either template menu; the template travels in the item's Tag.
		/// Rebuilding moves the check mark, the refresh requests data with the new filter and the
		/// save records it as the last used template.
		/// </summary>
		void ApplyTemplate(object sender, EventArgs args)
		{
			var menuItem = sender as ToolStripMenuItem;
			if (menuItem != null)
			{
				var templ = menuItem.Tag as JournalFilterTemplate;

				if (templ != null)
				{
					_currentTemplate = templ;

					RebuildTemplates();

					Grid.ClearSelectedRows();
					RefreshJournal(true);

					// Сохраним введеный последний шаблон
					TrySaveTemplates();
				}
			}
		}

		#endregion

		/// <summary>
		/// Cell text for the document name column. Looks up the row's type id in the cache and on a
		/// miss asks the metadata for the document, taking its localized name or, when localization
		/// returns null, its object name. An unknown type caches and returns null, so the lookup is
		/// not repeated.
		/// </summary>
		private object DocNameColumnCustomData(object item)
		{
			var resultItem = item as QueryResult;
			if ((resultItem != null) && (resultItem.Count > 0))
			{
				var typeId = resultItem[KApp.Context.Metadata.CommonDocuments.TypeIdField].ToString();
				string result = null;
				if (!_docNames.TryGetValue(typeId, out result))
				{
					DocumentMetadata docMetadata = KApp.Context.Metadata.GetDocumentByType(typeId);
					result = LocalHelper.GetLocalString(docMetadata?.LocalName) ?? docMetadata?.ObjectName;
					_docNames.Add(typeId, result);
				}
				return result;
			}
			return null;
		}

		/// <summary>
		/// Возвращает код помеченного документа
		/// </summary>
		Guid GetCurrentCode()
		{
			// Guid.Empty is returned when the grid has no rows, no current row, no data yet, or
			// the current row is not a QueryResult.
			if (Grid.SelectedRow >= 0 && _data != null && Grid.GetCount() > 0)
			{
				QueryResult qr = Grid.GetCurrentRow() as QueryResult;
				if (qr != null)
					return (Guid) qr[KApp.Context.Metadata.CommonDocuments.DocCodeField];
			}

			return Guid.Empty;
		}

		/// <summary>
		/// Возвращает коды выделенных документов
		/// </summary>
		Guid[] GetSelectedCodes()
		{
			// Rows picked in multi-select take priority, then the current row alone, then an empty
			// array; Delete passes the result so one command acts on several documents.
			if (Grid.SelectedRows.Any() && Grid.GetCount() > 0)
			{
				return
					Grid.GetSelectedRowsData().Select(r => (Guid) ((QueryResult) r)[KApp.Context.Metadata.CommonDocuments.DocCodeField])
						.
						ToArray();
			}
			else if (Grid.SelectedRow >= 0 && _data != null && Grid.GetCount() > 0)
			{
				QueryResult qr = Grid.GetCurrentRow() as QueryResult;
				if (qr != null)
					return new[] {(Guid) qr[KApp.Context.Metadata.CommonDocuments.DocCodeField]};
			}

			return new Guid[] {};
		}

		/// <summary>
		/// Возвращает тип помеченного документа
		/// </summary>
		private string GetCurrentType()
		{
			if (Grid.SelectedRow >= 0 && _data != null && Grid.GetCount() > 0)
			{
				QueryResult qr = Grid.GetCurrentRow() as QueryResult;
				if (qr != null)
					return qr[KApp.Context.Metadata.CommonDocuments.TypeIdField].ToString();
			}

			return null;
		}

		/// <summary>
		/// Возвращает статус помеченного документа
		/// </summary>
		private DocumentStatus GetCurrentStatus()
		{
			// With no current row the status reads as Unregistered.
			if (Grid.SelectedRow >= 0 && _data != null && Grid.GetCount() > 0)
			{
				QueryResult qr = Grid.GetCurrentRow() as QueryResult;
				if (qr != null)
					return (DocumentStatus) (int) qr[KApp.Context.Metadata.CommonDocuments.StatusField];
			}

			return DocumentStatus.Unregistered;
		}
		#region Commands

		/// <summary>
		/// Создает новый документ
		/// </summary>
		private void EnterDoc()
		{
			// One permitted type opens straight away; more than one shows a pick list with the
			// localized caption of each type, preselecting the current row's type. The new code is
			// kept in _newDocCode so a later refresh selects that row.
			if (EnterUpdate())
			{
				if (_docsForCreate.Count() == 1)
				{
					_newDocCode = DocumentUtils.Enter(_docsForCreate.First(), BaseForm);
				}
				else
				{
					List<KDataRow> data = new List<KDataRow>();
					List<Field> columns = new List<Field>();
					string currType = GetCurrentType();
					columns.Add(new StringField("DocumentName", LocalHelper.GetLocalString("#Document"), 4096));
					int selectedIdx = 0;
					string selectedName = string.Empty;
					if (currType != null)
					{
						var docMetadata = KApp.Context.Metadata.GetDocumentByType(currType);
						selectedName = docMetadata?.ObjectName;
					}
					int iterIdx = 0;

					// selectedIdx counts only names that have metadata, matching the rows actually
					// added; with names A, B, C where B has no metadata and the current row is of
					// type C, C lands at index 1.
					foreach (string doc in _docsForCreate)
					{
						var documentMetadata = KApp.Context.Metadata.Documents.FirstOrDefault(m => m.ObjectName == doc);
						if (documentMetadata != null)
						{
							var row = new KDataRow(columns.Count)
							          {
							          	["Document"] = doc,
							          	["DocumentName"] = LocalHelper.LocalizeText(documentMetadata.LocalName) ?? doc
							          };
							data.Add(row);
							if (doc == selectedName)
								selectedIdx = iterIdx;
							iterIdx++;
						}
					}
					// Only a non-negative index from the dialog opens a document.
					iterIdx = UiServices.Current.Dialogs.SelectFromTable(LocalHelper.GetLocalString("#Journal/NewDocument"), columns, data, selectedIdx);
					if (iterIdx >= 0)
					{
						_newDocCode = DocumentUtils.Enter(data[iterIdx]["Document"].ToString(), BaseForm);
					}
				}
			}
		}

		/// <summary>
		/// Можно ли создавать новый документ
		/// </summary>
		private bool EnterUpdate()
		{
			// False until OnLoad has filled the list, so the command stays off without an
			// application context.
			return !ForSelect && _docsForCreate != null && _docsForCreate.Any();
		}

		/// <summary>
		/// Можно ли создавать новый документ на основании
		/// </summary>
		private bool EnterOnUpdate()
		{
			// Asks DocumentUtils for the types that can be created from the current document; any
			// at all enables the command. The lookup runs each time the check is evaluated.
			if (ForSelect || Grid.SelectedRow < 0 || _data == null || Grid.GetCount() <= 0)
				return false;

			IEnumerable<string> canEnterOn = DocumentUtils.GetEnterOnDocuments(GetCurrentCode());
			return canEnterOn.Any();
		}

		/// <summary>
		/// Создает новый документ на основании
		/// </summary>
		private void EnterOn()
		{
			if (EnterOnUpdate())
			{
				_newDocCode = DocumentUtils.EnterOn(GetCurrentCode(), BaseForm);
			}
		}

		/// <summary>
		/// Можно ли копировать документ
		/// </summary>
		private bool CopyUpdate()
		{
			if (ForSelect || Grid.SelectedRow < 0 || _data == null || Grid.GetCount() <= 0)
				return false;

			string typeID = GetCurrentType();
			var docMetadata = KApp.Context.Metadata.GetDocumentByType(typeID);

			// Copy is offered only when the current row's type has metadata and the user may
			// create that type.
			return docMetadata != null && _docsForCreate.Any(d => d == docMetadata.ObjectName);
		}

		/// <summary>
		/// Создать копию помеченного документа
		/// </summary>
		private void Copy()
		{
			if (CopyUpdate())
			{
				_newDocCode = DocumentUtils.Copy(GetCurrentCode(), BaseForm);
			}
		}

		/// <summary>
		/// Можно ли редактировать документ
		/// </summary>
		private bool EditUpdate()
		{
			return !ForSelect && Grid.SelectedRow >= 0 && _data != null && Grid.GetCount() > 0;
		}

		/// <summary>
		/// Редактирует документ
		/// </summary>
		private void Edit()
		{
			if (EditUpdate())
			{
				DocumentUtils.Open(GetCurrentCode(), BaseForm);
			}
		}

		/// <summary>
		/// Можно ли удалять документ
		/// </summary>
		private bool DeleteUpdate()
		{
			// Off while the search box has focus, since the Delete key is also the delete menu's
			// shortcut and would otherwise act on the grid while the user edits text.
			if (ForSelect || Grid.SelectedRow < 0 || _data == null || Grid.GetCount() <= 0 || _searchTextBox.Focused)
				return false;

			Guid currCode = GetCurrentCode();
			// Administrators may delete any document, other users only those IsOurDocument
			// accepts. The check reads the current row only, while Delete passes every selected
			// code.
			if (!(KApp.Context.Users.CurrentUser.IsAdmin() || KApp.Context.IsOurDocument(currCode)))
				return false;

			string typeID = GetCurrentType();
			var docMetadata = KApp.Context.Metadata.GetDocumentByType(typeID);

			return docMetadata != null && _docsForDelete.Any(d => d == docMetadata.ObjectName);
		}

		/// <summary>
		/// Удаляет документ
		/// </summary>
		private void Delete()
		{
			if (DeleteUpdate())
			{
				DocumentUtils.Delete(GetSelectedCodes(), BaseForm);

				Grid.ClearSelectedRows();
				_gridView.Focus();
			}
		}

		/// <summary>
		/// Устанавливает период работы журнала
		/// </summary>
		private void Interval()
		{
			// The dialog opens on the shared period when UseGlobalDates is on and returns both the
			// period and the flag; the flag is stored in the static field before SetInterval, so
			// the new dates also become the shared ones.
			using (JournalPeriodForm form = new JournalPeriodForm())
			{
				// передадим границы периода в форму
				form.UseGlobalDates = UseGlobalDates;
				form.StartDateTime = UseGlobalDates ? GlobalStartDate : StartDate;
				form.EndDateTime = UseGlobalDates ? GlobalEndDate : EndDate;

				if (form.ShowDialog() == DialogResult.OK)
				{
					UseGlobalDates = form.UseGlobalDates;
					SetInterval(form.StartDateTime, form.EndDateTime);
				}
			}
		}

		/// <summary>
		/// Sets this journal's period, copies it to the shared period while UseGlobalDates is on,
		/// then clears the selection and reloads; other journals pick up the shared dates in
		/// Active.
		/// </summary>
		private void SetInterval(DateTime startDateTime, DateTime endDateTime)
		{
			StartDate = startDateTime;
			EndDate = endDateTime;
			if (UseGlobalDates)
			{
				GlobalStartDate = startDateTime;
				GlobalEndDate = endDateTime;
			}

			// Запросим данные с сервера
			Grid.ClearSelectedRows();
			RefreshJournal(true);
		}

		/// <summary>
		/// Устанавливает фильтр в журнале
		/// </summary>
		private void Filter()
		{
			// Создадим диалог конструктора фильтра
			using (JournalFilterForm filterForm = new JournalFilterForm())
			{
				// The dialog receives the journal metadata before Init and the current template
				// before it is shown.
				filterForm.Journal = _journalMetadata;
				// Инициализируем его
				filterForm.Init();

				// Покажем окно
				filterForm.Template = _currentTemplate;

				if (filterForm.ShowDialog(ControlsHelper.MainForm) == DialogResult.OK)
				{
					// Deleting removes the current template from the list and leaves no filter in
					// effect.
					if (filterForm.DeleteTemplate)
					{
						_templates.Remove(_currentTemplate);
						_currentTemplate = null;
					}
					else
					{
						// Сохраним созданный фильтр

						var template = filterForm.Template;

						// A template with the current one's non-empty name replaces it at the same
						// index, a new non-empty name is appended, and an unnamed template is
						// applied but not kept in the list, so it gets no menu item. Editing
						// template "A" and saving as "A" replaces it; saving as "B" keeps "A" and
						// adds "B".
						if (_currentTemplate != null && _currentTemplate.Name == template.Name &&
						    !String.IsNullOrEmpty(template.Name))
						{
							int index = _templates.IndexOf(_currentTemplate);
							if (index >= 0)
								_templates[index] = template;
						}
						else if (!String.IsNullOrEmpty(template.Name))
						{
							_templates.Add(template);
						}

						_currentTemplate = template;
					}

					// Сохраним введеный последний шаблон
					TrySaveTemplates();

					// The list is saved before the menus are rebuilt and the grid reloaded with
					// the new filter.
					RebuildTemplates();

					Grid.ClearSelectedRows();
					RefreshJournal(true);
				}
					// Иначе надо вернуть фокус к журналу
				else
					_gridView.Focus();
			}
		}

		/// <summary>
		/// Скрыть/показать удаленные документы
		/// </summary>
		private void HideDeletedSwitch()
		{
			// The flag is sent as "HideDeleted" with the next request, so each toggle reloads the
			// journal.
			_hideDeleted = !_hideDeleted;

			Grid.ClearSelectedRows();
			RefreshJournal(true);
		}

		/// <summary>
		/// Скрыты ли удаленные документы
		/// </summary>
		private bool HideDeleted()
		{
			return _hideDeleted;
		}

		/// <summary>
		/// Можно ли сбросить фильтр
		/// </summary>
		private bool ClearFilterUpdate()
		{
			return _currentTemplate != null;
		}

		/// <summary>
		/// Сбрасывает фильтр в журнале
		/// </summary>
		private void ClearFilter()
		{
			// Clearing sends an empty filter on the next refresh and stores no last template name.
			_currentTemplate = null;

			RebuildTemplates();

			// Сохраним введеный последний шаблон
			TrySaveTemplates();

			Grid.ClearSelectedRows();
			RefreshJournal(true);
		}

		/// <summary>
		/// Можно ли печатать журнал
		/// </summary>
		private bool PrintUpdate()
		{
			return (_data != null) && (Grid.GetCount() > 0);
		}

		/// <summary>
		/// Печатает журнал
		/// </summary>
		private void Print()
		{
			if (PrintUpdate())
			{
				// The report header is one line with the period in short date form, taken from the
				// shared dates when they are on, the same dates the data was requested for.
				string[] filterString = new[]
				                        {
					                        "Период c " + (UseGlobalDates ? GlobalStartDate : StartDate).ToShortDateString() + " по " +
					                        (UseGlobalDates ? GlobalEndDate : EndDate).ToShortDateString()
				                        };
				// Titled with the journal name, or the hosting form's caption when the name is
				// null.
				ReportHelper.ShowReport(
					GridViewExporter.Render(Grid.Export(_journalMetadata.Name ?? FindForm()?.Text,
					                                    filterString)), FindForm());
			}
		}

		/// <summary>
		/// Обновить журнал
		/// </summary>
		void RefreshJournal()
		{
			// Parameterless form used after save events and group processing: clears the selection
			// and reloads without moving focus to the grid.
			Grid.ClearSelectedRows();
			RefreshJournal(false);
		}

		/// <summary>
		/// Обновить журнал
		/// </summary>
		void RefreshJournal(bool switchFocus)
		{
			// Проверим не выполняется ли уже обновление
			if (KApp.Context != null && !_inRefresh && !_inGroupProcessing)
			{
				// Skipped while a request is pending or _inGroupProcessing is set, so overlapping
				// calls are dropped rather than queued.
				var form = FindForm();
				// _inRefresh stays set until the callback runs; clearing _isNoActual here stops
				// Active from reloading again for changes seen before this request.
				_inRefresh = true;
				_isNoActual = false;
				var serviceName = _journalMetadata.ServiceName;
				// A journal without its own service name uses the hosting form's default service.
				if (String.IsNullOrEmpty(serviceName))
				{
					var formMetadata = BaseForm.Root.BaseMetadata as FormMetadata;
					if (formMetadata != null)
					{
						serviceName = formMetadata.DefaultServiceName;
					}
				}
				var service = KApp.Context.Services.GetService(serviceName);

				// Создадим контекст запрашиваемого метода
				var context = service.CreateContext(_journalMetadata.MethodName);

				// Установим параметры
				context["StartDate"] = UseGlobalDates ? GlobalStartDate : StartDate;
				context["EndDate"] = UseGlobalDates ? GlobalEndDate : EndDate;

				// Установим метаданные журнала 
				context["JournalControl"].SetValue(_journalMetadata.Clone());

				// Установим фильтр
				object[] filter = new object[] {};


					// The filter is the template's field conditions followed by its document list;
					// Union also drops duplicate entries. Without a template an empty array is
					// sent.
					if (_currentTemplate != null)
						filter = _currentTemplate.Fields.Select(f => f as object).Union(_currentTemplate.Documents.Select(d => d as object)).ToArray();

				context["Filter"].SetValue(filter);

				// Установим настройки (скрыть удаленные)
				context["HideDeleted"] = _hideDeleted;

				// Список показанных столбцов
				context["VisibleColumns"].SetValue(Grid.VisibleColumns.Select(c => c.FieldName).ToArray());

				// The request is tied to the hosting form; the callback receives the result
				// context, and a null context leaves the grid as it was.
				AsyncFormRequest request = new AsyncFormRequest(KApp.Context, form);

				request.InvokeServiceMethod(service, context, null, (requestId, resultContext) =>
				                                              {
				                                              	// Cleared first so later refreshes can run even if
				                                              	// handling this result throws.
				                                              	_inRefresh = false;
				                                              	if (resultContext != null)
				                                              	{
				                                              		// The code of the row selected before the reload is
				                                              		// read while _data still holds the old rows.
				                                              		Guid? oldSelectedCode = null;

				                                              		// Надо найти старое выделенное и выделить его, если он есть
				                                              		if ((_data != null) && (Grid.GetCount() > 0) &&
				                                              		    ((0 <= Grid.SelectedRow) && (Grid.SelectedRow < Grid.GetCount())))
				                                              		{
				                                              			oldSelectedCode = GetCurrentCode();
				                                              		}

				                                              		// Получим результат запроса
				                                              		_data = resultContext["Result"].GetValue() as QueryResult;
				                                              		
				                                              		Grid.DataSource = _data;

				                                              		if (_newDocCode.HasValue || oldSelectedCode.HasValue)
				                                              		{
				                                              			if (_data != null)
				                                              			{
				                                              				// Rows are scanned from the last up. The
				                                              				// just-created document wins: reaching it selects
				                                              				// it, clears _newDocCode and stops; reaching the
				                                              				// previous selection selects it but keeps scanning
				                                              				// while a new code is pending. With the old row at
				                                              				// index 5 and the new one at 2, index 5 is selected
				                                              				// first, then 2. A new code not found stays set for
				                                              				// the next refresh.
				                                              				for (int i = _data.Count - 1; i >= 0; --i)
				                                              				{
				                                              					// Position moves the result's cursor so the indexer
				                                              					// below reads row i.
				                                              					_data.Position = i;
				                                              					if (_newDocCode.HasValue &&
				                                              					    ((Guid) _data[KApp.Context.Metadata.CommonDocuments.DocCodeField] ==
				                                              					     _newDocCode.Value))
				                                              					{
				                                              						Grid.SetRawSelectedRow(i);
				                                              						_newDocCode = null;
				                                              						break;
				                                              					}
				                                              					else if (oldSelectedCode.HasValue &&
				                                              					         ((Guid) _data[KApp.Context.Metadata.CommonDocuments.DocCodeField] ==
				                                              					          oldSelectedCode.Value))
				                                              					{
				                                              						if (Grid.SelectedRow != i)
				                                              						{
				                                              							Grid.SetRawSelectedRow(i);
				                                              						}

				                                              						if (!_newDocCode.HasValue)
				                                              						{
				                                              							break;
				                                              						}
				                                              					}
				                                              				}
				                                              			}
				                                              		}

				                                              		if (switchFocus)
				                                              		{
				                                              			_gridView.Focus();
				                                              		}

																	// A LastDate value opens the quick period drop-down
																	// below the toolbar at the main form's left edge,
																	// offering periods counted back from that date.
																	if (!resultContext["LastDate"].IsNull())
																	{
																		_lastDate = (DateTime)resultContext["LastDate"];
																		var point = PointToScreen(new Point(_interval.Bounds.X, _toolBar.Bounds.Bottom));
																		point.X = ControlsHelper.MainForm.Bounds.Left;
																		_toolDrop.Show(point, ToolStripDropDownDirection.BelowRight);

																	}
																	else
																	{
																		_lastDate = null;
																	}
				                                              }
				                                              });
			}
		}

		/// <summary>
		/// Можно ли отменить
		/// </summary>
		private bool UnregistUpdate()
		{
			// Requires a registered current row, the same owner-or-administrator rule as delete,
			// and the row's type in the unregister list.
			if (ForSelect || Grid.SelectedRow < 0 || _data == null || Grid.GetCount() <= 0
			    || GetCurrentStatus() != DocumentStatus.Registered)
				return false;

			Guid currCode = GetCurrentCode();
			if (!(KApp.Context.Users.CurrentUser.IsAdmin() || KApp.Context.IsOurDocument(currCode)))
				return false;

			string typeID = GetCurrentType();
			var docMetadata = KApp.Context.Metadata.GetDocumentByType(typeID);

			return docMetadata != null && _docsForUnregister.Any(d => d == docMetadata.ObjectName);
		}

		/// <summary>
		/// Отмена регистрации документа
		/// </summary>
		private void Unregist()
		{
			if (UnregistUpdate())
			{
				DocumentUtils.Unregist(GetCurrentCode(), BaseForm);
				_gridView.Focus();
			}
		}

		/// <summary>
		/// Можно ли показать маршрутизацию документа
		/// </summary>
		private bool ShowActionsUpdate()
		{
			return Grid.SelectedRow >= 0 && _data != null && Grid.GetCount() > 0;
		}

		/// <summary>
		/// Показать маршрутизацию документа
		/// </summary>
		private void ShowActions()
		{
			if (ShowActionsUpdate())
			{
				DocumentUtils.ShowActions(GetCurrentCode());
			}
		}

		/// <summary>
		/// Можно ли показать журнал событий по документу
		/// </summary>
		private bool ShowEventLogUpdate()
		{
			return Grid.SelectedRow >= 0 && _data != null && Grid.GetCount() > 0;
		}

		/// <summary>
		/// Показать журнал событий документа
		/// </summary>
		private void ShowEventLog()
		{
			// Relies on a current row: the code is passed as text together with the table name of
			// the row's document type.
			Guid currCode = GetCurrentCode();
			var typeID = GetCurrentType();
			var docMetadata = KApp.Context.Metadata.GetDocumentByType(typeID);
			ControlsHelper.ShowEventLog(currCode.ToString(), docMetadata.TableName);
		}

		/// <summary>
		/// Можно ли выполнить поиск
		/// </summary>
		private bool SearchUpdate()
		{
			// Needs both a non-empty search text and loaded rows; Enter in the search box calls
			// Search directly without this check.
			return Grid.SelectedRow >= 0 && _data != null && Grid.GetCount() > 0 && !String.IsNullOrEmpty(_searchTextBox.Text);
		}

		/// <summary>
		/// Поиск текста
		/// </summary>
		private void Search()
		{
			Grid.SearchAuto(_searchTextBox.Text);
		}

		private void SearchTextBoxKeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter)
			{
				Search();
			}
		}

		private void SelectDocument()
		{
			// Acts only in picker mode; the document is loaded from the repository by the current
			// row's code.
			if (ForSelect && (Grid.SelectedRow >= 0) && (_data != null) && (Grid.GetCount() > 0))
			{
				Selected?.Invoke(KApp.Context.Repository.GetDocument(GetCurrentCode()));
			}
		}

		# endregion

		#endregion

		#region Events

		/// <summary>
		/// По двойному щелчку мышью насяет редактирование документа
		/// </summary>
		private void GridViewDoubleClick(object sender, EventArgs e)
		{
			// A double-click with Control held does nothing.
			if ((ModifierKeys & Keys.Control) == Keys.Control)
				return;

			// Edit does nothing in picker mode and SelectDocument does nothing outside it, so at
			// most one of them acts.
			Edit();
			SelectDocument();
		}

		# region IEventSubscriber Members

		/// <summary>
		/// Only save events are received; a new array is returned on each read.
		/// </summary>
		public IEnumerable<string> Events
		{
			get { return new[] {"AfterSaveObject"}; }
		}

		public void EventReceived(EventData data)
		{
			// Если запрос выполняется запрос
			if (!_inRefresh)
			{
				// Only object events count; the saved object must be a document this journal
				// lists, or any known document when the journal is common.
				var objEvent = data as ObjectEventData;
				if (objEvent != null)
				{
					if (_journalMetadata.Documents.Any(d => d.Name == objEvent.ObjectName) ||
					    (KApp.Context.Metadata.Documents.Any(d => d.ObjectName == objEvent.ObjectName) && _journalMetadata.IsCommon))
					{
						// The active window reloads through BeginInvoke, which queues the call on
						// the thread that owns the control; an inactive one is only marked stale
						// and reloads in Active.
						if (BaseForm == CommonWindowsManager.Instance.GetActiveForm())
						{
							BeginInvoke(new Action(RefreshJournal));
						}
						else
						{
							_isNoActual = true;
						}
					}
				}
			}
		}

		#endregion

		#region IActiveReceiver Members

		/// <summary>
		/// При получении фокуса
		/// </summary>
		public void Active()
		{
			// Reloads when a save was seen while inactive, or when another journal changed the
			// shared period, copying the shared dates in first.
			if (_isNoActual || (UseGlobalDates && (GlobalStartDate != StartDate || GlobalEndDate != EndDate)))
			{
				// И выставить даты, если нужно
				if (UseGlobalDates)
				{
					StartDate = GlobalStartDate;
					EndDate = GlobalEndDate;
				}

				// Обновим журнал
				Grid.ClearSelectedRows();
				RefreshJournal(true);
			}
		}

		#endregion

		#region Gui

		/// <summary>
		/// По нажатию на Enter
		/// </summary>
		private void GridViewKeyDown(object sender, KeyEventArgs e)
		{
			// Enter edits or, in picker mode, selects; F3 moves to the search box with its text
			// selected.
			switch (e.KeyCode)
			{
				case Keys.Enter:
					Edit();
					SelectDocument();
					break;
				case Keys.F3:
					_searchTextBox.SelectAll();
					_searchTextBox.Focus();
					break;
			}
		}

		internal void WriteToConsole(ConsoleMessage message)
		{
			// Messages go to the console of the hosting BaseForm.
			ApplicationBootstrap.WriteToConsole(ControlsHelper.FindBaseForm(this), message);
		}

		#endregion

		#region Групповая обработка

		private bool ContinueGroupProcessingUpdate()
		{
			return true;
		}

		private bool ContinueGroupProcessingVisible()
		{
			return _inGroupProcessing;
		}

		/// <summary>
		/// Resumes the paused run with its stored status; _inGroupProcessing is still set, so
		/// ToStatus skips the warning and keeps the captured codes and index.
		/// </summary>
		private void ContinueGroupProcessing()
		{
			ToStatus(_lastGroupStatus);
		}

		private bool BreakGroupProcessingUpdate()
		{
			return true;
		}

		private bool BreakGroupProcessingVisible()
		{
			return _inGroupProcessing;
		}

		private void BreakGroupProcessing()
		{
			// Breaking only clears the flags; a following new group command takes its list anew.
			_inGroupProcessing = false;
			_lastGroupIndex = 0;
		}

		/// <summary>
		/// Each group command is available only when no run is active or paused, and starts from
		/// the first document.
		/// </summary>
		private bool GroupRegUpdate()
		{
			return !_inGroupProcessing;
		}

		private void GroupReg()
		{
			_lastGroupIndex = 0;
			ToStatus(DocumentStatus.Registered);
		}

		private bool GroupUnregUpdate()
		{
			return !_inGroupProcessing;
		}

		private void GroupUnreg()
		{
			_lastGroupIndex = 0;
			ToStatus(DocumentStatus.Unregistered);
		}

		private bool GroupDeleteUpdate()
		{
			return !_inGroupProcessing;
		}

		private void GroupDelete()
		{
			_lastGroupIndex = 0;
			ToStatus(DocumentStatus.Deleted);
		}

		private bool GroupUndeleteUpdate()
		{
			return !_inGroupProcessing;
		}

		/// <summary>
		/// Undelete uses the same target status as unregistering: Unregistered.
		/// </summary>
		private void GroupUndelete()
		{
			_lastGroupIndex = 0;
			ToStatus(DocumentStatus.Unregistered);
		}

		/// <summary>
		/// Collects the code of every row the grid currently holds, selected or not, in grid order;
		/// rows that are not QueryResult items are skipped.
		/// </summary>
		private List<Guid> GetGroupCodes()
		{
			List<Guid> result = new List<Guid>();
			int count = Grid.GetCount();
			for (int i = 0; i < count; i++)
			{
				var row = Grid.Data.GetRow(i) as QueryResult;
				if (row != null)
					result.Add((Guid)row[KApp.Context.Metadata.CommonDocuments.DocCodeField]);
			}
			return result;
		}

		/// <summary>
		/// Moves all listed documents to the given status on a background task. A fresh start asks
		/// for confirmation naming the target status and drops the old code list; a resume skips
		/// both. The flag, status and a new progress window are set on the UI thread before the
		/// task starts.
		/// </summary>
		private void ToStatus(DocumentStatus status)
		{
			if (!_inGroupProcessing)
			{
				// Statuses outside the three cases keep the unknown label.
				string statusName = LocalHelper.GetLocalString("#Document/Status/Unknown");
				switch (status)
				{
					case DocumentStatus.Deleted:
						statusName = LocalHelper.GetLocalString("#Document/Status/Deleted");
						break;
					case DocumentStatus.Registered:
						statusName = LocalHelper.GetLocalString("#Document/Status/Registered");
						break;
					case DocumentStatus.Unregistered:
						statusName = LocalHelper.GetLocalString("#Document/Status/Unregistered");
						break;
					default:
						break;
				}

				string message = string.Format(LocalHelper.GetLocalString("#Journal/GroupProcessingWarning"), statusName);

				// Answering No leaves all run state unchanged.
				if (
					UiServices.Current.Dialogs.Show(message, LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo, UiMessageIcon.Warning, null) == UiDialogResult.No)
				{
					return;
				}
				_groupCodes = null;
			}

			// Set before the progress window appears, so the group commands turn off and
			// RefreshJournal is refused for the whole run.
			_inGroupProcessing = true;
			_lastGroupStatus = status;
			_progress = new Progress();
			Progress.Show(_progress, ControlsHelper.FindBaseForm(this));

			var progressMessage = LocalHelper.GetLocalString("#Journal/GroupProcessingInProgress");
			Progress.SetStatus(_progress, progressMessage, 0, 0);

			// Стартуем обработку выделенных документов
			Task.Run(() => {
				// The code list is captured once per run and kept across pauses, so "continue"
				// resumes over the same documents even if the grid was refreshed or re-filtered in
				// between; it is cleared after the last document is reached, by a failure or by a fresh start.
				if (_groupCodes == null)
					_groupCodes = GetGroupCodes();
				// A resume starts at the stored index, retrying the refused document.
				for (int i = _lastGroupIndex; i < _groupCodes.Count; ++i)
				{
					Guid code = _groupCodes[i];
					var document = KApp.Context.Repository.GetDocument(code);
					// Recorded before processing, so after a refusal it points at the refused
					// document.
					_lastGroupIndex = i;
					// Progress is updated for every document up to 100 codes, else every tenth:
					// with 250 codes, at indexes 0, 10 up to 240, 25 updates, each posted to the
					// UI thread with BeginInvoke.
					if (_groupCodes.Count <= 100 || i % 10 == 0)
					{
						BeginInvoke(new Action(() =>
						                       {
						                       	// The posted update may run after the run ended and
						                       	// cleared the list, or after the window was
						                       	// disposed; both are checked.
						                       	if (_groupCodes != null)
						                       	{
						                       		if (!_progress.IsDisposed)
						                       		{
						                       			Progress.SetStatus(_progress, progressMessage, i, _groupCodes.Count);
						                       		}
						                       	}
						                       }));
					}
					// A cancelled result stops the run: the reason and the result's console
					// messages are written, the grid row with the refused document's list index is
					// selected, the progress window closes and the task returns with
					// _inGroupProcessing still set, so Continue or Break comes next.
					var result = KApp.Context.Repository.ProcessDocumentTo(document, status);
					if (result.Canceled)
					{
						// Вывести ошибку в консоль
						BeginInvoke(new Action(() =>
						                       {
						                       	BaseForm form = ControlsHelper.FindBaseForm(this);
						                       	// Выведем сообщение в консоль
						                       	ApplicationBootstrap.WriteToConsole(form, new ConsoleMessage() {Message = result.CancelReason, Type = MessageType.Warning});

						                       	foreach (ConsoleMessage message in result.Console.GetMessages())
						                       	{
						                       		ApplicationBootstrap.WriteToConsole(form, message);
						                       	}

						                       	Grid.SelectedRow = _lastGroupIndex;

						                       	// удалим прогресс
						                       	Progress.Hide(_progress, form);
						                       	_progress.Dispose();
						                       }));
						return;
					}
				}
				// Finishing is detected by the index reaching the last code; a refusal, even of the
				// last document, returns above and the run stays paused.
				if (_groupCodes.Count == 0 || _lastGroupIndex == _groupCodes.Count - 1)
				{
					// State is reset on the worker thread before the UI work is posted, so the
					// refresh in it is not refused by the flag.
					_lastGroupIndex = 0;
					_inGroupProcessing = false;
					_groupCodes = null;

					BeginInvoke(new Action(() =>
					                       {
					                       	// удалим прогресс
					                       	Progress.Hide(_progress, _baseForm);
					                       	_progress.Dispose();
					                       	RefreshJournal();
					                       }));
				}
			}).ContinueWith(t => BeginInvoke(new Action(() =>
			                                           {
			                                           	// A document that could not be fetched or processed ends the run, with its
			                                           	// error in the console.
			                                           	_lastGroupIndex = 0;
			                                           	// Runs only when the task faulted. The flag is
			                                           	// cleared before RefreshJournal, which would be
			                                           	// skipped while it is set, and the first inner
			                                           	// exception's message goes to the console.
			                                           	_inGroupProcessing = false;
			                                           	_groupCodes = null;
			                                           	Progress.Hide(_progress, BaseForm);
			                                           	_progress.Dispose();
			                                           	RefreshJournal();
			                                           	WriteToConsole(new ConsoleMessage() {Type = MessageType.Error, Message = t.Exception.InnerException.Message});
			                                           })), TaskContinuationOptions.OnlyOnFaulted);
		}

		/// <summary>
		/// Можно ли сохранять выделенные документы в файл
		/// </summary>
		private bool GroupSaveDocumentsUpdate()
		{
			// Always available, even with an empty grid or a run in progress.
			return true;
		}

		/// <summary>
		/// Сохранение выделенных документов в файл
		/// </summary>
		private void GroupSaveDocuments()
		{
			using (SaveFileDialog sfd = new SaveFileDialog())
			{
				// Default file name from the form caption and the period; colons from the time
				// part are replaced with underscores because Windows file names cannot contain
				// them.
				sfd.FileName = $"{BaseForm.Text} {StartDate} - {EndDate}.json".Replace(":", "_");
				if (sfd.ShowDialog() == DialogResult.OK)
				{
					var dataPacket = new DataPacket(KApp.Context);
					// Each packet gets a fresh id.
					dataPacket.Id = Guid.NewGuid();
					// Every row the grid holds is exported, not only the selected ones. Each
					// document's status is set to Unregistered on the object just loaded before it
					// is added, followed by its attachments when its type defines attachment
					// metadata.
					foreach (Guid code in GetGroupCodes())
					{
						var doc = KApp.Context.Repository.GetDocument(code);
						doc.Status = DocumentStatus.Unregistered;
						dataPacket.AddObject(doc, 1, KApp.Context);
						if (doc.MetaData.AttachmentMetadata != null)
						{
							var attachments = KApp.Context.Repository.GetAllAttachments(doc.MetaData.ObjectName, code);
							if (attachments != null && attachments.Any())
							{
								foreach (var att in attachments)
								{
									dataPacket.AddObject(att);
								}
							}
						}
					}
					var dataPacketStr = dataPacket.ToJson();
					// Only the file write is guarded; its error message is shown in a dialog.
					try
					{
						File.WriteAllText(sfd.FileName, dataPacketStr);
					}
					catch (Exception e)
					{
						UiServices.Current.Dialogs.ShowError(e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Можно ли загружать выделенные документы из файла
		/// </summary>
		private bool GroupLoadDocumentsUpdate()
		{
			return true;
		}

		/// <summary>
		/// Загрузка документов из файла
		/// </summary>
		private void GroupLoadDocuments()
		{
			using (OpenFileDialog openFileDialog = new OpenFileDialog())
			{
				openFileDialog.Filter = "json|*.json";
				// Reading and parsing happen on the UI thread; failures there are shown in a
				// dialog before any state changes.
				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					try
					{
						string packetStr = System.IO.File.ReadAllText(openFileDialog.FileName);
						var incomePacket = DataPacket.ParseJson(KApp.Context, packetStr);

						var progress = new Progress();
						Progress.Show(progress, ControlsHelper.FindBaseForm(this));
						var progressMessage = LocalHelper.GetLocalString("#Journal/GroupLoadProgress");
						Progress.SetStatus(progress, progressMessage, 0, 0);

						// Set so RefreshJournal and the group commands stay off until the load
						// ends.
						_inGroupProcessing = true;
						// Стартуем загрузку
						Task.Run(() =>
						         {
						         	// Objects are applied in packet order on a background thread;
						         	// each may be a dictionary item, an attachment or a document.
						         	foreach (var x in incomePacket.GetObjects())
						         	{
						         		var dictionary = x as DictionaryObject;
						         		if (dictionary != null)
						         		{
						         			var item = KApp.Context.Repository.GetDictionaryItem(dictionary.MetaData.ObjectName, dictionary.Code);
						         			// A dictionary item is written only when it is missing
						         			// or its stored LastUpdate is older; a missing stored
						         			// date counts as the earliest DateTime, so any
						         			// incoming date is newer. The last argument is true
						         			// only when no item exists.
						         			if (item == null || item.LastUpdate.GetValueOrDefault() < dictionary.LastUpdate)
						         			{
						         				KApp.Context.Repository.SaveChanges(new DictionaryObject(dictionary.MetaData.ObjectName, KApp.Context.Name, dictionary.GetRawData(), item == null));
						         			}
						         		}
						         		var attachment = x as AttachmentObject;
						         		if (attachment != null)
						         		{
						         			KApp.Context.Repository.SaveChanges(attachment);
						         		}
						         		var document = x as DocumentObject;
						         		if (document != null)
						         		{
						         			var currentDocument = KApp.Context.Repository.GetDocument(document.Code);
						         			// A registered document already in the repository is
						         			// unregistered before the incoming version is saved;
						         			// documents in other states or not yet stored are
						         			// saved directly.
						         			if (currentDocument != null && currentDocument.Status == DocumentStatus.Registered)
						         			{
						         				KApp.Context.Repository.ProcessDocumentTo(currentDocument, DocumentStatus.Unregistered);
						         			}
						         			KApp.Context.Repository.SaveChanges(document);
						         		}
						         	}
						         }).ContinueWith(t =>
						                         {
						                         	// The continuation runs whatever the outcome and
						                         	// posts the cleanup to the UI thread: the flag is
						                         	// reset before the refresh so it is not skipped,
						                         	// then each inner exception of a fault is written to
						                         	// the console.
						                         	BeginInvoke(new Action(() =>
						                         	                       {
						                         	                       	// удалим прогресс
						                         	                       	_inGroupProcessing = false;
						                         	                       	Progress.Hide(progress, BaseForm);
						                         	                       	progress.Dispose();
						                         	                       	RefreshJournal();
						                         	                       	if (t.Exception != null)
						                         	                       	{
						                         	                       		var exception = t.Exception;
						                         	                       		if (exception != null)
						                         	                       		{
						                         	                       			foreach (var e in exception.InnerExceptions)
						                         	                       			{
						                         	                       				WriteToConsole(new ConsoleMessage() {Type = MessageType.Error, Message = e.Message});
						                         	                       			}
						                         	                       		}
						                         	                       		else
						                         	                       		{
						                         	                       			WriteToConsole(new ConsoleMessage() {Type = MessageType.Error, Message = t.Exception.Message});
						                         	                       		}
						                         	                       	}
						                         	                       }));
						                         });
					}
					catch (Exception e)
					{
						UiServices.Current.Dialogs.ShowError(e.Message);
					}
				}
			}
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Disposes the designer components; subscriber removal and the drop-down's disposal happen
		/// in the Disposed handler set up by the constructor.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._toolBar = new System.Windows.Forms.ToolStrip();
			this._contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this._enterMenu = new System.Windows.Forms.ToolStripMenuItem();
			this._enterOnMenu = new System.Windows.Forms.ToolStripMenuItem();
			this._copyMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this._editMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this._deleteMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
			this._intervalMenu = new System.Windows.Forms.ToolStripMenuItem();
			this._filterMenu = new System.Windows.Forms.ToolStripMenuItem();
			this._clearFilterMenu = new System.Windows.Forms.ToolStripMenuItem();
			this._refreshMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
			this._unregisterMenu = new System.Windows.Forms.ToolStripMenuItem();
			this._showActionsMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
			this._showEventsLogMenu = new System.Windows.Forms.ToolStripMenuItem();
			this._enter = new System.Windows.Forms.ToolStripButton();
			this._enterOn = new System.Windows.Forms.ToolStripButton();
			this._copy = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this._edit = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this._delete = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this._interval = new System.Windows.Forms.ToolStripButton();
			this._filterButton = new System.Windows.Forms.ToolStripSplitButton();
			this._clearFilter = new System.Windows.Forms.ToolStripButton();
			this._refresh = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
			this._toolsButton = new System.Windows.Forms.ToolStripSplitButton();
			this._hideDeletedToolMenu = new System.Windows.Forms.ToolStripMenuItem();
			this._groupProcessingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._continueGroupProcessingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._breakGroupProcessingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._groupRegMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._groupUnregMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._groupDeleteMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._groupUndeleteMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._printJournal = new System.Windows.Forms.ToolStripButton();
			this._searchButton = new System.Windows.Forms.ToolStripButton();
			this._searchTextBox = new Prisanix.UI.WinForms.Controls.CommonControls.NotDefaultToolStripTextBox();
			this._gridView = new Prisanix.UI.WinForms.GridView.GridView();
			this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
			this._groupSaveLoadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._groupSaveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._groupLoadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this._toolBar.SuspendLayout();
			this._contextMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// _toolBar
			// 
			this._toolBar.AllowMerge = false;
			this._toolBar.ContextMenuStrip = this._contextMenu;
			this._toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._enter,
            this._enterOn,
            this._copy,
            this.toolStripSeparator1,
            this._edit,
            this.toolStripSeparator2,
            this._delete,
            this.toolStripSeparator3,
            this._interval,
            this._filterButton,
            this._clearFilter,
            this._refresh,
            this.toolStripSeparator9,
            this._toolsButton,
            this._printJournal,
            this._searchButton,
            this._searchTextBox});
			this._toolBar.Location = new System.Drawing.Point(0, 0);
			this._toolBar.Name = "_toolBar";
			this._toolBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._toolBar.Size = new System.Drawing.Size(972, 25);
			this._toolBar.Stretch = true;
			this._toolBar.TabIndex = 1;
			// 
			// _contextMenu
			// 
			this._contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._enterMenu,
            this._enterOnMenu,
            this._copyMenu,
            this.toolStripSeparator4,
            this._editMenu,
            this.toolStripSeparator5,
            this._deleteMenu,
            this.toolStripSeparator6,
            this._intervalMenu,
            this._filterMenu,
            this._clearFilterMenu,
            this._refreshMenu,
            this.toolStripSeparator7,
            this._unregisterMenu,
            this._showActionsMenu,
            this.toolStripSeparator8,
            this._showEventsLogMenu});
			this._contextMenu.Name = "_contextMenu";
			this._contextMenu.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this._contextMenu.Size = new System.Drawing.Size(246, 320);
			// 
			// _enterMenu
			// 
			this._enterMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_add;
            this._enterMenu.Name = "_enterMenu";
			this._enterMenu.ShortcutKeys = System.Windows.Forms.Keys.Insert;
			this._enterMenu.Size = new System.Drawing.Size(245, 22);
			this._enterMenu.Text = "#Journal/NewDocument";
			// 
			// _enterOnMenu
			// 
			this._enterOnMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_export;
            this._enterOnMenu.Name = "_enterOnMenu";
			this._enterOnMenu.ShortcutKeys = System.Windows.Forms.Keys.LButton | System.Windows.Forms.Keys.MButton | System.Windows.Forms.Keys.Back | System.Windows.Forms.Keys.Space | System.Windows.Forms.Keys.Alt;
			this._enterOnMenu.Size = new System.Drawing.Size(245, 22);
			this._enterOnMenu.Text = "#Journal/EnterOn";
			// 
			// _copyMenu
			// 
			this._copyMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.documents_flat_two;
            this._copyMenu.Name = "_copyMenu";
			this._copyMenu.ShortcutKeys = System.Windows.Forms.Keys.F5;
			this._copyMenu.Size = new System.Drawing.Size(245, 22);
			this._copyMenu.Text = "#Copy";
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(242, 6);
			// 
			// _editMenu
			// 
			this._editMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_edit;
            this._editMenu.Name = "_editMenu";
			this._editMenu.ShortcutKeys = System.Windows.Forms.Keys.F4;
			this._editMenu.Size = new System.Drawing.Size(245, 22);
			this._editMenu.Text = "#Edit";
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(242, 6);
			// 
			// _deleteMenu
			// 
			this._deleteMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_delete2;
            this._deleteMenu.Name = "_deleteMenu";
			this._deleteMenu.ShortcutKeys = System.Windows.Forms.Keys.Delete;
			this._deleteMenu.Size = new System.Drawing.Size(245, 22);
			this._deleteMenu.Text = "#MarkForDelete";
			// 
			// toolStripSeparator6
			// 
			this.toolStripSeparator6.Name = "toolStripSeparator6";
			this.toolStripSeparator6.Size = new System.Drawing.Size(242, 6);
			// 
			// _intervalMenu
			// 
			this._intervalMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.calendar_selection;
            this._intervalMenu.Name = "_intervalMenu";
			this._intervalMenu.ShortcutKeys = System.Windows.Forms.Keys.F6;
			this._intervalMenu.Size = new System.Drawing.Size(245, 22);
			this._intervalMenu.Text = "#Journal/Interval";
			// 
			// _filterMenu
			// 
			this._filterMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.filter;
            this._filterMenu.Name = "_filterMenu";
			this._filterMenu.ShortcutKeys = System.Windows.Forms.Keys.F7;
			this._filterMenu.Size = new System.Drawing.Size(245, 22);
			this._filterMenu.Text = "#Filter";
			// 
			// _clearFilterMenu
			// 
			this._clearFilterMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.filter_delete2;
            this._clearFilterMenu.Name = "_clearFilterMenu";
			this._clearFilterMenu.ShortcutKeys = System.Windows.Forms.Keys.F7 | System.Windows.Forms.Keys.Shift;
			this._clearFilterMenu.Size = new System.Drawing.Size(245, 22);
			this._clearFilterMenu.Text = "#Clear";
			// 
			// _refreshMenu
			// 
			this._refreshMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.refresh_update;
            this._refreshMenu.Name = "_refreshMenu";
			this._refreshMenu.ShortcutKeys = System.Windows.Forms.Keys.F5 | System.Windows.Forms.Keys.Control;
			this._refreshMenu.Size = new System.Drawing.Size(245, 22);
			this._refreshMenu.Text = "#Refresh";
			// 
			// toolStripSeparator7
			// 
			this.toolStripSeparator7.Name = "toolStripSeparator7";
			this.toolStripSeparator7.Size = new System.Drawing.Size(242, 6);
			// 
			// _unregisterMenu
			// 
            this._unregisterMenu.Name = "_unregisterMenu";
			this._unregisterMenu.ShortcutKeys = System.Windows.Forms.Keys.F8;
			this._unregisterMenu.Size = new System.Drawing.Size(245, 22);
			this._unregisterMenu.Text = "#Unreg";
			// 
			// _showActionsMenu
			// 
            this._showActionsMenu.Name = "_showActionsMenu";
			this._showActionsMenu.ShortcutKeys = System.Windows.Forms.Keys.F11;
			this._showActionsMenu.Size = new System.Drawing.Size(245, 22);
			this._showActionsMenu.Text = "#Journal/DocumentActions";
			// 
			// toolStripSeparator8
			// 
			this.toolStripSeparator8.Name = "toolStripSeparator8";
			this.toolStripSeparator8.Size = new System.Drawing.Size(242, 6);
			// 
			// _showEventsLogMenu
			// 
			this._showEventsLogMenu.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.history;
            this._showEventsLogMenu.Name = "_showEventsLogMenu";
			this._showEventsLogMenu.ShortcutKeys = System.Windows.Forms.Keys.F9;
			this._showEventsLogMenu.Size = new System.Drawing.Size(245, 22);
			this._showEventsLogMenu.Text = "#Journal/EventLog";
			// 
			// _enter
			// 
			this._enter.Enabled = false;
			this._enter.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_add;
			this._enter.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._enter.Margin = new System.Windows.Forms.Padding(4, 1, 0, 2);
            this._enter.Name = "_enter";
			this._enter.Size = new System.Drawing.Size(157, 22);
			this._enter.Text = "#Journal/NewDocument";
			// 
			// _enterOn
			// 
			this._enterOn.Enabled = false;
			this._enterOn.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_export;
			this._enterOn.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._enterOn.Name = "_enterOn";
			this._enterOn.Size = new System.Drawing.Size(120, 22);
			this._enterOn.Text = "#Journal/EnterOn";
			// 
			// _copy
			// 
			this._copy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._copy.Enabled = false;
			this._copy.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.documents_flat_two;
			this._copy.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._copy.Name = "_copy";
			this._copy.Size = new System.Drawing.Size(23, 22);
			this._copy.Text = "#Copy";
            // 
			// toolStripSeparator1
			// 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// _edit
			// 
			this._edit.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._edit.Enabled = false;
			this._edit.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_edit;
			this._edit.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._edit.Name = "_edit";
			this._edit.Size = new System.Drawing.Size(23, 22);
			this._edit.Text = "#Edit";
            // 
			// toolStripSeparator2
			// 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// _delete
			// 
			this._delete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._delete.Enabled = false;
			this._delete.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_delete2;
			this._delete.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._delete.Name = "_delete";
			this._delete.Size = new System.Drawing.Size(23, 22);
			this._delete.Text = "#MarkForDelete";
            // 
			// toolStripSeparator3
			// 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
			// 
			// _interval
			// 
			this._interval.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.calendar_selection;
			this._interval.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._interval.Name = "_interval";
			this._interval.Size = new System.Drawing.Size(116, 22);
			this._interval.Text = "#Journal/Interval";
			// 
			// _filterButton
			// 
			this._filterButton.DropDownButtonWidth = 18;
			this._filterButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.filter;
			this._filterButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._filterButton.Name = "_filterButton";
			this._filterButton.Size = new System.Drawing.Size(79, 22);
			this._filterButton.Text = "#Filter";
			// 
			// _clearFilter
			// 
			this._clearFilter.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._clearFilter.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.filter_delete2;
			this._clearFilter.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._clearFilter.Name = "_clearFilter";
			this._clearFilter.Size = new System.Drawing.Size(23, 22);
			this._clearFilter.Text = "#ClearFilter";
            // 
			// _refresh
			// 
			this._refresh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._refresh.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.refresh_update;
			this._refresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._refresh.Name = "_refresh";
			this._refresh.Size = new System.Drawing.Size(23, 22);
			this._refresh.Text = "#Refresh";
            // 
			// toolStripSeparator9
			// 
            this.toolStripSeparator9.Name = "toolStripSeparator9";
			this.toolStripSeparator9.Size = new System.Drawing.Size(6, 25);
			// 
			// _toolsButton
			// 
            this._toolsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._toolsButton.DropDownButtonWidth = 18;
            this._toolsButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._hideDeletedToolMenu,
            this._groupProcessingMenuItem, this._groupSaveLoadMenuItem});
			this._toolsButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.tools;
			this._toolsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._toolsButton.Name = "_toolsButton";
			this._toolsButton.Size = new System.Drawing.Size(39, 22);
			this._toolsButton.Text = "#Options";
			// 
			// _hideDeletedToolMenu
			// 
            this._hideDeletedToolMenu.Name = "_hideDeletedToolMenu";
			this._hideDeletedToolMenu.Size = new System.Drawing.Size(214, 22);
			this._hideDeletedToolMenu.Text = "#Journal/HideDeleted";
			// 
            // _groupProcessingMenuItem
			// 
            this._groupProcessingMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._continueGroupProcessingMenuItem,
            this._breakGroupProcessingMenuItem,
            this._groupRegMenuItem,
            this._groupUnregMenuItem,
            this._groupDeleteMenuItem,
			this._groupUndeleteMenuItem});
            this._groupProcessingMenuItem.Name = "_groupProcessingMenuItem";
			this._groupProcessingMenuItem.Size = new System.Drawing.Size(214, 22);
			this._groupProcessingMenuItem.Text = "#Journal/GroupProcessing";
			// 
            // _continueGroupProcessingMenuItem
			// 
            this._continueGroupProcessingMenuItem.Name = "_continueGroupProcessingMenuItem";
            this._continueGroupProcessingMenuItem.Size = new System.Drawing.Size(306, 22);
            this._continueGroupProcessingMenuItem.Text = "#Journal/ContinueGroupProcessing";
			// 
            // _breakGroupProcessingMenuItem
			// 
            this._breakGroupProcessingMenuItem.Name = "_breakGroupProcessingMenuItem";
            this._breakGroupProcessingMenuItem.Size = new System.Drawing.Size(306, 22);
            this._breakGroupProcessingMenuItem.Text = "#Journal/BreakGroupProcessing";
			// 
            // _groupRegMenuItem
			// 
            this._groupRegMenuItem.Name = "_groupRegMenuItem";
            this._groupRegMenuItem.Size = new System.Drawing.Size(306, 22);
            this._groupRegMenuItem.Text = "#Reg";
			// 
            // _groupUnregMenuItem
			// 
            this._groupUnregMenuItem.Name = "_groupUnregMenuItem";
            this._groupUnregMenuItem.Size = new System.Drawing.Size(306, 22);
            this._groupUnregMenuItem.Text = "#Unreg";
            // 
            // _groupDeleteMenuItem
            // 
            this._groupDeleteMenuItem.Name = "_groupDeleteMenuItem";
            this._groupDeleteMenuItem.Size = new System.Drawing.Size(306, 22);
            this._groupDeleteMenuItem.Text = "#MarkForDelete";
            //
			// _groupUndeleteMenuItem
			// 
            this._groupUndeleteMenuItem.Name = "_groupUndeleteMenuItem";
			this._groupUndeleteMenuItem.Size = new System.Drawing.Size(306, 22);
			this._groupUndeleteMenuItem.Text = "#Journal/UnmarkForDeleteGroupProcessing";
			// 
			// _printJournal
			// 
			this._printJournal.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._printJournal.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.report_open;
			this._printJournal.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._printJournal.Name = "_printJournal";
			this._printJournal.Size = new System.Drawing.Size(23, 22);
			this._printJournal.Text = "#PrintList";
			// 
			// _searchButton
			// 
            this._searchButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this._searchButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._searchButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.find;
			this._searchButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._searchButton.Name = "_searchButton";
			this._searchButton.Size = new System.Drawing.Size(23, 22);
			this._searchButton.Text = "#Search";
			// 
			// _searchTextBox
			// 
			this._searchTextBox.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this._searchTextBox.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._searchTextBox.Name = "_searchTextBox";
			this._searchTextBox.Size = new System.Drawing.Size(150, 25);
            this._searchTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.SearchTextBoxKeyDown);
            // 
            // _gridView
            // 
            this._gridView.AllowAutoColumns = false;
            this._gridView.AllowColumnsHide = false;
            this._gridView.AllowDelete = false;
            this._gridView.AllowMultiSelect = false;
            this._gridView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._gridView.ContextMenuStrip = this._contextMenu;
            this._gridView.CustomSort = false;
            this._gridView.DataSource = null;
            this._gridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridView.Location = new System.Drawing.Point(0, 25);
            this._gridView.Name = "_gridView";
            this._gridView.ParamForState = null;
            this._gridView.ReadOnly = true;
            this._gridView.SelectedColumn = 0;
            this._gridView.SelectedRow = -1;
            this._gridView.SelectedRowItem = null;
            this._gridView.Selector = null;
            this._gridView.ShowFooter = false;
            this._gridView.ShowHeader = true;
            this._gridView.Size = new System.Drawing.Size(972, 347);
            this._gridView.TabIndex = 0;
            this._gridView.DoubleClick += new System.EventHandler(this.GridViewDoubleClick);
            this._gridView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.GridViewKeyDown);
            //
			// _groupSaveLoadMenuItem
			// 
			this._groupSaveLoadMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._groupSaveMenuItem,
			this._groupLoadMenuItem});
			this._groupSaveLoadMenuItem.Name = "_groupSaveLoadMenuItem";
			this._groupSaveLoadMenuItem.Size = new System.Drawing.Size(214, 22);
			this._groupSaveLoadMenuItem.Text = "#Journal/GroupSaveLoad";
			// 
			// _groupSaveMenuItem
			// 
			this._groupSaveMenuItem.Name = "_groupSaveMenuItem";
			this._groupSaveMenuItem.Size = new System.Drawing.Size(183, 22);
			this._groupSaveMenuItem.Text = "#Journal/GroupSave";
			// 
			// _groupLoadMenuItem
			// 
			this._groupLoadMenuItem.Name = "_groupLoadMenuItem";
			this._groupLoadMenuItem.Size = new System.Drawing.Size(183, 22);
			this._groupLoadMenuItem.Text = "#Journal/GroupLoad";
			// 
			// Journal
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._gridView);
			this.Controls.Add(this._toolBar);
			this.Name = "Journal";
			this.Size = new System.Drawing.Size(972, 372);
			this._toolBar.ResumeLayout(false);
			this._toolBar.PerformLayout();
			this._contextMenu.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// Designer-created controls; the context menu and command manager are created with
		/// components, which Dispose releases.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolStrip _toolBar;
		private System.Windows.Forms.ToolStripButton _enter;
		private System.Windows.Forms.ToolStripButton _edit;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton _copy;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripButton _delete;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripButton _interval;
		private System.Windows.Forms.ToolStripButton _clearFilter;
		private System.Windows.Forms.ToolStripButton _refresh;
		private Prisanix.UI.WinForms.GridView.GridView _gridView;
		private System.Windows.Forms.ContextMenuStrip _contextMenu;
		private System.Windows.Forms.ToolStripMenuItem _enterMenu;
		private System.Windows.Forms.ToolStripMenuItem _enterOnMenu;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripMenuItem _editMenu;
		private System.Windows.Forms.ToolStripMenuItem _copyMenu;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
		private System.Windows.Forms.ToolStripMenuItem _deleteMenu;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
		private System.Windows.Forms.ToolStripMenuItem _intervalMenu;
		private System.Windows.Forms.ToolStripMenuItem _filterMenu;
		private System.Windows.Forms.ToolStripMenuItem _clearFilterMenu;
		private System.Windows.Forms.ToolStripMenuItem _refreshMenu;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
		private System.Windows.Forms.ToolStripMenuItem _unregisterMenu;
		private System.Windows.Forms.ToolStripMenuItem _showActionsMenu;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
		private System.Windows.Forms.ToolStripMenuItem _showEventsLogMenu;
		private System.Windows.Forms.ToolStripButton _enterOn;
		private Prisanix.UI.WinForms.Controls.Commands.CommandManager _commandManager;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
		private System.Windows.Forms.ToolStripButton _printJournal;
		private System.Windows.Forms.ToolStripButton _searchButton;
		/// <summary>
		/// Toolbar text box exposing CustomProcessCmdKey, used for the Escape and Tab handling in
		/// ProcessSearchKey.
		/// </summary>
		private NotDefaultToolStripTextBox _searchTextBox;
		private System.Windows.Forms.ToolStripSplitButton _toolsButton;
		private System.Windows.Forms.ToolStripMenuItem _hideDeletedToolMenu;
		private System.Windows.Forms.ToolStripMenuItem _groupProcessingMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _continueGroupProcessingMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _groupRegMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _groupUnregMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _groupDeleteMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _breakGroupProcessingMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _groupUndeleteMenuItem;
		private System.Windows.Forms.ToolStripSplitButton _filterButton;
		private System.Windows.Forms.ToolStripMenuItem _groupSaveLoadMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _groupSaveMenuItem;
		private System.Windows.Forms.ToolStripMenuItem _groupLoadMenuItem;
		#endregion
		#endregion
		#region JournalLastData

		/// <summary>
		/// change interval to one for last date
		/// </summary>
		/// <param name="last">period to change</param>
		private void SetLastDateInterval(JournalLastDataControl.LastDate last)
		{
			// Without a last date the drop-down is only closed. Every period ends at the end of
			// today and starts at midnight of the last document's day, moved back by 0 days, 7
			// days, 30 days or 1 year; a last document on day D at 10:30 with Week chosen gives D
			// minus 7 at 00:00 through today at 23:59:59.
			if (_lastDate != null)
			{
				var date = _lastDate.Value;
				switch (last)
				{
					case JournalLastDataControl.LastDate.Day:
						SetInterval(date.Date, DateTime.Today.AddDays(1).AddSeconds(-1));

						break;
					case JournalLastDataControl.LastDate.Week:
						SetInterval(date.Date.AddDays(-7), DateTime.Today.AddDays(1).AddSeconds(-1));

						break;
					case JournalLastDataControl.LastDate.Month:
						SetInterval(date.Date.AddDays(-30), DateTime.Today.AddDays(1).AddSeconds(-1));

						break;
					case JournalLastDataControl.LastDate.Year:
						SetInterval(date.Date.AddYears(-1), DateTime.Today.AddDays(1).AddSeconds(-1));

						break;
					default:
						break;
				}
			}
			_toolDrop.Hide();
		}
		#endregion

		#region BaseForm

		/// <summary>
		/// Hosting form found once and cached; a null result is looked up again on the next read.
		/// </summary>
		private BaseForm BaseForm => _baseForm ?? (_baseForm = ControlsHelper.FindBaseForm(this));

		/// <summary>
		/// Returning true marks the key handled, so Escape or Tab only move focus back to the grid.
		/// </summary>
		private bool ProcessSearchKey(ref Message m, Keys k)
		{
			if (k == Keys.Escape || k == Keys.Tab)
			{
				_gridView.Focus();
				return true;
			}
			return false;
		}

		#endregion
	}
}

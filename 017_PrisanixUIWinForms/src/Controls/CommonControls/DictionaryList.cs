/*
 * A WinForms user control that shows one dictionary's rows in a grid, with an optional tree of
 * groups, a breadcrumb bar for the groups, detail grids on the left and right, saved filter
 * templates and a search box. ProcessMetadata must run before the control loads: it builds the
 * columns, tool items and search selector from the adapter's metadata, and OnLoad throws without
 * it. OnLoad then works out permissions and whether the tree is shown, restores saved sizes and
 * templates, and starts the first RefreshList. RefreshList writes its request parameters into the
 * form context and calls a service method asynchronously. When the answer arrives it brings the
 * tree and the _nodes map (group code to node) up to date, binds the result to the grid and
 * restores a selection. The _inRefresh and _inSearch flags, _newCode and _data are shared by the
 * commands, keyboard handlers, drag and drop and event handling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Params;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using static Prisanix.UI.Console;
using Prisanix.Users;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.GridView;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Properties;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    using Resources = Prisanix.UI.WinForms.Controls.Properties.Resources;
    /// <summary>
    /// Контрол для отображения справочника
    /// </summary>
    /// <remarks>
    /// Знчения и и выполнение действий с кнопками и меню
    /// </remarks>
    public class DictionaryList : UserControl, IEventSubscriber, IRefreshActionReceiver, ISearchActionReceiver
    {
        /// <summary>
        /// Result of the last completed refresh, bound to the grid; it stays null until the first
        /// answer arrives, and most command predicates check it before reading rows.
        /// </summary>
        private QueryResult _data;

        /// <summary>
        /// Maps a group's code to its tree node; RefreshList keeps it in step with the tree. The
        /// root node has no entry, so a lookup by code only finds real groups.
        /// </summary>
        private readonly Dictionary<int, TreeNode> _nodes = new Dictionary<int, TreeNode>();

        /// <summary>
        /// Set once by ProcessMetadata; used to create child controls, to run metadata actions and
        /// to evaluate filter and init expressions.
        /// </summary>
        private DictionaryListControlAdapter _adapter;

        /// <summary>
        /// Layout metadata taken from the adapter; ProcessMetadata and OnLoad both throw when it is
        /// missing.
        /// </summary>
        private DictionaryListControlMetadata _controlMetadata;

        /// <summary>
        /// Metadata of the shown dictionary, found by name in ProcessMetadata; it provides the
        /// object name, level count, search defaults and table name.
        /// </summary>
        private DictionaryMetadata _dictionaryMetadata;

        /// <summary>
        /// Autocomplete search box hosted at the right end of the main toolbar; it is disposed
        /// together with this control.
        /// </summary>
        private DictionarySingleSelector _searchSelector;

        /// <summary>
        /// While true, RefreshList returns at once and saved-object events are ignored. It is set
        /// when a request starts and cleared when its answer is handled or the call fails;
        /// SetCurrentNode, SetToElement and Search also toggle it.
        /// </summary>
        private bool _inRefresh;

        /// <summary>
        /// Set while a search is jumping to the element it found; while it is set, Enter in the
        /// grid does nothing, so a half-finished jump is not turned into navigation or editing.
        /// </summary>
        private bool _inSearch;

        /// <summary>
        /// Defaults to hiding deleted rows; AddFilter then adds a Deleted = false condition and
        /// passes the flag as HideDeleted.
        /// </summary>
        private bool _hideDeleted = true;

        /// <summary>
        /// Decided in OnLoad from the level count and the ShowTree parameter; it controls the tree,
        /// the breadcrumb bar and the new-group command.
        /// </summary>
        private bool _showTree;

        /// <summary>
        /// Top node labelled with the dictionary's name. Its Tag holds no DictionaryObject, so
        /// selecting it makes GetCurrentParent return null and the request is sent with Parent = 0.
        /// </summary>
        private TreeNode _rootNode;

        /// <summary>
        /// Tree node highlighted under the cursor during a drag; EndTracking restores its colour
        /// and clears it.
        /// </summary>
        private TreeNode _trackingNode;

        /// <summary>
        /// The four permission flags are filled in OnLoad from the current user's role. Without
        /// read permission RefreshList never queries the service.
        /// </summary>
        private bool _canBeRead;

        private bool _canBeEdit;

        private bool _canBeCreate;

        private bool _canBeDelete;

        /// <summary>
        /// Код созданного элемента
        /// </summary>
        private int? _newCode;
        
        /// <summary>
        /// Picking mode: double-click and Enter select instead of opening the editor, and the
        /// select command is only available when this is set.
        /// </summary>
        public bool ForSelect { get; set; }
        
        /// <summary>
        /// When set and the flat list (no tree) comes back with exactly one row, that row is
        /// selected automatically after the refresh.
        /// </summary>
        public bool AutoSelect { get; set; }

        /// <summary>
        /// Raised with the DictionaryObjects of the selected codes. Having subscribers also makes
        /// Escape close the form and enables the select command.
        /// </summary>
        public event Action<DictionaryObject[]> Selected;

        /// <summary>
        /// код стартового элемента для выбора
        /// </summary>
        public int? StartCode { get; set; }

        /// <summary>
        /// текущие фильтры
        /// </summary>
        private DictionaryFilterTemplate _currentTemplate;

        /// <summary>
        /// список шаблонов
        /// </summary>
        private List<DictionaryFilterTemplate> _templates = new List<DictionaryFilterTemplate>();

        /// <summary>
        /// Null when the control runs without an application context. In that case the constructor
        /// registers no commands and OnLoad loads no data.
        /// </summary>
        private KAppContext AppContext
        {
            get { return KApp.Context; }
        }

        private BaseForm _baseForm;
        /// <summary>
        /// Looks up the enclosing base form on first use and caches it; a null result is not
        /// cached, so the lookup runs again on the next access.
        /// </summary>
        private BaseForm BaseForm
        {
             get { return _baseForm ?? (_baseForm = ControlsHelper.FindBaseForm(this)); }
        }

        /// <summary>
        /// A control that is not on a base form counts as non-modal.
        /// </summary>
        private bool IsModal()
        {
            return BaseForm != null ? BaseForm.Modal : false;
        }

        /// <summary>
        /// Object being edited when this list is embedded in a DictionaryForm; it is looked up each
        /// time and is null elsewhere. IsOwnerExists uses it to require that owner to be saved
        /// first.
        /// </summary>
        private DictionaryObject Owner
        {
            get
            {
                var dictForm = ControlsHelper.FindBaseForm(this) as DictionaryForm;
                if (dictForm != null)
                {
                    return dictForm.Object;
                }
                return null;
            }
        }

        /// <summary>
        /// Признак отображения в структуре в виде дерева
        /// </summary>
        public bool UseGrouping { get; set; } = true;

        /// <summary>
        /// Passes straight through to the grid's own selector.
        /// </summary>
        public GridView.ISelector Selector
        {
            get{ return _gridView.Selector; }
            set{ _gridView.Selector = value; }
        }

        /// <summary>
        /// Признак только для чтения (из метаданных или из параметра формы)
        /// </summary>
        private bool ReadOnly
        {
            // Before ProcessMetadata this is false. If the ReadOnly parameter refers to a form
            // parameter, the value is read from the form context under the normalized name and
            // cast to bool; otherwise the metadata flag is used.
            get
            {
                if (_adapter != null)
                {
                    var readOnlyParam = _controlMetadata.GetParam<string>("ReadOnly");
                    if (BaseControlAdapter.DataIsParameter(readOnlyParam))
                    {
                        return (bool)BaseForm.Context[BaseControlAdapter.NormalizeParamName(readOnlyParam)];
                    }
                    return _controlMetadata.ReadOnly;
                }
                return false;
            }
        }

        /// <summary>
        /// Текущий узел дерева групп
        /// </summary>
        private TreeNode SelectedNode
        {
            // Selection of the group tree; GetCurrentParent and UpdateBreadCrumbs read the current
            // group from here.
            get { return _treeView.SelectedNode; }
            set { _treeView.SelectedNode = value; }
        }

        /// <summary>
        /// Дополнительные фильтры списка
        /// </summary>
        public IEnumerable<DictionaryListFilterField> CustomFilter { get; set; }

        /// <summary>
        /// Тип справочника
        /// </summary>
        private class Constants
        {
            /// <summary>
            /// Элемент
            /// </summary>
            public const int Element = 0;
            /// <summary>
            /// Группа
            /// </summary>
            public const int Group = 1;
            /// <summary>
            /// Удаленный
            /// </summary>
            public const int Deleted = 1;
        }

        /// <summary>
        /// Row height of the tree in unscaled pixels. It is scaled by DpiHelper here, used by the
        /// D0 reset key, and compared against in TryToSaveState so that only a changed height is
        /// stored.
        /// </summary>
        private const int DefaultTreeViewItemHeight = 28;

        public DictionaryList()
        {
            InitializeComponent();
            // DoubleBuffered is protected on Control, so it is set through reflection to reduce
            // flicker in the owner-drawn tree; if the property is not found nothing happens.
            _treeView.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(_treeView, true, null);
            _treeView.Indent = DpiHelper.TranslateWidth(20);
            // The commands call into the repository and permissions, so they are registered only
            // when an application context exists.
            if (AppContext != null)
            {
                // Hidden at start; the select command registered next receives
                // SelectElementVisible, which turns true only in picking mode with a Selected
                // subscriber.
                _selectButton.Visible = false;

                // Each command links update delegates, an action and one or more toolbar/menu
                // items, so a button and its context-menu twin share one enable rule and one
                // handler.
                _commandManager.Commands.Add(new Command(SelectElementVisible, null, SelectElementUpdate, SelectElement, _selectButton, _selectMenu));
                _commandManager.Commands.Add(new Command(NewElementUpdate, NewElement, _newElementButton, _newElementMenu));
                _commandManager.Commands.Add(new Command(CopyUpdate, Copy, _copyButton, _copyMenu));
                // New group is tied to _showTree, so dictionaries shown without a tree get no way
                // to add groups from the list.
                _commandManager.Commands.Add(new Command(() => _showTree, null, NewGroupUpdate, NewGroup, _newGroupButton, _newGroupMenu));
                _commandManager.Commands.Add(new Command(EditUpdate, Edit, _editButton, _editMenu));
                _commandManager.Commands.Add(new Command(DeleteUpdate, Delete, _deleteButton, _deleteMenu));
                _commandManager.Commands.Add(new Command(ShowEventLogUpdate, ShowEventLog, _showEventsLogMenu, _showEventsLogToolMenu));
                // The two toggle commands receive their current flag (UseGrouping, _hideDeleted),
                // so the items can reflect the state; the switch methods flip the flag and reload.
                _commandManager.Commands.Add(new Command(() => _showTree, () => UseGrouping, null, UseGroupingSwitch, _useGroupingToolMenu, _useGroupingMenu));
                _commandManager.Commands.Add(new Command(null, () => _hideDeleted, null, HideDeletedSwitch, _hideDeletedToolMenu, _hideDeletedMenu));
                _commandManager.Commands.Add(new Command(DictReportUpdate, DictReport, _dictReportButton, _dictReportMenu));
                // HelpUpdate is passed in two places, so the help button depends on the same rule
                // twice.
                _commandManager.Commands.Add(new Command(HelpUpdate, null, HelpUpdate, HelpClick, _helpToolStripButton));
                _commandManager.Commands.Add(new Command(BackButtonUpdate, BackButton, _backButton));
                // Filter and clear-filter are tied to CanFilter; Filter's enable delegate is
                // always true, while clear-filter needs an active template.
                _commandManager.Commands.Add(new Command(() => CanFilter, null, () => true, Filter, _filterButton, _filterMenu));
                _commandManager.Commands.Add(new Command(() => CanFilter, null, ClearFilterUpdate, ClearFilter, _clearFilter, _clearFilterMenu));
                _commandManager.Commands.Add(new Command(RefreshButtonUpdate, RefreshButtonClick, _refreshButton, _refreshMenu));
            }

            // Cleanup on disposal: leave the event bus, dispose the search selector, and dispose
            // the overflow drop-downs that the two toolbars create.
            Disposed += (s,e) => {
                 if (AppContext != null) {
                    AppContext.Events.RemoveSubscriber(this);
                }

                _searchSelector?.Dispose();

				if (_toolBar.OverflowButton.DropDown is ToolStripOverflow overflow1) {
                    overflow1.Dispose();
                }

				if (_groupsToolBar.OverflowButton.DropDown is ToolStripOverflow overflow2) {
                    overflow2.Dispose();
				}
			};

            // Multi-select feeds Delete, SelectElement and drag and drop through GetSelectedCodes.
            // CustomSort makes a header click raise Sorted, and OnLoad handles that by reloading
            // sorted on the server.
            _gridView.AllowMultiSelect = true;
            _gridView.CustomSort = true;
            
            // A left click on a node other than the selected one switches grouping on and loads
            // that group; clicking the selected node again does nothing.
            _treeView.NodeMouseClick += (s, e) => {
                if (_treeView.SelectedNode != e.Node && e.Button == MouseButtons.Left)
                {
                    UseGrouping = true;
                    SelectedNode = e.Node;
                    RefreshList(true);
                }
            };

            // Overrides the unscaled designer value with the DPI-scaled default.
            _treeView.ItemHeight = DpiHelper.TranslateHeight(DefaultTreeViewItemHeight);

            // Ctrl+wheel changes the tree's row height.
            _treeView.MouseWheel += (s, e) => {
                if (ModifierKeys == Keys.Control)
                {
                    // One notch reports 120, so with three scroll lines per notch delta is 120 * 3
                    // / 120 = 3, and one notch down gives -3.
                    int delta = e.Delta * SystemInformation.MouseWheelScrollLines / 120;
                    if (delta > 0)
                    {
                        _treeView.ItemHeight += delta;
                    } else
                    {
                        // Shrinking stops at 16 pixels; for example a height of 18 with delta -3
                        // becomes 16, not 15.
                        _treeView.ItemHeight = Math.Max(16, _treeView.ItemHeight + delta);
                    }

                    // After a 200 ms pause the root node is expanded again on the UI thread
                    // through BeginInvoke, because the task runs on a pool thread.
                    Task.Run(async () => {
                        await Task.Delay(200);
                        BeginInvoke(new Action(() => {
                            if (!_rootNode.IsExpanded)
                            {
                                _rootNode?.Expand();
                            }                           
                        }));
                    });
                }                
            };

            // Keyboard zoom for the tree: plus and minus change the row height by one pixel (never
            // below 16), and 0 restores the scaled default. The designer also routes the tree's
            // KeyDown to GridViewKeyDown.
            _treeView.KeyDown += (s, e) => {
                switch (e.KeyCode) {
                    case System.Windows.Forms.Keys.Add:
                    case System.Windows.Forms.Keys.Oemplus:  
                        _treeView.ItemHeight += 1;
                        break;
                    case System.Windows.Forms.Keys.Subtract:
                    case System.Windows.Forms.Keys.OemMinus:
                        _treeView.ItemHeight = Math.Max(16, _treeView.ItemHeight - 1);
                        break;
                    case System.Windows.Forms.Keys.D0:
                        _treeView.ItemHeight = DpiHelper.TranslateHeight(DefaultTreeViewItemHeight);
                        break;
			    }
            };
        }

        /// <summary>
        /// Refresh is always enabled.
        /// </summary>
        public bool RefreshButtonUpdate()
        {
            return true;
        }

        public void RefreshButtonClick()
        {
            RefreshList();
        }

        /// <summary>
        /// Enabled only when the selected node carries a DictionaryObject, that is, inside a group;
        /// at the root GetCurrentParent returns null.
        /// </summary>
        public bool BackButtonUpdate()
        {
            return GetCurrentParent() != null;
        }

        public void BackButton()
        {
            UpToPrevLevel();
        }

        /// <summary>
        /// Escape closes the host form only in picking mode (Selected has subscribers); otherwise
        /// the key goes through normal processing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && Selected != null)
            {
                BaseForm.Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Must be called once before the control loads. It stores the adapter, then builds detail
        /// grids, tool items, the search box and grid columns from metadata. A null adapter or null
        /// metadata throws.
        /// </summary>
        internal void ProcessMetadata(DictionaryListControlAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

            _controlMetadata = adapter.Metadata;
            if (_controlMetadata == null)
            {
                throw new PrisanixException("DictionaryList metadata is null.");
            }

            _gridView.AllowColumnsHide = true;
            // Grid layout state is stored under a key built from the dictionary name, so every
            // list of the same dictionary shares it.
            _gridView.ParamForState = _controlMetadata.DictionaryName + "_gridview";

            _gridView.RowBackgroundColorField = _controlMetadata.RowBackgroundColorField; 

            // Details are built for both sides here; OnLoad later shows a panel only if the
            // metadata has details for that side.
            BuildDetails(_detailPanel, "Left");
            BuildDetails(_detail2Panel, "Right");

            // Each tool item becomes a child control of the adapter. Items hosted under Reports or
            // Tools are created a second time for the context menu, because a ToolStripItem can
            // belong to only one strip.
            foreach (ToolItemMetadata controlMetadata in _controlMetadata.ToolItems)
            {
                var control = ControlsFactory.CreateControl(controlMetadata, adapter.FormContext, adapter);
                if (control != null)
                {
                    adapter.Children.Add(control);
                    var childControl = control.GetControl() as ToolStripItem;

                    if (controlMetadata.Host == "Reports")
                    {
                        var menuControl = ControlsFactory.CreateControl(controlMetadata, adapter.FormContext, adapter);
                        adapter.Children.Add(menuControl);
                        var menuChildControl = menuControl.GetControl() as ToolStripItem;
                        _reportsButton.DropDownItems.Add(childControl);
                        _repotsMenu.DropDownItems.Add(menuChildControl);
                    }
                    else if (controlMetadata.Host == "Tools")
                    {
                        var menuControl = ControlsFactory.CreateControl(controlMetadata, adapter.FormContext, adapter);
                        adapter.Children.Add(menuControl);
                        var menuChildControl = menuControl.GetControl() as ToolStripItem;
                        _toolsButton.DropDownItems.Add(childControl);
                        _toolsMenu.DropDownItems.Add(menuChildControl);
                    } else
                    {
                        // Items with any other Host value go straight onto the main toolbar.
                        _toolBar.Items.Add(childControl);
                    }
                }
            }

            if (AppContext != null)
            {
                // The dictionary is found by object name; a missing dictionary throws and stops
                // the setup.
                _dictionaryMetadata = AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == _controlMetadata.DictionaryName);
                if (_dictionaryMetadata == null)
                {
                    throw new PrisanixException("Dictionary metadata is null.");
                }

                // Search box over the same dictionary: it lists groups and elements that are not
                // deleted, does not change its own text on selection, and stores its state under a
                // dictionary-specific key.
                _searchSelector = new DictionarySingleSelector(_controlMetadata.DictionaryName)
                {
                    SelectMode = true,
                    ShowSelectButton = false,
                    ShowClearButton = false,
                    ChangeTextOnSelect = false,
                    Width = DpiHelper.TranslateWidth(200),
                    DropDownWidth = DpiHelper.TranslateWidth(700),
                    AutoSize = false,
                    ParamForState = _controlMetadata.DictionaryName + "_search",
                    MinimumSize = new Size(DpiHelper.TranslateWidth(200), DpiHelper.TranslateHeight(25)),
                    ShowHeadersInAutoComplete = true,
                    SkipLostFocusSelection = true,
                    DictionaryType = DictionaryTypeFilter.All,
                    DictionaryStatus = DictionaryStatusFilter.NotDeleted
                };

                // Autocomplete queries get the same filters as the list through AddFilter, so the
                // search only offers rows the list could show.
                _searchSelector.AddSearchFilter = AddFilter;
                _searchSelector.SetColumnsFromMetadata();
                _searchSelector.SetPlaceHolder(LocalHelper.GetLocalString("#Search"));
                // Escape or Tab in the search box returns focus to the grid and counts as handled.
                _searchSelector.CustomProcessCmdKey += (ref Message msg, Keys keyData) => {
                    if (keyData == Keys.Escape || keyData == Keys.Tab)
                    {
                        _gridView.Focus();
                        return true;
                    }
                    return false;
                };
                // Picking a non-zero code jumps to that element; the handler always returns false.
                // _inSearch is cleared only when SetToElement finishes, which may be after the
                // group has reloaded.
                _searchSelector.BeforeSelectedCodeChanged += (dictCode) => {
                    if (dictCode != 0)
                    {
                        SetToElement(dictCode, () => {
                            _inSearch = false;
                        });
                        // _inRefresh is cleared right away so that the nested RefreshList that
                        // SetToElement may start is not blocked.
                        _inRefresh = false;
                        _gridView.Focus();
                    }
                    return false;
                };

                // The search box is aligned to the right and keeps its fixed width (AutoSize off).
                var hostForSearchSelector = new ToolStripControlHost(_searchSelector)
                {
                    Visible = true,
                    AutoSize = false,
                    Alignment = ToolStripItemAlignment.Right
                };
                _toolBar.Items.Add(hostForSearchSelector);

                // The toolbar grows by two scaled pixels so that the search box's minimum height
                // of 25 fits.
                _toolBar.Height += DpiHelper.TranslateHeight(2);

                // Builds the grid columns from the list fields, in metadata order.
                foreach (var columnField in _controlMetadata.Fields)
                {
                    // A status field becomes a fixed 30-pixel icon column with no header text,
                    // reading Status unless the field names another column, and skips the rest of
                    // the loop.
                    var statusColumn = columnField as StatusDictionaryListField;
                    if (statusColumn != null)
                    {
                        var column = new DictStatusColumn()
                        {
                            FieldName = statusColumn.Name ?? "Status",
                            IsGroupFieldName = statusColumn.IsGoupFieldName,
                            DeletedFieldName = statusColumn.DeletedFieldName,
                            Width = 30,
                            HeaderText = string.Empty
                        };
                        _gridView.Columns.Add(column);
                        continue;
                    }

                    // The matching dictionary field, if any, provides the localized label and
                    // makes the column sortable.
                    var field = _dictionaryMetadata.Fields.FirstOrDefault(f => f.LikeIs(columnField.Name));

                    // A label given as a parameter is kept. Otherwise it is the localized local
                    // name of the dictionary field, or the field name when no local name exists.
                    if (ParametrizedObjectHelper.HaveParam(columnField, (DictionaryListField f) => f.Label) == false)
                    {
                        columnField.Label = string.IsNullOrEmpty(field?.LocalName) 
                            ? columnField.Name
                            : LocalHelper.LocalizeText(field?.LocalName);
                    }
                    ControlsHelper.AddColumn(_gridView, columnField);
                    // Only columns backed by a dictionary field can be sorted; computed columns
                    // keep the default sort setting.
                    if (AppContext != null && field != null)
                    {
                        _gridView.Columns.Last().CanSort = true;
                    }
                    if (columnField.Name == _controlMetadata.InitSortField)
                    {
                        // Marks the newly added column (the last visible one) with the initial
                        // sort direction; RefreshList takes the first visible column that has a
                        // direction as its sort order.
                        _gridView.VisibleColumns[_gridView.VisibleColumns.Length - 1].SortedAsc = _controlMetadata.InitSortAsc;
                    }
                }
            }
        }

        /// <summary>
        /// Finishes setup once the control is on a form: panel visibility, saved state, tree,
        /// permissions, event hooks and the first load, in that order.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Guards against a load without ProcessMetadata.
            if (_controlMetadata == null)
            {
                throw new PrisanixException("DictionaryList metadata is null.");
            }
            if (BaseForm != null)
            {
                // Reports are hidden in modal forms, both on the toolbar and in the context menu.
                _reportsButton.Visible = !IsModal();
                _repotsMenu.Visible = !IsModal();
                // Each detail panel and its splitter are shown only if the metadata has at least
                // one detail for that side.
                _detailPanel.Visible = _controlMetadata.Details.Any(d => d.Side == "Left");
                _detailSplitter.Visible = _detailPanel.Visible;
                _detail2Panel.Visible = _controlMetadata.Details.Any(d => d.Side == "Right");
                _detail2Splitter.Visible = _detail2Panel.Visible;

                // Panel sizes and the tree's row height are saved when the host form closes.
                BaseForm.Closed += (sender, args) => {
                    TryToSaveState();
                };
            }

            // Saved sizes are applied before the tree's visibility is decided, so the left panel
            // width is restored while that panel is still visible.
            TryToLoadState();

            if (AppContext != null)
            {
                // The root label is the localized local name of the dictionary, or its object name
                // when there is none.
                var localName = LocalHelper.GetLocalString(_dictionaryMetadata.LocalName ?? _dictionaryMetadata.ObjectName);
                _rootNode = new TreeNode(localName);
                _treeView.Nodes.Add(_rootNode);

                // The tree is shown when the dictionary has group levels, unless an explicit
                // ShowTree parameter says otherwise; the parameter wins in both directions.
                _showTree = _showTree || (_dictionaryMetadata.CountOfLevels > 0);
                if (_controlMetadata.HaveParam("ShowTree"))
                {
                    _showTree = _controlMetadata.ShowTree;
                }
                _treeView.Visible = _showTree;
                _groupsToolBar.Visible = _showTree;
                // Without a tree, left-side details take the whole left panel; with no left
                // details either, the left panel is hidden completely.
                if (!_treeView.Visible)
                {
                    if (_detailPanel.Visible)
                    {
                        _detailSplitter.Visible = false;
                        _detailPanel.Dock = DockStyle.Fill;
                    } 
                    else
                    {
                        _leftPanel.Visible=false;
                    }
                }

                // Subscribes to the AfterSaveObject event (see Events) so that saves elsewhere
                // refresh this list.
                AppContext.Events.AddSubscriber(this);

                // Each flag is true when the dictionary's object name appears in the role's list
                // of dictionaries for that permission type.
                _canBeRead   = AppContext.Users.CurrentUser.Role.GetDictionariesWhichCanBe(AppContext, DictionaryPermission.PermissionType.Read).Any((d) => { return d == _dictionaryMetadata.ObjectName; });
                _canBeCreate = AppContext.Users.CurrentUser.Role.GetDictionariesWhichCanBe(AppContext, DictionaryPermission.PermissionType.Create).Any((d) => { return d == _dictionaryMetadata.ObjectName; });
                _canBeEdit   = AppContext.Users.CurrentUser.Role.GetDictionariesWhichCanBe(AppContext, DictionaryPermission.PermissionType.Edit).Any((d) => { return d == _dictionaryMetadata.ObjectName; });
                _canBeDelete = AppContext.Users.CurrentUser.Role.GetDictionariesWhichCanBe(AppContext, DictionaryPermission.PermissionType.Delete).Any((d) => { return d == _dictionaryMetadata.ObjectName; });

                // Every change of the current row republishes the current code and schedules a
                // detail reload.
                _gridView.SelectedRowChanged += (s, a) => UpdateCurrentInContext();

                // A column that becomes visible reloads the list, because the service receives the
                // visible column names. If the current data lacks that field, a string field of
                // length 4096 is added first so the grid can bind it.
                _gridView.ColumnVisibilityChanged += (column) => {
                    if (column.Visible)
                    {
                        if (_data != null && !_data.HaveProperty(column.FieldName))
                        {
                            _data.AddField(new StringField(column.FieldName, column.FieldName, 4096));
                        }
                        RefreshList(BaseForm is DictionaryListForm);
                    }
                };
            }

            // Starts keyboard focus on the first text column; if there is none, IndexOf gives -1.
            var firstCol = _gridView.VisibleColumns.FirstOrDefault(c => c is TextColumn);
            _gridView.SelectedColumn = Array.IndexOf(_gridView.VisibleColumns, firstCol);

            // Sorting is done by the service: a header sort just reloads, and RefreshList reads
            // the direction back from the columns.
            _gridView.Sorted += (s, a) => {
                RefreshList(true);
            };

            if (AppContext != null)
            {
                // Templates are loaded and the menus built before the first load.
                TryLoadTemplates();
                RebuildTemplates();
                RefreshList(BaseForm is DictionaryListForm);
            }
        }

        #region Фильтры

        /// <summary>
        /// Можно ли вызывать диалог с фильтром
        /// </summary>
        private bool CanFilter =>
            _controlMetadata != null && _controlMetadata.Fields.Any(f => f.CanFilterDialog);

        /// <summary>
        /// Показать диалог фильтра
        /// </summary>
        private void Filter()
        {
            // Opens the filter dialog on the current template. On OK the template list is updated,
            // saved and the list reloaded; on cancel only focus returns to the grid.
            using (var form = new DictionaryFilterForm
            {
                DictionaryList = _controlMetadata
            })
            {
                form.Init();
                form.Template = _currentTemplate;
                if (form.ShowDialog(ControlsHelper.MainForm) == DialogResult.OK)
                {
                    // Deleting removes the current template from the list and leaves no filter
                    // active.
                    if (form.DeleteTemplate)
                    {
                        _templates.Remove(_currentTemplate);
                        _currentTemplate = null;
                    } 
                    else
                    {
                        var template = (DictionaryFilterTemplate) form.Template;
                        // A result with the same non-empty name as the current template replaces
                        // it in place. For example, editing template "A" and keeping the name "A"
                        // overwrites it and does not add a second "A".
                        if (_currentTemplate != null && _currentTemplate.Name == template.Name && !string.IsNullOrEmpty(template.Name))
                        {
                            var index = _templates.IndexOf(_currentTemplate);
                            if (index >= 0)
                            {
                                _templates[index] = template;
                            }
                        } 
                        else if (!string.IsNullOrEmpty(template.Name))
                        {
                            // A template with a new non-empty name is appended; an unnamed one is
                            // applied but not kept in the list.
                            _templates.Add(template);
                        }
                        _currentTemplate = template;
                    }

                    // After any accepted change the templates are saved, both menus rebuilt and
                    // selection cleared, and the list is reloaded with focus on the grid.
                    TrySaveTemplates();
                    RebuildTemplates();
                    _gridView.ClearSelectedRows();
                    RefreshList(true);
                }
                else
                {
                    _gridView.Focus();
                }
            }
        }

        /// <summary>
        /// Доступ для очищения фильтра
        /// </summary>
        private bool ClearFilterUpdate()
        {
            // Clearing is only possible while a template is applied.
            return _currentTemplate != null;
        }
 
        /// <summary>
        /// Очистка фильтра
        /// </summary>
        private void ClearFilter()
        {
            // Only the active template is dropped; the saved templates stay in the list.
            _currentTemplate = null;
            RebuildTemplates();
            TrySaveTemplates();
            _gridView.ClearSelectedRows();
            RefreshList(true);
        }

        /// <summary>
        /// Перестроить список шаблонов в меню и на кнопке "Фильтр"
        /// </summary>
        private void RebuildTemplates()
        {
            // для быстрых действий
            for (var i = 0; i < _filterButton.DropDownItems.Count; i++)
            {
                // Old items are disposed before Clear so their handlers and resources do not pile
                // up on each rebuild.
                _filterButton.DropDownItems[i].Dispose();
            }
            _filterButton.DropDownItems.Clear();

            // для меню
            for (var i = 0; i < _filterMenu.DropDownItems.Count; i++)
            {
                _filterMenu.DropDownItems[i].Dispose();
            }
            _filterMenu.DropDownItems.Clear();

            foreach (var template in _templates)
            {
                // Two separate items are made for each template, one for the split button and one
                // for the context menu, because a ToolStripItem can have only one owner. The
                // active template is found by reference and shown checked.
                var menuItem = new ToolStripMenuItem(template.Name)
                {
                    Tag = template,
                    Checked = (_currentTemplate == template)
                };
                // Both items carry the template in Tag, and ApplyTemplate reads it from there.
                menuItem.Click += ApplyTemplate;
                _filterButton.DropDownItems.Add(menuItem);

                menuItem = new ToolStripMenuItem(template.Name)
                {
                    Tag = template,
                    Checked = (_currentTemplate == template)
                };
                menuItem.Click += ApplyTemplate;
                _filterMenu.DropDownItems.Add(menuItem);
            }
        }

        /// <summary>
        /// Применить определенный шаблон
        /// </summary>
        private void ApplyTemplate(object sender, EventArgs args)
        {
            // Makes the clicked template active, rebuilds the menus to move the check mark,
            // reloads and saves.
            var menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {
                var template = menuItem.Tag as DictionaryFilterTemplate;
                if (template != null)
                {
                    _currentTemplate = template;
                    RebuildTemplates();
                    _gridView.ClearSelectedRows();
                    RefreshList(true);
                    TrySaveTemplates();
                }
            }
        }

        /// <summary>
        /// Загрузить шаблоны фильтров из хранилища
        /// </summary>
        private void TryLoadTemplates()
        {
            // Templates are read per user and per form under the DictionaryTemplates key. Any
            // error is swallowed and the list stays as it was; without a base form nothing is
            // loaded.
            try
            {
                var form = ControlsHelper.FindBaseForm(this);
                if (form == null)
                    return;

                var formMetadata = form.Root.BaseMetadata;

                // Anything other than a DictionaryTemplateContainer leaves the current list
                // unchanged.
                var container = AppContext.Repository.GetParam("DictionaryTemplates", AppContext.Users.CurrentUser.Code, formMetadata.Name) as DictionaryTemplateContainer;
                if (container != null)
                {
                    _templates = container.Templates.ToList();
                }

            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Сохранить шаблоны фильтров в хранилище
        /// </summary>
        private void TrySaveTemplates()
        {
            try
            {
                var form = ControlsHelper.FindBaseForm(this);
                if (form == null)
                    return;

                var formMetadata = form.Root.BaseMetadata;
                // A non-empty list is stored together with the name of the active template; an
                // empty list is stored as null.
                if (_templates.Any())
                { 
                    var container = new DictionaryTemplateContainer();
                    container.LastTemplateName = _currentTemplate?.Name;
                    foreach (var template in _templates)
                    {
                        container.ChildObjects.Add(template);
                    }
                    AppContext.Repository.SetParam("DictionaryTemplates", AppContext.Users.CurrentUser.Code, formMetadata.Name, container);
                }
                else
                {
                    AppContext.Repository.SetParam("DictionaryTemplates", AppContext.Users.CurrentUser.Code, formMetadata.Name, null);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Состояние элементов управления

        /// <summary>
        /// Доступ к кнопке "помощь"
        /// </summary>
        private bool HelpUpdate()
        {
            // Help is offered only when the form's help is available and the form is a dictionary
            // list form for this same dictionary.
            var menuItemMetadata = BaseForm?.Root?.BaseMetadata as DictionaryListFormMetadata;
            return BaseForm?.HelpUpdate()==true
                   && menuItemMetadata?.DictionaryName==_controlMetadata.DictionaryName;
        }

        private void HelpClick()
        {
            BaseForm?.OpenHelp();
        }

        /// <summary>
        /// Обновление в контексте формы
        /// </summary>
        private void UpdateCurrentInContext()
        {
            // Publishes the current code in the form context, then schedules the detail reload and
            // tree sync through a token. Only the last call within 50 ms does the work: if row A
            // and then row B are selected quickly, A's task sees B's token after its delay and
            // quits.
            var lastToken = _lastContextUpdateToken = Guid.NewGuid();

            var code = GetCurrentCode();
            // The code is 0 when no row is selected, so dependent form parameters see 0 instead of
            // a stale code.
            BaseForm.Context[_controlMetadata.CurrentName] = code;

            // Detail grids are emptied at once and reloaded only for a real code, so they never
            // show the rows of the previous element.
            if (_controlMetadata.Details.Any() && code > 0)
            {
                foreach (var control in _detailPanel.Controls)
                {
                    var grid = control as GridView.GridView;
                    if (grid?.DataSource != null)
                    {
                        grid.DataSource = null;
                    }
                }

                foreach (var control in _detail2Panel.Controls)
                {
                    var grid = control as GridView.GridView;
                    if (grid?.DataSource != null)
                    {
                        grid.DataSource = null;
                    }
                }

                // The detail reload is delayed 50 ms on a pool thread and then marshalled to the
                // UI thread through the main form's Invoke.
                Task.Run(async () => {
                    if (_lastContextUpdateToken != lastToken)
                        return;

                    await Task.Delay(50);
                    if (_lastContextUpdateToken == lastToken)
                    {
                        ControlsHelper.MainForm.Invoke(new Action(UpdateDetails));
                    }
                });
            }
            
            // In flat mode with a tree, the tree follows the current row: its parent group is
            // selected, or the root for top-level rows. The breadcrumbs are then rebuilt.
            if (_showTree && !UseGrouping)
            {
                Task.Run(async () => {
                    if (_lastContextUpdateToken != lastToken)
                        return;

                    await Task.Delay(50);
                    if (_lastContextUpdateToken == lastToken)
                    {
                        ControlsHelper.MainForm.Invoke(new Action(() => {
                            // Skipped when no row is selected or no group nodes exist yet; a
                            // parent whose node is missing leaves the selection unchanged.
                            if (code > 0 && _nodes.Count > 0)
                            {                        
                                var item = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);
                                if (item.Parent == null)
                                {
                                    SelectedNode = _rootNode;
                                }
                                else
                                {
                                    TreeNode node;
                                    if (_nodes.TryGetValue(item.Parent.Code, out node))
                                    {
                                        SelectedNode = node;
                                    }
                                }
                                UpdateBreadCrumbs();
                            }
                        }));
                    }
                });
            }
        }

        /// <summary>
        /// Обновление деталей списка
        /// </summary>
        private void UpdateDetails()
        {
            // Reloads every detail that has fields, one service call each, and binds each result
            // to the grid whose Tag is that detail. An error is logged and stops the remaining
            // details.
            try
            {
                foreach (var detail in _controlMetadata.Details.Where(d => d.Fields.Any()))
                {
                    var invokeServiceName = detail.ServiceName;
                    // Details without their own service use the form's default service.
                    if (string.IsNullOrEmpty(invokeServiceName))
                    {
                        var currentFormMetadata = BaseForm.Root.BaseMetadata as FormMetadata;
                        if (currentFormMetadata != null)
                        {
                            invokeServiceName = currentFormMetadata.DefaultServiceName;
                        }
                    }

                    // Every method parameter whose name exists in the form context is copied from
                    // it, which includes the current code published by UpdateCurrentInContext.
                    var detailContext = AppContext.Services.Invoke(invokeServiceName, detail.MethodName, (invokeContext) => {
                        foreach (var param in invokeContext.MetaData.Params)
                        {
                            if (BaseForm.Context.HaveProperty(param.Name))
                            {
                                invokeContext[param.Name] = BaseForm.Context[param.Name];
                            }
                        }
                    });

                    foreach (var control in _detailPanel.Controls.Cast<Control>().Union(_detail2Panel.Controls.Cast<Control>()))
                    {
                        var grid = control as GridView.GridView;
                        if (grid != null && grid.Tag == detail)
                        {
                            grid.DataSource = detailContext["Result"].GetValue();
                        }
                    }
                }
            } catch (Exception error)
            {
                AppContext.Log.WriteError(error);
            }
        }

        /// <summary>
        /// Checks the numbered parent fields Parent1 to Parent{Level} for the code. For example, an
        /// object of Level 2 is tested against Parent1 and Parent2; a Level 0 object never matches.
        /// </summary>
        private bool IsParentCode(DictionaryObject dict, int code)
        {
            for (var i = 0; i < dict.Level; i++)
            {
                if (((int)dict[DictionaryMetadata.ParentFieldName + (i + 1)]) == code)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Получить код выбранного элемента
        /// </summary>
        private int GetCurrentCode()
        {
            // Returns 0 when there is no data, the grid is empty or the selected index is out of
            // range.
            if (_gridView.SelectedRow >= 0 && _data != null && _gridView.GetCount() > 0 && _gridView.SelectedRow < _gridView.GetCount())
            {
                var row = _gridView.GetCurrentRow() as QueryResult;
                if (row != null)
                {
                    return (int)row[DictionaryMetadata.CodeFieldName];
                }
            }
            return 0;
        }

        /// <summary>
        /// Получить коды выбранных элементов
        /// </summary>
        private int[] GetSelectedCodes()
        {
            // With a multi-selection, codes are read through the grid's internal data source by
            // row index, skipping indexes out of range. Otherwise the current row alone is used,
            // and the result is an empty array when neither exists.
            if (_gridView.SelectedRows.Any() && _data != null && _gridView.GetCount() > 0)
            {
                var list = new List<int>();
                foreach (var selectedRow in _gridView.SelectedRows.ToArray())
                {
                    if (selectedRow >= 0 && selectedRow < _gridView.InternalDataSource.GetCount())
                    {
                        var row = _gridView.InternalDataSource.GetRow(selectedRow) as QueryResult;
                        if (row != null)
                        {
                            list.Add((int)row[DictionaryMetadata.CodeFieldName]);
                        }
                    }
                }
                return list.ToArray();
            }
            else if (_gridView.SelectedRow >= 0 && _data != null && _gridView.GetCount() > 0 && _gridView.SelectedRow < _gridView.GetCount())
            {
                // Without a multi-selection this is the same check as GetCurrentCode, returned as
                // a one-element array.
                var row = _gridView.GetCurrentRow() as QueryResult;
                if (row != null)
                {
                    return new int[] { (int)row[DictionaryMetadata.CodeFieldName] };
                }
            }
            return new int[] { };
        }

        /// <summary>
        /// Получить родительский эелемент для текущей группы
        /// </summary>
        private DictionaryObject GetCurrentParent()
        {
            // The root node and an empty selection both give null, which requests use as Parent =
            // 0.
            if (SelectedNode != null)
            {
                return SelectedNode.Tag as DictionaryObject;
            }
            return null;
        }

        /// <summary>
        /// Проверить явлдяется ли текущий элемент группой
        /// </summary>
        private bool GetCurrentIsGroup()
        {
            // Reads the group flag of the current row; false when nothing is selected.
            if (_gridView.SelectedRow >= 0 && _data != null && _gridView.GetCount() > 0 && _gridView.SelectedRow < _gridView.GetCount())
            {
                var row = _gridView.GetCurrentRow() as QueryResult;
                if (row != null)
                {
                    return (bool)row[DictionaryMetadata.IsGroupFieldName];
                }
            }
            return false;
        }

        /// <summary>
        /// Token of the latest UpdateCurrentInContext call; delayed tasks compare against it to
        /// drop stale work.
        /// </summary>
        private Guid _lastContextUpdateToken;

        /// <summary>
        /// Identifier of the latest list request; answers carrying another identifier are ignored.
        /// </summary>
        private string _lastRequestId;

        /// <summary>
        /// Обновить данные справочника
        /// </summary>
        private void RefreshList(bool switchFocus = false, bool noTree = false, Action onRefresh = null, bool tryToSetCurrectCode = true)
        {
            // Loads the list for the current group, sort, filters and grouping mode through an
            // asynchronous service call. The optional flags control focus, skipping the tree, a
            // callback after selection and whether the previous row is reselected. Calls made
            // while a request is pending are dropped, not queued.
            try
            {
                // Without read permission, and while another request is pending, nothing happens.
                if (AppContext != null && _canBeRead && !_inRefresh)
                {
                    // A new identifier is taken before the call so that only this request's answer
                    // is used.
                    _lastRequestId = Guid.NewGuid().ToString();
                    _inRefresh = true;
                    var invokeServiceName = _controlMetadata.ServiceName;
                    // Without a configured service, the form's default service is used.
                    if (string.IsNullOrEmpty(invokeServiceName))
                    {
                        var currentFormMetadata = BaseForm.Root.BaseMetadata as FormMetadata;
                        if (currentFormMetadata != null)
                        {
                            invokeServiceName = currentFormMetadata.DefaultServiceName;
                        }
                    }

                    // A missing service or method throws; the catch below clears _inRefresh and
                    // reports the error to the form console and the log.
                    var service = AppContext.Services.GetService(invokeServiceName);
                    if (service == null)
                    {
                        throw new ApplicationException($"Service '{invokeServiceName}' not found.");
                    }
                    if (service.MetaData.Methods.FirstOrDefault(m => m.Name == _controlMetadata.MethodName) == null)
                    {
                        throw new ApplicationException($"Method '{invokeServiceName}.{_controlMetadata.MethodName}' not found.");
                    }
                    var context = service.CreateContext(_controlMetadata.MethodName);

                    // Sort defaults to the name field, ascending; otherwise the first visible
                    // column with a direction sets both.
                    var sortField = DictionaryMetadata.NameFieldName;
                    bool sortAsc = true;
                    foreach (var column in _gridView.VisibleColumns)
                    {
                        if (column.SortedAsc.HasValue)
                        {
                            sortField = column.FieldName;
                            sortAsc = column.SortedAsc.Value;
                            break;
                        }
                    }

                    // Request parameters are written into the form context; AddFilter later copies
                    // the form context into the method context with FillMethodContext.
                    var formContext = BaseForm.Context;
                    formContext["NoTree"] = noTree;
                    formContext["SortBy"] = sortField;
                    formContext["SortAsc"] = sortAsc;

                    // The root, or no selection, is sent as Parent = 0.
                    var currentParent = GetCurrentParent();
                    if (currentParent != null)
                    {
                        formContext["Parent"] = currentParent.Code;
                    }
                    else
                    {
                        formContext["Parent"] = 0;
                    }
                    formContext["UseGrouping"] = UseGrouping;
                    // The service receives a clone of the control metadata and the names of the
                    // visible columns.
                    formContext["DictionaryListControl"].SetValue(_controlMetadata.Clone());
                    formContext["VisibleColumns"].SetValue(_gridView.VisibleColumns.Select(c => c.FieldName).ToArray());
                    AddFilter(context);
                    var request = new Builder.AsyncFormRequest(KApp.Context, BaseForm);
                    // The callback runs only for the latest request and only while the tree still
                    // exists.
                    request.InvokeServiceMethod(service, context, _lastRequestId, (requestId, resultContext) => {
                        // убеждаемся, что результат получен для последнего запроса
                        if (resultContext != null && requestId == _lastRequestId && !_treeView.IsDisposed)
                        {
                            var treeResult = resultContext["TreeResult"].GetValue() as QueryResult;
                            // The tree is updated from TreeResult only when the tree is shown and
                            // the service returned one; BeginUpdate holds off repainting while
                            // nodes change.
                            if (_showTree && treeResult != null)
                            {                                
                                _treeView.BeginUpdate();

                                treeResult.ToBegin();
                                // Starts as every known node; nodes still present in the result
                                // are taken out, and whatever remains is removed from the tree
                                // afterwards.
                                var currentNodes = _nodes.Values.ToList();

                                // The root is expanded only when it is filled for the first time,
                                // so later refreshes keep how the user left it.
                                var isRootNodeEmpty = _rootNode.Nodes.Count == 0;

                                // Only rows that carry a group are used; each row's group object
                                // gives code, name and parent.
                                QueryHelper.ProcessLevels(treeResult, (r, level, group) => {
                                    if (group == null) 
                                        return;

                                    var groupCode = (DictionaryObject) r[group.FieldName];

                                    TreeNode parentNode;
                                    // A group whose parent has no node yet (including top-level
                                    // groups) is attached under the root, so parent groups are
                                    // expected before their children in the result.
                                    if (!(groupCode.Parent != null && _nodes.TryGetValue(groupCode.Parent.Code, out parentNode)))
                                    {
                                        parentNode = _rootNode;
                                    }

                                    TreeNode node;
                                    // A node is reused only if it is still under the same parent
                                    // node. A moved group gets a new node, and its old node stays
                                    // in currentNodes to be removed.
                                    if (!_nodes.TryGetValue(groupCode.Code, out node) || node.Parent != parentNode)
                                    {
                                        node = new TreeNode(groupCode.Name);
                                        _nodes[groupCode.Code] = node;
                                        parentNode.Nodes.Add(node);
                                    } 
                                    else
                                    {
                                        currentNodes.Remove(node);
                                    }
                                    node.Tag = groupCode;
                                    UpdateNode(node);
                                });

                                // Removing a node also removes its subtree from the TreeView.
                                foreach (var node in currentNodes)
                                {
                                    var dictObj = node.Tag as DictionaryObject;
                                    // A map entry is deleted only if it still points at this node,
                                    // because a moved group's entry already points at its
                                    // replacement.
                                    if (dictObj != null && _nodes[dictObj.Code] == node)
                                    {
                                        _nodes.Remove(dictObj.Code);
                                    }
                                    node.Remove();
                                }

                                // EndUpdate and the breadcrumb rebuild come after all changes, so
                                // the display is redrawn once.
                                if (isRootNodeEmpty)
                                {
                                    _rootNode.Expand();
                                }

                                _treeView.EndUpdate();
                                UpdateBreadCrumbs();
                            }

                            // The current code is remembered before rebinding; it is skipped when
                            // nothing is selected or the caller asked not to restore it.
                            int? oldCode = null;
                            if (GetCurrentCode() != 0 && tryToSetCurrectCode)
                            {
                                oldCode = GetCurrentCode();
                            }

                            // The grid is rebound to the new result, which resets its rows.
                            _data = resultContext["Result"].GetValue() as QueryResult;        
                            _gridView.DataSource = _data;

                            // Sort arrows are set to match the request: the sort column gets its
                            // direction and every other visible column is cleared.
                            foreach (var column in _gridView.VisibleColumns)
                            {
                                if (column.FieldName == sortField)
                                {
                                    column.SortedAsc = sortAsc;
                                }
                                else
                                {
                                    column.SortedAsc = null;
                                }
                            }

                            // Cleared before the selection steps, so a nested RefreshList started
                            // from here (for example by SetToElement) is not blocked.
                            _inRefresh = false;

                            // StartCode is used once and then cleared. With a tree, SetToElement
                            // may reload the proper group; without one, the row is searched in the
                            // current data.
                            if (StartCode != null)
                            {
                                var code = StartCode.Value;
                                StartCode = null;

                                if (_showTree)
                                {
                                    SetToElement(code);
                                } else
                                {
                                    TrySetGridSelectedRowByCode(code);
                                }
                            }
                            else
                            {
                                // Selection priority: a newly created element, then the previous
                                // row, then the first row. _newCode is cleared only once its row
                                // is found, so it waits for a refresh that contains the new
                                // element, such as one triggered by the save event.
                                if (_newCode != null && TrySetGridSelectedRowByCode(_newCode.Value))
                                {
                                    _newCode = null;
                                } else if (oldCode != null)
                                {
                                    TrySetGridSelectedRowByCode(oldCode.Value);
                                }
                                else 
                                {
                                    // Row 0 is chosen when there is no code to restore.
                                    _gridView.SelectedRow = 0;
                                }

                                // Focus moves to the grid only if requested and the user is not
                                // typing in the search box.
                                if (switchFocus && !_searchSelector.Focused)
                                {
                                    _gridView.Focus();
                                }

                                // The caller's callback runs only on this branch, after the row
                                // has been selected; it is skipped when a StartCode was used.
                                onRefresh?.Invoke();
                            }
                      

                            // When the service returns a Parent, the tree selection and
                            // breadcrumbs move to that group, if its node exists.
                            if (!resultContext["Parent"].IsNull())
                            {
                                var parentCode = (int)resultContext["Parent"];
                                TreeNode node;
                                if (_nodes.TryGetValue(parentCode, out node))
                                {
                                    SelectedNode = node;
                                    UpdateBreadCrumbs();
                                }
                            }

                            UpdateCurrentInContext();

                            // AutoSelect applies only to flat lists and only when exactly one row
                            // came back.
                            if (!_showTree && _data.Count == 1 && AutoSelect)
                            {
                                SelectElement();
                            }
                        }
                    });
                }
            }
            catch (Exception error)
            {
                // _inRefresh is cleared here as well, so a failed request does not block later
                // refreshes.
                _inRefresh = false;
                ApplicationBootstrap.WriteToConsole(BaseForm, new ConsoleMessage
                {
                    Type = MessageType.Error,
                    Message = error.Message,
                    Details = error.ToString()
                });
                KApp.Context.Log.WriteError(error);
            }
        }

        /// <summary>
        /// Обновить элементы групп в левой части экрана
        /// </summary>
        private void UpdateBreadCrumbs()
        {
            // Rebuilds the breadcrumb bar. Items after index 0 are disposed; index 0 is the back
            // button, which is reused and put back at the front at the end.
            for (var i = 1; i < _groupsToolBar.Items.Count; i++)
            {
                _groupsToolBar.Items[i].Dispose();
            }
            _groupsToolBar.Items.Clear();

            // Walks from the selected node (or the root) up to the root, inserting each item at
            // position 0. For root > A > B with B selected the bar ends up as Back, Root, |, A, |,
            // B.
            var current = SelectedNode ?? _rootNode;
            _groupsToolBar.SuspendLayout();
            do
            {
                // for select to top group
                if (current.Nodes.Count > 0)
                {
                    // A level that has child groups becomes a split button: clicking it opens that
                    // level, and its drop-down lists the child groups.
                    var topToolStripSplitButton = new ToolStripSplitButton(current.Text, Resources.folder)
                    {
                        Tag = current,
                        DropDownButtonWidth = DpiHelper.TranslateWidth(18),
                        DisplayStyle = ToolStripItemDisplayStyle.ImageAndText
                    };
                    topToolStripSplitButton.ButtonClick += (s, e) => {
                        UseGrouping = true;
                        SetCurrentNode((s as ToolStripSplitButton).Tag as TreeNode);
                    };
                    foreach (TreeNode node in current.Nodes)
                    {
                        var menuItem = new ToolStripMenuItem(node.Text, Resources.folder)
                        {
                            Tag = node,
                            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText
                        };
                        menuItem.Click += (s, e) => {
                            UseGrouping = true;
                            SetCurrentNode((s as ToolStripMenuItem).Tag as TreeNode);
                        };
                        topToolStripSplitButton.DropDownItems.Add(menuItem);
                    }
                    // Clicking any breadcrumb switches grouping on and opens that node through
                    // SetCurrentNode.
                    _groupsToolBar.Items.Insert(0, topToolStripSplitButton);
                }
                else
                {
                    var topToolStripButton = new ToolStripButton(current.Text, Resources.folder)
                    {
                        Tag = current,
                        DisplayStyle = ToolStripItemDisplayStyle.ImageAndText
                    };
                    topToolStripButton.Click += (s, e) => {
                        UseGrouping = true;
                        SetCurrentNode((s as ToolStripButton).Tag as TreeNode);
                    };
                    _groupsToolBar.Items.Insert(0, topToolStripButton);
                }

                // A separator goes in front of every level except the root, giving the separators
                // between levels in the bar.
                if (current != _rootNode)
                {
                    _groupsToolBar.Items.Insert(0, new ToolStripSeparator());
                }

                current = current.Parent;
            } while (current != null);
            _groupsToolBar.ResumeLayout();
            _groupsToolBar.PerformLayout();

            DpiHelper.AdjustToolStripItems(_groupsToolBar.Items, _groupsToolBar);

            // The back button is inserted after the DPI adjustment, so it keeps the size set in
            // the designer.
            _groupsToolBar.Items.Insert(0, _backButton);           
        }

        /// <summary>
        /// Выделить в списке строку с указанным кодом
        /// </summary>
        private bool TrySetGridSelectedRowByCode(int code)
        {
            // Scans from the last row to the first by moving the data cursor; on a match it
            // selects that raw row, republishes the context and clears _newCode. Returns false
            // when the code is not in the current data.
            for (var i = _data.Count - 1; i >= 0; i--)
            {
                _data.Position = i;
                if ((int)_data[DictionaryMetadata.CodeFieldName] == code)
                {
                    _gridView.SetRawSelectedRow(i);
                    UpdateCurrentInContext();
                    _newCode = null;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Обновить текст узла по его элементу
        /// </summary>
        private static void UpdateNode(TreeNode node)
        {
            // Refreshes the node's caption from the name of its group object.
            var dictObj = node.Tag as DictionaryObject;
            if (dictObj != null)
            {
                node.Text = dictObj.Name;
            }
        }

        /// <summary>
        /// Настроить таблицу деталей
        /// </summary>
        private void BuildDetails(Control panel, string side)
        {
            // Runs only for a visible panel. The panel height is the sum of its side's detail
            // heights, scaled; for example details of 100 and 60 give a panel of 160 scaled
            // pixels.
            if (panel.Visible)
            {
                panel.Height = _controlMetadata.Details.Where(d => d.Side == side)
                    .Sum(d => DpiHelper.TranslateHeight(d.Height));

                var index = 0;
                foreach (var detail in _controlMetadata.Details.Where(d => d.Side == side))
                {
                    if (detail.Fields.Any())
                    {
                        var localGrid = new GridView.GridView
                        {
                            Height = DpiHelper.TranslateHeight(detail.Height),
                            ReadOnly = true,
                            Tag = detail
                        };
                        // The state key counts only grid details, so the indexes stay 0, 1, … even
                        // when control-only details are mixed in.
                        localGrid.ParamForState = _controlMetadata.DictionaryName + "_gridview_" + side + "_" + index;
                        localGrid.AllowColumnsHide = true;
                        panel.Controls.Add(localGrid);
                        // The last detail for the side fills the remaining space; the others are
                        // docked to the top at their own height.
                        localGrid.Dock = _controlMetadata.Details.Last(d => d.Side == side) == detail ? DockStyle.Fill : DockStyle.Top;

                        foreach (var columnField in detail.Fields)
                        {
                            ControlsHelper.AddColumn(localGrid, columnField);
                        }
                        index++;
                    } 
                    else
                    {
                        // A detail without fields hosts the controls described by its child
                        // metadata, each filling the panel.
                        foreach (var child in detail.GetChildren<ControlMetadata>())
                        {
                            var childControl = ControlsFactory.CreateControl(child, _adapter.FormContext, _adapter).GetControl() as Control;
                            if (childControl != null)
                            {
                                childControl.Dock = DockStyle.Fill;
                                panel.Controls.Add(childControl);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Доступ к варианту печатной формы "список"
        /// </summary>
        private bool DictReportUpdate()
        {
            // Printing the list needs loaded data with at least one row.
            return _data != null && _gridView.GetCount() > 0;
        }

        /// <summary>
        /// Действие для для варианта печатной формы "список"
        /// </summary>
        private void DictReport()
        {
            // The report is built from the grid as it is currently shown, named after the
            // dictionary object.
            ReportHelper.ShowReport(_gridView.ExportToReport(_dictionaryMetadata.ObjectName), FindForm());            
        }

        /// <summary>
        /// Установить текущим узел
        /// </summary>
        private void SetCurrentNode(TreeNode node, int code = 0)
        {
            // _inRefresh is raised around the selection change so that nothing reacting to it
            // starts a refresh before the explicit one below.
            _inRefresh = true;
            SelectedNode = node;
            _inRefresh = false;
            // With no code, the group is opened without restoring the previous row (first row
            // selected). With a code, that row is selected after the load, such as the group just
            // left by UpToPrevLevel.
            if (code == 0)
            {
                RefreshList(true, tryToSetCurrectCode: false);
            }
            else
            {
                RefreshList(true, onRefresh: () =>
                {
                    TrySetGridSelectedRowByCode(code);
                });
            }
        }


        /// <summary>
        /// Переход вверх, в родительские группы
        /// </summary>
        private void UpToPrevLevel()
        {
            // Goes up one level and selects the group that was left. For example, inside group B
            // under A it opens A and selects B's row; inside a top-level group it opens the root.
            var currentParent = GetCurrentParent();
            if (currentParent != null)
            {
                // A parent whose own parent node is not in the map leaves the view unchanged.
                if (currentParent.Parent == null)
                {
                    SetCurrentNode(_rootNode, currentParent.Code);
                } 
                else
                {
                    TreeNode parentNode;
                    if (_nodes.TryGetValue(currentParent.Parent.Code, out parentNode))
                    {
                        SetCurrentNode(parentNode, currentParent.Code);
                    }
                }
            }
        }

        /// <summary>
        /// Двойной щелчок в списке
        /// </summary>
        private void GridViewDoubleClick(object sender, EventArgs e)
        {
            // With a tree and grouping on, double-clicking a group opens it. When the group does
            // not belong under the current group (for example after a search jump), its parent
            // group is opened instead, or the root.
            if (_showTree && UseGrouping && GetCurrentIsGroup())
            {
                var code = GetCurrentCode();
                var dictObj = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);
                var parent = GetCurrentParent();
                TreeNode node;
                if (parent == null || IsParentCode(dictObj, parent.Code))
                {
                    if (_nodes.TryGetValue(dictObj.Code, out node))
                    {
                        SetCurrentNode(node);
                    }
                }
                else if (dictObj.Parent != null)
                {
                    if (_nodes.TryGetValue(dictObj.Parent.Code, out node))
                    {
                        SetCurrentNode(node);
                    }
                }
                else
                {
                    SetCurrentNode(_rootNode);
                }
            }
            else
            {
                // Ctrl+double-click does nothing, so Ctrl can be used to add rows to the
                // selection.
                if ((ModifierKeys & Keys.Control) == Keys.Control)
                {
                    return;
                }
                // DblClick actions defined in metadata replace the default edit/select behaviour.
                if (_gridView.SelectedRow >= 0 && _data != null && _gridView.GetCount() > 0
                    && _controlMetadata.Events.Any(ev => ev.EventType == "DblClick"))
                {
                    _adapter.TryToDoActions("DblClick");
                    return;
                }
                // Outside picking mode the element is opened for editing; SelectElement afterwards
                // does nothing unless picking mode is on.
                if (!ForSelect)
                {
                    Edit();
                }
                SelectElement();
            }
        }

        /// <summary>
        /// Обработка клавиш в списке
        /// </summary>
        private void GridViewKeyDown(object sender, KeyEventArgs e)
        {
            // Shared by the grid and the tree (see InitializeComponent). Ctrl+Up and Backspace go
            // up one level.
            if (e.KeyData == (Keys.Up | Keys.Control) ||
                e.KeyData == Keys.Back)
            {
                UpToPrevLevel();
            }
            else if (e.KeyData == (Keys.Back | Keys.Space | Keys.Control))
            {
                // Keys.Back | Keys.Space is 8 | 32 = 40, the value of Keys.Down, so this branch
                // handles Ctrl+Down: it opens the group under the cursor and selects its row.
                var code = GetCurrentCode();
                TreeNode node;
                if (_nodes.TryGetValue(code, out node))
                {
                    SetCurrentNode(node, code);
                }
            }
            else
            switch (e.KeyData)
            {
                // F7 switches grouping, F9 opens the event log, numpad plus selects, and F3 jumps
                // to the search box.
                case Keys.F7:
                    {
                        UseGroupingSwitch();
                        break;

                    }
                case Keys.F9:
                    {
                        ShowEventLog();
                        break;
                    }
                case Keys.Add:
                    {
                        SelectElement();
                        break;
                    }
                // Enter is ignored while a refresh or search jump is pending. On a row that has a
                // tree node it opens that group; on any other row it edits and/or selects like a
                // double-click.
                case Keys.Enter:
                    {
                        if (!_inRefresh && !_inSearch)
                        {
                            var code = GetCurrentCode();
                            TreeNode node;
                            // Only rows whose code is a known group node are treated as groups
                            // here.
                            if (_nodes.TryGetValue(code, out node))
                            {
                                var dictObj = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);
                                var parent = GetCurrentParent();
                                if (parent == null || IsParentCode(dictObj, parent.Code))
                                {
                                    SetCurrentNode(node);
                                }
                                else if (dictObj.Parent != null)
                                { 
                                    SetCurrentNode(node);
                                } 
                                else
                                {
                                    SetCurrentNode(_rootNode);
                                }
                            } 
                            else
                            {
                                // Plain elements: open the editor outside picking mode, then try
                                // to select.
                                if (!ForSelect)
                                {
                                    Edit();
                                }
                                SelectElement();
                            }
                        }
                        break;
                    }
                // Moves focus to the search box; searching itself is done from there.
                case Keys.F3:
                    {
                        _searchSelector.Focus();
                        break;
                    }
            }
        }
        #endregion

        #region Доступ и действия по элементам управления

        /// <summary>
        /// Нельзя создавать элементы или группы, если владелец новый
        /// </summary>
        private bool IsOwnerExists()
        {
            // Returns true when there is no owner or the owner is saved. For a new owner in a
            // DictionaryForm the user is asked to save it first, and the result of that save
            // decides; elsewhere only a warning is shown and false is returned.
            if (Owner != null && Owner.IsNew)
            {
                var dictForm = FindForm() as DictionaryForm;
                if (dictForm != null)
                {
                    var mbRes = UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#Dictionary/NeedToSaveOwner")
                                                                + " " + LocalHelper.GetLocalString("#Dictionary/SaveNowQuestion"), 
                                                                LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo, UiMessageIcon.Question);
                    if (mbRes == UiDialogResult.Yes)
                    {
                        return dictForm.TrySaveObject();
                    }
                }
                else
                {
                    UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#Dictionary/NeedToSaveOwner"));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Доступ к действию "добавить элемент"
        /// </summary>
        private bool NewElementUpdate()
        {
            // Adding elements needs create permission, a list that is not read-only, and grouping
            // on.
            return _canBeCreate && !ReadOnly && UseGrouping;
        }

        /// <summary>
        /// Действие "добавить элемент"
        /// </summary>
        private void NewElement()
        {
            // New elements are created under the current group. With add sequences only the first
            // one is run, and the element is created and saved after it completes; otherwise the
            // returned code is stored in _newCode so the next refresh selects it.
            if (NewElementUpdate() && IsOwnerExists())
            {
                _gridView.ClearSelectedRows();
                var currentParent = GetCurrentParent();
                // Selection is cleared first so the later refresh selects the new row instead of
                // the old one.
                if (_controlMetadata.AddSequences.Any())
                {
                    var mainSequence = _controlMetadata.AddSequences.First();
                    _newCode = null;
                    // Creation is posted back to the UI thread with BeginInvoke. Init data and the
                    // parent captured before the actions ran are used; _newCode stays null on this
                    // path.
                    _adapter.DoActions(mainSequence.Actions, true, BaseForm, () => {
                        ControlsHelper.MainForm.BeginInvoke(new Action(() => {
                            var initData = GetInitData();
                            var obj = DictionaryUtils.CreateElementWithPermissions(_dictionaryMetadata.ObjectName, currentParent?.Code, initData);
                            KApp.Context.Repository.SaveChanges(obj);
                        }));
                    }, null);
                }
                else
                {
                    // The editor opens modally when the metadata asks for it or the host form is
                    // modal.
                    _newCode = DictionaryUtils.NewElement(_dictionaryMetadata.ObjectName, currentParent?.Code, _controlMetadata.OpenModal || IsModal(), GetInitData(), BaseForm);
                }
            }
        }

        /// <summary>
        /// Доступ к действию "Копировать элемент"
        /// </summary>
        private bool CopyUpdate()
        {
            // Copying needs create permission, a current row and a list that is not read-only; the
            // copy's code goes to _newCode.
            return _canBeCreate && _data != null && _gridView.GetCount() > 0 && !ReadOnly;
        }

        /// <summary>
        /// Действие "Копировать элемент"
        /// </summary>
        private void Copy()
        {
            if (CopyUpdate())
            {
                _gridView.ClearSelectedRows();
                _newCode = DictionaryUtils.Copy(_dictionaryMetadata.ObjectName, GetCurrentCode(), _controlMetadata.OpenModal || IsModal(), BaseForm);
            }
        }

        /// <summary>
        /// Доступ к действию "добавить группу"
        /// </summary>
        private bool NewGroupUpdate()
        {
            // Group creation is limited by depth. With CountOfLevels 3, a parent at Level 1 allows
            // it (1 + 1 < 3) while a parent at Level 2 does not (3 < 3 is false); at the root it
            // is allowed whenever the dictionary has levels.
            var currentParent = GetCurrentParent();
            if (_canBeCreate && _dictionaryMetadata.CountOfLevels > 0 && UseGrouping)
            {
                if (currentParent == null || currentParent.Level + 1 < _dictionaryMetadata.CountOfLevels)
                {
                    return !ReadOnly;
                }
            }
            return false;
        }

        /// <summary>
        /// Действие "добавить группу"
        /// </summary>
        private void NewGroup()
        {
            if (NewGroupUpdate() && IsOwnerExists())
            {
                _gridView.ClearSelectedRows();
                var currentParent = GetCurrentParent();
                _newCode = DictionaryUtils.NewGroup(_dictionaryMetadata.ObjectName, currentParent?.Code, _controlMetadata.OpenModal || IsModal(), GetInitData(), BaseForm);
            }
        }

        /// <summary>
        /// Доступ к действию "редактировать элемент" или "редактировать группу"
        /// </summary>
        private bool EditUpdate()
        {
            // Opening is allowed with either edit or read permission; the editor is opened
            // read-only when the list itself is read-only.
            if (_canBeEdit || _canBeRead)
            {
                return _data != null && _gridView.GetCount() > 0;
            }
            return false;
        }

        /// <summary>
        /// Действие "редактировать элемент" или "редактировать группу"
        /// </summary>
        private void Edit()
        {
            if (EditUpdate())
            {
                _gridView.ClearSelectedRows();
                // Selection is cleared before opening, so the next refresh reselects by code
                // instead of keeping stale multi-selection.
                DictionaryUtils.Open(_dictionaryMetadata.ObjectName, GetCurrentCode(), _controlMetadata.OpenModal || IsModal(), ReadOnly, BaseForm);
            }
        }

        /// <summary>
        /// Доступ к действию "пометить на удаление"
        /// </summary>
        private bool DeleteUpdate()
        {
            return _canBeDelete && _data != null && _gridView.GetCount() > 0 && !ReadOnly;
        }

        /// <summary>
        /// Действие "пометить на удаление"
        /// </summary>
        private void Delete()
        {
            if (DeleteUpdate())
            {
                // Only the first deletion asks for confirmation; the loop stops at the first code
                // whose deletion returns false, leaving the rest untouched.
                var askConfirm = true;
                foreach (var code in GetSelectedCodes())
                {
                    if (!DictionaryUtils.Delete(_dictionaryMetadata.ObjectName, code, BaseForm, askConfirm))
                        break;
                    askConfirm = false;
                }
                _gridView.ClearSelectedRows();
                _gridView.Focus();
            }
        }

        /// <summary>
        /// Доступ к действию "выбрать элемент" для кнопки
        /// </summary>
        private bool SelectElementVisible()
        {
            // The select button is visible only in picking mode with a Selected subscriber.
            return ForSelect && Selected != null;
        }

        /// <summary>
        /// Доступ к действию "выбрать элемент"
        /// </summary>
        private bool SelectElementUpdate()
        {
            // Selecting also needs a valid current row and loaded data.
            return ForSelect && _gridView.SelectedRow >= 0 && _data != null && _gridView.GetCount() > 0 && Selected != null;
        }

        /// <summary>
        /// Действие "выбрать элемент"
        /// </summary>
        private void SelectElement()
        {
            if (SelectElementUpdate())
            {
                // Each selected code is loaded from the repository, keeping the grid's selection
                // order, and the objects are raised together in one Selected event.
                var selected =
                    GetSelectedCodes()
                        .Select(c => AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, c))
                        .ToArray();
                Selected?.Invoke(selected);
                _gridView.ClearSelectedRows();
                _gridView.Invalidate(true);
            }
        }

        /// <summary>
        /// Доступ к действию "показать журнал событий"
        /// </summary>
        private bool ShowEventLogUpdate()
        {
            // The event log is not offered in modal forms and needs a current row.
            return !IsModal() && _gridView.SelectedRow >= 0 && _data != null && _gridView.GetCount() > 0;
        }

        /// <summary>
        /// Действие "показать журнал событий"
        /// </summary>
        private void ShowEventLog()
        {
            // The log is queried by the current code as text and the dictionary's table name.
            ControlsHelper.ShowEventLog(GetCurrentCode().ToString(), _dictionaryMetadata.TableName);
        }

        #endregion

        #region Поиск

        /// <summary>
        /// Поиск элемента по строке
        /// </summary>
        public void Search(string str)
        {
            // Runs a service-side search for the text. One hit jumps to the element, several leave
            // the search box focused with the text reset, and none shows a message. An empty
            // string or a missing context does nothing.
            if (AppContext != null && !string.IsNullOrEmpty(str))
            {
                _gridView.ClearSelectedRows();
                _inRefresh = true;
                _inSearch = true;
                // The service comes from the control's search service. If that is empty but a
                // search method is set, the form's default service is used; then the dictionary's
                // search service, then System.
                var invokeServiceName = _controlMetadata.SearchServiceName;
                var invokeMethodName = string.Empty;

                if (string.IsNullOrEmpty(invokeServiceName) && !string.IsNullOrEmpty(_controlMetadata.SearchMethodName))
                {
                    var currentFormMetadata = BaseForm.Root.BaseMetadata as FormMetadata;
                    if (currentFormMetadata != null)
                    {
                        invokeServiceName = currentFormMetadata.DefaultServiceName;
                    }
                }

                if (string.IsNullOrEmpty(invokeServiceName))
                {
                    invokeServiceName = _dictionaryMetadata.SearchService;
                }

                if (string.IsNullOrEmpty(invokeServiceName))
                {
                    invokeServiceName = "System";
                }

                // invokeMethodName starts empty, so the method always comes from the dictionary's
                // search method or SearchInDictionaryList; the control's search method only
                // affects which service is chosen.
                if (string.IsNullOrEmpty(invokeMethodName))
                {
                    invokeMethodName = _dictionaryMetadata.SearchMethod;
                }

                if (string.IsNullOrEmpty(invokeMethodName))
                {
                    invokeMethodName = "SearchInDictionaryList";
                }

                // The service gets the search text, the dictionary name and the same filters as
                // the list, so hidden rows are not found.
                var service = AppContext.Services.GetService(invokeServiceName);
                var context = service.CreateContext(invokeMethodName);
                context["SearchString"] = str;
                context["DictionaryName"] = _dictionaryMetadata.ObjectName;
                AddFilter(context);

                var request = new Builder.AsyncFormRequest(KApp.Context, BaseForm);

                // Console messages from the search are shown on the host form before the result is
                // handled.
                request.InvokeServiceMethod(service, context, null, (requestId, resultContext) => {
                    if (resultContext != null)
                    {
                        if (BaseForm != null)
                        {
                            foreach (var message in resultContext.Console.GetMessages())
                            {
                                ApplicationBootstrap.WriteToConsole(BaseForm, message);
                            }
                        }

                        var data = resultContext["Result"].GetValue() as QueryResult;
                        switch (data.Count)
                        {
                            // No match clears both flags before the alert.
                            case 0:
                                _inRefresh = false;
                                _inSearch = false;
                                UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Dictionary/Search/ElementNotFound"));
                                break;
                            // One match: the cursor jumps to it. _inSearch stays set until
                            // SetToElement's callback, which may run after a group reload.
                            case 1:
                                {
                                    data.Read();
                                    var code = ((int)data[DictionaryMetadata.CodeFieldName]);
                                    SetToElement(code, () => {
                                        _inSearch = false;
                                    });
                                    _inRefresh = false;
                                    _gridView.Focus();
                                }
                                break;
                            // Several matches: the box is refocused and its text reassigned,
                            // emptied first so that the value really changes.
                            default:
                                _inRefresh = false;
                                _inSearch = false;
                                _searchSelector.Focus();
                                _searchSelector.Text = String.Empty;
                                _searchSelector.Text = str;
                                 break;
                        }
                    }
                });
            }
        }

        #endregion

        #region Навигация по дереву и его подготовка

        /// <summary>
        /// Перевести "курсор" на конкретный элемеент (находится в текущей группе или выбирается группа)
        /// </summary>

        public void SetToElement(int code, Action completeAction = null)
        {
            // Makes the element with this code current. With a tree and group levels, its parent
            // group is selected first and, in grouping mode, reloaded before the row is selected
            // and completeAction runs. Otherwise the row is looked up in the data already loaded.
            _gridView.ClearSelectedRows();
            var dictObj = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);
            if (dictObj != null)
            {
                // Unknown codes do nothing, and completeAction is then not called.
                if (_showTree  && _dictionaryMetadata.CountOfLevels > 0)
                {
                    var node = _rootNode;
                    // node stays the root for top-level elements. If the parent has no node, the
                    // tree selection is left unchanged but the reload still runs.
                    if (dictObj.Parent == null || _nodes.TryGetValue(dictObj.Parent.Code, out node))
                    {
                        // The tree handlers are detached and _inRefresh is raised while selecting,
                        // so setting the node does not start its own refresh.
                        DisableTreeViewActions();
                        _inRefresh = true;
                        SelectedNode = node;
                        _inRefresh = false;
                        EnableTreeViewActions();
                    }
                    // In grouping mode the list is reloaded for the new group, and the row
                    // selection and completeAction wait for that reload.
                    if (UseGrouping)
                    {
                        RefreshList(true, onRefresh: () => {
                            TrySetGridSelectedRowByCode(code);
                            completeAction?.Invoke();
                        });
                        return;
                    }
                }

                // Flat mode, or no tree: the row is found in the loaded data, which may fail
                // silently if the element is filtered out.
                TrySetGridSelectedRowByCode(code);
                completeAction?.Invoke();
                _gridView.Focus();
            }
        }

        /// <summary>
        /// Задам начальные значения для создаваемых из списка элементов
        /// </summary>
        private KDataRow GetInitData()
        {
            // Initial values for new elements: every equality filter contributes its field value,
            // and Inits are applied after them, so an Init overrides a filter on the same field.
            // The count of filters and inits only sizes the row.
            var filterCount = (_controlMetadata.Filter.Count() + _controlMetadata.Inits.Count());
            var initData = new KDataRow(filterCount);
            foreach (var filter in _controlMetadata.Filter.Where(f => f.Operation == WhereOperation.Equal))
            {
                initData[filter.FieldName] = _adapter.GetValueOrRunExpression(filter.Value);
            }
            foreach (var init in _controlMetadata.Inits)
            {
                initData[init.FieldName] = _adapter.GetValueOrRunExpression(init.Value);
            }
            return initData;
        }

        /// <summary>
        /// Добавить фильтры в выбранный запрос
        /// </summary>
        private void AddFilter(MethodContext context)
        {
            // Filters sent with every list and search request: hide-deleted, the caller's
            // CustomFilter, then the metadata filters.
            var filter = new List<DictionaryListFilterField>();
            if (_hideDeleted)
            {
                filter.Add(new DictionaryListFilterField
                {
                    Operation = WhereOperation.Equal,
                    Value = false,
                    FieldName = DictionaryMetadata.DeletedFieldName
                });
            }
            if (CustomFilter != null)
            {
                filter.AddRange(CustomFilter);
            }
            // A metadata filter whose value is a parameter reference is cloned and given the
            // current form-context value, so the shared metadata keeps the reference for later
            // calls.
            foreach (var controlFilter in _controlMetadata.Filter)
            {
                if (BaseControlAdapter.DataIsParameter(controlFilter.Value))
                {
                    var newControlFilter = (DictionaryListFilterField)controlFilter.Clone();
                    newControlFilter.Value = BaseForm.Context[BaseControlAdapter.NormalizeParamName((string)controlFilter.Value)].GetValue();
                    filter.Add(newControlFilter);
                }
                else
                {
                    filter.Add(controlFilter);
                }
            }
            // The active template's fields go separately as UserFilter.
            if (_currentTemplate != null)
            {
                context["UserFilter"].SetValue(_currentTemplate.Fields.ToList());
            }
            // Form-context values are copied in first; HideDeleted and Filter are set afterwards
            // so they win over any form values of the same name.
            BaseForm?.Context?.FillMethodContext(context);
            context["HideDeleted"] = _hideDeleted;
            context["Filter"].SetValue(filter);
        }
        /// <summary>
        /// Обработчик начала перетаскивания
        /// </summary>
        private void GridViewMouseMove(object sender, MouseEventArgs e)
        {
            //если нажата левая кнопка и курсор имеет стрелку
            if (e.Button == MouseButtons.Left && _gridView.Cursor == Cursors.Arrow)
            {
                // A left-button move with the arrow cursor starts a drag of the selected codes as
                // an int array, which TreeViewDragDrop reads back.
                _gridView.DoDragDrop(GetSelectedCodes(), DragDropEffects.Move);
            }
        }
        /// <summary>
        /// курсор вошел в зону дерева
        /// </summary>
        private void TreeViewDragEnter(object sender, DragEventArgs e)
        {
            // The tree accepts any drag as a move.
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// курсор в зоне дерева
        /// </summary>
        private void TreeViewDragOver(object sender, DragEventArgs e)
        {
            // Only the node under the cursor is highlighted; moving to another node restores the
            // previous one first.
            var node = _treeView.GetNodeAt(_treeView.PointToClient(new Point(e.X, e.Y)));
            if (node != null && node != _trackingNode)
            {
                EndTracking();
                _trackingNode = node;
                _trackingNode.BackColor = Color.LightGray;
            }
        }

        /// <summary>
        /// курсор покинул зону дерева
        /// </summary>
        private void TreeViewDragLeave(object sender, EventArgs e)
        {
            EndTracking();
        }

        /// <summary>
        /// Отменить перетаскивание ( курсор вышел из зоны дерева)
        /// </summary>
        private void EndTracking()
        {
            // Restores the tree's background on the highlighted node.
            if (_trackingNode != null)
            {
                _trackingNode.BackColor = _treeView.BackColor;
                _trackingNode = null;
            }
        }
        /// <summary>
        /// Вставка при перетаскивании
        /// </summary>
        private void TreeViewDragDrop(object sender, DragEventArgs e)
        {
            // Moves the dragged codes into the highlighted group after confirmation; nothing
            // happens when no node is highlighted.
            if (_trackingNode == null)
                return;

            var dictObj = _trackingNode.Tag as DictionaryObject;
            var toMove = (int[])e.Data.GetData(typeof(int[]));
            // The root node carries no object, so dropping on it moves to code 0, the root.
            var newGroupCode = dictObj?.Code ?? 0;
            var current = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, newGroupCode);

            // Dropping on the root asks a move-to-root question; other groups use a question
            // formatted with the target object.
            var mess = newGroupCode == 0 ? 
                LocalHelper.GetLocalString("#Dictionary/List/MoveToRootQuestion") 
                : string.Format(LocalHelper.GetLocalString("#Dictionary/List/MoveToGroupQuestion"), current);
            var result = UiServices.Current.Dialogs.Show(mess, 
                LocalHelper.GetLocalString("#Warning"), 
                UiDialogButtons.YesNo, UiMessageIcon.Warning);
            if (result == UiDialogResult.No) return; 

            _gridView.ClearSelectedRows();

            // Each code is moved on its own; MoveElement skips or rejects single items without
            // stopping the rest.
            foreach (var current1 in toMove)
            {
                MoveElement(current1, newGroupCode);
            }

            // The list reloads once after all moves, and the highlight is cleared.
            RefreshList();
            EndTracking();
        }

        private void MoveElement(int elementCode, int groupCode)
        {
            // Both the element and the target group are loaded by code; a missing element is
            // skipped.
            var oldElement = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, elementCode);
            var newGroup = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, groupCode);

            if (oldElement == null )
                return;

            // Moving onto itself, or into the group already held in its Parent1 field, is skipped.
            if (oldElement.Code == groupCode || (int) oldElement[DictionaryMetadata.ParentFieldName + 1] == groupCode)
                return;

            // Groups are moved by the system service and checked first, so a group never lands
            // inside its own subtree or beyond the level limit.
            if (oldElement.IsGroup)
            {
                // If any of the target's parent fields holds the moved group, the target lies
                // inside it and the move is refused.
                for (var i = 1; i <= _dictionaryMetadata.CountOfLevels && newGroup != null ; i++)
                {
                    if ((int)newGroup[DictionaryMetadata.ParentFieldName + i] == oldElement.Code)
                    {
                        UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#Dictionary/List/CannotMoveGroupToSubgroup"));
                        return;
                    }
                }

                // Depth check: levels below the moved group plus the target's level must stay
                // under the limit. For example maxLevel 3, group Level 2 and target Level 1 give 3
                // − 2 + 1 + 1 = 3, refused when CountOfLevels is 3 and allowed when it is 4.
                var systemService = AppContext.Services.GetService<ISystemService>();
                var maxLevel = systemService.GetChildrenMaxLevel(_dictionaryMetadata.ObjectName, oldElement.Code);
                var parentLevel = newGroup?.Level ?? 0;

                if (maxLevel - oldElement.Level + 1 + parentLevel >= _dictionaryMetadata.CountOfLevels)
                {
                    UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#Dictionary/List/CannotMoveGroupTooMuchLevel"));
                    return;
                }

                // After the move, the cursor follows the moved group to its new place.
                systemService.MoveGroupTo(_dictionaryMetadata.ObjectName, oldElement.Code, groupCode);
                SetToElement(oldElement.Code);
            } else
            {
                // A plain element just gets the new parent object and is saved through the
                // repository.
                oldElement.Parent = newGroup;
                AppContext.Repository.SaveChanges(oldElement);
            }
        }

        #endregion

        #region Обновление списка и узлов

        /// <summary>
        /// События, на которые подписан список
        /// </summary>
        public new IEnumerable<string> Events
        {
            // Only AfterSaveObject is subscribed. The new keyword hides Component.Events, the
            // event handler list of the base class.
            get { return new string[] { "AfterSaveObject" }; }
        }

        /// <summary>
        /// Получение события от подписчика
        /// </summary>
        public void EventReceived(EventData data)
        {
            var objEvent = data as ObjectEventData;
            // Only saves of this dictionary are handled, and none while a refresh is pending.
            if (objEvent != null && _dictionaryMetadata.ObjectName == objEvent.ObjectName && !_inRefresh)
            {
                // Handling waits 100 ms on a pool thread and then runs on the UI thread through
                // the main form's BeginInvoke.
                Task.Run(async () => {
                    await Task.Delay(100);
                }).ContinueWith(task => {
                    ControlsHelper.MainForm.BeginInvoke(new Action(() => {
                        ProcessEvent(objEvent);
                    }));
                });
            }
        }

        /// <summary>
        /// Обновить список, если сохраненный объект затрагивает текущую группу
        /// </summary>
        private void ProcessEvent(ObjectEventData objEvent)
        {
            // With group levels and grouping on, a saved object reloads the list only if it lies
            // in the current group, is the current group, or is one of its ancestors. In every
            // other mode any save reloads.
            if (_dictionaryMetadata.CountOfLevels > 0 && UseGrouping)
            {
                var code = Convert.ToInt32(objEvent.Code);
                var dictObj = AppContext.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);
                if (dictObj != null)
                {
                    var parent = dictObj.Parent;
                    var currentParent = GetCurrentParent();
                    // At the root both parent codes are null, so a saved top-level object matches.
                    if (parent?.Code == currentParent?.Code || dictObj.Code == currentParent?.Code)
                    {
                        RefreshList();
                        return;
                    }

                    if (currentParent != null)
                    {
                        // Parent fields 1 to CountOfLevels − 1 of the current group are compared
                        // with the saved object's code.
                        for (var i = 1; i < _dictionaryMetadata.CountOfLevels; i++)
                        {
                            if ((int)currentParent[DictionaryMetadata.ParentFieldName + i] == dictObj.Code)
                            {
                                RefreshList();
                                return;
                            }
                        }
                    }
                }
            }
            else
            {
                RefreshList();
            }
        }

        /// <summary>
        /// Обновить список по подписчику событий
        /// </summary>
        void IRefreshActionReceiver.Refresh()
        {
            // Explicit interface method, so external refresh requests use the same path as the
            // toolbar button.
            RefreshList();
        }

        #endregion

        #region Управление выводом деталей, списка и дерева групп

        /// <summary>
        /// Отключить события, связанные с деревом групп
        /// </summary>
        private void DisableTreeViewActions()
        {
            // Used by SetToElement around a programmatic tree selection; EnableTreeViewActions
            // attaches the handlers again afterwards.
            _treeView.BeforeSelect -= TreeViewBeforeSelect;
            _treeView.AfterSelect -= TreeViewAfterSelect;
        }

        /// <summary>
        /// Включить события, связанные с деревом групп
        /// </summary>
        private void EnableTreeViewActions()
        {
            _treeView.BeforeSelect += TreeViewBeforeSelect;
            _treeView.AfterSelect += TreeViewAfterSelect;
        }

        private void TreeViewBeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
        }

        private void TreeViewAfterSelect(object sender, TreeViewEventArgs e)
        {
        }

        /// <summary>
        /// Переключить скрытие удаленных
        /// </summary>
        private void HideDeletedSwitch()
        {
            // The command's checked state follows the flag, and the reload applies or removes the
            // Deleted = false filter.
            _hideDeleted = !_hideDeleted;
            RefreshList(true);
        }

        /// <summary>
        /// Переключить группировку
        /// </summary>
        private void UseGroupingSwitch()
        {
            // Turning grouping off sends UseGrouping = false to the service, and
            // UpdateCurrentInContext then keeps the tree in step with the current row.
            UseGrouping = !UseGrouping;
            RefreshList(true);
        }

        /// <summary>
        /// Запищаем состояние окна для его последующего сохранения
        /// </summary>
        private void TryToSaveState()
        {
            // Nothing is saved without a context or while the control is hidden. Errors are
            // swallowed, so closing a form never fails here.
            if (KApp.Context == null || !Visible)
                return;

            try
            {
                var form = ControlsHelper.FindBaseForm(this);
                if (form != null)
                {
                    var formMetadata = form.Root.BaseMetadata;

                    // Only sizes of visible panels are set. The tree's row height is stored only
                    // when it differs from the scaled default, so the default can follow a DPI
                    // change.
                    var state = new Params.DictionaryListStateMetadata();
                    if (_detailPanel.Visible)
                    {
                        state.LeftDetailHeight = _detailPanel.Height;
                    }
                    if (_detail2Panel.Visible)
                    {
                        state.RightDetailHeight = _detail2Panel.Height;
                    }
                    if (_leftPanel.Visible)
                    {
                        state.TreeWidth = _leftPanel.Width;
                        if (_treeView.ItemHeight != DpiHelper.TranslateHeight(DefaultTreeViewItemHeight))
                        {
                            state.TreeViewItemHeight = _treeView.ItemHeight;
                        }
                    }
                    // State is kept per dictionary name, per user and per form name.
                    KApp.Context.Repository.SetParam(_adapter.Metadata.DictionaryName, KApp.Context.Users.CurrentUser.Code, formMetadata.Name, state);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Пробуем загрузить состояние окна для восстановления его состояния
        /// </summary>
        private void TryToLoadState()
        {
            // Applies saved sizes to visible panels only, with errors swallowed; missing state
            // leaves the designer sizes.
            if (KApp.Context == null)
                return;

            try
            {
                var form = ControlsHelper.FindBaseForm(this);
                if (form != null)
                {
                    var formMetadata = form.Root.BaseMetadata;

                    // Anything other than DictionaryListStateMetadata under this key is ignored.
                    var state = KApp.Context.Repository.GetParam(_adapter.Metadata.DictionaryName, KApp.Context.Users.CurrentUser.Code, formMetadata.Name) as Params.DictionaryListStateMetadata;
                    if (state != null)
                    {
                        if (_leftPanel.Visible)
                        {
                            // Widths and heights are kept at least 5 pixels, so a saved 0 cannot
                            // make a panel vanish. A stored row height is used only when positive.
                            _leftPanel.Width = Math.Max(state.TreeWidth, 5);
                            if (state.TreeViewItemHeight > 0)
                            {
                                _treeView.ItemHeight = state.TreeViewItemHeight;
                            }
                        }
                        if (_detailPanel.Visible)
                        {
                            // Detail heights are applied only when the saved state actually
                            // contains them.
                            if (ParametrizedObjectHelper.HaveParam(state, s => s.LeftDetailHeight))
                            {
                                _detailPanel.Height = Math.Max(state.LeftDetailHeight, 5);
                            }
                        }
                        if (_detail2Panel.Visible)
                        {
                            if (ParametrizedObjectHelper.HaveParam(state, s => s.RightDetailHeight))
                            {
                                _detail2Panel.Height = Math.Max(state.RightDetailHeight, 5);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Отрисовка дерева (перетаскивание)

        /// <summary>
        /// Отрисовка узлов дерева
        /// </summary>
        private void TreeViewDrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            // Owner-draws every tree node: background, expand glyph, folder icon and text. Offsets
            // are unscaled pixels placing the glyph and icon to the left of the node's bounds;
            // above 150 DPI a different set is used.
            var margin = 40;
            var offset = 20;
            var normOffset = 2;
            if (DpiHelper.DpiX > 150) {
                margin = 22;
                offset = 0;
                normOffset = 20;
            }

            // Nodes with empty bounds are not painted.
            if (e.Bounds.Height == 0 || e.Bounds.Width == 0)
            {
                return;
            }

            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // The selected node gets a solid highlight fill; the others are filled with the window
            // colour.
            var selected = e.Node == e.Node.TreeView.SelectedNode;

            if (selected)
            {
                using (var selBrush = new SolidBrush(Color.FromArgb(175, 210, 246)))
                    e.Graphics.FillRectangle(selBrush, e.Bounds);
            }
            else
            {
                e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);
            }


            var nodeBounds = e.Node.Bounds;

            // Vertical offset that centres a 16-pixel icon; at 96 DPI with the default height 28
            // it is (28 − 16) / 2 = 6.
            var middle = (nodeBounds.Height - DpiHelper.TranslateHeight(16)) / 2;
            // The expand or collapse glyph is drawn only for nodes that have children.
            if (e.Node.Nodes.Count > 0)
            {
                var expandLocation = new Point(nodeBounds.X - DpiHelper.TranslateWidth(margin), nodeBounds.Y + middle);
                using (var expand = e.Node.IsExpanded ? Resources.collapse_button : Resources.expand_button)
                    e.Graphics.DrawImage(expand, expandLocation);
            }

            // Deleted groups use the crossed-out icons; nodes without an object (such as the root)
            // count as not deleted.
            var deleted = (e.Node.Tag as DictionaryObject)?.IsDeleted ?? false;
            var location = new Point(nodeBounds.X - DpiHelper.TranslateHeight(offset), nodeBounds.Y + middle);
            // The open folder is drawn when the node is expanded or selected, the closed one
            // otherwise.
            using (var group = e.Node.IsExpanded | selected ? 
                (deleted ? Resources.folder_open_delete2 : Resources.folder_open) : 
                (deleted ? Resources.folder_delete2 : Resources.folder))
            {
                // The icon is drawn from a copy resized to 16 scaled pixels, and both bitmaps are
                // disposed after drawing.
                using (var cloneGroup = new Bitmap(group, new Size(DpiHelper.TranslateWidth(16), DpiHelper.TranslateHeight(16))))
                    e.Graphics.DrawImage(cloneGroup, location);                
            }

            // The text runs from the node's left edge plus the offset to the width of the tree, on
            // one line and centred vertically.
            var ctrlBounds = new RectangleF(nodeBounds.X + DpiHelper.TranslateWidth(normOffset), nodeBounds.Y, e.Node.TreeView.Width - nodeBounds.X, nodeBounds.Height);
            using (var underlinedStringFormat = new StringFormat())
            {
                underlinedStringFormat.FormatFlags = StringFormatFlags.NoWrap;
                underlinedStringFormat.Alignment = StringAlignment.Near;
                underlinedStringFormat.LineAlignment = StringAlignment.Center;
                using (var textBrush = new SolidBrush(SystemColors.WindowText))
                    e.Graphics.DrawString(e.Node.Text, e.Node.TreeView.Font, textBrush, ctrlBounds, underlinedStringFormat);
            }
		}

        #endregion

        #region Designer

        /// <summary>
        /// Designer-created parts. The toolbar buttons and their context-menu twins are paired
        /// through the commands registered in the constructor.
        /// </summary>
        private IContainer components;
        private ToolStrip _toolBar;
        private TreeView _treeView;
        private Splitter splitter1;
        private GridView.GridView _gridView;
        private ToolStripButton _newElementButton;
        private ToolStripButton _newGroupButton;
        private ToolStripButton _copyButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton _editButton;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton _deleteButton;
        private ToolStripSeparator toolStripSeparator3;
        private ImageList _treeImages;
        private ContextMenuStrip _contextMenu;
        private ToolStripMenuItem _newElementMenu;
        private ToolStripMenuItem _newGroupMenu;
        private ToolStripMenuItem _copyMenu;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem _editMenu;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripMenuItem _deleteMenu;
        /// <summary>
        /// Holds the commands registered in the constructor; it is created with the components
        /// container, so it is disposed with it.
        /// </summary>
        private CommandManager _commandManager;
        private ToolStripSplitButton _reportsButton;
        private ToolStripSplitButton _toolsButton;
        private ToolStripMenuItem _hideDeletedToolMenu;
        private ToolStripMenuItem _showEventsLogToolMenu;
        private ToolStripMenuItem _useGroupingToolMenu;
        private ToolStripMenuItem _toolsMenu;
        private ToolStripMenuItem _showEventsLogMenu;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripMenuItem _repotsMenu;
        private ToolStripMenuItem _useGroupingMenu;
        private ToolStripMenuItem _hideDeletedMenu;
        private Panel _leftPanel;
        private Splitter _detailSplitter;
        private Panel _detailPanel;
        private ToolStripMenuItem _dictReportButton;
        private ToolStripMenuItem _dictReportMenu;
        private Panel _rightPanel;
        private Splitter _detail2Splitter;
        private Panel _detail2Panel;
        private ToolStripButton _helpToolStripButton;
        private ToolStripButton _selectButton;
        private ToolStripMenuItem _selectMenu;
        private ToolStrip _groupsToolBar;
        private ToolStripButton _backButton;
        private ToolStripButton _refreshButton;
        private ToolStripMenuItem _refreshMenu;
        private ToolStripSplitButton _filterButton;
        private ToolStripButton _clearFilter;
        private ToolStripMenuItem _filterMenu;
        private ToolStripMenuItem _clearFilterMenu;

        /// <summary>
        /// Only the designer container is disposed here; the event unsubscription and search box
        /// are handled by the Disposed handler set in the constructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout: main toolbar on top, left panel with tree and left details, a
        /// splitter, and a right panel with breadcrumb bar, grid and right details. It also wires
        /// the tree's owner drawing, drag and drop and KeyDown, and sets the context-menu
        /// shortcuts: Insert adds, Shift+Insert adds a group, F5 copies, F2 edits, Delete marks,
        /// Ctrl+F5 refreshes.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(DictionaryList));
            _toolBar = new ToolStrip();
            _selectButton = new ToolStripButton();
            _newElementButton = new ToolStripButton();
            _newGroupButton = new ToolStripButton();
            _copyButton = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            _editButton = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            _deleteButton = new ToolStripButton();
            toolStripSeparator3 = new ToolStripSeparator();
            _filterButton = new ToolStripSplitButton();
            _clearFilter = new ToolStripButton();
            _refreshButton = new ToolStripButton();
            _toolsButton = new ToolStripSplitButton();
            _useGroupingToolMenu = new ToolStripMenuItem();
            _hideDeletedToolMenu = new ToolStripMenuItem();
            _showEventsLogToolMenu = new ToolStripMenuItem();
            _reportsButton = new ToolStripSplitButton();
            _dictReportButton = new ToolStripMenuItem();
            _helpToolStripButton = new ToolStripButton();
            _treeView = new TreeView();
            _treeImages = new ImageList(components);
            splitter1 = new Splitter();
            _contextMenu = new ContextMenuStrip(components);
            _selectMenu = new ToolStripMenuItem();
            _newElementMenu = new ToolStripMenuItem();
            _newGroupMenu = new ToolStripMenuItem();
            _copyMenu = new ToolStripMenuItem();
            toolStripSeparator4 = new ToolStripSeparator();
            _editMenu = new ToolStripMenuItem();
            toolStripSeparator5 = new ToolStripSeparator();
            _deleteMenu = new ToolStripMenuItem();
            toolStripSeparator6 = new ToolStripSeparator();
            _filterMenu = new ToolStripMenuItem();
            _clearFilterMenu = new ToolStripMenuItem();
            _refreshMenu = new ToolStripMenuItem();
            _toolsMenu = new ToolStripMenuItem();
            _useGroupingMenu = new ToolStripMenuItem();
            _hideDeletedMenu = new ToolStripMenuItem();
            _showEventsLogMenu = new ToolStripMenuItem();
            _repotsMenu = new ToolStripMenuItem();
            _dictReportMenu = new ToolStripMenuItem();
            _leftPanel = new Panel();
            _detailSplitter = new Splitter();
            _detailPanel = new Panel();
            _rightPanel = new Panel();
            _gridView = new GridView.GridView();
            _groupsToolBar = new ToolStrip();
            _backButton = new ToolStripButton();
            _detail2Splitter = new Splitter();
            _detail2Panel = new Panel();
            _commandManager = new CommandManager(components);
            _toolBar.SuspendLayout();
            _contextMenu.SuspendLayout();
            _leftPanel.SuspendLayout();
            _rightPanel.SuspendLayout();
            _groupsToolBar.SuspendLayout();
            SuspendLayout();
            // 
            // _toolBar
            // 
            _toolBar.AllowMerge = false;
            _toolBar.GripStyle = ToolStripGripStyle.Hidden;
            _toolBar.Items.AddRange(new ToolStripItem[] {
                _selectButton,
                _newElementButton,
                _newGroupButton,
                _copyButton,
                toolStripSeparator1,
                _editButton,
                toolStripSeparator2,
                _deleteButton,
                toolStripSeparator3,
                _filterButton,
                _clearFilter,
                _refreshButton,
                _toolsButton,
                _reportsButton,
                _helpToolStripButton});
            _toolBar.Location = new Point(0, 0);
            _toolBar.Name = "_toolBar";
            _toolBar.RenderMode = ToolStripRenderMode.System;
            _toolBar.Size = new Size(891, 25);
            _toolBar.Stretch = true;
            _toolBar.TabIndex = 2;
            // 
            // _selectButton
            // 
            _selectButton.Image = Resources.select;
            _selectButton.ImageTransparentColor = Color.Magenta;
            _selectButton.Margin = new Padding(4, 1, 0, 2);
            _selectButton.Name = "_selectButton";
            _selectButton.Size = new Size(65, 22);
            _selectButton.Text = "#Select";
            // 
            // _newElementButton
            // 
            _newElementButton.Enabled = false;
            _newElementButton.Image = (Image)resources.GetObject("_newElementButton.Image");
            _newElementButton.ImageTransparentColor = Color.Magenta;
            _newElementButton.Margin = new Padding(4, 1, 0, 2);
            _newElementButton.Name = "_newElementButton";
            _newElementButton.Size = new Size(56, 22);
            _newElementButton.Text = "#Add";
            _newElementButton.ToolTipText = "#Add";
            // 
            // _newGroupButton
            // 
            _newGroupButton.Enabled = false;
            _newGroupButton.Image = (Image)resources.GetObject("_newGroupButton.Image");
            _newGroupButton.ImageTransparentColor = Color.Magenta;
            _newGroupButton.Name = "_newGroupButton";
            _newGroupButton.Size = new Size(89, 22);
            _newGroupButton.Text = "#AddGroup";
            _newGroupButton.ToolTipText = "#AddGroup";
            // 
            // _copyButton
            // 
            _copyButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _copyButton.Enabled = false;
            _copyButton.Image = Resources.documents_flat_two;
            _copyButton.ImageTransparentColor = Color.Magenta;
            _copyButton.Name = "_copyButton";
            _copyButton.Size = new Size(23, 22);
            _copyButton.Text = "#Copy";
            _copyButton.ToolTipText = "#Copy";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 25);
            // 
            // _editButton
            // 
            _editButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _editButton.Enabled = false;
            _editButton.Image = (Image)resources.GetObject("_editButton.Image");
            _editButton.ImageTransparentColor = Color.Magenta;
            _editButton.Name = "_editButton";
            _editButton.Size = new Size(23, 22);
            _editButton.Text = "#Edit";
            _editButton.ToolTipText = "#Edit";
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(6, 25);
            // 
            // _deleteButton
            // 
            _deleteButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _deleteButton.Enabled = false;
            _deleteButton.Image = (Image)resources.GetObject("_deleteButton.Image");
            _deleteButton.ImageTransparentColor = Color.Magenta;
            _deleteButton.Name = "_deleteButton";
            _deleteButton.Size = new Size(23, 22);
            _deleteButton.Text = "#MarkForDelete";
            _deleteButton.ToolTipText = "#MarkForDelete";
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(6, 25);
            // 
            // _filterButton
            // 
            _filterButton.DropDownButtonWidth = 18;
            _filterButton.Image = Resources.filter;
            _filterButton.ImageTransparentColor = Color.Magenta;
            _filterButton.Name = "_filterButton";
            _filterButton.Size = new Size(79, 22);
            _filterButton.Text = "#Filter";
            // 
            // _clearFilter
            // 
            _clearFilter.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _clearFilter.Image = Resources.filter_delete2;
            _clearFilter.ImageTransparentColor = Color.Magenta;
            _clearFilter.Name = "_clearFilter";
            _clearFilter.Size = new Size(23, 22);
            _clearFilter.Text = "#ClearFilter";
            // 
            // _refreshButton
            // 
            _refreshButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _refreshButton.Image = Resources.refresh_update;
            _refreshButton.ImageTransparentColor = Color.Magenta;
            _refreshButton.Name = "_refreshButton";
            _refreshButton.Size = new Size(23, 22);
            _refreshButton.Text = "#Refresh";
            // 
            // _toolsButton
            // 
            _toolsButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _toolsButton.DropDownButtonWidth = 18;
            _toolsButton.DropDownItems.AddRange(new ToolStripItem[] {
                _useGroupingToolMenu,
                _hideDeletedToolMenu,
                _showEventsLogToolMenu});
            _toolsButton.Image = Resources.tools;
            _toolsButton.ImageTransparentColor = Color.Magenta;
            _toolsButton.Name = "_toolsButton";
            _toolsButton.Size = new Size(39, 22);
            _toolsButton.Text = "#Dictionary/List/Options";
            // 
            // _useGroupingToolMenu
            // 
            _useGroupingToolMenu.Checked = true;
            _useGroupingToolMenu.CheckState = CheckState.Checked;
            _useGroupingToolMenu.Image = Resources.tree;
            _useGroupingToolMenu.Name = "_useGroupingToolMenu";
            _useGroupingToolMenu.Size = new Size(228, 22);
            _useGroupingToolMenu.Text = "#Dictionary/List/Grouping";
            // 
            // _hideDeletedToolMenu
            // 
            _hideDeletedToolMenu.Checked = true;
            _hideDeletedToolMenu.CheckState = CheckState.Checked;
            _hideDeletedToolMenu.Name = "_hideDeletedToolMenu";
            _hideDeletedToolMenu.Size = new Size(228, 22);
            _hideDeletedToolMenu.Text = "#Dictionary/List/HideDeleted";
            // 
            // _showEventsLogToolMenu
            // 
            _showEventsLogToolMenu.Image = Resources.history;
            _showEventsLogToolMenu.Name = "_showEventsLogToolMenu";
            _showEventsLogToolMenu.Size = new Size(228, 22);
            _showEventsLogToolMenu.Text = "#Dictionary/List/EventLog";
            // 
            // _reportsButton
            // 
            _reportsButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _reportsButton.DropDownButtonWidth = 18;
            _reportsButton.DropDownItems.AddRange(new ToolStripItem[] {
                _dictReportButton});
            _reportsButton.Image = Resources.report_open;
            _reportsButton.ImageTransparentColor = Color.Magenta;
            _reportsButton.Name = "_reportsButton";
            _reportsButton.Size = new Size(39, 22);
            _reportsButton.Text = "#Dictionary/List/Reports";
            // 
            // _dictReportButton
            // 
            _dictReportButton.Name = "_dictReportButton";
            _dictReportButton.Size = new Size(124, 22);
            _dictReportButton.Text = "#PrintList";
            // 
            // _helpToolStripButton
            // 
            _helpToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _helpToolStripButton.Image = Resources.help;
            _helpToolStripButton.ImageTransparentColor = Color.Magenta;
            _helpToolStripButton.Name = "_helpToolStripButton";
            _helpToolStripButton.Size = new Size(23, 22);
            _helpToolStripButton.Text = "#Help";
            _helpToolStripButton.Visible = false;
            // 
            // _treeView
            // 
            _treeView.AllowDrop = true;
            _treeView.Cursor = Cursors.Hand;
            _treeView.Dock = DockStyle.Fill;
            _treeView.DrawMode = TreeViewDrawMode.OwnerDrawAll;
            _treeView.FullRowSelect = true;
            _treeView.HotTracking = true;
            _treeView.ImageIndex = 0;
            _treeView.ImageList = _treeImages;
            _treeView.ItemHeight = DefaultTreeViewItemHeight;
            _treeView.Location = new Point(0, 0);
            _treeView.Margin = new Padding(5);
            _treeView.Name = "_treeView";
            _treeView.SelectedImageIndex = 0;
            _treeView.ShowLines = false;
            _treeView.ShowRootLines = false;
            _treeView.Size = new Size(200, 294);
            _treeView.TabIndex = 0;
            _treeView.DrawNode += TreeViewDrawNode;
            _treeView.DragDrop += TreeViewDragDrop;
            _treeView.DragEnter += TreeViewDragEnter;
            _treeView.DragOver += TreeViewDragOver;
            _treeView.DragLeave += TreeViewDragLeave;
            _treeView.KeyDown += GridViewKeyDown;
            // 
            // _treeImages
            // 
            // The resources hold no image stream for the tree: its four pictures come from the library's images.
            if (resources.GetObject("_treeImages.ImageStream") is ImageListStreamer treeImagesStream)
                _treeImages.ImageStream = treeImagesStream;
            else
                _treeImages.Images.AddRange(new Image[] { Properties.Resources.folder, Properties.Resources.folder_delete2, Properties.Resources.folder_open, Properties.Resources.folder_open_delete2 });
            _treeImages.TransparentColor = Color.Transparent;
            _treeImages.Images.SetKeyName(0, "folder.png");
            _treeImages.Images.SetKeyName(1, "folder-delete2.png");
            _treeImages.Images.SetKeyName(2, "folder_open.png");
            _treeImages.Images.SetKeyName(3, "folder_open-delete2.png");
            // 
            // splitter1
            // 
            splitter1.Location = new Point(200, 25);
            splitter1.Name = "splitter1";
            splitter1.Size = new Size(3, 438);
            splitter1.TabIndex = 2;
            splitter1.TabStop = false;
            // 
            // _contextMenu
            // 
            _contextMenu.Items.AddRange(new ToolStripItem[] {
                _selectMenu,
                _newElementMenu,
                _newGroupMenu,
                _copyMenu,
                toolStripSeparator4,
                _editMenu,
                toolStripSeparator5,
                _deleteMenu,
                toolStripSeparator6,
                _filterMenu,
                _clearFilterMenu,
                _refreshMenu,
                _toolsMenu,
                _repotsMenu});
            _contextMenu.Name = "_contextMenu";
            _contextMenu.RenderMode = ToolStripRenderMode.System;
            _contextMenu.Size = new Size(206, 286);
            // 
            // _selectMenu
            // 
            _selectMenu.Image = Resources.select;
            _selectMenu.Name = "_selectMenu";
            _selectMenu.Size = new Size(205, 22);
            _selectMenu.Text = "#Select";
            _selectMenu.Visible = false;
            // 
            // _newElementMenu
            // 
            _newElementMenu.Enabled = false;
            _newElementMenu.Image = (Image)resources.GetObject("_newElementMenu.Image");
            _newElementMenu.Name = "_newElementMenu";
            _newElementMenu.ShortcutKeys = Keys.Insert;
            _newElementMenu.Size = new Size(205, 22);
            _newElementMenu.Text = "#Add";
            // 
            // _newGroupMenu
            // 
            _newGroupMenu.Enabled = false;
            _newGroupMenu.Image = (Image)resources.GetObject("_newGroupMenu.Image");
            _newGroupMenu.Name = "_newGroupMenu";
            _newGroupMenu.ShortcutKeys = Keys.Shift | Keys.Insert;
            _newGroupMenu.Size = new Size(205, 22);
            _newGroupMenu.Text = "#AddGroup";
            // 
            // _copyMenu
            // 
            _copyMenu.Enabled = false;
            _copyMenu.Image = Resources.documents_flat_two;
            _copyMenu.Name = "_copyMenu";
            _copyMenu.ShortcutKeys = Keys.F5;
            _copyMenu.Size = new Size(205, 22);
            _copyMenu.Text = "#Copy";
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(202, 6);
            // 
            // _editMenu
            // 
            _editMenu.Enabled = false;
            _editMenu.Image = (Image)resources.GetObject("_editMenu.Image");
            _editMenu.Name = "_editMenu";
            _editMenu.ShortcutKeys = Keys.F2;
            _editMenu.Size = new Size(205, 22);
            _editMenu.Text = "#Edit";
            // 
            // toolStripSeparator5
            // 
            toolStripSeparator5.Name = "toolStripSeparator5";
            toolStripSeparator5.Size = new Size(202, 6);
            // 
            // _deleteMenu
            // 
            _deleteMenu.Enabled = false;
            _deleteMenu.Image = (Image)resources.GetObject("_deleteMenu.Image");
            _deleteMenu.Name = "_deleteMenu";
            _deleteMenu.ShortcutKeys = Keys.Delete;
            _deleteMenu.Size = new Size(205, 22);
            _deleteMenu.Text = "#MarkForDelete";
            // 
            // toolStripSeparator6
            // 
            toolStripSeparator6.Name = "toolStripSeparator6";
            toolStripSeparator6.Size = new Size(202, 6);
            // 
            // _filterMenu
            // 
            _filterMenu.Image = Resources.filter;
            _filterMenu.Name = "_filterMenu";
            _filterMenu.ShortcutKeys = Keys.F7;
            _filterMenu.Size = new Size(205, 22);
            _filterMenu.Text = "#Filter";
            // 
            // _clearFilterMenu
            // 
            _clearFilterMenu.Image = Resources.filter_delete2;
            _clearFilterMenu.Name = "_clearFilterMenu";
            _clearFilterMenu.ShortcutKeys = Keys.F7 | Keys.Shift;
            _clearFilterMenu.Size = new Size(205, 22);
            _clearFilterMenu.Text = "#Clear";
            // 
            // _refreshMenu
            // 
            _refreshMenu.Image = Resources.refresh_update;
            _refreshMenu.Name = "_refreshMenu";
            _refreshMenu.ShortcutKeys = Keys.F5 | Keys.Control;
            _refreshMenu.Size = new Size(205, 22);
            _refreshMenu.Text = "#Refresh";
            // 
            // _toolsMenu
            // 
            _toolsMenu.DropDownItems.AddRange(new ToolStripItem[] {
                _useGroupingMenu,
                _hideDeletedMenu,
                _showEventsLogMenu});
            _toolsMenu.Image = Resources.tools;
            _toolsMenu.Name = "_toolsMenu";
            _toolsMenu.Size = new Size(205, 22);
            _toolsMenu.Text = "#Dictionary/List/Options";
            // 
            // _useGroupingMenu
            // 
            _useGroupingMenu.Image = Resources.tree;
            _useGroupingMenu.Name = "_useGroupingMenu";
            _useGroupingMenu.ShortcutKeys = Keys.F8;
            _useGroupingMenu.Size = new Size(232, 22);
            _useGroupingMenu.Text = "#Dictionary/List/Grouping";
            // 
            // _hideDeletedMenu
            // 
            _hideDeletedMenu.Name = "_hideDeletedMenu";
            _hideDeletedMenu.Size = new Size(232, 22);
            _hideDeletedMenu.Text = "#Dictionary/List/HideDeleted";
            // 
            // _showEventsLogMenu
            // 
            _showEventsLogMenu.Image = Resources.history;
            _showEventsLogMenu.Name = "_showEventsLogMenu";
            _showEventsLogMenu.ShortcutKeys = Keys.F9;
            _showEventsLogMenu.Size = new Size(232, 22);
            _showEventsLogMenu.Text = "#Dictionary/List/EventLog";
            // 
            // _repotsMenu
            // 
            _repotsMenu.DropDownItems.AddRange(new ToolStripItem[] {
                _dictReportMenu});
            _repotsMenu.Image = Resources.report_open;
            _repotsMenu.Name = "_repotsMenu";
            _repotsMenu.Size = new Size(205, 22);
            _repotsMenu.Text = "#Dictionary/List/Reports";
            // 
            // _dictReportMenu
            // 
            _dictReportMenu.Name = "_dictReportMenu";
            _dictReportMenu.Size = new Size(124, 22);
            _dictReportMenu.Text = "#PrintList";
            // 
            // _leftPanel
            // 
            _leftPanel.Controls.Add(_treeView);
            _leftPanel.Controls.Add(_detailSplitter);
            _leftPanel.Controls.Add(_detailPanel);
            _leftPanel.Dock = DockStyle.Left;
            _leftPanel.Location = new Point(0, 25);
            _leftPanel.Name = "_leftPanel";
            _leftPanel.Size = new Size(200, 438);
            _leftPanel.TabIndex = 3;
            // 
            // _detailSplitter
            // 
            _detailSplitter.Dock = DockStyle.Bottom;
            _detailSplitter.Location = new Point(0, 294);
            _detailSplitter.Name = "_detailSplitter";
            _detailSplitter.Size = new Size(200, 3);
            _detailSplitter.TabIndex = 3;
            _detailSplitter.TabStop = false;
            // 
            // _detailPanel
            // 
            _detailPanel.Dock = DockStyle.Bottom;
            _detailPanel.Location = new Point(0, 297);
            _detailPanel.Name = "_detailPanel";
            _detailPanel.Size = new Size(200, 141);
            _detailPanel.TabIndex = 2;
            // 
            // _rightPanel
            // 
            _rightPanel.Controls.Add(_gridView);
            _rightPanel.Controls.Add(_groupsToolBar);
            _rightPanel.Controls.Add(_detail2Splitter);
            _rightPanel.Controls.Add(_detail2Panel);
            _rightPanel.Dock = DockStyle.Fill;
            _rightPanel.Location = new Point(203, 25);
            _rightPanel.Name = "_rightPanel";
            _rightPanel.Size = new Size(688, 438);
            _rightPanel.TabIndex = 0;
            // 
            // _gridView
            // 
            _gridView.AllowAutoColumns = false;
            _gridView.AllowColumnsHide = false;
            _gridView.AllowDelete = false;
            _gridView.AllowMultiSelect = false;
            _gridView.BorderStyle = BorderStyle.FixedSingle;
            _gridView.ContextMenuStrip = _contextMenu;
            _gridView.CustomSort = false;
            _gridView.DataSource = null;
            _gridView.Dock = DockStyle.Fill;
            _gridView.Location = new Point(0, 31);
            _gridView.Name = "_gridView";
            _gridView.ParamForState = null;
            _gridView.ReadOnly = true;
            _gridView.SelectedColumn = -1;
            _gridView.SelectedRow = -1;
            _gridView.SelectedRowItem = null;
            _gridView.Selector = null;
            _gridView.ShowFooter = false;
            _gridView.ShowHeader = true;
            _gridView.Size = new Size(688, 263);
            _gridView.TabIndex = 0;
            _gridView.DoubleClick += GridViewDoubleClick;
            _gridView.KeyDown += GridViewKeyDown;
            _gridView.MouseMove += GridViewMouseMove;
            // 
            // _groupsToolBar
            // 
            _groupsToolBar.AutoSize = false;
            _groupsToolBar.GripStyle = ToolStripGripStyle.Hidden;
            _groupsToolBar.Items.AddRange(new ToolStripItem[] {
                _backButton});
            _groupsToolBar.Location = new Point(0, 0);
            _groupsToolBar.Name = "_groupsToolBar";
            _groupsToolBar.RenderMode = ToolStripRenderMode.System;
            _groupsToolBar.Size = new Size(688, 31);
            _groupsToolBar.TabIndex = 3;
            // 
            // _backButton
            // 
            _backButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _backButton.Image = Resources.arrow_up;
            _backButton.ImageTransparentColor = Color.Magenta;
            _backButton.Margin = new Padding(0, 1, 5, 2);
            _backButton.Name = "_backButton";
            _backButton.Padding = new Padding(4, 0, 4, 0);
            _backButton.Size = new Size(DefaultTreeViewItemHeight, DefaultTreeViewItemHeight);
            _backButton.Text = "#Up";
            // 
            // _detail2Splitter
            // 
            _detail2Splitter.Dock = DockStyle.Bottom;
            _detail2Splitter.Location = new Point(0, 294);
            _detail2Splitter.Name = "_detail2Splitter";
            _detail2Splitter.Size = new Size(688, 3);
            _detail2Splitter.TabIndex = 2;
            _detail2Splitter.TabStop = false;
            // 
            // _detail2Panel
            // 
            _detail2Panel.Dock = DockStyle.Bottom;
            _detail2Panel.Location = new Point(0, 297);
            _detail2Panel.Name = "_detail2Panel";
            _detail2Panel.Size = new Size(688, 141);
            _detail2Panel.TabIndex = 1;
            // 
            // DictionaryList
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(_rightPanel);
            Controls.Add(splitter1);
            Controls.Add(_leftPanel);
            Controls.Add(_toolBar);
            Name = "DictionaryList";
            Size = new Size(891, 463);
            _toolBar.ResumeLayout(false);
            _toolBar.PerformLayout();
            _contextMenu.ResumeLayout(false);
            _leftPanel.ResumeLayout(false);
            _rightPanel.ResumeLayout(false);
            _groupsToolBar.ResumeLayout(false);
            _groupsToolBar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}

/*
 * View model for a dictionary list. It loads rows and an optional group tree from a service,
 * tracks the current row, and runs create, copy, edit, delete, move, filter, search and select
 * actions on dictionary elements. The constructor reads the list metadata, resolves permissions
 * and builds columns, detail sections and menus; InitializeAsync then performs the first
 * RefreshAsync. RefreshAsync runs LoadData on a worker thread, rebuilds the tree, publishes the
 * rows and restores the selection. The _inRefresh flag blocks overlapping loads, and
 * _suppressGroupSelection stops programmatic group changes from starting another load. When a host
 * form context exists, each change of SelectedIndex writes the current code into it and schedules
 * a debounced reload of the detail sections.
 */
using System.Collections.ObjectModel;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.UI;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.EventLog;
using Prisanix.UI.Avalonia.Filters;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ServiceForms;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Dictionaries;

public partial class DictionaryListControlViewModel : ObservableObject, IRefreshActionReceiver, ISearchActionReceiver
{
    /// <summary>
    /// Optional dialog service. When it is null, ResolveDialogs creates one on the owner window
    /// where a dialog is required. Informational messages, such as search results and the
    /// not-ported notice, are skipped instead.
    /// </summary>
    private readonly IDialogService? _dialogs;
    private readonly Shell.AvaloniaConsoleViewModel? _console;
    private readonly FormMetadata? _formMetadata;
    private readonly DictionaryMetadata? _dictionaryMetadata;
    /// <summary>
    /// Maps a group code to its tree node and is filled only by RebuildTree. GoUp,
    /// SetToElementAsync and EnterCurrentGroupAsync look parents up here, so a group missing from
    /// the last tree result cannot be reached by code.
    /// </summary>
    private readonly Dictionary<int, DictionaryGroupNode> _nodes = new();
    /// <summary>
    /// True while RefreshAsync is loading. A second RefreshAsync call during that time returns at
    /// once instead of waiting, and OnSelectedGroupChanged does not start its own reload.
    /// </summary>
    private bool _inRefresh;
    /// <summary>
    /// Set around programmatic SelectedGroup assignments. OnSelectedGroupChanged then still
    /// refreshes commands and breadcrumbs but does not start a load.
    /// </summary>
    private bool _suppressGroupSelection;
    /// <summary>
    /// Rows of the last successful load. Its cursor (Position) is shared: GetCurrentCode,
    /// GetCodeAtIndex, GetCurrentIsGroup and TrySelectCode each move it to the row they need before
    /// reading a field.
    /// </summary>
    private QueryResult? _data;
    private bool _hideDeleted = true;
    private readonly List<DictionaryFilterTemplate> _templates = new();
    private DictionaryFilterTemplate? _currentFilterTemplate;
    /// <summary>
    /// Each source belongs to one kind of debounced task. A newer request cancels the pending task
    /// of its kind, so only the latest request outlives its delay.
    /// </summary>
    private System.Threading.CancellationTokenSource? _detailsUpdateCts;
    private System.Threading.CancellationTokenSource? _hostFilterRefreshCts;

    /// <summary>
    /// Holds the same QueryResult as _data and is replaced after each successful load, so bindings
    /// see the new rows.
    /// </summary>
    [ObservableProperty]
    private object? _dataSource;

    /// <summary>
    /// Select mode. It enables SelectElement and makes a double tap choose a row; while it is true,
    /// moving rows between groups is hidden.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SelectElementCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveToGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveToRootCommand))]
    [NotifyPropertyChangedFor(nameof(ShowMoveToGroup))]
    [NotifyPropertyChangedFor(nameof(CanMoveItems))]
    private bool _forSelect;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _useGrouping;

    /// <summary>
    /// Current tree node. LoadData sends its item code as the Parent parameter; the root node has
    /// no item, which is sent as 0.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoUpCommand))]
    private DictionaryGroupNode? _selectedGroup;

    [ObservableProperty]
    private GridLength _treePaneWidth;

    /// <summary>
    /// Row index into _data, where -1 means no row. A change re-evaluates the row-dependent
    /// commands and, through OnSelectedIndexChanged, pushes the current code to the host context.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SelectElementCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveToGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveToRootCommand))]
    [NotifyPropertyChangedFor(nameof(CanMoveItems))]
    private int _selectedIndex = -1;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public ObservableCollection<DictionaryGroupNode> RootNodes { get; } = new();
    public ObservableCollection<AvaloniaGridColumn> Columns { get; } = new();
    public ObservableCollection<DictionaryListDetailSectionViewModel> LeftDetailSections { get; } = new();
    public ObservableCollection<DictionaryListDetailSectionViewModel> RightDetailSections { get; } = new();
    public ObservableCollection<DictionaryListMenuItem> ToolsMenuItems { get; } = new();
    public ObservableCollection<DictionaryListMenuItem> ReportsMenuItems { get; } = new();
    public ObservableCollection<DictionaryBreadcrumbItem> Breadcrumbs { get; } = new();
    public ObservableCollection<DictionaryListMenuItem> ExtraToolbarItems { get; } = new();

    /// <summary>
    /// Keyboard gestures of metadata tool items, each paired with the command it runs. The list is
    /// filled in BuildMenusFromMetadata.
    /// </summary>
    public IReadOnlyList<(string, IRelayCommand)> ToolItemGestures { get; private set; } =
        Array.Empty<(string, IRelayCommand)>();

    public DictionaryListControlViewModel(
        DictionaryListControlMetadata metadata,
        FormMetadata? formMetadata = null,
        IDialogService? dialogs = null,
        Shell.AvaloniaConsoleViewModel? console = null)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _formMetadata = formMetadata;
        _dialogs = dialogs;
        _console = console;

        DictionaryName = metadata.DictionaryName ?? string.Empty;
        // Finds the dictionary by ObjectName in the application metadata. The result is null when
        // there is no context or no match, and most actions then return early.
        _dictionaryMetadata = KApp.Context?.Metadata?.Dictionaries
            .FirstOrDefault(d => d.ObjectName == DictionaryName);

        // An explicitly set ShowTree parameter wins; otherwise the tree is shown if the metadata
        // asks for it or the dictionary has levels. Example: with no ShowTree parameter and
        // CountOfLevels 3, ShowTree is true; an explicit ShowTree=false stays false even with 3
        // levels.
        var metaTree = (_dictionaryMetadata?.CountOfLevels ?? 0) > 0;
        ShowTree = metadata.HaveParam(nameof(metadata.ShowTree))
            ? metadata.ShowTree
            : metadata.ShowTree | metaTree;
        UseGrouping = ShowTree;
        ShowLeftDetails = metadata.Details.Any(d => string.Equals(d.Side, "Left", StringComparison.OrdinalIgnoreCase));
        ShowRightDetails = metadata.Details.Any(d => string.Equals(d.Side, "Right", StringComparison.OrdinalIgnoreCase));
        ShowLeftPane = ShowTree || ShowLeftDetails;
        // The left pane is 240 wide when it holds the tree, 200 when it holds only detail
        // sections, and 0 when it is hidden.
        TreePaneWidth = ShowLeftPane ? new GridLength(ShowTree ? 240 : 200) : new GridLength(0);
        LeftDetailsHeight = SumDetailsHeight("Left");
        RightDetailsHeight = SumDetailsHeight("Right");
        LeftTreeRowHeight = ShowTree ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // With both a tree and left details, the tree row takes the remaining space and the
        // details get their summed fixed height. Details without a tree fill the whole pane.
        LeftDetailsRowHeight = ShowLeftDetails
            ? (ShowTree ? new GridLength(LeftDetailsHeight) : new GridLength(1, GridUnitType.Star))
            : new GridLength(0);
        RightDetailsRowHeight = ShowRightDetails ? new GridLength(RightDetailsHeight) : new GridLength(0);
        BuildDetailSections();
        // Permissions are resolved here, before anything reads CanRead or CanCreate. Without a
        // user role every flag stays false, and RefreshAsync then never loads.
        ResolvePermissions();
        CanFilter = metadata.Fields.Any(f => f.CanFilterDialog);
        // Root caption: the first non-null of the localized dictionary name, the dictionary's
        // object name and the list's dictionary name.
        var dictCaption = L.Text(_dictionaryMetadata?.LocalName)
            ?? _dictionaryMetadata?.ObjectName
            ?? DictionaryName
            ?? L.Get("#Dictionary");
        RootNode = new DictionaryGroupNode(dictCaption);
        RootNodes.Add(RootNode);
        // Suppression keeps this first group selection from starting a load inside the
        // constructor; the first load is left to InitializeAsync.
        _suppressGroupSelection = true;
        SelectedGroup = RootNode;
        _suppressGroupSelection = false;

        foreach (var col in DictionaryListColumnBuilder.Build(metadata))
            Columns.Add(col);

        BuildMenusFromMetadata();
        RebuildBreadcrumbs();

        // Saved templates are read only when at least one field can be edited in the filter
        // dialog.
        if (CanFilter)
            TryLoadTemplates();
    }

    /// <summary>
    /// Splits Metadata.Details into left and right section view models. Any side other than "Right"
    /// (case-insensitive), null included, goes to the left. Only details that have fields get
    /// columns and a grid state key, numbered per side in metadata order. For dictionary "Items"
    /// with two left and one right detail, all with fields, the keys are Items_gridview_Left_0,
    /// Items_gridview_Left_1 and Items_gridview_Right_0. Details without fields do not advance the
    /// counters.
    /// </summary>
    private void BuildDetailSections()
    {
        LeftDetailSections.Clear();
        RightDetailSections.Clear();

        var left = 0;
        var right = 0;
        foreach (var detail in Metadata.Details)
        {
            var side = detail.Side ?? "Left";
            var cols = detail.Fields?.Any() == true
                ? DictionaryListColumnBuilder.BuildFields(detail.Fields, DictionaryName)
                : Array.Empty<AvaloniaGridColumn>();
            var isRight = string.Equals(side, "Right", StringComparison.OrdinalIgnoreCase);
            string? gridParam = null;
            if (detail.Fields?.Any() == true && !string.IsNullOrEmpty(DictionaryName))
            {
                var suffix = isRight ? right++ : left++;
                gridParam = $"{DictionaryName}_gridview_{(isRight ? "Right" : "Left")}_{suffix}";
            }

            var section = new DictionaryListDetailSectionViewModel(detail, cols, gridParam);
            if (isRight)
                RightDetailSections.Add(section);
            else
                LeftDetailSections.Add(section);
        }
    }

    /// <summary>
    /// Adds the heights of the details on the given side, treating a null side as Left and a height
    /// that is not positive as 50. If no detail matches, the result is 50. Example: left heights 0
    /// and 120 give 50 + 120 = 170.
    /// </summary>
    private double SumDetailsHeight(string side)
    {
        var h = Metadata.Details.Where(d => string.Equals(d.Side ?? "Left", side, StringComparison.OrdinalIgnoreCase))
            .Sum(d => d.Height > 0 ? d.Height : 50);
        return h > 0 ? h : 50;
    }

    public DictionaryListControlMetadata Metadata { get; }
    public string DictionaryName { get; }

    public string? StateFormName => _formMetadata?.Name;

    /// <summary>
    /// State key of the main grid, e.g. Items_gridview. The detail grids use this key with a side
    /// and an index appended.
    /// </summary>
    public string? GridParamForState =>
        !string.IsNullOrEmpty(DictionaryName) ? $"{DictionaryName}_gridview" : null;

    public DictionaryGroupNode RootNode { get; }
    public bool ShowLeftPane { get; }
    public bool ShowLeftDetails { get; }
    public bool ShowRightDetails { get; }
    public bool ShowLeftDetailsSplitter => ShowTree && ShowLeftDetails;
    public double LeftDetailsHeight { get; }
    public double RightDetailsHeight { get; }
    public GridLength LeftTreeRowHeight { get; }
    public GridLength LeftDetailsRowHeight { get; }
    public GridLength RightDetailsRowHeight { get; }
    public AvaloniaFormRuntime? HostRuntime { get; set; }
    public FormContext? HostFormContext { get; set; }
    /// <summary>
    /// When set, these host filters replace Metadata.Filter and CustomFilter in both LoadData and
    /// FillSearchFilter. Their output also forms the snapshot that the debounced host-filter
    /// refresh compares.
    /// </summary>
    public Func<IEnumerable<DictionaryListFilterField>?>? ResolveHostFilters { get; set; }
    public IEnumerable<DictionaryListFilterField>? CustomFilter { get; set; }
    /// <summary>
    /// Element to jump to after the next load. RefreshAsync reads it once and resets it to 0.
    /// </summary>
    public int StartCode { get; set; }
    /// <summary>
    /// Receives the chosen elements in select mode. Its return value decides whether the host is
    /// asked to close (see SelectElement).
    /// </summary>
    public Func<DictionaryObject[], bool>? ItemSelected { get; set; }
    /// <summary>
    /// Supplied by the view for multi-row selection. Without it, GetSelectedCodes uses only the
    /// current row.
    /// </summary>
    public Func<int[]>? GetSelectedRowIndexes { get; set; }
    public Action? ClearGridSelection { get; set; }
    public bool HostIsModal { get; set; }
    public Shell.AvaloniaWindowsManager? WindowsManager { get; set; }
    public Shell.ShellDocumentViewModel? HostDocument { get; set; }
    public bool ShowBrowseToolbar => true;
    public bool ShowTree { get; }

    public bool CanRead { get; private set; }
    public bool CanCreate { get; private set; }
    public bool CanEdit { get; private set; }
    public bool CanDelete { get; private set; }
    public bool CanFilter { get; }

    public bool CanClearFilter => CanFilter && CurrentFilterTemplate != null;

    /// <summary>
    /// Only an actual change re-evaluates ClearFilter, reports CanClearFilter and raises
    /// FilterTemplatesChanged. Assigning the same instance again does nothing.
    /// </summary>
    public DictionaryFilterTemplate? CurrentFilterTemplate
    {
        get => _currentFilterTemplate;
        set
        {
            if (SetProperty(ref _currentFilterTemplate, value))
            {
                ClearFilterCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(CanClearFilter));
                FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public IReadOnlyList<DictionaryFilterTemplate> FilterTemplates => _templates;

    public event EventHandler? FilterTemplatesChanged;
    public event EventHandler? GroupsTreeChanged;

    /// <summary>
    /// These flags combine permissions that are fixed after construction with tree visibility,
    /// select mode and whether the last load returned rows. HasListData raises no change of its
    /// own, so NotifyListCommands re-raises them after each load.
    /// </summary>
    public bool ShowAddGroup => ShowTree && CanCreate && CanCreateGroupAtCurrentLevel();
    public bool ShowMoveToGroup => ShowTree && CanEdit && !ForSelect;
    public bool CanMoveItems => ShowMoveToGroup && HasListData;
    public bool CanOpenItem => (CanEdit || CanRead) && HasListData;
    public bool CanCopyItem => CanCreate && HasListData;
    public bool CanDeleteItem => CanDelete && HasListData;

    private bool HasListData => _data != null && _data.Count > 0;

    /// <summary>
    /// False at the root node and when no group is selected.
    /// </summary>
    public bool CanGoUp => SelectedGroup is { IsRoot: false };

    /// <summary>
    /// A change updates the menu check mark and starts a reload without awaiting it. The value
    /// feeds both the deleted-row filter and the HideDeleted service parameter.
    /// </summary>
    public bool HideDeleted
    {
        get => _hideDeleted;
        set
        {
            if (_hideDeleted == value) return;
            _hideDeleted = value;
            OnPropertyChanged(nameof(HideDeleted));
            SyncMenuCheckStates();
            _ = RefreshAsync();
        }
    }

    public Action? FocusSearchField { get; set; }
    public Action<string>? SetSearchSelectorText { get; set; }

    /// <summary>
    /// Re-evaluates ClearFilter's availability, then runs the first load and keeps any row that is
    /// already selected.
    /// </summary>
    public async Task InitializeAsync()
    {
        ClearFilterCommand.NotifyCanExecuteChanged();
        await RefreshAsync(true);
    }

    [RelayCommand]
    private void FocusSearch() => FocusSearchField?.Invoke();

    [RelayCommand]
    private async Task Refresh() => await RefreshAsync();

    /// <summary>
    /// Both interface entry points start their async work and return without awaiting it.
    /// RefreshAsync and SearchFromScannerAsync catch and report their own errors.
    /// </summary>
    void IRefreshActionReceiver.Refresh() => _ = RefreshAsync();

    void ISearchActionReceiver.Search(string str) => _ = SearchFromScannerAsync(str);

    /// <summary>
    /// Finds an element by a scanned or typed string through a search service. No match shows an
    /// info message, exactly one match jumps to that element, and several matches put the string
    /// into the search selector and focus it so the user can choose. The method does nothing
    /// without a context, a string or dictionary metadata.
    /// </summary>
    public async Task SearchFromScannerAsync(string str)
    {
        if (KApp.Context == null || string.IsNullOrEmpty(str) || _dictionaryMetadata == null)
            return;

        try
        {
            // The service falls back in this order: list metadata, the form's default service
            // (only when the list names a search method), the dictionary's search service, then
            // "System". The method falls back from list metadata to the dictionary's search
            // method, then "SearchInDictionaryList".
            var serviceName = Metadata.SearchServiceName;
            var methodName = Metadata.SearchMethodName ?? string.Empty;
            if (string.IsNullOrEmpty(serviceName) && !string.IsNullOrEmpty(Metadata.SearchMethodName))
                serviceName = _formMetadata?.DefaultServiceName;

            if (string.IsNullOrEmpty(serviceName))
                serviceName = _dictionaryMetadata.SearchService;
            if (string.IsNullOrEmpty(serviceName))
                serviceName = "System";
            if (string.IsNullOrEmpty(methodName))
                methodName = _dictionaryMetadata.SearchMethod;
            if (string.IsNullOrEmpty(methodName))
                methodName = "SearchInDictionaryList";

            var service = KApp.Context.Services.GetService(serviceName)
                ?? throw new PrisanixException($"Service '{serviceName}' not found.");

            var context = service.CreateContext(methodName);
            context["SearchString"] = str;
            context["DictionaryName"] = _dictionaryMetadata.ObjectName;
            // The search gets the same filters, template and host parameters as the list, so it
            // looks only among rows the list could show.
            FillSearchFilter(context);

            // The service call runs on a worker thread. The await then resumes on the captured
            // context, which is where the dialogs and the selection are touched.
            var result = await Task.Run(() => service.Invoke(context));
            if (result == null)
                return;

            // Console messages are forwarded even when the service canceled the call.
            foreach (var message in result.Console.GetMessages())
                _console?.Write(message);

            if (result.Canceled)
            {
                if (_dialogs != null)
                    await _dialogs.ShowErrorAsync(result.CancelReason ?? L.Get("#Error"));
                return;
            }

            if (result["Result"].GetValue() is not QueryResult qr
                || qr.Count == 0)
            {
                if (_dialogs != null)
                    await _dialogs.ShowInfoAsync(L.Get("#Dictionary/Search/ElementNotFound"));
                return;
            }

            if (qr.Count == 1)
            {
                // Read moves to the single row before its code field is read.
                qr.Read();
                var code = Convert.ToInt32(qr[DictionaryMetadata.CodeFieldName]);
                await SetToElementAsync(code);
                return;
            }

            SetSearchSelectorText?.Invoke(str);
            FocusSearchField?.Invoke();
        }
        catch (Exception ex)
        {
            WriteConsoleError(ex);
            if (_dialogs != null)
                await _dialogs.ShowErrorAsync(ex.Message);
        }
    }

    /// <summary>
    /// Builds the filter list the same way LoadData does. The deleted-row condition comes first
    /// when HideDeleted is on. Then come the host filters if a resolver exists, otherwise the
    /// metadata filters plus CustomFilter. HideDeleted and Filter are written after the host form
    /// fills the context, so those two values come from this list.
    /// </summary>
    public void FillSearchFilter(MethodContext? context)
    {
        if (context == null) return;

        var filter = new List<DictionaryListFilterField>();
        if (HideDeleted)
        {
            filter.Add(new DictionaryListFilterField
            {
                Operation = WhereOperation.Equal,
                Value = false,
                FieldName = DictionaryMetadata.DeletedFieldName
            });
        }

        if (ResolveHostFilters != null)
        {
            foreach (var f in ResolveHostFilters())
                filter.Add(f);
        }
        else
        {
            foreach (var f in Metadata.Filter)
                filter.Add(f);

            if (CustomFilter != null)
            {
                foreach (var f in CustomFilter)
                    filter.Add(f);
            }
        }

        if (CurrentFilterTemplate != null)
            context["UserFilter"]!
                .SetValue(CurrentFilterTemplate.Fields.ToList());

        HostFormContext?.FillMethodContext(context);

        context["HideDeleted"] = HideDeleted;
        context["Filter"]!.SetValue(filter);
    }

    /// <summary>
    /// Ignores codes that are not positive. Any grid multi-selection is cleared before the jump so
    /// that it does not remain next to the found row.
    /// </summary>
    public async Task NavigateToSearchResultAsync(int code)
    {
        if (code <= 0) return;
        ClearGridSelection?.Invoke();
        await SetToElementAsync(code);
    }

    /// <summary>
    /// Creates an element inside the current group, with a null parent at the root. Afterwards the
    /// list is reloaded and the new code selected; a null result from the editor leaves the list
    /// unchanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task Add()
    {
        var owner = ResolveOwner();
        if (owner == null || _dictionaryMetadata == null)
            return;

        var parentCode = SelectedGroup?.Item?.Code;
        var code = await AvaloniaDictionaryUtils.NewElementAsync(
            owner,
            _dictionaryMetadata.ObjectName,
            parentCode,
            modal: HostIsModal,
            windows: WindowsManager,
            parentDocument: HostDocument,
            dialogs: ResolveDialogs(owner));

        if (code != null)
            await RefreshAndSelectAsync(code.Value);
    }

    /// <summary>
    /// The level limit is checked here again, not only through CanExecute, before a group is
    /// created under the current group.
    /// </summary>
    [RelayCommand(CanExecute = nameof(ShowAddGroup))]
    private async Task AddGroup()
    {
        var owner = ResolveOwner();
        if (owner == null || _dictionaryMetadata == null || !CanCreateGroupAtCurrentLevel())
            return;

        var parentCode = SelectedGroup?.Item?.Code;
        var code = await AvaloniaDictionaryUtils.NewGroupAsync(
            owner,
            _dictionaryMetadata.ObjectName,
            parentCode,
            modal: HostIsModal,
            windows: WindowsManager,
            parentDocument: HostDocument,
            dialogs: ResolveDialogs(owner));

        if (code != null)
            await RefreshAndSelectAsync(code.Value);
    }

    /// <summary>
    /// A null or root target moves to the root. Otherwise the selected rows, or the current row
    /// alone, are moved into the node's group after confirmation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveItems))]
    private async Task MoveToGroup(DictionaryGroupNode? node)
    {
        if (node == null || node.IsRoot)
        {
            await MoveToRoot();
            return;
        }

        var owner = ResolveOwner();
        var dialogs = ResolveDialogs(owner);
        if (owner == null || dialogs == null || _dictionaryMetadata == null)
            return;

        var codes = GetSelectedCodes();
        if (codes.Length == 0) return;

        await ConfirmAndMoveAsync(dialogs, codes, node.Code, node.Item);
    }

    [RelayCommand(CanExecute = nameof(CanMoveItems))]
    private async Task MoveToRoot()
    {
        var owner = ResolveOwner();
        var dialogs = ResolveDialogs(owner);
        if (owner == null || dialogs == null || _dictionaryMetadata == null)
            return;

        var codes = GetSelectedCodes();
        if (codes.Length == 0) return;

        await ConfirmAndMoveAsync(dialogs, codes, 0, null);
    }

    /// <summary>
    /// groupCode 0 means the root and picks the root question; otherwise the question is formatted
    /// with the target group. An exception stops the remaining codes. The list is still reloaded
    /// and the first code reselected, so a partial move becomes visible.
    /// </summary>
    private async Task ConfirmAndMoveAsync(IDialogService dialogs, int[] codes, int groupCode, DictionaryObject? group)
    {
        var question = groupCode == 0
            ? L.Get("#Dictionary/List/MoveToRootQuestion")
            : L.Format("#Dictionary/List/MoveToGroupQuestion", group!);

        if (!await dialogs.ConfirmAsync(question, L.Get("#Warning")))
            return;

        ClearGridSelection?.Invoke();
        try
        {
            foreach (var code in codes)
                await MoveElementAsync(dialogs, code, groupCode);
        }
        catch (Exception ex)
        {
            WriteConsoleError(ex);
            await dialogs.ShowErrorAsync(ex.Message);
        }

        await RefreshAndSelectAsync(codes[0]);
    }

    /// <summary>
    /// Moves one element. It does nothing when the element is missing, is the target itself, or
    /// already sits directly under the target. The root counts too: a null parent gives 0, which
    /// matches target 0.
    /// </summary>
    private async Task MoveElementAsync(IDialogService dialogs, int elementCode, int groupCode)
    {
        var repository = KApp.Context?.Repository;
        if (repository == null || _dictionaryMetadata == null)
            return;

        var el = repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, elementCode);
        if (el == null)
            return;

        var group = groupCode > 0 ? repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, groupCode) : null;
        var parentCode = el.Parent?.Code ?? 0;
        if (el.Code == groupCode || parentCode == groupCode)
            return;

        // Groups are moved by the system service after two checks. Plain elements get a new
        // Parent, null for the root, and are saved through the repository.
        if (el.IsGroup)
        {
            if (group != null)
            {
                // If any ParentN field of the target group, for N from 1 to CountOfLevels, equals
                // the moved group's code, the target lies inside the moved group and the move is
                // refused.
                for (var l = 1; l <= _dictionaryMetadata.CountOfLevels; l++)
                {
                    var p = group[DictionaryMetadata.ParentFieldName + l];
                    if (p != null && !p.IsNull() && DataConverter.ToInt32(p.GetValue()) == el.Code)
                    {
                        await dialogs.ShowErrorAsync(L.Get("#Dictionary/List/CannotMoveGroupToSubgroup"));
                        return;
                    }
                }
            }

            var service = KApp.Context.Services.GetService<ISystemService>();
            if (service == null) return;

            var maxLevel = service.GetChildrenMaxLevel(_dictionaryMetadata.ObjectName, el.Code);
            var groupLevel = group?.Level ?? 0;
            // Refuses moves that would exceed the level count. Example: CountOfLevels 4, group at
            // level 1, maxLevel 2. A target at level 2 gives 2 − 1 + 1 + 2 = 4 ≥ 4, so the move is
            // refused; a target at level 1 gives 3, so it is allowed.
            if (maxLevel - el.Level + 1 + groupLevel >= _dictionaryMetadata.CountOfLevels)
            {
                await dialogs.ShowErrorAsync(L.Get("#Dictionary/List/CannotMoveGroupTooMuchLevel"));
                return;
            }

            service.MoveGroupTo(_dictionaryMetadata.ObjectName, el.Code, groupCode);
        }
        else
        {
            el.Parent = group;
            repository.SaveChanges(el);
        }
    }

    /// <summary>
    /// Copies the current element. A new code from the editor triggers a reload that selects the
    /// copy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyItem))]
    private async Task Copy()
    {
        var owner = ResolveOwner();
        var code = GetCurrentCode();
        if (owner == null || _dictionaryMetadata == null || code <= 0)
            return;

        var newCode = await AvaloniaDictionaryUtils.CopyAsync(
            owner,
            _dictionaryMetadata.ObjectName,
            code,
            modal: HostIsModal,
            windows: WindowsManager,
            parentDocument: HostDocument,
            dialogs: ResolveDialogs(owner));
        if (newCode != null)
            await RefreshAndSelectAsync(newCode.Value);
    }

    /// <summary>
    /// Opens the element read-only when the user may read but not edit. Afterwards the list is
    /// reloaded and the same code reselected, whatever happened in the editor.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenItem))]
    private async Task Edit()
    {
        var owner = ResolveOwner();
        var code = GetCurrentCode();
        if (owner == null || _dictionaryMetadata == null || code <= 0)
            return;

        await AvaloniaDictionaryUtils.OpenAsync(
            owner,
            _dictionaryMetadata.ObjectName,
            code,
            readOnly: !CanEdit,
            modal: HostIsModal,
            windows: WindowsManager,
            parentDocument: HostDocument,
            dialogs: ResolveDialogs(owner));
        await RefreshAndSelectAsync(code);
    }

    /// <summary>
    /// Uses the injected dialog service or one created on the owner, then reloads with the default
    /// selection restore of RefreshAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteItem))]
    private async Task Delete()
    {
        var owner = ResolveOwner();
        var code = GetCurrentCode();
        if (owner == null || _dictionaryMetadata == null || code <= 0)
            return;

        var dialogs = _dialogs ?? new AvaloniaDialogService(owner);
        await AvaloniaDictionaryUtils.DeleteAsync(
            owner,
            dialogs,
            _dictionaryMetadata.ObjectName,
            code);
        await RefreshAsync();
    }

    /// <summary>
    /// A null dialog result cancels. DeleteTemplate removes the current template from the list.
    /// Otherwise a template with the same non-empty name as the current one replaces it in place, a
    /// new named template is appended, and an unnamed one is applied without being stored. The list
    /// is saved and reloaded in every case except cancel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFilter))]
    private async Task Filter()
    {
        var owner = ResolveOwner();
        if (owner == null || !CanFilter)
            return;

        var result = await DictionaryFilterWindow.ShowAsync(owner, Metadata, CurrentFilterTemplate);
        if (result == null)
            return;

        if (result.DeleteTemplate)
        {
            if (CurrentFilterTemplate != null)
                _templates.Remove(CurrentFilterTemplate);
            CurrentFilterTemplate = null;
        }
        else
        {
            var template = result.BuildTemplate();
            if (CurrentFilterTemplate != null
                && CurrentFilterTemplate.Name == template.Name
                && !string.IsNullOrEmpty(template.Name))
            {
                var idx = _templates.IndexOf(CurrentFilterTemplate);
                if (idx >= 0) _templates[idx] = template;
            }
            else if (!string.IsNullOrEmpty(template.Name))
            {
                _templates.Add(template);
            }

            CurrentFilterTemplate = template;
        }

        TrySaveTemplates();
        FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
        await RefreshAsync();
    }

    /// <summary>
    /// Drops the active template but keeps the stored templates, then saves and reloads.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearFilter))]
    private async Task ClearFilter()
    {
        CurrentFilterTemplate = null;
        TrySaveTemplates();
        FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
        await RefreshAsync();
    }

    /// <summary>
    /// Makes the given template current, saves, and reloads; a null template is ignored.
    /// </summary>
    [RelayCommand]
    private async Task ApplyFilterTemplate(DictionaryFilterTemplate template)
    {
        if (template == null) return;
        CurrentFilterTemplate = template;
        TrySaveTemplates();
        FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
        await RefreshAsync();
    }

    /// <summary>
    /// Works only with a tree. It flips grouping, updates the check mark and reloads without
    /// awaiting.
    /// </summary>
    [RelayCommand]
    private void ToggleGrouping()
    {
        if (!ShowTree)
            return;

        UseGrouping = !UseGrouping;
        SyncMenuCheckStates();
        _ = RefreshAsync();
    }

    [RelayCommand]
    private void ToggleHideDeleted() => HideDeleted = !HideDeleted;

    public Func<string, string[]?, CellReport.ReportDocument?>? CreatePrintReport { get; set; }

    /// <summary>
    /// Without a current row or a windows manager, the not-ported notice is shown instead.
    /// Otherwise a log document opens for the element's code and table.
    /// </summary>
    [RelayCommand]
    private async Task ShowEventLog()
    {
        var current = GetCurrentCode();
        if (current <= 0 || WindowsManager == null)
        {
            await ShowNotPortedAsync("#Dictionary/List/EventLog");
            return;
        }

        var element = KApp.Context!.Repository.GetDictionaryItem(Metadata.DictionaryName, current);
        if (element?.MetaData == null)
            return;

        WindowsManager.Show(
            new EventLogDocumentViewModel(_dialogs, current.ToString(), element.MetaData.TableName));
        await Task.CompletedTask;
    }

    /// <summary>
    /// The report comes from the host-supplied CreatePrintReport, with no extra parameters. An
    /// empty list or a null report shows nothing.
    /// </summary>
    [RelayCommand]
    private async Task PrintList()
    {
        if (CreatePrintReport == null)
        {
            await ShowNotPortedAsync("#PrintList");
            return;
        }

        if ((_data?.Count ?? 0) <= 0)
            return;

        var caption = _dictionaryMetadata?.ObjectName
            ?? Metadata.DictionaryName
            ?? L.Get("#PrintList");
        var report = CreatePrintReport(caption, null);
        if (report == null)
            return;

        WindowsManager?.Show(
            new ReportViewDocumentViewModel(report));
        await Task.CompletedTask;
    }

    /// <summary>
    /// Moves to the parent of the current group and reselects the group just left. A top-level
    /// group goes to the root. If the parent has no node in _nodes, nothing changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private async Task GoUp()
    {
        var g = SelectedGroup?.Item;
        if (g == null) return;

        if (g.Parent == null)
        {
            await SetCurrentGroupAsync(RootNode, g.Code);
            return;
        }

        if (_nodes.TryGetValue(g.Parent.Code, out var p))
            await SetCurrentGroupAsync(p, g.Code);
    }

    /// <summary>
    /// A group row with grouping on is entered. Otherwise select mode chooses the row, and a normal
    /// list opens it when allowed.
    /// </summary>
    public async Task OnRowDoubleTappedAsync()
    {
        if (ShowTree && UseGrouping && GetCurrentIsGroup())
        {
            await EnterCurrentGroupAsync();
            return;
        }

        if (ForSelect)
            SelectElement();
        else if (CanOpenItem)
            await Edit();
    }

    /// <summary>
    /// Keeps SelectElement from running again while ItemSelected is still running.
    /// </summary>
    private bool _selectInProgress;

    /// <summary>
    /// Turns the selected codes into distinct dictionary objects and skips codes the repository
    /// does not return. It stops when nothing is left.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectElement))]
    private void SelectElement()
    {
        if (_selectInProgress || !CanSelectElement())
            return;

        _selectInProgress = true;
        try
        {
            var codes = GetSelectedCodes();
            if (codes.Length == 0 || _dictionaryMetadata == null || KApp.Context?.Repository == null)
                return;

            var selected = codes.Distinct()
                .Select(c => KApp.Context!.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, c))
                .Where(d => d != null)
                .GroupBy(d => d!.Code)
                .Select(g => g.First()!)
                .ToArray();
            if (selected.Length == 0)
                return;

            // A true result keeps the host open; false, or no callback at all, requests closing.
            // The grid selection is cleared in both cases.
            var ok = ItemSelected?.Invoke(selected) == true;
            ClearGridSelection?.Invoke();
            if (!ok)
                RequestClose?.Invoke();
        }
        finally
        {
            _selectInProgress = false;
        }
    }

    /// <summary>
    /// Select mode with a current row that has a positive code.
    /// </summary>
    private bool CanSelectElement() => ForSelect && GetCurrentCode() > 0;

    /// <summary>
    /// Prefers the view's multi-selection. Out-of-range rows and rows with code 0 are dropped and
    /// duplicates removed. Example: indexes [2, 2, 5] whose rows both hold code 17 give [17]. With
    /// no usable selection it falls back to the current row, or an empty array.
    /// </summary>
    private int[] GetSelectedCodes()
    {
        var indexes = GetSelectedRowIndexes?.Invoke();
        if (indexes != null && indexes.Length > 0 && _data != null)
        {
            var codes = new List<int>();
            foreach (var idx in indexes.Distinct())
            {
                var code = GetCodeAtIndex(idx);
                if (code > 0)
                    codes.Add(code);
            }

            if (codes.Count > 0)
                return codes.Distinct().ToArray();
        }

        var current = GetCurrentCode();
        return current <= 0 ? Array.Empty<int>() : new[] { current };
    }

    /// <summary>
    /// Returns 0 for an index outside the rows or when the result has no code field; the cursor is
    /// left at the index.
    /// </summary>
    private int GetCodeAtIndex(int index)
    {
        if (_data == null || index < 0 || index >= _data.Count)
            return 0;

        _data.Position = index;
        if (!_data.HaveProperty(DictionaryMetadata.CodeFieldName))
            return 0;
        return DataConverter.ToInt32(_data[DictionaryMetadata.CodeFieldName]!.GetValue());
    }

    public Action? RequestClose { get; set; }
    public Window? OwnerWindow { get; set; }

    /// <summary>Расширенный фильтр изменился — перечитать список (с дебаунсом).</summary>
    public void ScheduleHostFilterRefresh()
    {
        _hostFilterRefreshCts?.Cancel();
        _hostFilterRefreshCts = new System.Threading.CancellationTokenSource();
        var token = _hostFilterRefreshCts.Token;
        _ = DebouncedHostFilterRefreshAsync(token);
    }

    /// <summary>
    /// Waits 150 ms, and a newer call cancels this one. After the wait the list reloads only if the
    /// host filters differ from the snapshot taken at the last load, so repeated notifications with
    /// the same filters cause no reload.
    /// </summary>
    private async Task DebouncedHostFilterRefreshAsync(System.Threading.CancellationToken token)
    {
        try
        {
            await Task.Delay(150, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (token.IsCancellationRequested)
            return;

        var snapshot = CaptureHostFilterSnapshot();
        if (string.Equals(snapshot, _hostFilterSnapshot, StringComparison.Ordinal))
            return;

        await RefreshAsync(tryToSetCurrentCode: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Joins each host filter as Field:Operation:Value with "|", e.g. "Store:Equal:3|Kind:Equal:1".
    /// Without a resolver the snapshot is empty.
    /// </summary>
    private string CaptureHostFilterSnapshot()
    {
        if (ResolveHostFilters == null)
            return string.Empty;

        var parts = new List<string>();
        foreach (var f in ResolveHostFilters())
            parts.Add($"{f.FieldName}:{f.Operation}:{f.Value}");
        return string.Join("|", parts);
    }

    /// <summary>
    /// Snapshot of the host filters used by the last successful load.
    /// </summary>
    private string? _hostFilterSnapshot;

    /// <summary>
    /// Loads rows and the tree, then restores a selection. It returns at once without read
    /// permission, without a context, or while another load runs. Errors are logged and leave the
    /// previous rows in place.
    /// </summary>
    public async Task RefreshAsync(bool tryToSetCurrentCode = true)
    {
        if (!CanRead || _inRefresh || KApp.Context == null)
            return;

        _inRefresh = true;
        IsBusy = true;
        StatusText = L.Get("#Avalonia/DictionaryList/Loading");
        var pendingStartCode = 0;
        var currentCode = 0;
        try
        {
            // The current code is taken before the load replaces _data.
            currentCode = tryToSetCurrentCode ? GetCurrentCode() : 0;
            // StartCode is used once; it is cleared so later reloads do not jump there again.
            pendingStartCode = StartCode;
            if (pendingStartCode > 0)
                StartCode = 0;

            // LoadData runs on a worker thread and reads Columns, SelectedGroup and the filters
            // there.
            var loadResult = await Task.Run(LoadData);
            if (loadResult == null)
            {
                StatusText = string.Empty;
                return;
            }

            if (ShowTree && loadResult.TreeResult != null)
                RebuildTree(loadResult.TreeResult);

            _data = loadResult.Result;
            DataSource = _data;
            _hostFilterSnapshot = CaptureHostFilterSnapshot();
            StatusText = string.Empty;
            NotifyListCommands();

            // Without a pending start code, the previous row is found again by code. If no row is
            // selected at all, the first row is selected. With a start code, selection waits for
            // SetToElementAsync.
            if (pendingStartCode <= 0 && currentCode > 0)
                TrySelectCode(currentCode);
            else if (pendingStartCode <= 0 && SelectedIndex < 0 && _data.Count > 0)
                SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            StatusText = string.Empty;
            WriteConsoleError(ex);
        }
        finally
        {
            IsBusy = false;
            _inRefresh = false;
        }

        // Runs after _inRefresh is cleared. SetToElementAsync may call SetCurrentGroupAsync, whose
        // RefreshAsync would otherwise return immediately.
        if (pendingStartCode > 0)
            await SetToElementAsync(pendingStartCode);
    }

    /// <summary>
    /// Brings the element with this code into view. With grouping, the list switches to the
    /// element's parent group, which reloads it, and then selects the element. Without grouping,
    /// the tree node is only highlighted silently and the element is looked for in the current
    /// rows. Errors are logged.
    /// </summary>
    public async Task SetToElementAsync(int code)
    {
        if (code <= 0 || _dictionaryMetadata == null || KApp.Context?.Repository == null)
            return;

        try
        {
            var dict = KApp.Context.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);
            if (dict == null)
                return;

            if (ShowTree && _dictionaryMetadata.CountOfLevels > 0)
            {
                var node = RootNode;
                if (dict.Parent != null && _nodes.TryGetValue(dict.Parent.Code, out var parentNode))
                    node = parentNode;

                if (UseGrouping)
                {
                    await SetCurrentGroupAsync(node, code);
                    RequestScrollIntoView?.Invoke();
                    return;
                }

                // The tree selection changes here without a reload, because the flat list already
                // holds every row that is loaded.
                _suppressGroupSelection = true;
                try
                {
                    SelectedGroup = node;
                    ExpandTo(SelectedGroup);
                }
                finally
                {
                    _suppressGroupSelection = false;
                }
            }

            TrySelectCode(code);
            RequestScrollIntoView?.Invoke();
        }
        catch (Exception ex)
        {
            WriteConsoleError(ex);
        }
    }

    public Action? RequestScrollIntoView { get; set; }

    /// <summary>
    /// Opens the group in the current row. If the current group is an ancestor of the row, or there
    /// is no current group, the row's own node becomes current. Otherwise the row's parent group is
    /// shown, or the root when that parent has no node.
    /// </summary>
    private async Task EnterCurrentGroupAsync()
    {
        var code = GetCurrentCode();
        if (code <= 0 || _dictionaryMetadata == null || KApp.Context == null)
            return;

        try
        {
            var dict = KApp.Context.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);
            if (dict == null)
                return;

            var current = SelectedGroup?.Item;
            if (current == null || IsParentCode(dict, current.Code))
            {
                if (_nodes.TryGetValue(dict.Code, out var node))
                    await SetCurrentGroupAsync(node);
                return;
            }

            if (dict.Parent != null && _nodes.TryGetValue(dict.Parent.Code, out var parentNode))
                await SetCurrentGroupAsync(parentNode);
            else
                await SetCurrentGroupAsync(RootNode);
        }
        catch (Exception ex)
        {
            WriteConsoleError(ex);
        }
    }

    /// <summary>
    /// Changes the group without triggering OnSelectedGroupChanged's reload, expands the path to
    /// it, then reloads explicitly and selects selectCode when it is positive.
    /// </summary>
    private async Task SetCurrentGroupAsync(DictionaryGroupNode? node, int selectCode = 0)
    {
        _suppressGroupSelection = true;
        try
        {
            SelectedGroup = node ?? RootNode;
            ExpandTo(SelectedGroup);
        }
        finally
        {
            _suppressGroupSelection = false;
        }

        await RefreshAsync(tryToSetCurrentCode: false);
        if (selectCode > 0)
            TrySelectCode(selectCode);
    }

    /// <summary>
    /// Runs on a worker thread. It throws when the service or method is missing, the call returns
    /// null, or the result is canceled; the cancel message gets the details appended. RefreshAsync
    /// catches these. A missing QueryResult under either key comes back as null.
    /// </summary>
    private LoadResult? LoadData()
    {
        ResolveListService(out var serviceName, out var methodName);
        var service = KApp.Context!.Services.GetService(serviceName)
            ?? throw new PrisanixException($"Service '{serviceName}' not found.");

        if (service.MetaData.Methods.FirstOrDefault(m => m.Name == methodName) == null)
            throw new PrisanixException($"Method '{serviceName}.{methodName}' not found.");

        var context = service.CreateContext(methodName);
        var sortBy = DictionaryMetadata.NameFieldName;
        var sortAsc = true;
        // Sorts by the first visible column that has a sort direction; otherwise by name,
        // ascending.
        var sortCol = Columns.Where(c => c.Visible).FirstOrDefault(c => c.SortedAsc != null);
        if (sortCol is { SortedAsc: { } sa })
        {
            sortBy = sortCol.FieldName;
            sortAsc = sa;
        }

        var parentCode = SelectedGroup?.Item?.Code ?? 0;
        context["NoTree"] = !ShowTree;
        context["SortBy"] = sortBy;
        context["SortAsc"] = sortAsc;
        context["Parent"] = parentCode;
        context["UseGrouping"] =
            UseGrouping && ShowTree;
        // The service receives a copy of the list metadata.
        context["DictionaryListControl"]!
            .SetValue(Metadata.Clone());
        // Only visible data columns are requested; the status column is left out.
        context["VisibleColumns"]!
            .SetValue(Columns.Where(c => c.Visible && c is not AvaloniaDictionaryStatusColumn)
                .Select(c => c.FieldName).ToArray());

        var filter = new List<DictionaryListFilterField>();
        if (HideDeleted)
        {
            filter.Add(new DictionaryListFilterField
            {
                Operation = WhereOperation.Equal,
                Value = false,
                FieldName = DictionaryMetadata.DeletedFieldName
            });
        }

        if (ResolveHostFilters != null)
        {
            foreach (var f in ResolveHostFilters())
                filter.Add(f);
        }
        else
        {
            foreach (var f in Metadata.Filter)
                filter.Add(f);

            if (CustomFilter != null)
            {
                foreach (var f in CustomFilter)
                    filter.Add(f);
            }
        }

        if (CurrentFilterTemplate != null)
            context["UserFilter"]!
                .SetValue(CurrentFilterTemplate.Fields.ToList());

        HostFormContext?.FillMethodContext(context);

        context["Filter"]!.SetValue(filter);
        context["HideDeleted"] = HideDeleted;

        var result = service.Invoke(context)
            ?? throw new PrisanixException(L.Format("#Avalonia/DictionaryList/ServiceFailed", serviceName, methodName));

        if (result.Canceled)
        {
            var msg = result.CancelReason ?? L.Format("#Avalonia/DictionaryList/ServiceFailed", serviceName, methodName);
            if (!string.IsNullOrEmpty(result.CancelReasonDetails))
                msg += Environment.NewLine + result.CancelReasonDetails;
            throw new PrisanixException(msg);
        }

        return new LoadResult
        {
            Result = result["Result"].GetValue() as QueryResult,
            TreeResult = result["TreeResult"].GetValue() as QueryResult
        };
    }

    /// <summary>
    /// If neither a service nor a method is given, the list uses System.GetDictionaryListData. A
    /// method alone runs on the form's default service, or on "System" when there is none. A
    /// service alone uses GetDictionaryListData.
    /// </summary>
    private void ResolveListService(out string serviceName, out string methodName)
    {
        var hasListService = !string.IsNullOrEmpty(Metadata.ServiceName);
        var hasListMethod = !string.IsNullOrEmpty(Metadata.MethodName);

        if (!hasListService && !hasListMethod)
        {
            serviceName = "System";
            methodName = "GetDictionaryListData";
            return;
        }

        methodName = hasListMethod ? Metadata.MethodName! : "GetDictionaryListData";
        if (hasListService)
        {
            serviceName = Metadata.ServiceName!;
            return;
        }

        serviceName = _formMetadata?.DefaultServiceName!;
        if (string.IsNullOrEmpty(serviceName))
            serviceName = "System";
    }

    /// <summary>
    /// Replaces all group nodes from the tree query and keeps the previously selected group when
    /// its code appears again. Breadcrumbs are rebuilt and GroupsTreeChanged is raised at the end.
    /// </summary>
    private void RebuildTree(QueryResult treeData)
    {
        var currentCode = SelectedGroup?.Item?.Code ?? 0;
        _nodes.Clear();
        RootNode.Children.Clear();

        treeData.ToBegin();
        // A node attaches to its parent only if the parent's node was created earlier in the pass;
        // otherwise it hangs under the root. Rows whose group field holds no DictionaryObject are
        // skipped.
        QueryHelper.ProcessLevels(treeData, (r, _, group) =>
        {
            if (group == null) return;
            var dict = r[group.FieldName]!.GetObject() as DictionaryObject;
            if (dict == null) return;

            var parent = dict.Parent != null && _nodes.TryGetValue(dict.Parent.Code, out var p)
                ? p
                : RootNode;

            // A code that was already added keeps its first node.
            if (_nodes.ContainsKey(dict.Code)) return;

            var node = new DictionaryGroupNode(dict.Name, dict) { Parent = parent };
            _nodes[dict.Code] = node;
            parent.Children.Add(node);
        });

        // The root is collapsed and expanded again, so it ends expanded after its children were
        // replaced.
        RootNode.IsExpanded = false;
        RootNode.IsExpanded = true;

        _suppressGroupSelection = true;
        try
        {
            // Reselects the old group's new node and expands the path to it. Otherwise the root is
            // used when no group is selected or a non-root node has no item.
            if (currentCode > 0 && _nodes.TryGetValue(currentCode, out var selected))
            {
                SelectedGroup = selected;
                ExpandTo(selected);
            }
            else if (SelectedGroup == null || (!SelectedGroup.IsRoot && SelectedGroup.Item == null))
            {
                SelectedGroup = RootNode;
            }
        }
        finally
        {
            _suppressGroupSelection = false;
        }

        RebuildBreadcrumbs();
        GroupsTreeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Expands the node and every ancestor up to the root.
    /// </summary>
    private static void ExpandTo(DictionaryGroupNode? node)
    {
        for (var n = node; n != null; n = n.Parent)
            n.IsExpanded = true;
    }

    /// <summary>
    /// Re-raises the row-dependent flags and command states after a load changed HasListData.
    /// </summary>
    private void NotifyListCommands()
    {
        OnPropertyChanged(nameof(CanOpenItem));
        OnPropertyChanged(nameof(CanCopyItem));
        OnPropertyChanged(nameof(CanDeleteItem));
        OnPropertyChanged(nameof(CanMoveItems));
        EditCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        MoveToGroupCommand.NotifyCanExecuteChanged();
        MoveToRootCommand.NotifyCanExecuteChanged();
        SelectElementCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedIndexChanged(int value)
    {
        SyncCurrentToHostContext();
    }

    partial void OnUseGroupingChanged(bool value)
    {
        SyncMenuCheckStates();
    }

    /// <summary>
    /// Commands and breadcrumbs follow every group change. A reload starts only for changes made
    /// outside the suppressed paths and outside a load, and such a change also turns grouping on
    /// when the tree is shown.
    /// </summary>
    partial void OnSelectedGroupChanged(DictionaryGroupNode? value)
    {
        OnPropertyChanged(nameof(CanGoUp));
        OnPropertyChanged(nameof(ShowAddGroup));
        GoUpCommand.NotifyCanExecuteChanged();
        AddGroupCommand.NotifyCanExecuteChanged();
        RebuildBreadcrumbs();
        if (_suppressGroupSelection || value == null || _inRefresh)
            return;
        if (ShowTree)
            UseGrouping = true;
        _ = RefreshAsync(tryToSetCurrentCode: false);
    }

    /// <summary>
    /// Code of the selected row, or 0 when nothing valid is selected or the rows have no code
    /// field. It moves the cursor of _data.
    /// </summary>
    private int GetCurrentCode()
    {
        if (SelectedIndex < 0 || _data == null || SelectedIndex >= _data.Count)
            return 0;

        _data.Position = SelectedIndex;
        if (!_data.HaveProperty(DictionaryMetadata.CodeFieldName))
            return 0;

        return DataConverter.ToInt32(_data[DictionaryMetadata.CodeFieldName]!.GetValue());
    }

    /// <summary>
    /// Accepts a bool or a number, where any non-zero value means a group. A missing field or any
    /// exception counts as not a group.
    /// </summary>
    private bool GetCurrentIsGroup()
    {
        if (SelectedIndex < 0 || _data == null || SelectedIndex >= _data.Count)
            return false;

        try
        {
            _data.Position = SelectedIndex;
            if (!_data.HaveProperty(DictionaryMetadata.IsGroupFieldName))
                return false;
            var value = _data[DictionaryMetadata.IsGroupFieldName]!.GetValue();
            return value is bool b ? b : DataConverter.ToInt32(value) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Searches from the last row to the first, so with duplicate codes the last row wins. If the
    /// code is not found, the selection stays as it was.
    /// </summary>
    private void TrySelectCode(int code)
    {
        if (_data == null || code <= 0)
            return;

        for (var i = _data.Count - 1; i >= 0; i--)
        {
            _data.Position = i;
            if (Convert.ToInt32(_data[DictionaryMetadata.CodeFieldName]!.GetValue()) == code)
            {
                SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Checks the Parent1..ParentLevel fields. Example: an element at Level 2 checks Parent1 and
    /// Parent2 against code.
    /// </summary>
    private static bool IsParentCode(DictionaryObject dict, int code)
    {
        for (var i = 0; i < dict.Level; i++)
        {
            var v = dict[DictionaryMetadata.ParentFieldName + (i + 1).ToString()].GetValue();
            if (v != null && Convert.ToInt32(v) == code)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Templates are stored under "DictionaryTemplates", keyed by the current user's code and the
    /// form name. Nothing is read without form metadata or a current user. A stored container
    /// replaces the list in memory.
    /// </summary>
    private void TryLoadTemplates()
    {
        try
        {
            if (_formMetadata == null || KApp.Context?.Repository == null || KApp.Context.Users?.CurrentUser == null)
                return;

            var saved = KApp.Context.Repository.GetParam(
                "DictionaryTemplates",
                KApp.Context.Users.CurrentUser.Code,
                _formMetadata.Name) as DictionaryTemplateContainer;
            if (saved != null)
            {
                _templates.Clear();
                _templates.AddRange(saved.Templates);
                FilterTemplatesChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch
        {
            // Не критично.
        }
    }

    /// <summary>
    /// Writes the templates with the current template's name. An empty list stores null under the
    /// same key instead of an empty container.
    /// </summary>
    private void TrySaveTemplates()
    {
        try
        {
            if (_formMetadata == null || KApp.Context?.Repository == null || KApp.Context.Users?.CurrentUser == null)
                return;
            if (_templates.Count > 0)
            {
                var container = new DictionaryTemplateContainer { LastTemplateName = CurrentFilterTemplate?.Name };
                foreach (var t in _templates)
                    container.ChildObjects.Add(t);

                KApp.Context.Repository.SetParam(
                    "DictionaryTemplates",
                    KApp.Context.Users.CurrentUser.Code,
                    _formMetadata.Name,
                    container);
            }
            else
            {
                KApp.Context.Repository.SetParam(
                    "DictionaryTemplates",
                    KApp.Context.Users.CurrentUser.Code,
                    _formMetadata.Name,
                    null);
            }
        }
        catch
        {
            // Не критично.
        }
    }

    /// <summary>
    /// Each flag is true only if the role lists this dictionary for that permission. With no role
    /// or no dictionary name, all flags keep their default false.
    /// </summary>
    private void ResolvePermissions()
    {
        var role = KApp.Context?.Users?.CurrentUser?.Role;
        if (role == null || string.IsNullOrEmpty(DictionaryName))
            return;

        CanRead = role.GetDictionariesWhichCanBe(KApp.Context!, Prisanix.Users.DictionaryPermission.PermissionType.Read)
            .Contains(DictionaryName);
        CanCreate = role.GetDictionariesWhichCanBe(KApp.Context!, Prisanix.Users.DictionaryPermission.PermissionType.Create)
            .Contains(DictionaryName);
        CanEdit = role.GetDictionariesWhichCanBe(KApp.Context!, Prisanix.Users.DictionaryPermission.PermissionType.Edit)
            .Contains(DictionaryName);
        CanDelete = role.GetDictionariesWhichCanBe(KApp.Context!, Prisanix.Users.DictionaryPermission.PermissionType.Delete)
            .Contains(DictionaryName);
    }

    /// <summary>Показать ошибку в консоли и записать в лог.</summary>
    public void ReportError(Exception ex) => WriteConsoleError(ex);

    /// <summary>
    /// Shows the inner exception's message when there is one and passes the full exception text as
    /// details. Off the UI thread the write is posted to it.
    /// </summary>
    private void WriteConsoleError(Exception ex)
    {
        if (ex == null)
            return;

        var message = ex.InnerException?.Message ?? ex.Message;
        var details = ex.ToString();

        void Write()
        {
            _console?.WriteError(message, details);
            KApp.Context?.Log?.WriteError(ex);
        }

        if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Write();
            return;
        }

        global::Avalonia.Threading.Dispatcher.UIThread.Post(Write);
    }

    /// <summary>
    /// An explicit owner window takes precedence over the dialog service's owner.
    /// </summary>
    private Window? ResolveOwner() => OwnerWindow ?? _dialogs?.Owner;

    private IDialogService? ResolveDialogs(Window? owner) =>
        _dialogs ?? (owner != null ? new AvaloniaDialogService(owner) : null);

    /// <summary>
    /// Reloads without restoring the previous row, then selects the given code if it is in the new
    /// rows.
    /// </summary>
    private async Task RefreshAndSelectAsync(int code)
    {
        await RefreshAsync(tryToSetCurrentCode: false);
        if (code > 0)
            TrySelectCode(code);
    }

    /// <summary>
    /// Dictionaries without levels never allow groups. At the root, groups are always allowed;
    /// otherwise the level below must stay under CountOfLevels. Example: with 3 levels, a group at
    /// level 1 gives 2 &lt; 3, allowed; at level 2 gives 3 &lt; 3, refused.
    /// </summary>
    private bool CanCreateGroupAtCurrentLevel()
    {
        if (_dictionaryMetadata == null || _dictionaryMetadata.CountOfLevels <= 0)
            return false;

        var current = SelectedGroup?.Item;
        return current == null || current.Level + 1 < _dictionaryMetadata.CountOfLevels;
    }

    /// <summary>
    /// Silent without a dialog service; otherwise shows a localized message naming the action.
    /// </summary>
    private async Task ShowNotPortedAsync(string actionKey)
    {
        if (_dialogs == null) return;
        await _dialogs.ShowInfoAsync(L.Format("#Avalonia/DictionaryList/ActionNotPorted", L.Get(actionKey)));
    }

    /// <summary>
    /// Adds the built-in Grouping, HideDeleted, EventLog and PrintList items, then the metadata
    /// tool items. SyncMenuCheckStates finds the built-in items by these IDs. A metadata item goes
    /// to Tools or Reports by its Host, or to the extra toolbar for any other host. Labels are
    /// skipped.
    /// </summary>
    private void BuildMenusFromMetadata()
    {
        ToolsMenuItems.Clear();
        ReportsMenuItems.Clear();
        ExtraToolbarItems.Clear();
        ToolsMenuItems.Add(new DictionaryListMenuItem(
            "Grouping", L.Get("#Dictionary/List/Grouping"), ToggleGroupingCommand, MaterialIconKind.FileTree, "F8",
            true, UseGrouping, isVisible: ShowTree, isEnabled: true, isSeparator: false));
        ToolsMenuItems.Add(new DictionaryListMenuItem(
            "HideDeleted", L.Get("#Dictionary/List/HideDeleted"), ToggleHideDeletedCommand, MaterialIconKind.DeleteOff, null,
            true, HideDeleted, isVisible: true, isEnabled: true, isSeparator: false));
        ToolsMenuItems.Add(new DictionaryListMenuItem(
            "EventLog", L.Get("#Dictionary/List/EventLog"), ShowEventLogCommand, MaterialIconKind.History, "F9",
            false, false, isVisible: true, isEnabled: true, isSeparator: false));
        ReportsMenuItems.Add(new DictionaryListMenuItem(
            "PrintList", L.Get("#PrintList"), PrintListCommand, MaterialIconKind.Printer, null,
            false, false, isVisible: true, isEnabled: true, isSeparator: false));
        var gestures = new List<(string Gesture, IRelayCommand Command)>();

        foreach (var item in Metadata.ToolItems ?? Enumerable.Empty<ToolItemMetadata>())
        {
            if (item is ToolSeparatorMetadata)
            {
                if (string.Equals(item.Host, "Tools", StringComparison.OrdinalIgnoreCase))
                    ToolsMenuItems.Add(CreateSeparator());
                else if (string.Equals(item.Host, "Reports", StringComparison.OrdinalIgnoreCase))
                    ReportsMenuItems.Add(CreateSeparator());
                else
                    ExtraToolbarItems.Add(CreateSeparator());
                continue;
            }

            if (item is ToolLabelMetadata)
                continue;

            var menuItem = CreateMetadataMenuItem(item, gestures);
            if (menuItem == null)
                continue;

            if (string.Equals(item.Host, "Tools", StringComparison.OrdinalIgnoreCase))
                ToolsMenuItems.Add(menuItem);
            else if (string.Equals(item.Host, "Reports", StringComparison.OrdinalIgnoreCase))
                ReportsMenuItems.Add(menuItem);
            else
                ExtraToolbarItems.Add(menuItem);
        }

        ToolItemGestures = gestures;
    }

    /// <summary>
    /// Separator item with no command and no icon.
    /// </summary>
    private static DictionaryListMenuItem CreateSeparator() =>
        new("sep", string.Empty, null, null, null, false, false, isVisible: true, isEnabled: true, isSeparator: true);

    /// <summary>
    /// Enabled is evaluated once, when the menus are built, and the command's CanExecute keeps that
    /// value. A bitmap icon takes precedence; a Material icon is used only without a bitmap, with
    /// Toolbox as the default. Items with a shortcut add their gesture and command to the gesture
    /// list.
    /// </summary>
    private DictionaryListMenuItem? CreateMetadataMenuItem(
        ToolItemMetadata item,
        List<(string Gesture, IRelayCommand Command)> gestures)
    {
        var caption = L.Text(item.Label ?? item.Name) ?? item.Name ?? string.Empty;
        var enabled = !item.HaveParam(nameof(item.Enabled))
                      || DictionaryListExpressionHelper.EvaluateEnabled(item.Enabled);
        var command = new AsyncRelayCommand(
            async () => await ExecuteToolItemAsync(item),
            () => enabled);

        var gesture = ToAvaloniaGesture(item.ShortCut);

        if (!string.IsNullOrEmpty(gesture))
            gestures.Add((gesture, command));

        global::Avalonia.Media.IImage? icon = null;
        MaterialIconKind? materialIcon = null;
        if (item is ToolButtonMetadata tb && !string.IsNullOrEmpty(tb.Image))
        {
            Helpers.AvaloniaToolbarIcons.Resolve(tb.Image, out var bmp, out var mat);
            icon = bmp;
            materialIcon = mat;
        }

        var name = item.Name ?? caption;

        return new DictionaryListMenuItem(
            name,
            caption,
            command,
            icon == null ? materialIcon ?? MaterialIconKind.Toolbox : null,
            gesture,
            false,
            false,
            isVisible: true,
            isEnabled: enabled,
            isSeparator: false,
            iconImage: icon);
    }

    /// <summary>
    /// Matches the menu items by Id; only the Grouping and HideDeleted items are updated.
    /// </summary>
    private void SyncMenuCheckStates()
    {
        foreach (var m in ToolsMenuItems)
        {
            if (m.Id == "Grouping")
            {
                m.IsChecked = UseGrouping;
                m.IsVisible = ShowTree;
            }
            else if (m.Id == nameof(HideDeleted))
            {
                m.IsChecked = HideDeleted;
            }
        }
    }

    /// <summary>
    /// Without a tree the breadcrumbs stay empty. Otherwise it walks from the selected group to the
    /// root and reverses the chain so the root comes first.
    /// </summary>
    private void RebuildBreadcrumbs()
    {
        Breadcrumbs.Clear();
        if (!ShowTree)
            return;

        var chain = new List<DictionaryGroupNode>();
        for (var n = SelectedGroup ?? RootNode; n != null; n = n.Parent)
            chain.Add(n);
        chain.Reverse();

        foreach (var node in chain)
            Breadcrumbs.Add(new DictionaryBreadcrumbItem(node, NavigateToGroupCommand));
    }

    /// <summary>
    /// Writes the current code into the host form context under CurrentName, or "Current" when none
    /// is set. That is where tool item actions and detail services read it.
    /// </summary>
    internal void SyncCurrentToHostContext()
    {
        var host = HostRuntime?.FormContext ?? HostFormContext;
        if (host == null)
            return;

        var current = string.IsNullOrEmpty(Metadata.CurrentName)
            ? "Current"
            : Metadata.CurrentName;
        var code = GetCurrentCode();
        host[current] = code;
        ScheduleDetailsUpdate(code);
    }

    /// <summary>
    /// Cancels the pending detail update and clears the data of sections with fields at once, so
    /// old details are not shown for the new row. The reload follows after the debounce.
    /// </summary>
    private void ScheduleDetailsUpdate(int currentCode)
    {
        if (!ShowLeftDetails && !ShowRightDetails)
            return;

        _detailsUpdateCts?.Cancel();
        _detailsUpdateCts?.Dispose();
        var cts = new System.Threading.CancellationTokenSource();
        _detailsUpdateCts = cts;
        var token = cts.Token;

        foreach (var s in LeftDetailSections.Concat(RightDetailSections))
        {
            if (s.HasFields)
                s.DataSource = null;
        }

        _ = UpdateDetailsDebouncedAsync(currentCode, token);
    }

    /// <summary>
    /// Waits 50 ms off the UI thread, then runs UpdateDetails on the UI thread unless a newer row
    /// change canceled the token.
    /// </summary>
    private async Task UpdateDetailsDebouncedAsync(int currentCode, System.Threading.CancellationToken token)
    {
        try
        {
            await Task.Delay(50, token).ConfigureAwait(false);
            if (token.IsCancellationRequested)
                return;

            await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!token.IsCancellationRequested)
                    UpdateDetails(currentCode);
            });
        }
        catch (TaskCanceledException)
        {
            // Нормально при отмене.
        }
    }

    /// <summary>
    /// For each detail with fields, the service comes from the detail or the form's default. Method
    /// parameters are copied by name from the host context, where the current code was stored. The
    /// result goes to sections whose metadata is that same detail instance. A canceled call leaves
    /// those sections empty, and errors are logged.
    /// </summary>
    private void UpdateDetails(int currentCode)
    {
        if (currentCode <= 0)
            return;

        try
        {
            foreach (var det in Metadata.Details.Where(d => d.Fields?.Any() == true))
            {
                var service = det.ServiceName;
                if (string.IsNullOrEmpty(service))
                    service = _formMetadata?.DefaultServiceName;
                if (string.IsNullOrEmpty(service) || string.IsNullOrEmpty(det.MethodName))
                    continue;

                if (KApp.Context?.Services == null)
                    continue;

                var result = KApp.Context.Services.Invoke(service, det.MethodName, invokeContext =>
                {
                    var host = HostRuntime?.FormContext ?? HostFormContext;
                    if (host == null || invokeContext?.MetaData?.Params == null)
                        return;
                    foreach (var p in invokeContext.MetaData.Params)
                    {
                        if (host.HaveProperty(p.Name))
                            invokeContext[p.Name] = host[p.Name];
                    }
                });

                if (result == null || result.Canceled)
                    continue;

                object? detailResult = null;
                if (result.HaveProperty("Result"))
                    detailResult = result["Result"].GetValue();

                foreach (var section in LeftDetailSections.Concat(RightDetailSections))
                {
                    if (ReferenceEquals(section.Metadata, det))
                        section.DataSource = detailResult;
                }
            }
        }
        catch (Exception ex)
        {
            KApp.Context?.Log?.WriteError(ex);
            _console?.WriteError(ex.Message, ex.ToString());
        }
    }

    /// <summary>
    /// Gives the runtime a dialog service on the owner window, but only if it has none.
    /// </summary>
    internal void EnsureHostRuntimeDialogs(AvaloniaFormRuntime? runtime = null)
    {
        runtime ??= HostRuntime;
        if (runtime == null || runtime.Dialogs != null)
            return;

        var owner = ResolveOwner();
        if (owner != null)
            runtime.Dialogs = new AvaloniaDialogService(owner);
    }

    /// <summary>
    /// Breadcrumb navigation: turns grouping on and opens the node's group.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToGroup(DictionaryGroupNode? node)
    {
        if (node == null || !ShowTree)
            return;

        UseGrouping = true;
        await SetCurrentGroupAsync(node);
        RebuildBreadcrumbs();
    }

    /// <summary>
    /// Without a host runtime or a Click event, the not-ported notice is shown. The current code is
    /// written to the host context before the actions run. Events run in order, and a false result
    /// stops the rest and skips the final reload.
    /// </summary>
    private async Task ExecuteToolItemAsync(ToolItemMetadata item)
    {
        if (item == null)
            return;

        var runtime = HostRuntime;
        if (runtime == null)
        {
            await ShowNotPortedAsync(item.Label ?? item.Name ?? "#Action");
            return;
        }

        try
        {
            EnsureHostRuntimeDialogs(runtime);

            SyncCurrentToHostContext();

            var events = item.Events.Where(e => e.EventType == "Click")
                .ToList();
            if (events.Count == 0)
            {
                await ShowNotPortedAsync(item.Label ?? item.Name ?? "#Action");
                return;
            }

            foreach (var ev in events)
            {
                if (!await runtime.DoActionsAsync(ev.Actions).ConfigureAwait(true))
                    return;
            }

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            WriteConsoleError(ex);
            var dialogs = runtime.Dialogs ?? _dialogs;
            if (dialogs != null)
                await dialogs.ShowErrorAsync(ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// Turns "Control" into "Ctrl" and removes spaces. Example: "Control + S" has no "Control+",
    /// becomes "Ctrl + S", then "Ctrl+S"; "Control+Shift+F5" becomes "Ctrl+Shift+F5".
    /// </summary>
    internal static string? ToAvaloniaGesture(string? shortCut)
    {
        if (string.IsNullOrWhiteSpace(shortCut))
            return null;

        return shortCut
            .Replace("Control+", "Ctrl+", StringComparison.OrdinalIgnoreCase)
            .Replace("Control", "Ctrl", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty);
    }

    /// <summary>
    /// Rows and tree rows returned by LoadData from the worker thread.
    /// </summary>
    private sealed class LoadResult
    {
        public QueryResult? Result { get; set; }
        public QueryResult? TreeResult { get; set; }
    }
}

/*
 * Edits one Interface object in a dialog by binding its header fields and a three-root tree of its
 * menu objects. The roots are operations with flat items, ribbon tabs holding groups and items,
 * and mobile groups holding items. Property change hooks write each edit straight into the loaded
 * object, so OK returns that same instance as Result. InitLinks fills the link, autostart and
 * image choice lists and should run before Load, because Load and item selection look values up in
 * those lists. Add, delete and move keep tree children and the model's ChildObjects in step by
 * index.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Roles;

/// <summary>
/// Редактирование интерфейса.
/// </summary>
public partial class InterfaceEditViewModel : ViewModelBase
{
    private Interface? _interface;
    /// <summary>
    /// Set while item fields are filled from the model, so their change hooks do not write the same
    /// values back into the selected item.
    /// </summary>
    private bool _suppressItemUi;
    /// <summary>
    /// The three roots are compared by reference to decide which model collection a child node's
    /// objects live in.
    /// </summary>
    private InterfaceTreeNode? _operationsRoot;
    private InterfaceTreeNode? _ribbonRoot;

    [ObservableProperty]
    private string _interfaceName = string.Empty;

    [ObservableProperty]
    private bool _forAdmin;

    [ObservableProperty]
    private MenuLink? _selectedAutoStart;

    [ObservableProperty]
    private bool _canEdit = true;

    [ObservableProperty]
    private InterfaceTreeNode? _selectedNode;

    [ObservableProperty]
    private bool _commonPanelVisible;

    [ObservableProperty]
    private bool _menuItemPanelVisible;

    [ObservableProperty]
    private string _itemName = string.Empty;

    [ObservableProperty]
    private decimal _itemPriority;

    [ObservableProperty]
    private MenuLink? _selectedLink;

    [ObservableProperty]
    private string _customLink = string.Empty;

    [ObservableProperty]
    private bool _customLinkEnabled;

    [ObservableProperty]
    private string? _selectedImage;

    [ObservableProperty]
    private bool _isLargeButton;

    [ObservableProperty]
    private bool _largeButtonVisible;

    /// <summary>
    /// Holds exactly three roots after Load.
    /// </summary>
    public ObservableCollection<InterfaceTreeNode> RootNodes { get; } = new();
    private readonly ObservableCollection<MenuLink> _autoStarts = new();
    private readonly ObservableCollection<MenuLink> _links = new();
    private readonly ObservableCollection<string> _images = new();
    private InterfaceTreeNode? _mobileRoot;

    public InterfaceEditViewModel()
    {
    }

    /// <summary>Результат после OK.</summary>
    public Interface? Result { get; private set; }

    public ObservableCollection<MenuLink> AutoStarts => _autoStarts;
    public ObservableCollection<MenuLink> Links => _links;
    public ObservableCollection<string> Images => _images;

    /// <summary>
    /// Clears and refills the choice lists. The first Links entry has no Link and stands for the
    /// custom link option; the first autostart entry is empty, and its null Link clears the
    /// interface's AutoStartLink when chosen. After the fixed links come top-level dictionaries,
    /// documents, menu-visible services, reports and journals, each sorted by localized caption.
    /// Documents go only into Links, not into autostarts.
    /// </summary>
    public void InitLinks()
    {
        _autoStarts.Clear();
        _links.Clear();
        _images.Clear();

        _autoStarts.Add(new MenuLink { Name = string.Empty });
        AddLinks(
            new MenuLink { Name = L.Get("#RolesAndInterfaces/CustomLink") },
            new MenuLink { Link = "prisanix://UsersList", Name = L.Get("#CommonMenu/UsersList") },
            new MenuLink { Link = "prisanix://ModulesManager", Name = L.Get("#CommonMenu/Modules") },
            new MenuLink { Link = "prisanix://OptionsAndService", Name = L.Get("#CommonMenu/OptionsAndService") },
            new MenuLink { Link = "prisanix://OrgStruct", Name = L.Get("#CommonMenu/OrgStruct") },
            new MenuLink { Link = "prisanix://UsersList", Name = L.Get("#CommonMenu/UsersList") },
            new MenuLink { Link = "prisanix://RolesAndInterfaces", Name = L.Get("#CommonMenu/RolesAndInterfaces") },
            new MenuLink { Link = "prisanix://Constants", Name = L.Get("#CommonMenu/Constants") },
            new MenuLink { Link = "prisanix://Dictionaries", Name = L.Get("#CommonMenu/Dictionaries") },
            new MenuLink { Link = "prisanix://JournalList", Name = L.Get("#CommonMenu/Journals") },
            new MenuLink { Link = "prisanix://ProcessingList", Name = L.Get("#CommonMenu/Processings") },
            new MenuLink { Link = "prisanix://ReportList", Name = L.Get("#CommonMenu/Reports") },
            new MenuLink { Link = "prisanix://EventLog", Name = L.Get("#CommonMenu/EventsLog") });

        var ctx = KApp.Context;
        // Without resources the image list stays empty.
        if (ctx?.Resources is not null)
        {
            foreach (var image in ctx.Resources.GetAllResourceNames("*.png"))
            {
                _images.Add(image);
            }
        }

        // Without metadata only the fixed links are offered.
        if (ctx?.Metadata is null)
        {
            return;
        }

        var dictionaries = ctx.Metadata.Dictionaries
            .Where(m => m.OwnerDictionary == null)
            .OrderBy(m => L.Text(m.LocalName ?? m.ObjectName))
            .Select(m => new MenuLink
            {
                Name = L.Get("#Dictionary") + "." + (L.Text(m.LocalName ?? m.ObjectName) ?? m.ObjectName),
                Link = "prisanix://dictionary/" + m.ObjectName + "/list"
            })
            .ToList();
        // Materialized once so that both lists get the same MenuLink instances without rerunning
        // the query.
        AddLinks(dictionaries);
        AddAutoStarts(dictionaries);

        // Documents link to a new-document form.
        AddLinks(ctx.Metadata.Documents
            .OrderBy(m => L.Text(m.LocalName ?? m.ObjectName))
            .Select(m => new MenuLink
            {
                Name = L.Get("#Document") + "." + (L.Text(m.LocalName ?? m.ObjectName) ?? m.ObjectName),
                Link = "prisanix://document/" + m.ObjectName + "/new"
            }));

        // Services marked NotForMenu are left out.
        var services = ctx.Metadata.Forms.OfType<ServiceFormMetadata>()
            .Where(f => !f.NotForMenu)
            .OrderBy(f => L.Text(f.GetFormTitle()))
            .Select(f => new MenuLink
            {
                Name = L.Get("#Processing") + "." + (L.Text(f.GetFormTitle()) ?? f.Name),
                Link = "prisanix://service/" + f.Name
            })
            .ToArray();
        AddLinks(services);
        AddAutoStarts(services);

        var reports = ctx.Metadata.Forms.OfType<ReportFormMetadata>()
            .OrderBy(f => L.Text(f.GetFormTitle()))
            .Select(f => new MenuLink
            {
                Name = L.Get("#Report") + "." + (L.Text(f.GetFormTitle()) ?? f.Name),
                Link = "prisanix://report/" + f.Name
            })
            .ToArray();
        AddLinks(reports);
        AddAutoStarts(reports);

        var journals = ctx.Metadata.Forms.OfType<JournalFormMetadata>()
            .OrderBy(f => L.Text(f.GetFormTitle()))
            .Select(f => new MenuLink
            {
                Name = L.Get("#Journal") + "." + (L.Text(f.GetFormTitle()) ?? f.Name),
                Link = "prisanix://journal/" + f.Name
            })
            .ToArray();
        AddLinks(journals);
        AddAutoStarts(journals);
    }

    private void AddLinks(IEnumerable<MenuLink> items)
    {
        foreach (var item in items)
        {
            _links.Add(item);
        }
    }

    /// <summary>
    /// The cast picks the IEnumerable overload; without it the array argument would bind to this
    /// params overload again and recurse.
    /// </summary>
    private void AddLinks(params MenuLink[] items)
    {
        AddLinks((IEnumerable<MenuLink>)items);
    }

    private void AddAutoStarts(IEnumerable<MenuLink> items)
    {
        foreach (var item in items)
        {
            _autoStarts.Add(item);
        }
    }

    /// <summary>Загрузка интерфейса.</summary>
    public void Load(Interface iface)
    {
        // Result is reset so that a previous OK does not leak into this session. Locked interfaces
        // are shown read-only through CanEdit.
        _interface = iface ?? throw new ArgumentNullException(nameof(iface));
        Result = null;
        CanEdit = !_interface.Locked;
        InterfaceName = _interface.Name ?? string.Empty;
        ForAdmin = _interface.ForAdmin;
        // Matches AutoStartLink by exact string equality and falls back to the first entry.
        // Setting it runs OnSelectedAutoStartChanged, which writes the chosen entry's Link into
        // the interface whenever the selection changes.
        SelectedAutoStart = _autoStarts.FirstOrDefault(l => l.Link == _interface.AutoStartLink)
                            ?? _autoStarts.FirstOrDefault();

        BuildTree();
        // Needed because CanEdit and the selection have both changed.
        NotifyCommands();
    }

    /// <summary>
    /// Rebuilds all three roots from the model. Each node keeps its model object in Item and its
    /// parent in Parent, which editing, deleting, moving and panel visibility depend on. Titles are
    /// the localized name, or the raw name when L.Text gives null.
    /// </summary>
    private void BuildTree()
    {
        RootNodes.Clear();
        _operationsRoot = new InterfaceTreeNode(L.Get("#RolesAndInterfaces/Operations"), InterfaceTreeNodeKind.RootOps);
        _ribbonRoot = new InterfaceTreeNode(L.Get("#RolesAndInterfaces/Menu"), InterfaceTreeNodeKind.RootRibbon);
        _mobileRoot = new InterfaceTreeNode(L.Get("#RolesAndInterfaces/Mobile"), InterfaceTreeNodeKind.RootMobile);

        foreach (var item in _interface!.Operations.Items)
        {
            var node = new InterfaceTreeNode(L.Text(item.Name) ?? item.Name, InterfaceTreeNodeKind.MenuItem, item)
            {
                Parent = _operationsRoot
            };
            _operationsRoot.Children.Add(node);
        }

        foreach (var tab in _interface.Ribbon.Items)
        {
            var tabNode = new InterfaceTreeNode(L.Text(tab.Name) ?? tab.Name, InterfaceTreeNodeKind.Tab, tab)
            {
                Parent = _ribbonRoot
            };
            foreach (var group in tab.Items)
            {
                var groupNode = new InterfaceTreeNode(L.Text(group.Name) ?? group.Name, InterfaceTreeNodeKind.Group, group)
                {
                    Parent = tabNode
                };
                foreach (var item in group.Items)
                {
                    var node = new InterfaceTreeNode(L.Text(item.Name) ?? item.Name, InterfaceTreeNodeKind.MenuItem, item)
                    {
                        Parent = groupNode
                    };
                    groupNode.Children.Add(node);
                }
                tabNode.Children.Add(groupNode);
            }
            _ribbonRoot.Children.Add(tabNode);
        }

        foreach (var group in _interface.Mobile.Items)
        {
            var groupNode = new InterfaceTreeNode(L.Text(group.Name) ?? group.Name, InterfaceTreeNodeKind.Group, group)
            {
                Parent = _mobileRoot
            };
            foreach (var item in group.Items)
            {
                var node = new InterfaceTreeNode(L.Text(item.Name) ?? item.Name, InterfaceTreeNodeKind.MenuItem, item)
                {
                    Parent = groupNode
                };
                groupNode.Children.Add(node);
            }
            _mobileRoot.Children.Add(groupNode);
        }

        RootNodes.Add(_operationsRoot);
        RootNodes.Add(_ribbonRoot);
        RootNodes.Add(_mobileRoot);
        // Roots have no Item, so this selection hides the item panels and loads no fields.
        SelectedNode = _operationsRoot;
    }

    /// <summary>
    /// Copies the selected model object into the editor fields with write-back suppressed. Tabs and
    /// groups get only name and priority; link, image and size fields are loaded only for menu
    /// items and otherwise keep their previous values.
    /// </summary>
    private void LoadSelectedItemUi()
    {
        if (SelectedNode?.Item is not { } item)
        {
            return;
        }

        _suppressItemUi = true;
        try
        {
            ItemName = item.Name ?? string.Empty;
            ItemPriority = item.Priority;
            if (IsMenuItem(SelectedNode))
            {
                var link = _links.FirstOrDefault(l =>
                    l.Link != null && string.Equals(l.Link, item.Link, StringComparison.OrdinalIgnoreCase));
                SelectedLink = link ?? _links.FirstOrDefault();
                CustomLink = item.Link ?? string.Empty;
                SelectedImage = _images.FirstOrDefault(i =>
                    string.Equals(i, item.Image, StringComparison.OrdinalIgnoreCase)) ?? item.Image;
                IsLargeButton = item.IsLargeButton;
                // A null Link means the custom entry is chosen, so the text box is enabled.
                CustomLinkEnabled = SelectedLink?.Link == null;
            }
        }
        finally
        {
            _suppressItemUi = false;
        }
    }

    /// <summary>
    /// The large-button switch is shown only for ribbon items. An operations item's parent is the
    /// operations root, and a mobile item's grandparent is the mobile root. Roots show no panels.
    /// </summary>
    private void UpdatePanelsVisibility()
    {
        var n = SelectedNode;
        var isMenuItem = IsMenuItem(n);
        LargeButtonVisible = isMenuItem && n?.Parent != _operationsRoot && n?.Parent?.Parent != _mobileRoot;
        CommonPanelVisible = n != null && (IsTab(n) || IsGroup(n) || isMenuItem);
        MenuItemPanelVisible = n != null && isMenuItem;
    }

    private static bool IsTab(InterfaceTreeNode? node) => node?.Kind == InterfaceTreeNodeKind.Tab;

    private static bool IsGroup(InterfaceTreeNode? node) => node?.Kind == InterfaceTreeNodeKind.Group;

    private static bool IsMenuItem(InterfaceTreeNode? node) => node?.Kind == InterfaceTreeNodeKind.MenuItem;

    /// <summary>
    /// Every CanExecute depends on the selection, CanEdit or the node's position, so this runs
    /// after any of them change.
    /// </summary>
    private void NotifyCommands()
    {
        OkCommand.NotifyCanExecuteChanged();
        AddItemCommand.NotifyCanExecuteChanged();
        DeleteItemCommand.NotifyCanExecuteChanged();
        UpItemCommand.NotifyCanExecuteChanged();
        DownItemCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanOk))]
    private void Ok()
    {
        // Checked again because the command can be executed without consulting CanExecute.
        if (_interface is null || !CanOk())
        {
            return;
        }

        Result = _interface;
        RequestClose(true);
    }

    private bool CanOk() => _interface is { Locked: false };

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        RequestClose(false);
    }

    [RelayCommand(CanExecute = nameof(CanAddItem))]
    private void AddItem()
    {
        if (SelectedNode is null || !CanAddItem())
        {
            return;
        }

        var caption = L.Get("#RolesAndInterfaces/New");
        var childKind = SelectedNode.Kind switch
        {
            InterfaceTreeNodeKind.RootOps => InterfaceTreeNodeKind.MenuItem,
            InterfaceTreeNodeKind.RootRibbon => InterfaceTreeNodeKind.Tab,
            InterfaceTreeNodeKind.RootMobile => InterfaceTreeNodeKind.Group,
            InterfaceTreeNodeKind.Tab => InterfaceTreeNodeKind.Group,
            InterfaceTreeNodeKind.Group => InterfaceTreeNodeKind.MenuItem,
            _ => InterfaceTreeNodeKind.MenuItem
        };

        // Every new node is backed by an InterfaceMenuItem, whatever its kind.
        var metaItem = new InterfaceMenuItem(new Dictionary<string, object?>())
        {
            Name = caption
        };
        var node = new InterfaceTreeNode(caption, childKind, metaItem)
        {
            Parent = SelectedNode
        };
        // Appending to both the tree and the model keeps their indexes aligned, which delete and
        // move rely on.
        SelectedNode.Children.Add(node);

        if (SelectedNode == _operationsRoot)
        {
            _interface!.Operations.ChildObjects.Add(metaItem);
        }
        else if (SelectedNode == _ribbonRoot)
        {
            _interface!.Ribbon.ChildObjects.Add(metaItem);
        }
        else if (SelectedNode == _mobileRoot)
        {
            _interface!.Mobile.ChildObjects.Add(metaItem);
        }
        else if (SelectedNode.Item is { } parentItem)
        {
            parentItem.ChildObjects.Add(metaItem);
        }

        // Selecting the new node loads its fields and updates the panels.
        SelectedNode = node;
    }

    [RelayCommand(CanExecute = nameof(CanDeleteItem))]
    private void DeleteItem()
    {
        if (!CanDeleteItem())
        {
            return;
        }

        var node = SelectedNode!;
        var parent = node.Parent!;
        var index = parent.Children.IndexOf(node);
        parent.Children.RemoveAt(index);

        if (parent == _operationsRoot)
        {
            _interface!.Operations.ChildObjects.RemoveAt(index);
        }
        else if (parent == _ribbonRoot)
        {
            _interface!.Ribbon.ChildObjects.RemoveAt(index);
        }
        else if (parent == _mobileRoot)
        {
            _interface!.Mobile.ChildObjects.RemoveAt(index);
        }
        else if (parent.Item is { } parentItem)
        {
            parentItem.ChildObjects.RemoveAt(index);
        }

        SelectedNode = parent;
    }

    [RelayCommand(CanExecute = nameof(CanUpItem))]
    private void UpItem()
    {
        ShiftSelectedNode(-1);
    }

    [RelayCommand(CanExecute = nameof(CanDownItem))]
    private void DownItem()
    {
        ShiftSelectedNode(1);
    }

    /// <summary>
    /// Moves the selected node by to, which is -1 or 1. The bounds come from CanUpItem and
    /// CanDownItem, so a node at index 2 moved with -1 goes to index 1 in the tree and in the
    /// model.
    /// </summary>
    private void ShiftSelectedNode(int to)
    {
        var node = SelectedNode;
        var parent = node?.Parent;
        if (parent is null)
        {
            return;
        }

        var index = parent.Children.IndexOf(node!);
        parent.Children.RemoveAt(index);
        parent.Children.Insert(index + to, node!);
        // The selected node is unchanged, so the setter raises no change and OnSelectedNodeChanged
        // does not run. That is why commands are refreshed explicitly at the end.
        SelectedNode = node;

        // Roots have no parent and return above, so the node here is a child, and every child node
        // carries an Item.
        var metaItem = node!.Item!;
        if (parent == _operationsRoot)
        {
            _interface!.Operations.ChildObjects.RemoveAt(index);
            _interface.Operations.ChildObjects.Insert(index + to, metaItem);
        }
        else if (parent == _ribbonRoot)
        {
            _interface!.Ribbon.ChildObjects.RemoveAt(index);
            _interface.Ribbon.ChildObjects.Insert(index + to, metaItem);
        }
        else if (parent == _mobileRoot)
        {
            _interface!.Mobile.ChildObjects.RemoveAt(index);
            _interface.Mobile.ChildObjects.Insert(index + to, metaItem);
        }
        else if (parent.Item is { } parentItem)
        {
            parentItem.ChildObjects.RemoveAt(index);
            parentItem.ChildObjects.Insert(index + to, metaItem);
        }

        NotifyCommands();
    }

    /// <summary>
    /// Menu items are leaves.
    /// </summary>
    private bool CanAddItem() => SelectedNode != null
        && !IsMenuItem(SelectedNode)
        && CanEdit;

    /// <summary>
    /// Roots cannot be deleted.
    /// </summary>
    private bool CanDeleteItem() => SelectedNode != null
        && SelectedNode != _operationsRoot
        && SelectedNode != _ribbonRoot
        && SelectedNode != _mobileRoot
        && CanEdit;

    /// <summary>
    /// The first child cannot move up.
    /// </summary>
    private bool CanUpItem() => SelectedNode?.Parent != null
        && SelectedNode.Parent.Children.IndexOf(SelectedNode) > 0
        && CanEdit;

    /// <summary>
    /// The last child cannot move down.
    /// </summary>
    private bool CanDownItem() => SelectedNode?.Parent != null
        && SelectedNode.Parent.Children.IndexOf(SelectedNode) < SelectedNode.Parent.Children.Count - 1
        && CanEdit;

    /// <summary>
    /// Header edits are written straight into the loaded interface; before Load there is nothing to
    /// write to.
    /// </summary>
    partial void OnInterfaceNameChanged(string value)
    {
        if (_interface is not null)
        {
            _interface.Name = value;
        }
    }

    partial void OnForAdminChanged(bool value)
    {
        if (_interface is not null)
        {
            _interface.ForAdmin = value;
        }
    }

    partial void OnSelectedAutoStartChanged(MenuLink? value)
    {
        if (_interface is not null)
        {
            _interface.AutoStartLink = value?.Link;
        }
    }

    /// <summary>
    /// Order matters: the panels are set first, then the fields are loaded, then the commands are
    /// re-evaluated against the new node.
    /// </summary>
    partial void OnSelectedNodeChanged(InterfaceTreeNode? value)
    {
        UpdatePanelsVisibility();
        LoadSelectedItemUi();
        NotifyCommands();
    }

    partial void OnItemNameChanged(string value)
    {
        if (_suppressItemUi || SelectedNode?.Item is not { } item)
        {
            return;
        }

        item.Name = value;
        // The tree title is refreshed so the new name shows localized.
        SelectedNode.Title = L.Text(value) ?? value;
    }

    partial void OnItemPriorityChanged(decimal value)
    {
        if (_suppressItemUi || SelectedNode?.Item is not { } item)
        {
            return;
        }

        // Converts with rounding to the nearest integer, halves to even, so 2.5 becomes 2 and 3.5
        // becomes 4. Values outside the int range throw.
        item.Priority = Convert.ToInt32(value);
    }

    /// <summary>
    /// The text box state is updated even while loading. Choosing a predefined link stores it and
    /// shows it in the text box, with suppression so OnCustomLinkChanged does not store it again.
    /// Choosing the custom entry leaves item.Link unchanged until the text is edited.
    /// </summary>
    partial void OnSelectedLinkChanged(MenuLink? value)
    {
        CustomLinkEnabled = value?.Link == null;
        if (_suppressItemUi || SelectedNode?.Item is not { } item)
        {
            return;
        }

        if (value?.Link != null)
        {
            item.Link = value.Link;
            _suppressItemUi = true;
            try
            {
                CustomLink = value.Link;
            }
            finally
            {
                _suppressItemUi = false;
            }
        }
    }

    partial void OnCustomLinkChanged(string value)
    {
        if (_suppressItemUi || SelectedNode?.Item is not { } item)
        {
            return;
        }

        // Any text, including an empty string, becomes the link.
        item.Link = value;
    }

    partial void OnSelectedImageChanged(string? value)
    {
        if (_suppressItemUi || SelectedNode?.Item is not { } item)
        {
            return;
        }

        // Null is stored when no image is chosen.
        item.Image = value;
    }

    partial void OnIsLargeButtonChanged(bool value)
    {
        if (_suppressItemUi || SelectedNode?.Item is not { } item)
        {
            return;
        }

        // Stored for every item kind, though the switch is shown only for ribbon items.
        item.IsLargeButton = value;
    }
}

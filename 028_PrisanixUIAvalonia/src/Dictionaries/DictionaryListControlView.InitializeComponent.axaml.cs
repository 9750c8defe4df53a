/*
 * Builds the dictionary list view entirely in code. A toolbar docked on top holds a search
 * selector, command buttons, split buttons and extra menu items. Below it, a three-column grid
 * shows a group tree with detail sections, a column splitter, and the record grid with breadcrumbs
 * and its own details. Almost every property is bound through ViewBinding, which routes the path
 * through this control's DataContext. Shared helpers give the toolbar buttons their style classes,
 * localized tooltips and icon content. Named parts are registered in one name scope that is
 * attached and completed last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AvPanel = Avalonia.Controls.Panel;
using AvGrid = Avalonia.Controls.Grid;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Prisanix.UI.Avalonia.Dictionaries;

public partial class DictionaryListControlView : UserControl
{
    #region Fields

    /// <summary>
    /// These are assigned in InitializeComponent and registered under the same names.
    /// </summary>
    private DictionarySingleSelector SearchSelector;
    /// <summary>
    /// Its flyout starts with a single move-to-root item, and its clicks go to
    /// MoveToGroupSplitButton_OnClick.
    /// </summary>
    private SplitButton MoveToGroupSplitButton;
    private SplitButton FilterSplitButton;
    private SplitButton OptionsSplitButton;
    private SplitButton ReportsSplitButton;
    /// <summary>
    /// Bound two-way to SelectedIndex and carries DictionaryContextMenu as its context menu.
    /// </summary>
    private AvaloniaGridView DictionaryGrid;
    private ContextMenu DictionaryContextMenu;

    #endregion

    #region Properties

    #endregion

    /// <summary>
    /// Builds the whole view in code. Named parts go into one name scope that is attached to this
    /// control and completed only after every part is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Focusable = true;

        AddKeyBinding("Insert", "AddCommand");
        AddKeyBinding("Shift+Insert", "AddGroupCommand");
        AddKeyBinding("F5", "CopyCommand");
        AddKeyBinding("F2", "EditCommand");
        AddKeyBinding("Delete", "DeleteCommand");
        AddKeyBinding("F3", "FocusSearchCommand");
        AddKeyBinding("F7", "FilterCommand");
        AddKeyBinding("Shift+F7", "ClearFilterCommand");
        AddKeyBinding("Ctrl+F5", "RefreshCommand");
        AddKeyBinding("F8", "MoveToGroupCommand");
        AddKeyBinding("F9", "ToggleGroupingCommand");

        var root = new DockPanel();
        Content = root;

        // Toolbar
        var toolbar = new Border();
        toolbar.Classes.Add("toolbar");
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        var toolbarDock = new DockPanel { LastChildFill = true };
        toolbar.Child = toolbarDock;

        SearchSelector = new DictionarySingleSelector
        {
            Name = "SearchSelector",
            Width = 200,
            MinWidth = 120,
            MaxWidth = 280,
            MinHeight = 25,
            Margin = new Thickness(8, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        DockPanel.SetDock(SearchSelector, Dock.Right);
        nameScope.Register("SearchSelector", SearchSelector);
        toolbarDock.Children.Add(SearchSelector);

        var toolbarItems = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 2,
            LineSpacing = 2
        };
        toolbarItems.Classes.Add("toolbar-items");
        toolbarDock.Children.Add(toolbarItems);

        toolbarItems.Children.Add(CreateToolbarButton("SelectElementCommand", "ForSelect", "Dictionary/Selector/Select",
            MaterialIconKind.CheckCircle, "icon-success", true));
        toolbarItems.Children.Add(CreateToolbarSeparator("ForSelect"));
        toolbarItems.Children.Add(CreateToolbarButton("AddCommand", "CanEdit", "Add",
            MaterialIconKind.FilePlus, "icon-success", true));
        toolbarItems.Children.Add(CreateToolbarButton("AddGroupCommand", "ShowAddGroup", "AddGroup",
            MaterialIconKind.FolderPlus, "icon-success", true));

        MoveToGroupSplitButton = CreateToolbarSplitButton("MoveToGroupSplitButton", "Dictionary/List/MoveToGroup",
            MaterialIconKind.FolderMove, "icon-accent");
        nameScope.Register("MoveToGroupSplitButton", MoveToGroupSplitButton);
        MoveToGroupSplitButton.Bind(IsVisibleProperty, ViewBinding("ShowMoveToGroup"));
        MoveToGroupSplitButton.Bind(IsEnabledProperty, ViewBinding("CanMoveItems"));
        MoveToGroupSplitButton.AddHandler(SplitButton.ClickEvent, MoveToGroupSplitButton_OnClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        var moveToGroupFlyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        moveToGroupFlyout.Items.Add(new MenuItem { Header = Loc("Dictionary/List/MoveToRoot") });
        MoveToGroupSplitButton.Flyout = moveToGroupFlyout;
        toolbarItems.Children.Add(MoveToGroupSplitButton);

        toolbarItems.Children.Add(CreateToolbarButton("CopyCommand", "CanEdit", "Copy",
            MaterialIconKind.ContentCopy, "icon-accent", false));
        toolbarItems.Children.Add(CreateToolbarSeparator("CanEdit"));
        toolbarItems.Children.Add(CreateToolbarButton("EditCommand", "CanEdit", "Edit",
            MaterialIconKind.Pencil, "icon-accent", false));
        toolbarItems.Children.Add(CreateToolbarSeparator("CanEdit"));
        toolbarItems.Children.Add(CreateToolbarButton("DeleteCommand", "CanEdit", "MarkForDelete",
            MaterialIconKind.FileDocumentRemove, "icon-danger", false));
        toolbarItems.Children.Add(CreateToolbarSeparator("CanEdit"));

        FilterSplitButton = CreateToolbarSplitButton("FilterSplitButton", "Filter",
            MaterialIconKind.Filter, "icon-muted");
        nameScope.Register("FilterSplitButton", FilterSplitButton);
        FilterSplitButton.Bind(SplitButton.CommandProperty, ViewBinding("FilterCommand"));
        FilterSplitButton.Bind(IsVisibleProperty, ViewBinding("CanFilter"));
        FilterSplitButton.Flyout = new MenuFlyout();
        toolbarItems.Children.Add(FilterSplitButton);

        var clearFilterButton = CreateToolbarButton("ClearFilterCommand", "CanFilter", "ClearFilter",
            MaterialIconKind.FilterRemove, "icon-muted", false);
        clearFilterButton.Bind(IsEnabledProperty, ViewBinding("CanClearFilter"));
        toolbarItems.Children.Add(clearFilterButton);

        toolbarItems.Children.Add(CreateToolbarButton("RefreshCommand", null, "Refresh",
            MaterialIconKind.Refresh, "icon-accent", false));
        toolbarItems.Children.Add(CreateToolbarSeparator(null));

        OptionsSplitButton = CreateToolbarSplitButton("OptionsSplitButton", "Dictionary/List/Options",
            MaterialIconKind.Cog, "icon-muted");
        nameScope.Register("OptionsSplitButton", OptionsSplitButton);
        OptionsSplitButton.AddHandler(SplitButton.ClickEvent, SplitButton_OnClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        OptionsSplitButton.Flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        toolbarItems.Children.Add(OptionsSplitButton);

        ReportsSplitButton = CreateToolbarSplitButton("ReportsSplitButton", "Dictionary/List/Reports",
            MaterialIconKind.FileChart, "icon-muted");
        nameScope.Register("ReportsSplitButton", ReportsSplitButton);
        ReportsSplitButton.AddHandler(SplitButton.ClickEvent, SplitButton_OnClick,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ReportsSplitButton.Flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        toolbarItems.Children.Add(ReportsSplitButton);

        var menuItems = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<AvPanel?>(CreateMenuItemsPanel),
            ItemTemplate = new FuncDataTemplate<DictionaryListMenuItem>((item, _) => CreateMenuItemView(item))
        };
        menuItems.Bind(ItemsControl.ItemsSourceProperty, ViewBinding("ExtraToolbarItems"));
        toolbarItems.Children.Add(menuItems);

        // Body
        var body = new AvGrid();
        root.Children.Add(body);

        var groupColumn = new ColumnDefinition { MinWidth = 0, MaxWidth = 480 };
        groupColumn.Bind(ColumnDefinition.WidthProperty, ViewBinding("TreePaneWidth", BindingMode.TwoWay));
        body.ColumnDefinitions.Add(groupColumn);
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });

        // Group panel
        var groupPanel = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            ClipToBounds = true
        };
        AvGrid.SetColumn(groupPanel, 0);
        groupPanel.Bind(IsVisibleProperty, ViewBinding("ShowLeftPane"));
        groupPanel.Bind(Border.BorderBrushProperty, groupPanel.GetResourceObservable("Prisanix.Grid.Border"));
        body.Children.Add(groupPanel);

        var groupGrid = new AvGrid();
        groupPanel.Child = groupGrid;

        var groupTreeRow = new RowDefinition();
        groupTreeRow.Bind(RowDefinition.HeightProperty, ViewBinding("LeftTreeRowHeight"));
        groupGrid.RowDefinitions.Add(groupTreeRow);
        groupGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var groupDetailsRow = new RowDefinition();
        groupDetailsRow.Bind(RowDefinition.HeightProperty, ViewBinding("LeftDetailsRowHeight"));
        groupGrid.RowDefinitions.Add(groupDetailsRow);

        var groupTree = new TreeView();
        AvGrid.SetRow(groupTree, 0);
        groupTree.Bind(ItemsControl.ItemsSourceProperty, ViewBinding("RootNodes"));
        groupTree.Bind(TreeView.SelectedItemProperty, ViewBinding("SelectedGroup", BindingMode.TwoWay));
        groupTree.Bind(IsVisibleProperty, ViewBinding("ShowTree"));
        var treeItemStyle = new Style(x => x.OfType<TreeViewItem>());
        treeItemStyle.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }));
        groupTree.Styles.Add(treeItemStyle);
        groupTree.ItemTemplate = new FuncTreeDataTemplate<DictionaryGroupNode>(
            (node, _) => CreateGroupNodeView(node),
            node => node.Children);
        groupGrid.Children.Add(groupTree);

        var groupSplitter = new GridSplitter
        {
            Height = 4,
            ResizeDirection = GridResizeDirection.Rows
        };
        AvGrid.SetRow(groupSplitter, 1);
        groupSplitter.Classes.Add("prisanix-splitter");
        groupSplitter.Classes.Add("horizontal");
        groupSplitter.Bind(IsVisibleProperty, ViewBinding("ShowLeftDetailsSplitter"));
        groupGrid.Children.Add(groupSplitter);

        var groupDetails = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<AvPanel?>(CreateGroupDetailsPanel),
            ItemTemplate = new FuncDataTemplate<DictionaryListDetailSectionViewModel>((section, _) => CreateGroupDetailSectionView(section))
        };
        AvGrid.SetRow(groupDetails, 2);
        groupDetails.Bind(ItemsControl.ItemsSourceProperty, ViewBinding("LeftDetailSections"));
        groupDetails.Bind(IsVisibleProperty, ViewBinding("ShowLeftDetails"));
        groupGrid.Children.Add(groupDetails);

        var groupPanelSplitter = new GridSplitter
        {
            Width = 4,
            ResizeDirection = GridResizeDirection.Columns
        };
        AvGrid.SetColumn(groupPanelSplitter, 1);
        groupPanelSplitter.Classes.Add("prisanix-splitter");
        groupPanelSplitter.Classes.Add("vertical");
        groupPanelSplitter.Bind(IsVisibleProperty, ViewBinding("ShowLeftPane"));
        body.Children.Add(groupPanelSplitter);

        // List panel
        var listGrid = new AvGrid();
        AvGrid.SetColumn(listGrid, 2);
        listGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        listGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 80 });
        listGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var detailsRow = new RowDefinition();
        detailsRow.Bind(RowDefinition.HeightProperty, ViewBinding("RightDetailsRowHeight"));
        listGrid.RowDefinitions.Add(detailsRow);
        body.Children.Add(listGrid);

        var breadcrumbBar = new Border { Padding = new Thickness(4, 2, 4, 2) };
        breadcrumbBar.Classes.Add("toolbar");
        AvGrid.SetRow(breadcrumbBar, 0);
        breadcrumbBar.Bind(IsVisibleProperty, ViewBinding("ShowTree"));
        listGrid.Children.Add(breadcrumbBar);

        var breadcrumbStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        breadcrumbBar.Child = breadcrumbStack;

        var upButton = new Button();
        upButton.Classes.Add("toolbar-button");
        upButton.Classes.Add("toolbar-icon-button");
        upButton.Bind(Button.CommandProperty, ViewBinding("GoUpCommand"));
        ToolTip.SetTip(upButton, Loc("Up"));
        upButton.Content = CreateToolbarIcon(MaterialIconKind.ArrowUp, "icon-muted");
        breadcrumbStack.Children.Add(upButton);

        var breadcrumbs = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<AvPanel?>(CreateBreadcrumbsPanel),
            ItemTemplate = new FuncDataTemplate<DictionaryBreadcrumbItem>((item, _) => CreateBreadcrumbView(item))
        };
        breadcrumbs.Bind(ItemsControl.ItemsSourceProperty, ViewBinding("Breadcrumbs"));
        breadcrumbStack.Children.Add(breadcrumbs);

        DictionaryGrid = new AvaloniaGridView
        {
            Name = "DictionaryGrid",
            ReadOnly = true,
            ShowHeader = true,
            AllowAutoColumns = false,
            AllowMultiSelect = true,
            AllowColumnsHide = true
        };
        AvGrid.SetRow(DictionaryGrid, 1);
        nameScope.Register("DictionaryGrid", DictionaryGrid);
        DictionaryGrid.Bind(AvaloniaGridView.DataSourceProperty, ViewBinding("DataSource"));
        DictionaryGrid.Bind(AvaloniaGridView.SelectedRowProperty, ViewBinding("SelectedIndex", BindingMode.TwoWay));
        DictionaryGrid.AddHandler(DoubleTappedEvent, DictionaryGrid_OnDoubleTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DictionaryGrid.AddHandler(KeyDownEvent, DictionaryGrid_OnKeyDown,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        DictionaryContextMenu = new ContextMenu { Name = "DictionaryContextMenu" };
        nameScope.Register("DictionaryContextMenu", DictionaryContextMenu);
        DictionaryContextMenu.Opening += DictionaryContextMenu_OnOpening;
        DictionaryGrid.ContextMenu = DictionaryContextMenu;
        listGrid.Children.Add(DictionaryGrid);

        var detailsSplitter = new GridSplitter
        {
            Height = 4,
            ResizeDirection = GridResizeDirection.Rows
        };
        AvGrid.SetRow(detailsSplitter, 2);
        detailsSplitter.Classes.Add("prisanix-splitter");
        detailsSplitter.Classes.Add("horizontal");
        detailsSplitter.Bind(IsVisibleProperty, ViewBinding("ShowRightDetails"));
        listGrid.Children.Add(detailsSplitter);

        var details = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<AvPanel?>(CreateDetailsPanel),
            ItemTemplate = new FuncDataTemplate<DictionaryListDetailSectionViewModel>((section, _) => CreateDetailSectionView(section))
        };
        AvGrid.SetRow(details, 3);
        details.Bind(ItemsControl.ItemsSourceProperty, ViewBinding("RightDetailSections"));
        details.Bind(IsVisibleProperty, ViewBinding("ShowRightDetails"));
        listGrid.Children.Add(details);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// For example, "!CanEdit" becomes "!DataContext.CanEdit" and "CanEdit" becomes
    /// "DataContext.CanEdit". Both are read from this control because Source is this.
    /// </summary>
    private Binding ViewBinding(string path, BindingMode mode = BindingMode.Default)
    {
        // Key bindings and row or column definitions have no data context of their own, so the path
        // is resolved against this control's DataContext ("!" negation kept in front).
        var negate = path.StartsWith('!');
        return new Binding((negate ? "!" : string.Empty) + "DataContext." + path.TrimStart('!')) { Mode = mode, Source = this };
    }

    private static string Loc(string key)
    {
        // Returns the looked-up text once, and callers store it as a plain string.
        return new LocExtension { Key = key }.ProvideValue();
    }

    private void AddKeyBinding(string gesture, string commandPath)
    {
        // Parse throws for a gesture string it cannot read, so a bad literal fails at
        // construction.
        var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        // The command is read through DataContext, so the shortcut follows whichever view model is
        // current.
        keyBinding.Bind(KeyBinding.CommandProperty, ViewBinding(commandPath));
        KeyBindings.Add(keyBinding);
    }

    private static MaterialIcon CreateToolbarIcon(MaterialIconKind kind, string iconClass)
    {
        var icon = new MaterialIcon { Kind = kind };
        icon.Classes.Add("toolbar-icon");
        // The second class picks the icon's colour role, such as icon-success or icon-danger.
        icon.Classes.Add(iconClass);
        return icon;
    }

    private static StackPanel CreateToolbarContent(MaterialIconKind kind, string iconClass, string? textKey)
    {
        var content = new StackPanel();
        content.Classes.Add("toolbar-content");
        content.Children.Add(CreateToolbarIcon(kind, iconClass));
        // A null key gives an icon-only button.
        if (textKey != null)
            content.Children.Add(new TextBlock { Text = Loc(textKey) });
        return content;
    }

    private Border CreateToolbarSeparator(string? visiblePath)
    {
        var separator = new Border();
        separator.Classes.Add("toolbar-separator");
        // With a null path no binding is made, so the separator keeps its default visibility.
        if (visiblePath != null)
            separator.Bind(IsVisibleProperty, ViewBinding(visiblePath));
        return separator;
    }

    /// <summary>
    /// For example, Copy passes CopyCommand, CanEdit, Copy and false. Its Command binds to
    /// DataContext.CopyCommand, it hides when CanEdit is false, and it shows only the icon with the
    /// localized Copy tooltip.
    /// </summary>
    private Button CreateToolbarButton(string commandPath, string? visiblePath, string key,
        MaterialIconKind kind, string iconClass, bool showText)
    {
        var button = new Button();
        button.Classes.Add("toolbar-button");
        button.Bind(Button.CommandProperty, ViewBinding(commandPath));
        if (visiblePath != null)
            button.Bind(IsVisibleProperty, ViewBinding(visiblePath));
        ToolTip.SetTip(button, Loc(key));
        // Buttons created with showText false show only the icon, and the localized key remains as
        // the tooltip.
        button.Content = CreateToolbarContent(kind, iconClass, showText ? key : null);
        return button;
    }

    /// <summary>
    /// Binds nothing itself, so the caller wires any command, visibility and click handler and
    /// registers the name it was given.
    /// </summary>
    private static SplitButton CreateToolbarSplitButton(string name, string key, MaterialIconKind kind, string iconClass)
    {
        var button = new SplitButton { Name = name };
        button.Classes.Add("toolbar-button");
        ToolTip.SetTip(button, Loc(key));
        // Split buttons always show their label beside the icon.
        button.Content = CreateToolbarContent(kind, iconClass, key);
        return button;
    }
}

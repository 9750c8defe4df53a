/*
 * Builds the dictionary list view's menus and flyouts from its view model and wires up the detail
 * grids and breadcrumb buttons when they appear. The move-to-group menu starts with a move-to-root
 * entry. It then recurses through the group tree from the root node, and each entry's enabled
 * state is bound to CanMoveItems. Breadcrumb flyouts list a crumb's children as navigation items.
 * The crumb is read from a control's Tag or DataContext, walking up the parents of the flyout's
 * target. The flyout is filled when its button attaches and again each time it opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Grid;
using Material.Icons;
using System;

namespace Prisanix.UI.Avalonia.Dictionaries;

public partial class DictionaryListControlView : UserControl
{
    private void PopulateMoveToGroupItems(ItemCollection items, DictionaryListControlViewModel vm)
    {
        // Clearing first lets the menu be rebuilt repeatedly without piling up duplicate entries.
        items.Clear();

        if (vm == null)
            return;

        var moveToRootItem = CreateBoundMenuItem(
            L("#Dictionary/List/MoveToRoot"),
            vm.MoveToRootCommand,
            MaterialIconKind.FolderEditOutline, null);
        // A binding, rather than a one-time read, lets the enabled state follow later CanMoveItems
        // changes the view model reports.
        moveToRootItem.Bind(InputElement.IsEnabledProperty, new Binding(nameof(DictionaryListControlViewModel.CanMoveItems)) { Source = vm });
        items.Add(moveToRootItem);

        var rootChildren = vm.RootNode?.Children;
        // When there are no groups, the menu holds only the move-to-root entry, with no trailing
        // separator.
        if (rootChildren == null || rootChildren.Count == 0)
            return;

        items.Add(new Separator());

        foreach (var child in rootChildren)
            items.Add(CreateMoveToGroupMenuItem(child, vm));
    }

    private MenuItem CreateMoveToGroupMenuItem(DictionaryGroupNode node, DictionaryListControlViewModel vm)
    {
        var item = new MenuItem
        {
            Header = node.Name,
            Icon = CreateIcon(MaterialIconKind.FolderOutline),
        };
        item.Bind(InputElement.IsEnabledProperty, new Binding(nameof(DictionaryListControlViewModel.CanMoveItems)) { Source = vm });

        // A group without subgroups is a plain command item that passes its own node to the move
        // command.
        if (node.Children.Count == 0)
        {
            item.Command = vm.MoveToGroupCommand;
            item.CommandParameter = node;
            return item;
        }

        // The parent item only opens its submenu, so this first submenu entry carries the command
        // and still lets the group itself be chosen. For example, a group with two subgroups
        // yields a submenu of itself, a separator, then the two subgroups.
        var selfItem = new MenuItem
        {
            Header = node.Name,
            Icon = CreateIcon(MaterialIconKind.FolderOutline),
            Command = vm.MoveToGroupCommand,
            CommandParameter = node,
        };
        selfItem.Bind(InputElement.IsEnabledProperty, new Binding(nameof(DictionaryListControlViewModel.CanMoveItems)) { Source = vm });

        item.Items.Add(selfItem);
        item.Items.Add(new Separator());

        foreach (var child in node.Children)
            item.Items.Add(CreateMoveToGroupMenuItem(child, vm));

        return item;
    }

    private void DetailGrid_OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not AvaloniaGridView grid)
            return;

        // Grids whose section is missing or has no fields are left unconfigured.
        if (grid.DataContext is not DictionaryListDetailSectionViewModel section ||
            !section.HasFields)
            return;

        if (DataContext is DictionaryListControlViewModel parent)
            grid.StateFormName = parent.StateFormName;

        grid.ParamForState = section.ParamForState;
        grid.AllowColumnsHide = true;
        grid.ReplaceColumns(section.Columns);
    }
    private void BreadcrumbSplit_OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is SplitButton split &&
            split.Flyout is MenuFlyout flyout)
        {
            // Tag wins over DataContext, the same precedence ResolveBreadcrumbItem uses.
            var crumb = split.Tag as DictionaryBreadcrumbItem ?? split.DataContext as DictionaryBreadcrumbItem;
            PopulateBreadcrumbFlyout(flyout, crumb);
        }
    }

    private void BreadcrumbFlyout_OnOpening(object? sender, EventArgs e)
    {
        if (sender is not MenuFlyout flyout)
            return;

        var crumb = ResolveBreadcrumbItem(flyout.Target);

        if (crumb == null)
        {
            // If no crumb is found yet, filling is deferred to Loaded priority, where the crumb is
            // resolved again from the target. If it is still missing, the flyout keeps its
            // existing items.
            Dispatcher.UIThread.Post(() => PopulateBreadcrumbFlyout(flyout), DispatcherPriority.Loaded);
            return;
        }

        PopulateBreadcrumbFlyout(flyout, crumb);
    }

    private static void PopulateBreadcrumbFlyout(MenuFlyout flyout, DictionaryBreadcrumbItem? crumb = null)
    {
        crumb ??= ResolveBreadcrumbItem(flyout.Target);

        if (crumb == null || flyout == null)
            return;

        flyout.Items.Clear();

        foreach (var child in crumb.Children)
        {
            flyout.Items.Add(new MenuItem
            {
                Header = child.Title,
                Command = child.NavigateCommand,
                CommandParameter = child.Node,
                Icon = DictionaryListControlView.CreateIcon(MaterialIconKind.FolderOutline),
            });
        }
    }

    private static DictionaryBreadcrumbItem? ResolveBreadcrumbItem(Control? from)
    {
        var current = from;

        while (current != null)
        {
            // At each level Tag is checked before DataContext, so the nearest ancestor carrying a
            // crumb wins.
            if (current.Tag is DictionaryBreadcrumbItem tagged)
                return tagged;

            if (current.DataContext is DictionaryBreadcrumbItem withContext)
                return withContext;

            current = current.Parent as Control;
        }

        return null;
    }

    private bool HandleGridFocusKey(KeyEventArgs e)
    {
        // Escape or Tab sends focus back to the main grid, and true reports that the key was
        // consumed; other keys return false untouched.
        if (e.Key == Key.Escape || e.Key == Key.Tab)
        {
            DictionaryGrid.Focus();
            return true;
        }

        return false;
    }

}

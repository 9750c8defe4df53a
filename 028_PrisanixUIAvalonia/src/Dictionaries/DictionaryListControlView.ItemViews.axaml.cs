/*
 * Builds, in code, the controls for the items of the dictionary list view's lists: toolbar buttons
 * and separators for metadata menu items, icon-and-name rows for group tree nodes, breadcrumb
 * steps, and one read-only grid per detail section. The panel factories create the containers each
 * list lays its item controls into. The toolbar and breadcrumbs are horizontal and the detail
 * sections vertical. The group details reuse the same panel and grid builders as the main details.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Material.Icons;
using Material.Icons.Avalonia;
using Prisanix.UI.Avalonia.Grid;
using AvPanel = Avalonia.Controls.Panel;

namespace Prisanix.UI.Avalonia.Dictionaries;

// The item views of the lists that InitializeComponent (DictionaryListControlView.InitializeComponent.axaml.cs) builds in code:
// the metadata menu items of the toolbar, the group tree nodes, the breadcrumb steps and the detail
// sections (one grid each).
public partial class DictionaryListControlView
{
    private static AvPanel CreateMenuItemsPanel() =>
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };

    /// <summary>
    /// A separator item becomes a bare Border with no command. Any other item becomes a button that
    /// uses its Header both as tooltip and as visible text.
    /// </summary>
    private static Control CreateMenuItemView(DictionaryListMenuItem item)
    {
        if (item.IsSeparator)
            return CreateSeparatorView();

        var button = new Button { Command = item.Command };
        button.Classes.Add("toolbar-button");
        ToolTip.SetTip(button, item.Header);
        // Source = item binds to the menu item itself instead of the button's DataContext, so the
        // button hides and shows as the item's IsVisible changes.
        button.Bind(IsVisibleProperty, new Binding(nameof(DictionaryListMenuItem.IsVisible)) { Source = item });
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Classes.Add("toolbar-content");
        // The icon is optional: when CreateMenuIcon gives nothing, the button shows only its text.
        if (CreateMenuIcon(item) is { } icon)
            content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = item.Header, VerticalAlignment = VerticalAlignment.Center });
        button.Content = content;
        return button;
    }

    private static Control CreateSeparatorView()
    {
        var separator = new Border();
        separator.Classes.Add("toolbar-separator");
        return separator;
    }

    /// <summary>
    /// Only the name is bound, so renames show. The folder icon is chosen once from IsRoot when the
    /// node view is created.
    /// </summary>
    private static Control CreateGroupNodeView(DictionaryGroupNode node)
    {
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(DictionaryGroupNode.Name)) { Source = node });
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { CreateIcon(node.IsRoot ? MaterialIconKind.FolderHome : MaterialIconKind.FolderOutline), title }
        };
    }

    private static AvPanel CreateBreadcrumbsPanel() =>
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };

    private Control CreateBreadcrumbView(DictionaryBreadcrumbItem item) => BuildBreadcrumbItem();

    private static AvPanel CreateDetailsPanel() =>
        new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };

    private static AvPanel CreateGroupDetailsPanel() => CreateDetailsPanel();

    /// <summary>
    /// Height, MinHeight and IsVisible are copied from the section once, so this grid does not pick
    /// up later changes to Height or HasFields.
    /// </summary>
    private Control CreateDetailSectionView(DictionaryListDetailSectionViewModel section)
    {
        // Columns and the state key are set when the grid attaches (DetailGrid_OnAttachedToVisualTree).
        var grid = new AvaloniaGridView
        {
            DataContext = section,
            Height = section.Height,
            MinHeight = section.Height,
            ReadOnly = true,
            ShowHeader = true,
            AllowAutoColumns = false,
            IsVisible = section.HasFields
        };
        grid.AttachedToVisualTree += DetailGrid_OnAttachedToVisualTree;
        return grid;
    }

    private Control CreateGroupDetailSectionView(DictionaryListDetailSectionViewModel section) => CreateDetailSectionView(section);
}

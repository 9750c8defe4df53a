/*
 * Builds the controls behind the dictionary list's templates: breadcrumb items, the vertical panel
 * that stacks them, and a read-only detail grid. Each factory makes a new control tree per item,
 * and every shown value comes from bindings against that item's data context. A breadcrumb item
 * holds two buttons whose visibility is bound to opposite values of HasChildren, so only one shows
 * at a time. Both pass Key to NavigateCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Material.Icons;
using Material.Icons.Avalonia;
using Prisanix.UI.Avalonia.Grid;

namespace Prisanix.UI.Avalonia.Dictionaries;

public partial class DictionaryListControlView : UserControl
{
    /// <summary>
    /// The item and namespace arguments are ignored. The bindings inside resolve against the
    /// DataContext the templated control inherits.
    /// </summary>
    private IDataTemplate CreateBreadcrumbItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildBreadcrumbItem());

    private static ITemplate<Panel?> CreateBreadcrumbItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 0
        });

    private IDataTemplate CreateDetailGridTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildDetailGrid());

    private Control BuildBreadcrumbItem()
    {
        // Separator in front of every step except the first one.
        var separator = new TextBlock
        {
            Text = "›",
            Margin = new Thickness(2, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.55
        };
        // The "!" negates IsRoot, so the root step shows no separator.
        separator.Bind(Visual.IsVisibleProperty, new Binding("!IsRoot"));

        // Steps with children open a menu of their sub-items.
        var splitButton = new SplitButton();
        splitButton.Classes.Add("toolbar-button");
        // An empty binding path binds Tag to the whole item, so event handlers can reach it from
        // the button.
        splitButton.Bind(TagProperty, new Binding());
        splitButton.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
        splitButton.Bind(SplitButton.CommandProperty, new Binding("NavigateCommand"));
        splitButton.Bind(SplitButton.CommandParameterProperty, new Binding("Key"));
        splitButton.AttachedToVisualTree += BreadcrumbSplit_OnAttachedToVisualTree;
        // Content is built separately for each button because an Avalonia control can have only
        // one parent.
        splitButton.Content = BuildBreadcrumbContent();

        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        // The flyout is created empty. The Opening handler is where its items come from.
        flyout.Opening += BreadcrumbFlyout_OnOpening;
        splitButton.Flyout = flyout;

        // Steps without children just navigate.
        var button = new Button();
        button.Classes.Add("toolbar-button");
        button.Bind(Visual.IsVisibleProperty, new Binding("!HasChildren"));
        button.Bind(Button.CommandProperty, new Binding("NavigateCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding("Key"));
        button.Content = BuildBreadcrumbContent();

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { separator, splitButton, button }
        };
    }

    private static StackPanel BuildBreadcrumbContent()
    {
        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.FolderOutline,
            Width = 14,
            Height = 14
        };
        icon.Classes.Add("toolbar-icon");
        icon.Classes.Add("icon-muted");

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.VerticalAlignment = VerticalAlignment.Center;

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { icon, title }
        };
        content.Classes.Add("toolbar-content");
        return content;
    }

    private Control BuildDetailGrid()
    {
        var grid = new AvaloniaGridView();
        // Binding both Height and MinHeight to DetailHeight keeps the grid at that height and
        // stops layout from shrinking it.
        grid.Bind(HeightProperty, new Binding("DetailHeight"));
        grid.Bind(MinHeightProperty, new Binding("DetailHeight"));
        grid.Bind(AvaloniaGridView.DataSourceProperty, new Binding("DetailItems"));
        grid.ReadOnly = true;
        grid.ShowHeader = true;
        grid.AllowAutoColumns = false;
        grid.AllowColumnsHide = true;
        // The grid is hidden while HasDetailItems is false.
        grid.Bind(Visual.IsVisibleProperty, new Binding("HasDetailItems"));
        grid.AttachedToVisualTree += DetailGrid_OnAttachedToVisualTree;
        return grid;
    }
}

/*
 * Builds Avalonia container controls (panels, stacks, flow panels, toolbars, tab controls and
 * group boxes) from control metadata, and passes every nested child back through BuildControl with
 * the container's node as its parent. Each builder creates its Avalonia control and wraps it in an
 * AvaloniaFormNode, which it returns through the out parameter before or while children are added.
 * Children are then arranged in one of three ways: placed by explicit row, column and span in
 * LayoutChildrenInTable, packed one per track in LayoutChildrenInGrid, or added straight to a
 * panel. Toolbar labels and buttons, and tab pages, create their own nodes, attach them to the
 * container node and register them with the runtime. Tab pages defer their layout until they are
 * first selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Builder;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Builder.Form;
using Grid = global::Avalonia.Controls.Grid;

public static partial class AvaloniaFormBuilder
{
    /// <summary>
    /// Places children by their metadata row, column and spans. A row or column becomes Auto when a
    /// child starting in it has a positive explicit Height or Width; every other track is Star.
    /// Only a child's starting cell is checked, so rows a child merely spans stay Star unless
    /// another child starts there.
    /// </summary>
    private static void LayoutChildrenInTable(AvaloniaFormRuntime runtime, AvaloniaFormNode parentNode, global::Avalonia.Controls.Grid grid,
        IList<ControlMetadata> children)
    {
        // Returns early on a null or empty list, because Max below throws on an empty sequence.
        if (children == null || children.Count == 0)
            return;

        // Find bounds and detect which rows and columns are auto-sized by control heights
        int maxRow = children.Max(c => GetMetaRow(c) + GetMetaRowSpan(c) - 1);
        int maxCol = children.Max(c => GetMetaColumn(c) + GetMetaColSpan(c) - 1);
        // Adds one track past the last occupied index as spare space. Example: a child at row 2
        // with row span 2 gives maxRow 3, so rowCount is 5 (indices 0 to 4).
        int rowCount = maxRow + 2;
        int colCount = maxCol + 2;

        var isAutoRow = new bool[rowCount];
        var isAutoCol = new bool[colCount];

        foreach (var c in children)
        {
            int r = GetMetaRow(c);
            int col = GetMetaColumn(c);

            // A Height that is not set, or is 0 or less, leaves the row Star.
            if (c.HaveParam(m => m.Height) && c.Height > 0) isAutoRow[r] = true;
            if (c.HaveParam(m => m.Width) && c.Width > 0) isAutoCol[col] = true;
        }

        for (int i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new RowDefinition(isAutoRow[i] ? GridLength.Auto : GridLength.Star));

        for (int i = 0; i < colCount; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(isAutoCol[i] ? GridLength.Auto : GridLength.Star));

        // When more than one star row exists, drop the trailing star row; the same applies to columns.
        if (grid.RowDefinitions.Count(d => d.Height.IsStar) > 1)
        {
            // The trailing Star row is removed only while another Star row would remain, so
            // leftover space still has a row to go to. Example: [Auto, Star, Star] becomes [Auto,
            // Star], but [Auto, Auto, Star] is kept as is.
            var lastRow = grid.RowDefinitions;
            if (lastRow[lastRow.Count - 1].Height.IsStar)
                grid.RowDefinitions.RemoveAt(grid.RowDefinitions.Count - 1);
        }

        if (grid.ColumnDefinitions.Count(d => d.Width.IsStar) > 1)
        {
            // Same rule for columns: the last Star column goes only when at least one other Star
            // column exists.
            var lastColumn = grid.ColumnDefinitions;
            if (lastColumn[lastColumn.Count - 1].Width.IsStar)
                grid.ColumnDefinitions.RemoveAt(grid.ColumnDefinitions.Count - 1);
        }

        for (int i = 0; i < children.Count; i++)
        {
            // A null result is skipped without shifting anything, since positions come from
            // metadata rather than from list order.
            var child = BuildControl(runtime, parentNode, children[i]);
            if (child == null) continue;

            int r = GetMetaRow(children[i]);
            int col = GetMetaColumn(children[i]);

            Grid.SetRow(child, r);
            Grid.SetColumn(child, col);

            int rowSpan = GetMetaRowSpan(children[i]);
            int colSpan = GetMetaColSpan(children[i]);
            // A span of 1 or less is left at the grid default of 1.
            if (rowSpan > 1) Grid.SetRowSpan(child, rowSpan);
            if (colSpan > 1) Grid.SetColumnSpan(child, colSpan);

            // Children fill their cells so they get a width for layout.
            child.HorizontalAlignment = HorizontalAlignment.Stretch;
            child.VerticalAlignment = VerticalAlignment.Stretch;

            // Only 1-column span items with explicit Width (like ToolBar, or Label) should be sized manually.
            // 2+ column span items should always stretch to fill their star columns.
            if (colSpan > 1 || !children[i].HaveParam(m => m.Width) || children[i].Width <= 0)
            {
                // A NaN Width lets the grid size the child from its cell. When the metadata also
                // has no positive Width, MinWidth is reset to 0 so the child can shrink with Star
                // columns. A multi-column child that does have a Width keeps its MinWidth.
                child.Width = double.NaN;
                if (!children[i].HaveParam(m => m.Width) || children[i].Width <= 0)
                    child.MinWidth = 0;
            }

            // Children are added in metadata order, so a later child drawn in an overlapping cell
            // appears above an earlier one.
            grid.Children.Add(child);
        }
    }

    /// <summary>
    /// Packs children into a single column (vertical) or a single row, in list order. Children
    /// marked fill get Star tracks and the others get Auto tracks. When no child fills, one extra
    /// Star track is appended so the Auto items pack toward the start. Example: three children with
    /// only the second filling give [Auto, Star, Auto]; with none filling they give [Auto, Auto,
    /// Auto, Star].
    /// </summary>
    private static void LayoutChildrenInGrid(AvaloniaFormRuntime runtime, AvaloniaFormNode parentNode, global::Avalonia.Controls.Grid grid,
        IList<ControlMetadata> children, bool vertical)
    {
        if (vertical)
        {
            // Single column, rows are children
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            // If any child is marked Fill or ShouldFillAvailableSpace, DON'T add the trailing Star row
            bool hasFillItem = children.Any(IsFillInStack) || children.Any(ShouldFillAvailableSpace);

            for (int i = 0; i < children.Count; i++)
            {
                var childMeta = children[i];
                // ToolBars, labels, and inputs should hug their content vertically by default unless explicitly marked fill
                bool shouldFill = IsFillInStack(childMeta) || ShouldFillAvailableSpace(childMeta);
                
                // One row is added per metadata child, so row i always matches child i.
                grid.RowDefinitions.Add(
                    shouldFill
                    ? new RowDefinition(GridLength.Star)
                    : new RowDefinition(GridLength.Auto));
            }

            // Only add a trailing catch-all Star row if nothing in the stack handles Fill explicitly
            if (!hasFillItem)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            }

            for (int i = 0; i < children.Count; i++)
            {
                var child = BuildControl(runtime, parentNode, children[i]);
                if (child == null) continue;

                // Uses the child's index in the metadata list. If BuildControl returned null, that
                // child's Auto row stays empty and takes no height.
                Grid.SetRow(child, i);
                Grid.SetColumn(child, 0);
                grid.Children.Add(child);
            }
        }
        else
        {
            // Single row, columns are children
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

            // Mirrors the vertical case with columns in place of rows.
            bool hasFillItem = children.Any(IsFillInStack) || children.Any(ShouldFillAvailableSpace);

            for (int i = 0; i < children.Count; i++)
            {
                var childMeta = children[i];
                bool shouldFill = IsFillInStack(childMeta) || ShouldFillAvailableSpace(childMeta);
                
                grid.ColumnDefinitions.Add(
                    shouldFill
                    ? new ColumnDefinition(GridLength.Star)
                    : new ColumnDefinition(GridLength.Auto));
            }

            if (!hasFillItem)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            }

            for (int i = 0; i < children.Count; i++)
            {
                var child = BuildControl(runtime, parentNode, children[i]);
                if (child == null) continue;

                // Column index equals the child's position in the metadata list, as in the
                // vertical branch.
                Grid.SetColumn(child, i);
                Grid.SetRow(child, 0);
                grid.Children.Add(child);
            }
        }
    }

    /// <summary>
    /// Wraps a stretching Grid as the node's control. The node is created before layout so that the
    /// children are built with it as their parent.
    /// </summary>
    private static Control? BuildFillStack(AvaloniaFormRuntime runtime, AvaloniaFormNode parent,
        ControlMetadata metadata, bool vertical, out AvaloniaFormNode node)
    {
        var container = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        node = new AvaloniaFormNode(metadata, container, runtime);
        // Copies the children to a list because the layout method takes an IList.
        LayoutChildrenInGrid(runtime, node, container, metadata.Children.ToList(), vertical);
        return container;
    }

    /// <summary>
    /// Accepts 1, 2 or 4 numbers separated by spaces or commas, parsed in invariant culture so the
    /// decimal point is always '.'. One value gives a uniform thickness, two give horizontal then
    /// vertical, and four give left, top, right, bottom. Example: "4,2" gives 4 on the left and
    /// right and 2 on the top and bottom.
    /// </summary>
    private static Thickness ParseThickness(string margin)
    {
        var parts = margin.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (parts.Length == 1) return new Thickness(double.Parse(parts[0], CultureInfo.InvariantCulture));
            if (parts.Length == 2)
                return new Thickness(double.Parse(parts[0], CultureInfo.InvariantCulture),
                    double.Parse(parts[1], CultureInfo.InvariantCulture));
            if (parts.Length == 4)
                return new Thickness(double.Parse(parts[0], CultureInfo.InvariantCulture),
                    double.Parse(parts[1], CultureInfo.InvariantCulture),
                    double.Parse(parts[2], CultureInfo.InvariantCulture),
                    double.Parse(parts[3], CultureInfo.InvariantCulture));
        }
        catch
        {
        }

        // Reached for any other count, such as "1 2 3", or for any number that fails to parse.
        return new Thickness(0);
    }

    private static Control? BuildContainer(AvaloniaFormRuntime runtime, AvaloniaFormNode parent,
        ControlMetadata metadata, Panel panel, out AvaloniaFormNode node)
    {
        // Children are added directly to the supplied panel, so their arrangement is left entirely
        // to the panel type. Null results are skipped.
        node = new AvaloniaFormNode(metadata, panel, runtime);
        
        foreach (var child in metadata.Children)
        {
            var builtChild = BuildControl(runtime, node, child);
            if (builtChild != null)
            {
                panel.Children.Add(builtChild);
            }
        }

        return panel;
    }

    private static Control? BuildStackPanel(AvaloniaFormRuntime runtime, AvaloniaFormNode parent,
        StackPanelMetadata metadata, out AvaloniaFormNode node)
    {
        // Any Orientation other than "Horizontal" (case-insensitive), including null, gives a
        // vertical stack.
        bool vertical = !string.Equals(metadata.Orientation, "Horizontal", StringComparison.OrdinalIgnoreCase);
        return BuildFillStack(runtime, parent, metadata, vertical, out node);
    }

    private static Control? BuildFlowPanel(AvaloniaFormRuntime runtime, AvaloniaFormNode parent,
        FlowPanelMetadata metadata, out AvaloniaFormNode node)
    {
        // Uses a fixed spacing of 4 between items and centres the row vertically.
        var stackPanel = new StackPanel
        {
            Orientation = ResolveFlowOrientation(metadata.Direction),
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };

        node = new AvaloniaFormNode(metadata, stackPanel, runtime);
        foreach (var child in metadata.Children)
        {
            var builtChild = BuildControl(runtime, node, child);
            if (builtChild != null)
            {
                // A positive ItemWidth sets both Width and MinWidth on every child, so each item
                // has that exact width. A value of 0 or less leaves each child's own sizing.
                if (metadata.ItemWidth > 0)
                {
                    builtChild.Width = metadata.ItemWidth;
                    builtChild.MinWidth = metadata.ItemWidth;
                }
                stackPanel.Children.Add(builtChild);
            }
        }

        // The node keeps the StackPanel even when a ScrollViewer is returned as the visible
        // control.
        if (!metadata.AutoScroll) return stackPanel;

        // Scrolling is enabled only along the stack's orientation; the other direction is
        // disabled, so content there is constrained to the viewport.
        var scroll = new ScrollViewer
        {
            Content = stackPanel,
            HorizontalScrollBarVisibility = stackPanel.Orientation == Orientation.Horizontal
                ? global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                : global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = stackPanel.Orientation == Orientation.Vertical
                ? global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                : global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        return scroll;
    }

    private static Orientation ResolveFlowOrientation(string direction)
    {
        // "TopDown" and "BottomUp" both map to Vertical and leave the child order unchanged. Any
        // other value, including null, gives Horizontal.
        if (string.Equals(direction, "TopDown", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(direction, "BottomUp", StringComparison.OrdinalIgnoreCase))
            return Orientation.Vertical;

        return Orientation.Horizontal;
    }

    private static Control? BuildToolBar(AvaloniaFormRuntime runtime, AvaloniaFormNode parent,
        ToolBarMetadata metadata, out AvaloniaFormNode node)
    {
        // The toolbar is a Border around a horizontal StackPanel. The style classes "toolbar",
        // "toolbar-items", "toolbar-separator" and "toolbar-button" are all that is applied here
        // for appearance.
        var barBorder = new Border { Classes = { "toolbar" } };
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Classes = { "toolbar-items" } };
        barBorder.Child = stack;

        node = new AvaloniaFormNode(metadata, barBorder, runtime);

        foreach (var item in metadata.Items)
        {
            Control? control = null;

            // Separators get no node and are not registered, so the runtime cannot reach them
            // afterwards.
            if (item is ToolSeparatorMetadata)
            {
                control = new Border { Classes = { "toolbar-separator" } };
            }
            else if (item is ToolLabelMetadata labelMeta)
            {
                var txt = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                // The setter is stored on the node so that caption updates made later through
                // SetDisplayText reach this TextBlock.
                Action<string?> setText = text => txt.Text = text ?? string.Empty;
                setText(ResolveBoundCaption(runtime, labelMeta));
                var itemNode = new AvaloniaFormNode(labelMeta, txt, runtime) { SetDisplayText = setText };
                node.AddChild(itemNode);
                runtime.RegisterNode(itemNode);
                control = txt;
            }
            else if (item is ToolButtonMetadata btnMeta)
            {
                // The button becomes a ToggleButton only when its "Checked" parameter names a
                // runtime parameter according to DataIsParameter. Otherwise it is a plain Button
                // and its check state is ignored.
                var checkedParamName = btnMeta.HaveParam("Checked") ? btnMeta.GetParam<string>("Checked") : null;
                var checkedParam = AvaloniaFormRuntime.DataIsParameter(checkedParamName) ? AvaloniaFormRuntime.NormalizeParamName(checkedParamName) : null;
                Button btn = checkedParam == null ? new Button() : new global::Avalonia.Controls.Primitives.ToggleButton();
                btn.Classes.Add("toolbar-button");
                Action<string?> setText = text => btn.Content = text;
                setText(ResolveBoundCaption(runtime, btnMeta));
                ApplyVisualStyles(btnMeta, btn);
                var btnNode = new AvaloniaFormNode(btnMeta, btn, runtime) { SetDisplayText = setText };
                if (checkedParam != null && btn is global::Avalonia.Controls.Primitives.ToggleButton tg)
                {
                    btnNode.BoundParamName = checkedParam;
                    // These accessors let the runtime read and write the toggle state; any value
                    // other than boolean true unchecks it.
                    btnNode.GetEditorValue = () => tg.IsChecked == true;
                    btnNode.SetEditorValue = v => tg.IsChecked = v is true;
                    // Each user toggle pushes the new state into the form context under the
                    // normalized parameter name.
                    tg.IsCheckedChanged += (_, _) => runtime.SetFormContextValue(checkedParam, tg.IsChecked == true);
                }

                node.AddChild(btnNode);
                runtime.RegisterNode(btnNode);
                // Click wiring runs after the node is attached and registered.
                WireClickEvents(runtime, btnNode);
                control = btn;
            }

            if (control != null)
            {
                stack.Children.Add(control);
            }
        }

        // Also build generic children registered outside items (like Panel nested)
        foreach (var child in metadata.Children.Where(c => c is not ToolItemMetadata))
        {
            // These children are built after all items, so they appear to the right of every
            // toolbar item.
            var built = BuildControl(runtime, node, child);
            if (built != null) stack.Children.Add(built);
        }

        return barBorder;
    }

    private static Control? BuildPanel(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, PanelMetadata metadata,
        out AvaloniaFormNode node)
    {
        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        node = new AvaloniaFormNode(metadata, grid, runtime);
        // A Panel always uses the table layout, so child rows, columns and spans come from the
        // child metadata.
        LayoutChildrenInTable(runtime, node, grid, metadata.Children.ToList());

        return grid;
    }

    private static Control? BuildTabControl(AvaloniaFormRuntime runtime, AvaloniaFormNode parent,
        TabControlMetadata metadata, out AvaloniaFormNode node)
    {
        var tabs = new TabControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        node = new AvaloniaFormNode(metadata, tabs, runtime);

        // Collects only the layout actions of TabPageMetadata children, in order, so that index 0
        // is the first such page.
        var pageNodesBuilt = new List<Action>();
        foreach (var child in metadata.Children)
        {
            if (child is TabPageMetadata pageMeta)
            {
                // Build page content
                var grid = new Grid
                {
                    Margin = new Thickness(8),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };

                var pageItem = new TabItem
                {
                    Header = AvaloniaMetadataLocalizer.Caption(pageMeta),
                    Content = grid
                };

                var pageNode = new AvaloniaFormNode(pageMeta, pageItem, runtime);
                node.AddChild(pageNode);
                runtime.RegisterNode(pageNode);

                bool built = false;
                // The built flag makes the layout run once, however often the page is selected
                // again.
                Action layoutPage = () =>
                {
                    if (built) return;
                    built = true;
                    LayoutChildrenInTable(runtime, pageNode, grid, pageMeta.Children.ToList());
                };

                // The action is stored in the tab's Tag so the SelectionChanged handler below can
                // find it from the selected item.
                pageItem.Tag = layoutPage;
                pageNodesBuilt.Add(layoutPage);
                tabs.Items.Add(pageItem);
            }
            else
            {
                // A non-page child is built right away and placed in its own tab without a Tag, so
                // selecting that tab triggers nothing.
                var pageBuilt = BuildControl(runtime, node, child);
                if (pageBuilt != null)
                {
                    tabs.Items.Add(new TabItem
                    {
                        Header = AvaloniaMetadataLocalizer.Caption(child),
                        Content = pageBuilt
                    });
                }
            }
        }

        // Lay out the first page now; the others are laid out when first selected.
        if (pageNodesBuilt.Count > 0)
            pageNodesBuilt[0]();

        // Pages other than the first are laid out here, on their first selection.
        tabs.SelectionChanged += (_, _) =>
        {
            if (tabs.SelectedItem is TabItem { Tag: Action a }) a();
        };

        return tabs;
    }

    private static Control? BuildGroupBox(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, GroupBoxMetadata metadata,
        out AvaloniaFormNode node)
    {
        // A header is shown only when a Label or Text parameter is present. Without one, the
        // caption is empty and the bordered grid is returned on its own.
        bool hasCaption = metadata.HaveParam(m => m.Label) || metadata.HaveParam(m => m.Text);
        var caption = hasCaption ? ResolveBoundCaption(runtime, metadata) : string.Empty;

        // The border colour, corner radius and padding are fixed values, not taken from the
        // metadata.
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#555555")),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var innerGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        border.Child = innerGrid;

        TextBlock? header = null;
        Control outerControl;

        if (!hasCaption)
        {
            outerControl = border;
        }
        else
        {
            // With a caption, the header sits in an Auto row above the border, and the border's
            // Star row takes the remaining height.
            var wrapper = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(0, 2, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            header = new TextBlock
            {
                Text = caption,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(4, 0, 0, 4),
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetRow(header, 0);
            Grid.SetRow(border, 1);

            wrapper.Children.Add(header);
            wrapper.Children.Add(border);
            outerControl = wrapper;
        }

        // The node wraps whichever control is returned: the wrapper grid when there is a caption,
        // otherwise the border.
        node = new AvaloniaFormNode(metadata, outerControl, runtime);

        if (header != null)
        {
            // Only a captioned group box gets SetDisplayText; without a header there is nothing to
            // update.
            node.SetDisplayText = text => header.Text = text ?? string.Empty;
        }

        // Children go into the grid inside the border using the table layout, after the node
        // exists so they attach to it.
        LayoutChildrenInTable(runtime, node, innerGrid, metadata.Children.ToList());

        return outerControl;
    }
}

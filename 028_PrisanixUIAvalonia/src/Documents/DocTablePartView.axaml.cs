/*
 * Builds the document table part's interactive pieces from a DocTablePartViewModel: one dictionary
 * selector per fast selector entry, a menu of add sequences under the split button, and keyboard
 * shortcuts on the items grid. The Loaded and DataContextChanged handlers both attach the grid and
 * rebuild the add menu, so the view is set up whichever event comes last. A code picked in a fast
 * selector goes to the view model with that selector's sequence, while menu items and keys run the
 * view model's commands.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Prisanix.UI.Avalonia.Documents
{
    public partial class DocTablePartView : UserControl
    {
        public DocTablePartView()
        {
            // InitializeComponent runs first so ItemsGrid, FastSelectorsHost and AddSplitButton
            // are assigned before either handler can use them.
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // If the view model is not yet set here, the menu rebuild also returns early and the
            // later DataContextChanged does the work.
            if (DataContext is DocTablePartViewModel vm)
                vm.AttachGrid(ItemsGrid);

            RebuildAddFlyout();
        }

        private void OnDataContextChanged(object sender, EventArgs e)
        {
            // Rebuild fast selectors when DataContext changes
            FastSelectorsHost.Children.Clear();
            // Clearing happens before the type check, so a null or other DataContext leaves the
            // host empty instead of keeping the previous view model's selectors.
            if (DataContext is not DocTablePartViewModel vm) return;

            foreach (var fs in vm.FastSelectors)
            {
                // Each selector takes its dictionary, service and method from the entry and keeps
                // the entry in Tag; it completes after two typed characters and hides its select,
                // clear and open buttons.
                var selector = new DictionarySingleSelector(fs.DictionaryName)
                {
                    Width = 200,
                    MinWidth = 160,
                    DropDownWidth = 700,
                    DictionaryType = fs.DictionaryType,
                    DictionaryStatus = DictionaryStatusFilter.NotDeleted,
                    SelectMode = true,
                    ShowSelectButton = false,
                    ShowClearButton = false,
                    ShowOpenButton = false,
                    ChangeTextOnSelect = false,
                    SkipLostFocusSelection = true,
                    ShowHeadersInAutoComplete = true,
                    CompleteLength = 2,
                    ServiceName = fs.ServiceName,
                    MethodName = fs.MethodName,
                    Tag = fs
                };
                selector.SetPlaceHolder(fs.Placeholder);

                // A null or empty ListFields array falls back to columns from the dictionary
                // metadata.
                if (fs.ListFields is { Length: > 0 })
                    selector.SetColumns(fs.ListFields);
                else
                    selector.SetColumnsFromMetadata();

                // Capture locals for closure
                var captured = fs;
                selector.BeforeSelectedCodeChanged += code =>
                {
                    // Only positive codes reach the view model, after which focus is put back on
                    // the selector; the handler returns false for every code.
                    if (code > 0)
                    {
                        vm.OnFastSelected(captured.Sequence, code);
                        selector.Focus();
                    }
                    return false;
                };

                FastSelectorsHost.Children.Add(selector);
            }

            // Also attach grid in case DataContext was set after Loaded
            vm.AttachGrid(ItemsGrid);

            RebuildAddFlyout();
        }

        private void RebuildAddFlyout()
        {
            if (AddSplitButton == null || DataContext is not DocTablePartViewModel vm)
                return;

            // An existing MenuFlyout is reused; a missing flyout, or one of another type, is
            // replaced by a new MenuFlyout opening below the button's left edge.
            var flyout = AddSplitButton.Flyout as MenuFlyout;
            if (flyout == null)
            {
                flyout = new MenuFlyout
                {
                    Placement = PlacementMode.BottomEdgeAlignedLeft
                };
                AddSplitButton.Flyout = flyout;
            }

            // Clearing first keeps the rebuilds run from both Loaded and DataContextChanged from
            // duplicating entries.
            flyout.Items.Clear();

            foreach (var sequenceItem in vm.AddSequences)
            {
                // Every entry runs the same RunSequenceCommand with its own Sequence as parameter;
                // the default sequence is shown in bold.
                var item = new MenuItem
                {
                    Header = sequenceItem.Label,
                    Command = vm.RunSequenceCommand,
                    CommandParameter = sequenceItem.Sequence,
                    FontWeight = sequenceItem.IsDefault ? FontWeight.Bold : FontWeight.Normal,
                    Icon = CreateSequenceIcon(sequenceItem)
                };
                flyout.Items.Add(item);
            }
        }

        private static Control CreateSequenceIcon(DocTableAddSequenceItem sequenceItem)
        {
            // An Image takes precedence over IconKind, and both render at 16 by 16. Null is
            // returned when the item is null or has neither, leaving the menu item without an
            // icon.
            if (sequenceItem?.Image != null)
            {
                return new Image
                {
                    Source = sequenceItem.Image,
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform
                };
            }

            if (sequenceItem?.IconKind != null)
            {
                return new MaterialIcon
                {
                    Kind = sequenceItem.IconKind.Value,
                    Width = 16,
                    Height = 16,
                    Classes = { "toolbar-icon", "icon-muted" }
                };
            }

            return null;
        }

        private void ItemsGrid_OnKeyDown(object sender, KeyEventArgs e)
        {
            // In read-only mode no key is handled here.
            if (DataContext is not DocTablePartViewModel vm || vm.IsReadOnly) return;

            // Insert with no modifiers adds a line through AddDefaultCommand. Setting Handled on
            // each matched key stops it from bubbling to parent controls.
            if (e.Key == Key.Insert && e.KeyModifiers == KeyModifiers.None)
            {
                vm.AddDefaultCommand.ExecuteAsync(null);
                e.Handled = true;
            }
            // Ctrl+V: paste rows from clipboard
            else if (e.Key == Key.V && e.KeyModifiers == KeyModifiers.Control)
            {
                vm.ProcessClipboardAsync();
                e.Handled = true;
            }
            // Delete outside cell editing removes the selected lines, as the Delete button does.
            else if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None && !ItemsGrid.IsInEdit())
            {
                vm.DeleteCommand.ExecuteAsync(null);
                e.Handled = true;
            }
        }
    }
}

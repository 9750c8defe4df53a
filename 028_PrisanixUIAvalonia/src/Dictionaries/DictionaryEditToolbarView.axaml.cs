/*
 * Code-behind for a toolbar view: each time its DataContext becomes a
 * DictionaryEditToolbarViewModel, it passes itself to that view model and builds a new flyout for
 * the properties split button. The flyout has one menu item per field name, and each item runs the
 * copy command with its own name.
 */
using System;

using Avalonia.Controls;

namespace Prisanix.UI.Avalonia.Dictionaries
{
    public partial class DictionaryEditToolbarView : UserControl
    {
        public DictionaryEditToolbarView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is DictionaryEditToolbarViewModel viewModel)
            {
                viewModel.SetVisual(this);
                RebuildPropertiesFlyout(viewModel);
            }
        }

        private void RebuildPropertiesFlyout(DictionaryEditToolbarViewModel vm)
        {
            if (PropertiesSplitButton == null)
                return;

            MenuFlyout flyout = new MenuFlyout();

            // The names are read only here, so later changes appear after the next DataContext
            // change.
            foreach (string fieldName in vm.PropertyFieldNames)
            {
                MenuItem item = new MenuItem();
                item.Header = fieldName;
                // The foreach variable is fresh on each pass, so each handler copies its own
                // item's name.
                item.Click += (_, __) =>
                {
                    if (vm.CopyPropertyNameCommand.CanExecute(fieldName))
                    {
                        vm.CopyPropertyNameCommand.Execute(fieldName);
                    }
                };
                flyout.Items.Add(item);
            }

            // This replaces the old flyout and its handlers for the previous view model.
            PropertiesSplitButton.Flyout = flyout;
        }
    }
}

/*
 * Keeps the ribbon's open menus in step with its view model. Whenever the DataContext is a
 * RibbonViewModel, the control listens for menu items being activated or executed and closes every
 * button flyout and open popup in its visual tree. Execution also asks the view model to collapse
 * its minimized overlay.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Prisanix.Users;
using System;
using System.Linq;

namespace Prisanix.UI.Avalonia.Ribbon
{
    public partial class AvaloniaRibbon : UserControl
    {
        /// <summary>
        /// Kept so handlers can be detached from the previous view model when the DataContext
        /// changes.
        /// </summary>
        private RibbonViewModel _boundVm;

        public AvaloniaRibbon()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, EventArgs e)
        {
            // Unsubscribing first stops a replaced view model from still closing this control's
            // flyouts and prevents duplicate handlers.
            if (_boundVm != null)
            {
                _boundVm.MenuItemActivated -= OnMenuItemActivated;
                _boundVm.MenuItemExecuted -= OnMenuItemExecuted;
            }

            // A null DataContext or one of another type leaves this null, so no events are
            // attached.
            _boundVm = DataContext as RibbonViewModel;

            if (_boundVm != null)
            {
                _boundVm.MenuItemActivated += OnMenuItemActivated;
                _boundVm.MenuItemExecuted += OnMenuItemExecuted;
            }
        }

        private void OnMenuItemActivated(object sender, EventArgs e)
        {
            CloseOpenFlyouts();
        }

        private void OnMenuItemExecuted(object sender, InterfaceMenuItem e)
        {
            CloseOpenFlyouts();
            _boundVm?.CollapseMinimizedOverlay();
        }

        private void CloseOpenFlyouts()
        {
            // Searches the whole visual subtree and skips buttons without a flyout.
            foreach (Button button in this.GetVisualDescendants().OfType<Button>())
            {
                button.Flyout?.Hide();
            }

            foreach (Popup popup in this.GetVisualDescendants().OfType<Popup>())
            {
                // Only popups that are open get closed.
                if (popup.IsOpen)
                {
                    popup.Close();
                }
            }
        }
    }
}

/*
 * Code-behind for the roles and interfaces tab. It hands the view model delegates that open the
 * edit dialogs and the file pickers, and it redraws the two grids when the view model raises its
 * refresh events. This wiring is redone whenever the data context becomes a
 * RolesAndInterfacesDocumentViewModel, and the view model is initialized when the control loads.
 * Double-tapping either grid runs the matching edit command, but only if that command can execute.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Users;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Prisanix.UI.Avalonia.Roles;

/// <summary>
/// Контрол вкладки "Роли и Интерфейсы".
/// </summary>
public partial class RolesAndInterfacesView : UserControl
{
    public RolesAndInterfacesView()
    {
        InitializeComponent();
        // Because the wiring runs on each data context change, a view model assigned after
        // construction still receives the delegates and event handlers.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is re-attached to the visual tree, and each time
        // it does, Initialize is called again.
        if (DataContext is RolesAndInterfacesDocumentViewModel vm)
        {
            vm.Initialize();
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is not RolesAndInterfacesDocumentViewModel vm)
        {
            return;
        }

        vm.EditInterfaceAsync = EditInterfaceAsync;
        vm.EditRoleAsync = EditRoleAsync;
        vm.OpenFileAsync = OpenFileAsync;
        vm.SaveFileAsync = SaveFileAsync;

        // Unsubscribing before subscribing means a view model set as the data context twice holds
        // only one subscription, so each refresh redraws a grid once.
        vm.InterfacesRefreshRequested -= OnInterfacesRefreshRequested;
        vm.RolesRefreshRequested -= OnRolesRefreshRequested;
        vm.InterfacesRefreshRequested += OnInterfacesRefreshRequested;
        vm.RolesRefreshRequested += OnRolesRefreshRequested;
    }

    private void OnInterfacesRefreshRequested(object? sender, EventArgs e)
    {
        InterfacesGrid.RefreshStates();
    }

    private void OnRolesRefreshRequested(object? sender, EventArgs e)
    {
        RolesGrid.RefreshStates();
    }

    private async Task<Interface?> EditInterfaceAsync(Interface? iface)
    {
        // With no Window as the top level there is no owner for the modal dialog, so the edit is
        // treated as cancelled and returns null, as it is for a null interface.
        if (TopLevel.GetTopLevel(this) is not Window window || iface == null)
        {
            return null;
        }

        var dialog = new InterfaceEditWindow();
        dialog.InitLinks();
        dialog.Load(iface);
        var ok = await dialog.ShowDialog<bool>(window);

        // Result is returned only when the dialog closes with true; closing it any other way
        // yields null.
        return ok ? dialog.Result : null;
    }

    private async Task<Role?> EditRoleAsync(Role? role, IReadOnlyList<Interface> interfaces)
    {
        if (TopLevel.GetTopLevel(this) is not Window window || role == null)
        {
            return null;
        }

        var dialog = new RoleEditWindow();
        // A null interfaces list is replaced by an empty one, so the dialog always receives a list
        // built here.
        dialog.Load(role, interfaces?.ToList() ?? new List<Interface>());
        var ok = await dialog.ShowDialog<bool>(window);

        return ok ? dialog.Result : null;
    }

    private async Task<string?> OpenFileAsync(string filterTitle, string pattern)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider == null)
        {
            return null;
        }

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = filterTitle,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(filterTitle)
                {
                    Patterns = new[] { pattern }
                }
            }
        });

        // Null is returned when the picker is cancelled, when it returns no file, or when the
        // chosen file has no local path.
        return files?.FirstOrDefault()?.TryGetLocalPath();
    }

    private async Task<string?> SaveFileAsync(string suggestedName, string filterTitle, string pattern)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider == null)
        {
            return null;
        }

        // The default extension is the text after "*.", so "*.json" gives "json". Patterns such as
        // "*" or "*." leave it null.
        var ext = pattern != null && pattern.StartsWith("*.") && pattern.Length > 2
            ? pattern.Substring(2)
            : null;

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = filterTitle,
            SuggestedFileName = suggestedName,
            DefaultExtension = ext,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(filterTitle)
                {
                    Patterns = new[] { pattern }
                }
            }
        });

        return file?.TryGetLocalPath();
    }

    private async void InterfacesGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not RolesAndInterfacesDocumentViewModel vm)
        {
            return;
        }

        var action = vm.EditInterfaceCommand;
        // CanExecute is checked with the same null parameter that ExecuteAsync receives. The
        // handler is async void because it is an event handler.
        if (action != null && action.CanExecute(null))
        {
            await action.ExecuteAsync(null);
        }
    }

    private async void RolesGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not RolesAndInterfacesDocumentViewModel vm)
        {
            return;
        }

        // Works the same way as the interfaces handler, but for the roles grid and
        // EditRoleCommand.
        var action = vm.EditRoleCommand;
        if (action != null && action.CanExecute(null))
        {
            await action.ExecuteAsync(null);
        }
    }
}

/*
 * Avalonia part of the window profile view model, deriving from WindowProfileCore, that declares
 * command methods for the CommunityToolkit RelayCommand generator and change hooks for IsFiltered
 * and ViewFilter.
 */
using System.Linq.Expressions;
using System.Threading.Tasks;

using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Controls;

using Dapper;
using Serilog;
using Google.Protobuf.Reflection;

using Prisanix.UI.Avalonia.Managers;
using Prisanix.UI.Base;
using Prisanix.Data.Core;
using Prisanix.Data.Core.Services;
using Prisanix.Data.Core.Actions;
using Prisanix.UI.Utils;
using Ex = Prisanix.UI.Avalonia.Services.Expressions;

using static Prisanix.UI.Base.Enums;

using AvaloniaDraw.Abstractions;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

using Material.Icons;
using Material.Icons.Avalonia;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Layout;
using Prisanix.UI.Avalonia.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Prisanix.Data.Actions;
using Prisanix.Licensing.SAAS;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Prisanix.UI.Avalonia.Shell.ModuleExplorer;
using Prisanix.Forms.Business;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.Mapping;
using Prisanix.UI.Business;
using Prisanix.UI.Business.Services;
using CommunityToolkit.WinUI.UI.Controls.TextToolbarSymbols;
using Prisanix.Data.Models;
using Prisanix.UI.Avalonia.Services;
using Prisanix.UI.Module.Controls;

namespace Prisanix.UI.Avalonia;

public sealed partial class WindowProfile : WindowProfileCore
{
	private void OpenCopy(object? parameter)
	{
	}
	/// <summary>
	/// The generator exposes this as OpenCommand; because the method is async, it is an
	/// asynchronous command whose enabled state comes from CanOpen.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanOpen))]
	private async Task Open(object? parameter)
	{
	}
	/// <summary>
	/// Always true, so Open is never disabled.
	/// </summary>
	private bool CanOpen() => true;
	[RelayCommand(CanExecute = nameof(CanSwitch))]
	private void Switch(object? parameter)
	{
	}
	[RelayCommand(CanExecute = nameof(CanProfile))]
	private void ProfilePreview(object? parameter)
	{
	}
	/// <summary>
	/// Completes synchronously with true.
	/// </summary>
	private Task<bool> OnBack()
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Receives the previous and the new value of IsFiltered.
    /// </summary>
    partial void OnIsFilteredChanged(bool old,bool value)
    {
	}
    partial void OnViewFilterChanged(string? old, string? value)
    {
	}
}

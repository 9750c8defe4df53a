/*
 * Collects log messages into a bindable list shown in a bottom panel. Calls from other threads are
 * queued to the UI thread. Each new message is selected and reopens the panel, and the detail text
 * follows the selection. The panel hides by setting its grid row to height 0, and it remembers the
 * last usable height so that showing it again restores that size.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Shell;

/// <summary>
/// Bottom log panel.
/// </summary>
public partial class AvaloniaConsoleViewModel : ObservableObject
{
    /// <summary>
    /// Height used when no remembered height above 40 is available, for example on the first show.
    /// </summary>
    private const double DefaultHeight = 150d;

    public ObservableCollection<ConsoleMessageItem> Messages { get; } = new();

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private ConsoleMessageItem _selectedMessage;

    [ObservableProperty]
    private string _detailText = string.Empty;

    /// <summary>
    /// Height of the panel's grid row. It is 0 while hidden, so the row takes no space.
    /// </summary>
    [ObservableProperty]
    private GridLength _rowHeight = new(0);

    /// <summary>Last visible height remembered when hiding.</summary>
    private double _lastVisibleHeight = DefaultHeight;

    /// <summary>Thread-safe append from any thread.</summary>
    public void Write(Console.ConsoleMessage message)
    {
        if (message == null)
        {
            return;
        }

        // Messages is bound to the UI, so it must change on the UI thread. Calls from other
        // threads are queued with Post, so Write can return before the item is added.
        if (Dispatcher.UIThread.CheckAccess())
        {
            WriteCore(message);
        }
        else
        {
            Dispatcher.UIThread.Post(() => WriteCore(message));
        }
    }

    private void WriteCore(Console.ConsoleMessage message)
    {
        var item = ConsoleMessageItem.From(message);
        Messages.Add(item);
        // Selecting the new item also refreshes DetailText through OnSelectedMessageChanged, and
        // Show brings the panel back if it was hidden.
        SelectedMessage = item;
        Show();
    }

    public void WriteInfo(string message, string details = null) =>
        Write(new Console.ConsoleMessage { Type = Console.MessageType.Info, Message = message, Details = details });

    public void WriteWarning(string message, string details = null) =>
        Write(new Console.ConsoleMessage { Type = Console.MessageType.Warning, Message = message, Details = details });

    public void WriteError(string message, string details = null) =>
        Write(new Console.ConsoleMessage { Type = Console.MessageType.Error, Message = message, Details = details });

    [RelayCommand]
    private void Clear()
    {
        Messages.Clear();
        SelectedMessage = null;
        DetailText = string.Empty;
    }

    [RelayCommand]
    private void Hide()
    {
        // Only heights of 40 or more are remembered, so a panel dragged almost shut reopens at its
        // earlier or default size.
        if (RowHeight.IsAbsolute && RowHeight.Value >= 40)
        {
            _lastVisibleHeight = RowHeight.Value;
        }

        IsVisible = false;
        RowHeight = new GridLength(0);
    }

    public void Show()
    {
        IsVisible = true;

        // Example: the row is hidden at 0 and the remembered height is 220, so it reopens at 220.
        // If the remembered value is exactly 40, the check fails and 150 is used instead. A
        // visible row that is already 40 or taller keeps the size the user gave it.
        if (RowHeight.IsAbsolute && RowHeight.Value < 40)
        {
            RowHeight = new GridLength(_lastVisibleHeight > 40 ? _lastVisibleHeight : DefaultHeight);
        }
        else if (!RowHeight.IsAbsolute)
        {
            RowHeight = new GridLength(DefaultHeight);
        }
    }

    /// <summary>
    /// Call from the view when the user drags the row splitter, so the next hide/show
    /// restores the user's chosen height.
    /// </summary>
    public void CaptureHeightFromRow(double height)
    {
        if (height >= 40)
        {
            _lastVisibleHeight = height;
        }
    }

    partial void OnSelectedMessageChanged(ConsoleMessageItem value)
    {
        // A null selection, as after Clear, empties the detail pane.
        DetailText = value?.Details ?? string.Empty;
    }
}

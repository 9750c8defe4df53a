/*
 * Keeps the open document tabs, the active one, and a most-recently-used record, so that closing
 * the active tab falls back to the tab used before it. Opening, switching and closing all go
 * through SwitchTo and CloseCore. These update IsActive flags, HasWindows and the layout
 * properties, then raise WindowsChanged and DocumentClosed. Orientation picks a horizontal or
 * vertical tab strip, and in vertical mode the side column width is saved when hidden and restored
 * when shown again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Prisanix.UI.Avalonia.Shell;

/// <summary>
/// Open document tabs as bindable collections.
/// </summary>
public partial class AvaloniaWindowsManager : ObservableObject
{
    public ObservableCollection<ShellDocumentViewModel> Windows { get; } = [];

    [ObservableProperty]
    private ShellDocumentViewModel _activeWindow;

    [ObservableProperty]
    private bool _hasWindows;

    [ObservableProperty]
    private WindowManagerOrientation _orientation = WindowManagerOrientation.Horizontal;

    /// <summary>
    /// These computed flags raise no change notifications of their own. NotifyLayoutFlags raises
    /// them whenever HasWindows or Orientation changes.
    /// </summary>
    public bool IsHorizontal => Orientation == WindowManagerOrientation.Horizontal;
    public bool IsVertical => Orientation == WindowManagerOrientation.Vertical;
    public bool ShowHorizontal => HasWindows && IsHorizontal;
    public bool ShowVertical => HasWindows && IsVertical;

    public event EventHandler WindowsChanged;

    /// <summary>Fires after a tab is closed so the shell can restore focus.</summary>
    public event EventHandler<ShellDocumentViewModel> DocumentClosed;

    /// <summary>
    /// Last activation time in UTC ticks for each open document. An entry is removed when its tab
    /// closes.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<ShellDocumentViewModel, long> _mru = new();
    private double _savedVerticalWidth = DefaultVerticalWidth;

    [ObservableProperty]
    private GridLength _verticalColumnWidth = new(0);

    private const double DefaultVerticalWidth = 220;

    /// <summary>Add or focus an existing document tab.</summary>
    public void Show(ShellDocumentViewModel document, ShellDocumentViewModel parent = null)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // An already open document is not added twice; it is only activated.
        if (Windows.Contains(document))
        {
            SwitchTo(document);
            return;
        }

        if (parent != null)
        {
            // A child opens just right of its parent. If the parent isn't open, the child goes to
            // the end like any other document.
            var parentIndex = Windows.IndexOf(parent);
            if (parentIndex >= 0)
            {
                Windows.Insert(parentIndex + 1, document);
            }
            else
            {
                Windows.Add(document);
            }
        }
        else
        {
            Windows.Add(document);
        }

        SwitchTo(document);
        HasWindows = Windows.Count > 0;
        NotifyLayoutFlags();
        WindowsChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    public void SwitchTo(ShellDocumentViewModel document)
    {
        if (document == null || !Windows.Contains(document))
        {
            return;
        }

        // The timestamp makes this document the first fallback if the tab active after it is later
        // closed.
        _mru[document] = DateTime.UtcNow.Ticks;
        ActiveWindow = document;

        // Exactly one tab ends with IsActive true: the one passed in.
        foreach (var win in Windows)
        {
            win.IsActive = ReferenceEquals(win, document);
        }
    }

    [RelayCommand]
    public async Task Close(ShellDocumentViewModel document)
    {
        if (document == null || !Windows.Contains(document))
        {
            return;
        }

        // The document may refuse to close, and then the tab stays open. ConfigureAwait(true)
        // resumes on the UI thread, which the collection updates below need.
        if (!await document.TryCloseAsync().ConfigureAwait(true))
        {
            return;
        }

        CloseCore(document);
    }

    /// <summary>
    /// Removes the tab without asking the document through TryCloseAsync.
    /// </summary>
    public void CloseConfirmed(ShellDocumentViewModel document)
    {
        CloseCore(document);
    }

    private void CloseCore(ShellDocumentViewModel document)
    {
        if (document == null || !Windows.Contains(document))
        {
            return;
        }

        // This must be read before removal, because only closing the active tab moves the
        // selection.
        var wasActive = ReferenceEquals(ActiveWindow, document);
        Windows.Remove(document);
        _mru.Remove(document);

        if (wasActive)
        {
            SwitchToNext(skip: document);
        }

        HasWindows = Windows.Count > 0;
        if (!HasWindows)
        {
            ActiveWindow = null;
        }

        NotifyLayoutFlags();
        WindowsChanged?.Invoke(this, EventArgs.Empty);
        // Raised last, after the new active tab is set, so handlers see the final state.
        DocumentClosed?.Invoke(this, document);
    }

    /// <summary>Closes all documents once every one of them agrees to close.</summary>
    [RelayCommand]
    public async Task CloseAll()
    {
        // The first pass only asks. If any document refuses, the method returns and no tab is
        // removed; tabs are closed in the second pass only after all agreed.
        foreach (var document in Windows.ToArray())
        {
            if (!await document.TryCloseAsync().ConfigureAwait(true))
            {
                return;
            }
        }

        foreach (var document in Windows.ToArray())
        {
            CloseCore(document);
        }
    }

    public void ToggleOrientation()
    {
        Orientation = IsHorizontal
            ? WindowManagerOrientation.Vertical
            : WindowManagerOrientation.Horizontal;
    }

    /// <summary>Cycle open documents (ctrl+tab / ctrl+shift+tab).</summary>
    public void SwitchToNextRound(bool toLeft = false)
    {
        if (Windows.Count == 0)
        {
            return;
        }

        // Cycles in tab order, not MRU order, and wraps at both ends. With three tabs, forward
        // from index 2 goes to 0, and left from index 0 goes to 2.
        var ordered = Windows.ToArray();
        var current = ActiveWindow ?? ordered[0];
        var index = Array.IndexOf(ordered, current);
        if (index < 0)
        {
            index = 0;
        }

        if (toLeft)
        {
            index = index <= 0 ? ordered.Length - 1 : index - 1;
        }
        else
        {
            index = index >= ordered.Length - 1 ? 0 : index + 1;
        }

        SwitchTo(ordered[index]);
    }

    private void SwitchToNext(ShellDocumentViewModel skip)
    {
        _mru.Remove(skip);
        // Picks the remaining document with the newest timestamp. For example, tabs activated at
        // ticks 100 and 300 give the one at 300.
        var next = _mru.Keys
            .OrderByDescending(f => _mru[f])
            .FirstOrDefault();

        if (next != null)
        {
            SwitchTo(next);
            return;
        }

        // When no MRU entry remains, the last tab in the list becomes active.
        if (Windows.Count > 0)
        {
            SwitchTo(Windows[^1]);
        }
        else
        {
            ActiveWindow = null;
        }
    }

    private void NotifyLayoutFlags()
    {
        OnPropertyChanged(nameof(IsHorizontal));
        OnPropertyChanged(nameof(IsVertical));
        OnPropertyChanged(nameof(ShowHorizontal));
        OnPropertyChanged(nameof(ShowVertical));
        SyncVerticalColumnWidth();
    }

    private void SyncVerticalColumnWidth()
    {
        if (ShowVertical)
        {
            // A column that is not fixed-width, or is narrower than 140, counts as collapsed. It
            // is reset to the saved width, or to 220 if none is saved.
            if (!VerticalColumnWidth.IsAbsolute || VerticalColumnWidth.Value < 140)
            {
                VerticalColumnWidth = new GridLength(_savedVerticalWidth > 0 ? _savedVerticalWidth : DefaultVerticalWidth);
            }
        }
        else
        {
            // Saves the width before collapsing to 0, so the next vertical show reopens at the
            // same size.
            if (VerticalColumnWidth.IsAbsolute && VerticalColumnWidth.Value >= 140)
            {
                _savedVerticalWidth = VerticalColumnWidth.Value;
            }

            VerticalColumnWidth = new GridLength(0);
        }
    }

    partial void OnHasWindowsChanged(bool value) => NotifyLayoutFlags();

    partial void OnOrientationChanged(WindowManagerOrientation value) => NotifyLayoutFlags();

    /// <summary>
    /// Captures the user resizing the vertical column while it is shown. The 0 set when hiding is
    /// ignored, because ShowVertical is then false and the value is below 140.
    /// </summary>
    partial void OnVerticalColumnWidthChanged(GridLength value)
    {
        if (ShowVertical && value.IsAbsolute && value.Value >= 140)
        {
            _savedVerticalWidth = value.Value;
        }
    }
}

/*
 * Shows a list of attachments as selectable tiles, each with a preview image decoded from the
 * attachment's bytes. Setting Attachments or Object, or calling SetAttachments, replaces the state
 * and rebuilds the tile view models. A rebuild clears the selection without raising
 * SelectionChanged. Selection goes through SetSelectedTile from pointer presses, SelectTile or the
 * SelectedAttachment setter. That method flips IsSelected on the old and new tiles and raises
 * SelectionChanged only when the tile actually changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Prisanix.Core;
using Prisanix.Objects;

namespace Prisanix.UI.Avalonia.Controls.Attachments;

public partial class AttachmentsControl : UserControl
{
    /// <summary>
    /// Holds a copy made with ToList, so later changes to the caller's collection do not reach the
    /// tiles until the list is set again.
    /// </summary>
    private List<AttachmentObject> _attachments = new();
    private BaseObject? _object;
    private AttachmentTileViewModel? _selectedTile;
    private readonly ObservableCollection<AttachmentTileViewModel> _tiles = new();

    public bool ReadOnly { get; set; } = true;

    public AttachmentsControl()
    {
        InitializeComponent();

        ShowNames = true;
        TileWidth = 200;
        TileHeight = 170;

        AttachedToVisualTree += (_, __) =>
        {
            if (TilesHost != null)
            {
                // The same collection instance is always bound, so each rebuild updates the bound
                // view in place.
                TilesHost.ItemsSource = _tiles;
            }
        };
    }

    public event EventHandler? SelectionChanged;

    public bool ShowNames { get; set; }
    public int TileWidth { get; set; }
    public int TileHeight { get; set; }

    public AttachmentObject? SelectedAttachment
    {
        get => _selectedTile?.Attachment;
        set
        {
            // Matching is by reference, not equality. A null value, or an attachment not in the
            // list, yields null and clears the selection.
            var tile = _tiles.FirstOrDefault(t => ReferenceEquals(t.Attachment, value));
            SetSelectedTile(tile);
        }
    }

    public IReadOnlyList<AttachmentObject> Attachments
    {
        get => _attachments;
        set
        {
            _attachments = value?.ToList() ?? new List<AttachmentObject>();
            RebuildTiles();
        }
    }

    public BaseObject? Object
    {
        get => _object;
        set
        {
            _object = value;
            RebuildTiles();
        }
    }

    public void SetAttachments(IEnumerable<AttachmentObject>? attachments, BaseObject? owner)
    {
        _object = owner;
        _attachments = attachments?.ToList() ?? new List<AttachmentObject>();
        RebuildTiles();
    }

    internal void SelectTile(AttachmentTileViewModel tile)
    {
        SetSelectedTile(tile);
    }

    private void Tile_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control && control.DataContext is AttachmentTileViewModel tile)
        {
            SetSelectedTile(tile);
        }
    }

    private void SetSelectedTile(AttachmentTileViewModel? tile)
    {
        // Returns early for the same tile, including null twice, so SelectionChanged fires only on
        // a real change.
        if (_selectedTile == tile)
        {
            return;
        }

        if (_selectedTile != null)
        {
            _selectedTile.IsSelected = false;
        }

        _selectedTile = tile;
        if (_selectedTile != null)
        {
            _selectedTile.IsSelected = true;
        }

        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RebuildTiles()
    {
        // Reset directly rather than through SetSelectedTile, so a rebuild raises no
        // SelectionChanged even when a tile was selected.
        _selectedTile = null;
        _tiles.Clear();

        foreach (var attachment in _attachments)
        {
            // ShowNames and the tile sizes are read only here, so later changes apply from the
            // next rebuild. A non-positive size falls back to its default; for example, TileWidth
            // 0 gives 200.
            _tiles.Add(new AttachmentTileViewModel(
                attachment,
                ShowNames,
                TileWidth > 0 ? TileWidth : 200,
                TileHeight > 0 ? TileHeight : 170));
        }
    }
}

public sealed class AttachmentTileViewModel : INotifyPropertyChanged
{
    private bool _isSelected;

    public AttachmentTileViewModel(AttachmentObject attachment, bool showName, int tileWidth, int tileHeight)
    {
        Attachment = attachment;
        // A null attachment gives an empty name and, through a null body, no preview.
        Name = attachment?.Name ?? string.Empty;
        ShowName = showName;
        TileWidth = tileWidth;
        TileHeight = tileHeight;
        Preview = TryCreateBitmap(attachment?.Body);
    }

    public AttachmentObject? Attachment { get; }
    public string Name { get; }
    public bool ShowName { get; }
    public int TileWidth { get; }
    public int TileHeight { get; }
    public Bitmap? Preview { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Notifies only on an actual change, so bindings are not refreshed needlessly.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private static Bitmap? TryCreateBitmap(byte[]? body)
    {
        // A missing or empty body gives no preview, and no decode is attempted.
        if (body == null || body.Length == 0)
        {
            return null;
        }

        // Any decode failure, such as bytes that are not an image, yields null. This keeps one bad
        // attachment from stopping the tile list from building.
        try
        {
            using var stream = new MemoryStream(body);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }
}

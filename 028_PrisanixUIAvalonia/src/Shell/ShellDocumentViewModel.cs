/*
 * Base view model for a shell tab: observable title, active flag and optional icon under a fresh
 * Guid, plus a shortened TabTitle.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prisanix.UI.Avalonia.Shell;

public partial class ShellDocumentViewModel : ObservableObject
{
    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIcon))]
    private Bitmap? _icon;

    protected ShellDocumentViewModel(string title)
    {
        Id = Guid.NewGuid();
        Title = title ?? string.Empty;
    }

    public Guid Id { get; }

    public bool HasIcon => Icon != null;

    partial void OnTitleChanged(string value)
    {
        // TabTitle has no backing field, so without this call bound tabs would keep stale text.
        OnPropertyChanged(nameof(TabTitle));
    }

    public string TabTitle
    {
        get
        {
            var s = Title ?? string.Empty;
            // A 30-character title becomes its first 25 characters plus an ellipsis.
            return s.Length > 25 ? s[..25] + "…" : s;
        }
    }

    public virtual Task<bool> TryCloseAsync() => Task.FromResult(true);
}

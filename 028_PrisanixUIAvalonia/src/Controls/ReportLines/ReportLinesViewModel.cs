using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Prisanix.UI.Avalonia.Controls.ReportLines;

/// <summary>
/// Items-control viewmodel for the report-lines editor: an
/// ordered set of named lines, each individually checked/unchecked, with
/// move up/down and select/clear-all built in.
/// </summary>
public partial class ReportLinesViewModel : ObservableObject
{
    public ReportLinesViewModel() { }

    public ObservableCollection<ReportLineItemViewModel> Items { get; } = new();

    /// <summary>Fires when the set or order of lines changes (load/
    /// reorder).</summary>
    public event EventHandler LinesChanged;

    /// <summary>Fires when an individual line's checked state changes
    /// (including select-all/clear-all).</summary>
    public event EventHandler CheckedLinesChanged;

    /// <summary>
    /// Set during bulk edits so per-item CheckedChanged callbacks are swallowed; the bulk method
    /// then raises one CheckedLinesChanged itself.
    /// </summary>
    private bool _suppress;

    [ObservableProperty]
    private ReportLineItemViewModel _selectedItem;

    /// <summary>All line values in current order, checked or not.</summary>
    public IReadOnlyList<string> LineValues =>
        Items.Select(i => i.Value).ToList();

    /// <summary>Checked line values, in current order.</summary>
    public IReadOnlyList<string> CheckedValues =>
        Items.Where(i => i.IsChecked).Select(i => i.Value).ToList();

    /// <summary>Replace all lines (used on load). Each tuple:
    /// (value, label, isChecked).</summary>
    public void SetLines(IEnumerable<(string Value, string Label, bool IsChecked)> lines)
    {
        _suppress = true;
        try
        {
            Items.Clear();
            // A null sequence leaves the list empty and returns without raising either event;
            // finally still clears the flag.
            if (lines == null) return;

            foreach (var (value, label, isChecked) in lines)
            {
                var item = new ReportLineItemViewModel(value, label, isChecked);
                item.CheckedChanged += OnItemCheckedChanged;
                Items.Add(item);
            }
        }
        finally
        {
            _suppress = false;
        }

        LinesChanged?.Invoke(this, EventArgs.Empty);
        CheckedLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Apply a checked-value set (matched by value or label)
    /// without touching order or raising LinesChanged.</summary>
    public void SetCheckedValues(IEnumerable<string> values)
    {
        // A null set unchecks every line. Matching is exact and case-sensitive, by value or by
        // label.
        var set = new HashSet<string>(values ?? Enumerable.Empty<string>());
        var changed = false;
        _suppress = true;
        try
        {
            foreach (var item in Items)
            {
                var isChecked = set.Contains(item.Value) || set.Contains(item.Label);
                if (item.IsChecked != isChecked)
                {
                    item.IsChecked = isChecked;
                    changed = true;
                }
            }
        }
        finally
        {
            _suppress = false;
        }

        // Raised only when at least one line flipped, unlike SelectAll and Clear.
        if (changed) CheckedLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reorder the already-built lines per the given ordering.
    /// Items not in <paramref name="order"/> keep their relative order at
    /// the end; an empty/null order is a no-op (natural order left
    /// as-is).</summary>
    public void ReorderByValues(IEnumerable<string> order)
    {
        if (order == null || Items.Count == 0) return;

        var orderList = order.ToList();
        // OrderBy is stable, so unlisted lines (int.MaxValue) keep their relative order at the
        // end. Example: items a,b,c with order [b,a] gives b,a,c. An empty order ranks everything
        // equally, which leaves the sequence unchanged.
        var reordered = Items
            .OrderBy(i =>
            {
                // IndexOf takes the first occurrence, so a value listed twice uses its earliest
                // position.
                var idx = orderList.IndexOf(i.Value);
                return idx >= 0 ? idx : int.MaxValue;
            })
            .ToList();

        // Skip the rebuild (and its LinesChanged) when nothing actually changed.
        if (reordered.SequenceEqual(Items)) return;

        _suppress = true;
        try
        {
            Items.Clear();
            foreach (var item in reordered) Items.Add(item);
        }
        finally
        {
            _suppress = false;
        }

        LinesChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    void MoveUp()
    {
        if (SelectedItem is null) return;
        var idx = Items.IndexOf(SelectedItem);
        // Covers both the top line (0) and a selection no longer in Items (-1).
        if (idx <= 0) return;
        Items.Move(idx, idx - 1);
        LinesChanged?.Invoke(this, EventArgs.Empty);
        // The checked values are reported in list order, so moving a line changes them too.
        CheckedLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    void MoveDown()
    {
        if (SelectedItem is null) return;
        var idx = Items.IndexOf(SelectedItem);
        if (idx < 0 || idx >= Items.Count - 1) return;
        Items.Move(idx, idx + 1);
        LinesChanged?.Invoke(this, EventArgs.Empty);
        CheckedLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    void SelectAll()
    {
        _suppress = true;
        try
        {
            foreach (var item in Items) item.IsChecked = true;
        }
        finally
        {
            _suppress = false;
        }

        // Raised even when every line was already checked.
        CheckedLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    void Clear()
    {
        _suppress = true;
        try
        {
            foreach (var item in Items) item.IsChecked = false;
        }
        finally
        {
            _suppress = false;
        }

        CheckedLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    void OnItemCheckedChanged(object sender, EventArgs e)
    {
        // Forwards a single user toggle; bulk operations raise their own event instead.
        if (!_suppress) CheckedLinesChanged?.Invoke(this, EventArgs.Empty);
    }
}

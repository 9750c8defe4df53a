/*
 * Keeps an ordered list of users in a one-column grid, edited from a toolbar: add a user picked in
 * a dialog, remove the selected rows, or clear everything. SetUsers and SetUsersByCodes replace
 * the list without raising SelectedUsersChanged, while toolbar edits do raise it. Columns are
 * built once, either when the control joins the visual tree or on the first refresh. Each refresh
 * hands the grid a fresh copy of the list, so grid row indexes match list indexes.
 */
namespace Prisanix.UI.Avalonia.Controls.Users;

using System.Collections.Generic;
using System.Linq;
using global::Avalonia.Controls;
using global::Avalonia.Interactivity;
using Prisanix;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;

// Multi-select users backed by the user list on KApp.Context.Users,
// edited through an add/delete/clear toolbar above the grid.
public partial class UsersMultiSelector : UserControl
{
    private readonly List<User> _users = [];
    /// <summary>
    /// Ensures ReplaceColumns runs only once.
    /// </summary>
    private bool _columnsReady;

    public UsersMultiSelector()
    {
        this.InitializeComponent();
        AttachedToVisualTree += (_, _) => EnsureColumns();
    }

    public IDialogService? Dialogs { get; set; }

    public IReadOnlyList<User> Users => _users;

    public event System.EventHandler? SelectedUsersChanged;

    public void SetUsers(IEnumerable<User>? users)
    {
        _users.Clear();
        if (users != null) _users.AddRange(users);
        RefreshGrid(raise: false);
    }

    public void SetUsersByCodes(IEnumerable<System.Guid> codes)
    {
        // Null codes count as empty. The result follows the order of the context list, and codes
        // with no matching user are dropped.
        var set = new HashSet<System.Guid>(codes ?? System.Linq.Enumerable.Empty<System.Guid>());
        var all = KApp.Context?.Users?.Users;
        if (all == null)
        {
            SetUsers(null); return;
        }
        SetUsers(System.Linq.Enumerable.Where(all, u => set.Contains(u.Code)));
    }

    private sealed class UserPickerRow
    {
        public string? Name { get; set; }
        public User? User { get; set; }
    }

    private void EnsureColumns()
    {
        if (_columnsReady || ItemsGrid == null) return;
        ItemsGrid.ReplaceColumns(new AvaloniaTextColumn[]
        {
            new(nameof(User.Name), L.Get("#Name"))
        });
        // This is set before RefreshGrid runs, because RefreshGrid calls back into EnsureColumns
        // and the two would otherwise recurse without end.
        _columnsReady = true;
        RefreshGrid(raise: false);
    }

    private void RefreshGrid(bool raise)
    {
        EnsureColumns();
        if (ItemsGrid == null) return;
        ItemsGrid.DataSource = _users.ToList();
        ItemsGrid.RefreshStates();
        if (raise) SelectedUsersChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private async void OnAddClick(object? sender, RoutedEventArgs e)
    {
        var dlg = Dialogs;
        var all = KApp.Context?.Users?.Users;
        if (dlg == null || all == null) return;
        // The candidates are undeleted users not already chosen, matched by Code.
        var candidates = all.Where(u => !u.Deleted && _users.All(x => x.Code != u.Code)).ToList();
        if (candidates.Count == 0) return;
        var rows = candidates.Select(u => (object)new UserPickerRow { Name = u.Name, User = u }).ToList();
        var cols = new[]
        {
            new SelectFromTableColumn(nameof(User.Name), L.Get("#Name"), 280d)
        };
        var picked = await dlg.SelectFromTableAsync(L.Get("#Users/UsersList"), cols, rows, 0).ConfigureAwait(true);
        // Rows were built in candidate order, so a valid index maps straight back to candidates;
        // any other index adds nothing.
        if (picked < 0 || picked >= candidates.Count) return;
        _users.Add(candidates[picked]);
        RefreshGrid(raise: true);
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (ItemsGrid == null || _users.Count == 0) return;
        // Removing in descending order keeps the remaining indexes valid: with rows 1 and 3
        // selected, 3 goes first and 1 still points at the right user.
        var multi = ItemsGrid.SelectedRows?.OrderByDescending(i => i).ToArray();
        if (multi != null && multi.Length > 0)
        {
            foreach (var idx in multi)
            {
                if (idx >= 0 && idx < _users.Count) _users.RemoveAt(idx);
            }
            ItemsGrid.ClearSelectedRows();
            RefreshGrid(raise: true);
            return;
        }

        // With no multi-selection, this falls back to the single selected row.
        var i = ItemsGrid.SelectedRow;
        if (i < 0 || i >= _users.Count) return;
        _users.RemoveAt(i);
        RefreshGrid(raise: true);
    }

    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        if (_users.Count == 0) return;
        _users.Clear();
        RefreshGrid(raise: true);
    }
}

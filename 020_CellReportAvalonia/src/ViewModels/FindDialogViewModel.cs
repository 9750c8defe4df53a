/*
 * Backs the find dialog by turning its combo-box indexes into search options, running single or
 * full searches on the presenter through ReportSearchService, and moving the presenter's current
 * cell when a listed result is selected. Search terms go into a static list shared by every dialog
 * instance. A new dialog therefore opens with the newest term first and already filled in. Each
 * search records its term in that history before it runs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CellReport.Avalonia.Services;
using CellReport.Presenters;

namespace CellReport.Avalonia.ViewModels;

public partial class FindDialogViewModel : ObservableObject
{
    /// <summary>
    /// Static, so the history outlives the dialog. It is stored oldest first, newest last.
    /// </summary>
    private static readonly List<string> LastSearchTerms = new();

    private readonly BaseDisplayPresenter _presenter;
    /// <summary>
    /// Reset to null before each search, so the value TryFindNext receives by ref never carries
    /// over from an earlier command.
    /// </summary>
    private Core.Cell? _lastCell;

    public FindDialogViewModel(BaseDisplayPresenter presenter)
    {
        _presenter = presenter;
        LookOverOptions = new[]
        {
            ReportLocalization.Get("Report/Search/LookOver/ByRows"),
            ReportLocalization.Get("Report/Search/LookOver/ByColumns"),
        };
        DirectionOptions = new[]
        {
            ReportLocalization.Get("Report/Search/Direction/Forward"),
            ReportLocalization.Get("Report/Search/Direction/Backward"),
        };
        // Reversed so the newest term sits at index 0. For example, a history of [a, b] shows [b,
        // a] and fills in b.
        SearchHistory = new ObservableCollection<string>(LastSearchTerms.AsEnumerable().Reverse());
        if (SearchHistory.Count > 0)
            SearchText = SearchHistory[0];
    }

    public string Title => ReportLocalization.Get("Report/Search/Title");
    public string FindWhatLabel => ReportLocalization.Get("Report/Search/FindWhat");
    public string MatchCaseLabel => ReportLocalization.Get("Report/Search/MatchCase");
    public string LookOverLabel => ReportLocalization.Get("Report/Search/LookOver");
    public string DirectionLabel => ReportLocalization.Get("Report/Search/Direction");
    public string FindNextLabel => ReportLocalization.Get("Report/Search/Next");
    public string FindAllLabel => ReportLocalization.Get("Report/Search/All");
    public string CloseLabel => ReportLocalization.Get("Report/Search/Close");
    public string ResultContentLabel => ReportLocalization.Get("Report/Search/Result/Content");
    public string ResultRowLabel => ReportLocalization.Get("Report/Search/Result/Row");
    public string ResultColumnLabel => ReportLocalization.Get("Report/Search/Result/Column");

    public string[] LookOverOptions { get; }
    public string[] DirectionOptions { get; }
    public ObservableCollection<FindResultItem> Results { get; } = new();
    public ObservableCollection<string> SearchHistory { get; }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _matchCase;

    [ObservableProperty]
    private int _lookOverIndex;

    [ObservableProperty]
    private int _directionIndex;

    [ObservableProperty]
    private FindResultItem? _selectedResult;

    [ObservableProperty]
    private string? _statusMessage;

    [RelayCommand]
    private void FindNext()
    {
        AddToHistory();
        _lastCell = null;
        // Index 0 maps to the first enum value and any other index to the second, so the option
        // arrays built in the constructor must keep this order.
        var lookOver = LookOverIndex == 0 ? SearchLookOver.ByRows : SearchLookOver.ByColumns;
        var direction = DirectionIndex == 0 ? SearchDirection.Forward : SearchDirection.Backward;

        // The out value is discarded, so only success or failure sets the status message.
        if (ReportSearchService.TryFindNext(_presenter, SearchText, MatchCase, lookOver, direction,
                ref _lastCell, out _))
        {
            StatusMessage = null;
        }
        else
        {
            StatusMessage = ReportLocalization.Get("Report/Search/NotFound");
        }
    }

    [RelayCommand]
    private void FindAll()
    {
        AddToHistory();
        _lastCell = null;
        // Cleared first so results from an earlier run never mix with the new ones.
        Results.Clear();
        var lookOver = LookOverIndex == 0 ? SearchLookOver.ByRows : SearchLookOver.ByColumns;
        var direction = DirectionIndex == 0 ? SearchDirection.Forward : SearchDirection.Backward;

        foreach (var item in ReportSearchService.FindAll(_presenter, SearchText, MatchCase, lookOver, direction))
            Results.Add(item);

        StatusMessage = Results.Count == 0 ? ReportLocalization.Get("Report/Search/NotFound") : null;
    }

    private void AddToHistory()
    {
        // Blank or whitespace terms are not recorded, but the search still runs with them.
        if (string.IsNullOrWhiteSpace(SearchText))
            return;

        // Removing an earlier copy keeps terms unique with exact, case-sensitive matching and
        // moves a repeated term to the newest end. For example, [a, b, c] after searching a
        // becomes [b, c, a], shown as a, c, b.
        var existing = LastSearchTerms.IndexOf(SearchText);
        if (existing >= 0)
            LastSearchTerms.RemoveAt(existing);

        LastSearchTerms.Add(SearchText);
        // The bound collection is rebuilt in full, newest first.
        SearchHistory.Clear();
        foreach (var term in LastSearchTerms.AsEnumerable().Reverse())
            SearchHistory.Add(term);
    }

    partial void OnSelectedResultChanged(FindResultItem? value)
    {
        // A cleared selection leaves the current cell where it is.
        if (value is null)
            return;

        // Selecting a result moves the presenter to that row and column.
        _presenter.CurrentCell = new Core.CellLocation { Row = value.Row, Column = value.Column };
    }
}

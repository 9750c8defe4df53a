/*
 * Mirrors a bookmark tree for display: each item keeps its bookmark, shows its text as the header,
 * exposes its location, and builds child items at construction.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CellReport.Core;
using CellReport.Core.BookMarks;

namespace CellReport.Avalonia.ViewModels;

public partial class BookMarkItemViewModel : ObservableObject
{
    public BookMarkItemViewModel(BookMark bookMark)
    {
        BookMark = bookMark;
        Header = bookMark.GetText() ?? string.Empty;

        // The whole subtree is built up front by recursion, one item per child bookmark.
        foreach (var child in bookMark.Child)
            Children.Add(new BookMarkItemViewModel(child));
    }

    public BookMark BookMark { get; }

    public string Header { get; }

    public CellLocation Location => BookMark.Location;

    public ObservableCollection<BookMarkItemViewModel> Children { get; } = new();
}

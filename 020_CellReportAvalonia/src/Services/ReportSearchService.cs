/*
 * Searches the report grid for text, either one match at a time by moving the presenter's current
 * cell, or all at once into a list of FindResultItem. Both searches walk the manager's cells by
 * rows or by columns, forward or backward. Each cell goes to TryCheckCell, which matches plain
 * text content or the first matching text item inside a collection. A caller-held lastCell is set
 * on every match and rejected on the next test. Repeated TryFindNext calls that start on the cell
 * just found therefore move past it.
 */
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Presenters;

namespace CellReport.Avalonia.Services;

/// <summary>
/// Элемент списка результатов поиска.
/// </summary>
public sealed class FindResultItem
{
    /// <summary>
    /// Holds the rendered text of the matched content, not the search string.
    /// </summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Row and Column are zero-based grid indices, as the search loops pass them to the manager's
    /// GetCell.
    /// </summary>
    public int Row { get; init; }

    public int Column { get; init; }
}

/// <summary>
/// Поиск по отчету без WinForms-зависимостей.
/// </summary>
public static class ReportSearchService
{
    /// <summary>
    /// Ищет следующее совпадение, перемещая курсор в presenter.
    /// </summary>
    public static bool TryFindNext(
        BaseDisplayPresenter presenter,
        string searchText,
        bool matchCase,
        SearchLookOver lookOver,
        SearchDirection direction,
        ref Cell lastCell,
        out FindResultItem result)
    {
        // Result stays null whenever false is returned.
        result = null!;

        // An empty search string returns false at once instead of matching every cell.
        if (presenter is null || string.IsNullOrEmpty(searchText))
            return false;

        var manager = presenter.Manager;
        // The scan includes the current cell itself. The cell found by the previous call is passed
        // over only because it equals lastCell.
        var location = presenter.CurrentCell;

        if (lookOver == SearchLookOver.ByRows)
        {
            if (direction == SearchDirection.Forward)
            {
                // Forward by rows scans the rest of the current row from the current column, then
                // every later row from column 0. With the cursor at (2,3) and 5 columns the order
                // is (2,3), (2,4), (3,0) and on to the last row. There is no wrap to the top, so
                // reaching the end returns false.
                for (int row = location.Row; row < manager.RowsCount; row++)
                {
                    int startColumn = row == location.Row ? location.Column : 0;
                    for (int col = startColumn; col < manager.ColumnsCount; col++)
                    {
                        if (!TryCheckCell(manager.GetCell(row, col), searchText, matchCase, ref lastCell, out string text))
                            continue;

                        presenter.CurrentCell = new CellLocation { Row = row, Column = col };
                        result = new FindResultItem { Text = text, Row = row, Column = col };
                        return true;
                    }
                }
            }
            else
            {
                for (int row = location.Row; row >= 0; row--)
                {
                    // Backward by rows mirrors this: from (2,3) with 5 columns it tests (2,3) down
                    // to (2,0), then (1,4) down to (1,0), continuing to row 0.
                    int startColumn = row == location.Row ? location.Column : manager.ColumnsCount - 1;
                    for (int col = startColumn; col >= 0; col--)
                    {
                        if (!TryCheckCell(manager.GetCell(row, col), searchText, matchCase, ref lastCell, out string text))
                            continue;

                        presenter.CurrentCell = new CellLocation { Row = row, Column = col };
                        result = new FindResultItem { Text = text, Row = row, Column = col };
                        return true;
                    }
                }
            }
        }
        else
        {
            if (direction == SearchDirection.Forward)
            {
                // By columns swaps the roles: the current column is scanned from the current row,
                // and later columns from row 0.
                for (int col = location.Column; col < manager.ColumnsCount; col++)
                {
                    int startRow = col == location.Column ? location.Row : 0;
                    for (int row = startRow; row < manager.RowsCount; row++)
                    {
                        if (!TryCheckCell(manager.GetCell(row, col), searchText, matchCase, ref lastCell, out string text))
                            continue;

                        presenter.CurrentCell = new CellLocation { Row = row, Column = col };
                        result = new FindResultItem { Text = text, Row = row, Column = col };
                        return true;
                    }
                }
            }
            else
            {
                for (int col = location.Column; col >= 0; col--)
                {
                    // Backward by columns starts each earlier column at the last row.
                    int startRow = col == location.Column ? location.Row : manager.RowsCount - 1;
                    for (int row = startRow; row >= 0; row--)
                    {
                        if (!TryCheckCell(manager.GetCell(row, col), searchText, matchCase, ref lastCell, out string text))
                            continue;

                        presenter.CurrentCell = new CellLocation { Row = row, Column = col };
                        result = new FindResultItem { Text = text, Row = row, Column = col };
                        return true;
                    }
                }
            }
        }

        // No match lies between the start position and the grid edge in the chosen direction, and
        // the cursor is left where it was.
        return false;
    }

    /// <summary>
    /// Находит все совпадения.
    /// </summary>
    public static List<FindResultItem> FindAll(
        BaseDisplayPresenter presenter,
        string searchText,
        bool matchCase,
        SearchLookOver lookOver,
        SearchDirection direction)
    {
        // FindAll ignores the current cell and never moves the cursor. Direction only reverses the
        // order in which matches are listed.
        var results = new List<FindResultItem>();
        if (presenter is null || string.IsNullOrEmpty(searchText))
            return results;

        // lastCell starts empty, so only a cell equal to the one matched just before is
        // suppressed. The same cell matched again after a different match is listed again.
        Cell? lastCell = null;
        var manager = presenter.Manager;

        if (lookOver == SearchLookOver.ByRows)
        {
            if (direction == SearchDirection.Forward)
            {
                for (int row = 0; row < manager.RowsCount; row++)
                    for (int col = 0; col < manager.ColumnsCount; col++)
                        AddIfFound(manager.GetCell(row, col), searchText, matchCase, ref lastCell, row, col, results);
            }
            else
            {
                for (int row = manager.RowsCount - 1; row >= 0; row--)
                    for (int col = manager.ColumnsCount - 1; col >= 0; col--)
                        AddIfFound(manager.GetCell(row, col), searchText, matchCase, ref lastCell, row, col, results);
            }
        }
        else
        {
            if (direction == SearchDirection.Forward)
            {
                for (int col = 0; col < manager.ColumnsCount; col++)
                    for (int row = 0; row < manager.RowsCount; row++)
                        AddIfFound(manager.GetCell(row, col), searchText, matchCase, ref lastCell, row, col, results);
            }
            else
            {
                for (int col = manager.ColumnsCount - 1; col >= 0; col--)
                    for (int row = manager.RowsCount - 1; row >= 0; row--)
                        AddIfFound(manager.GetCell(row, col), searchText, matchCase, ref lastCell, row, col, results);
            }
        }

        return results;
    }

    /// <summary>
    /// Adds one result per matching position, using the scan's row and column rather than anything
    /// stored in the cell.
    /// </summary>
    private static void AddIfFound(Cell? cell, string searchText, bool matchCase, ref Cell? lastCell, int row, int col, List<FindResultItem> results)
    {
        if (TryCheckCell(cell, searchText, matchCase, ref lastCell, out string text))
            results.Add(new FindResultItem { Text = text, Row = row, Column = col });
    }

    /// <summary>
    /// Returns true and sets text to the content's render text when the cell matches. Null cells
    /// and the cell equal to lastCell are rejected before any content is examined.
    /// </summary>
    private static bool TryCheckCell(Cell? cell, string searchText, bool matchCase, ref Cell? lastCell, out string? text)
    {
        text = null;
        if (cell is null || lastCell == cell)
            return false;

        // Plain text content is tested directly through FindText with the given case rule.
        if (cell.Content is TextBasedContent textContent)
        {
            if (textContent.FindText(searchText, matchCase))
            {
                lastCell = cell;
                text = textContent.GetTextForRender();
                return true;
            }

            return false;
        }

        // In a collection, items that are not text-based are skipped and the first matching text
        // item decides. The cell counts as one match however many items contain the text.
        if (cell.Content is CollectionContent collection)
        {
            foreach (var content in collection.GetContents())
            {
                if (content is not TextBasedContent inner)
                    continue;

                if (!inner.FindText(searchText, matchCase))
                    continue;

                lastCell = cell;
                text = inner.GetTextForRender();
                return true;
            }
        }

        // Any other content type cannot match.
        return false;
    }
}

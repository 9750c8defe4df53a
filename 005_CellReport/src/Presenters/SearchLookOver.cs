namespace CellReport.Presenters
{
    /// <summary>
    /// Order in which a search looks over the cells: row after row, or column after column.
    /// </summary>
    public enum SearchLookOver
    {
        ByRows,
        ByColumns
    }
}

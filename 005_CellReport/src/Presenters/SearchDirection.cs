namespace CellReport.Presenters
{
    /// <summary>
    /// Direction in which a search moves from the current cell.
    /// </summary>
    public enum SearchDirection
    {
        Forward,
        Backward
    }
}

namespace CellReport
{
    /// <summary>
    /// When a viewer draws cell content with inverted colours: Auto follows the viewer's theme (dark
    /// inverts), Always and Never force it.
    /// </summary>
    public enum ContentInversionMode
    {
        Auto,
        Always,
        Never
    }
}

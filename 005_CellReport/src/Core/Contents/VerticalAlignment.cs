/*
 * Vertical alignment choices; Center is an alias sharing Middle's value.
 */
namespace CellReport.Core.Contents
{
    [Serializable]
    public enum VerticalAlignment
    {
        Top,
        Middle,
        Center = Middle,
        Bottom
    }
}

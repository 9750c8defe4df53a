/*
 * Horizontal alignment choices; Left is zero and so the default value.
 */
namespace CellReport.Core.Contents;

[Serializable]
public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
    Justify
}

/*
 * Flow direction, left-to-right or top-to-down; LeftToRight is zero.
 */
namespace CellReport.Core.Contents;

[Serializable]
public enum Direction
{
    LeftToRight,
    TopToDown
}

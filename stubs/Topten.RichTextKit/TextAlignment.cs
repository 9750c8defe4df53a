// Stand-in for Topten.RichTextKit's TextAlignment (package not served): horizontal alignment of a
// RichString's lines; Auto follows the text direction, which is left for the text CellReport draws.
namespace Topten.RichTextKit
{
    public enum TextAlignment
    {
        Auto,
        Left,
        Center,
        Right,
    }
}

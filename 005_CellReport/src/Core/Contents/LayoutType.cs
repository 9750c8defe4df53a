/*
 * Two layout modes, Layers or Sequence; Layers is the zero default.
 */
namespace CellReport.Core.Contents;

[Serializable]
public enum LayoutType
{
    Layers,
    Sequence,
}

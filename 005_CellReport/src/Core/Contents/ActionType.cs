/*
 * Action kinds (All, double-click, left-click) that ActionHandler delegates receive.
 */
namespace CellReport.Core.Contents;

[Serializable]
public enum ActionType
{
    All,
    MouseDblClick,
    MouseLeftClick
}

/*
 * Declares a factory whose Create returns a BaseRenderer, plus the action callback delegate and
 * presenter resize states.
 */
namespace CellReport.Export
{
    public interface IRendererFactory
    {
        Presenters.BaseRenderer Create();
    }
}

namespace CellReport.Presenters
{
    public delegate void ActionHandler(Core.Cell cell, Core.Contents.ActionContent content, Core.Contents.ActionType type);
    public enum PresenterState { Normal = 0, ColumnResize = 1, RowResize = 2 }
}

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// A selector that a grid asks which rows are marked (multi-select lists, dictionary pickers).
    /// </summary>
    public interface ISelector
    {
    }
}

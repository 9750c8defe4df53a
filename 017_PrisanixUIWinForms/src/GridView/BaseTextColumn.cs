namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>
    /// A column whose cell shows its value as text.
    /// </summary>
    public abstract class BaseTextColumn : BaseColumn
    {
    }
}

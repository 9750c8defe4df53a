/*
 * Selects the aggregate a grid column footer shows: none, a sum, or a count.
 */
namespace Prisanix.UI.WinForms.GridView
{
    public enum FooterType
    {
        None,
        Sum,
        Count,
    }
}

/*
 * Supplies a new GDI+ renderer on each Create call to IRendererFactory users.
 */
using CellReport.Export;

namespace CellReport.Presenters.WinForms
{
    public class RendererFactory : IRendererFactory
    {
        #region IRendererFactory Members

        public BaseRenderer Create()
        {
            return new GdiPlusRenderer();
        }

        #endregion
    }
}

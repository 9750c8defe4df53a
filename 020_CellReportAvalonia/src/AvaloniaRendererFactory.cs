/*
 * Hands out a new AvaloniaRenderer each time Create is called.
 */
using CellReport.Export;
using CellReport.Presenters;

namespace CellReport.Avalonia;

public class AvaloniaRendererFactory : IRendererFactory
{
    public BaseRenderer Create() => new AvaloniaRenderer();
}

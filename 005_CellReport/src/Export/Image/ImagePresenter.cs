/*
 * Renders the whole cell grid of a CellManager into one PNG image. Render sums every column width
 * and row height, converts the total from millimetres to pixels at 96 DPI, and asks the renderer
 * for a bitmap of that size. The renderer then calls RenderImage back with its drawing context.
 * RenderImage paints in two passes over the grid: grid lines and cell backgrounds first, then cell
 * content. BeginRender and EndRender wrap the whole sequence.
 */
namespace CellReport.Export.Image;

using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Presenters;
using System;

public class ImagePresenter : BasePresenter
{
    private const GraphicsUnit ImageUnit = GraphicsUnit.Pixel;
    private const float ImageDpi = 96f;
    private const string ImageBackground = "#FFFFFF";

    private int _imageWidth;
    private int _imageHeight;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="manager">Менеджер ячеек. Необходимо давать доступ к данным для видоизменения только случае
    /// когда рендер работает в режиме PrintOnTextExpression субтотала</param>
    public ImagePresenter(CellManager manager, BaseRenderer renderer) : base(manager)
    {
        // Fixes output at 96 DPI in pixel units with scale 1, grid lines off and bookmarks off.
        // These are settable properties, so a caller can change them between construction and
        // Render.
        Renderer = renderer;
        DeviceDpiX = ImageDpi;
        DeviceDpiY = ImageDpi;
        CurrentUnit = ImageUnit;
        Scale = 1.0f;
        ShowGridLines = false;
        ShowBookMarks = false;
        GridColor = "#D0D7E5";
    }

    /// <summary>
    /// Возвращает размер текста с форматированием
    /// </summary>
    protected override Size GetTextSize(Rectangle rect, string text, string fontFamily, float fontSize, FontStyle fontStyle)
    {
        // No text measurement is done here; every size the base class asks for comes back empty.
        return Size.Empty;
    }

    public override float Scale { get; set; }

    public override bool ShowGridLines { get; set; }

    public override bool ShowBookMarks { get; set; }

    public override string GridColor { get; set; }

    public byte[] Render()
    {
        BeginRender();
        float w = 0;
        for (int c = 0; c < Manager.ColumnsCount; c++)
        {
            w += Manager.GetColumnWidth(c);
        }

        float h = 0;
        for (int r = 0; r < Manager.RowsCount; r++)
        {
            h += Manager.GetRowHeight(r);
        }

        // Column widths and row heights are summed in millimetres, so the conversion is applied
        // once, to the totals.
        w = UnitsConverter.ConvertValue(w, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiX);
        h = UnitsConverter.ConvertValue(h, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY);

        // Rounds each side up and adds one pixel: a converted width of 377.2 gives a
        // 379-pixel-wide image.
        _imageWidth = (int)Math.Ceiling(w) + 1;
        _imageHeight = (int)Math.Ceiling(h) + 1;

        // The renderer calls RenderImage with its own context object. EndRender runs only after
        // CreateImage returns.
        var data = Renderer.CreateImage(_imageWidth, _imageHeight, RenderImage);
        EndRender();

        return data;
    }

    void RenderImage(object context)
    {
        Renderer.RenderFillRect(context, new Rectangle(0, 0, _imageWidth, _imageHeight), 0, ImageBackground);

        // When the same Cell object is returned at several grid positions, it is drawn only once,
        // at the first position met in row-by-row order.
        var painted = new Dictionary<Cell, bool>();
        for (int r = 0; r < Manager.RowsCount; r++)
        {
            GetTopOffset(r);
            for (int c = 0; c < Manager.ColumnsCount; c++)
            {
                GetLeftOffset(c);
                var cell = Manager.GetCell(r, c);
                if (cell == null)
                {
                    // Empty positions still get grid lines, using the rectangle of that single row
                    // and column.
                    RenderGrid(context, GetCellRect(new CellLocation { Column = c, Row = r }));
                    continue;
                }

                if (!painted.ContainsKey(cell))
                {
                    painted.Add(cell, true);
                    RenderGrid(context, GetCellRect(cell));
                    RenderCellBackgroung(context, cell);
                }
            }
        }

        // Content goes in a second pass. A background painted later in the first pass could
        // otherwise cover content already drawn for an earlier cell.
        painted.Clear();
        for (int r = 0; r < Manager.RowsCount; r++)
        {
            GetTopOffset(r);
            for (int c = 0; c < Manager.ColumnsCount; c++)
            {
                GetLeftOffset(c);
                var cell = Manager.GetCell(r, c);
                if (cell != null && !painted.ContainsKey(cell))
                {
                    painted.Add(cell, true);
                    RenderCell(context, cell);
                }
            }
        }
    }
}

/*
 * Splits a cell grid into printed pages and draws them by stepping a TopRow/LeftColumn window
 * across the sheet. For each page it reserves space for the header and footer pagers and for
 * repeated fixed rows. It then walks the visible cells twice through DoCellsRange, first for grid
 * lines and backgrounds and then for contents, and moves the window to the next column band or row
 * band. The same walk runs with a null context and no-op actions to count pages without drawing.
 * BeforePrinting must run before a print pass because it rewinds the window, the page counters and
 * the pager expressions; CurrentPage selects which header and footer apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;
using Range = CellReport.Core.Range;

namespace CellReport.Presenters;

public abstract class BasePrintPresenter : BasePresenter
{
    /// <summary>
    /// Callbacks handed to DoCellsRange. Each records a Cell in AlreadyPaintedCells on its first
    /// visit, so a Cell that GetCell returns for several grid positions is handled once per pass.
    /// </summary>
    private readonly EventHandler<DoCellsEventArgs> _emptyAction;
    private readonly EventHandler<DoCellsEventArgs> _renderGridAction;
    private readonly EventHandler<DoCellsEventArgs> _renderCellAction;

    protected BasePrintPresenter(CellManager manager)
        : base(manager)
    {
        // Records cells without drawing anything; used by the page-count pass, which needs only
        // the layout.
        _emptyAction = (sender, e) =>
        {
            if (e.Cell != null && !e.AlreadyPaintedCells.ContainsKey(e.Cell))
            {
                e.AlreadyPaintedCells.Add(e.Cell, true);
            }
        };
        // The first visit draws grid and background over the Cell's whole rectangle. Later
        // positions covered by the same Cell only redraw the grid of that single row and column,
        // and so do positions with no Cell.
        _renderGridAction = (sender, e) =>
        {
            if (e.Cell != null && !e.AlreadyPaintedCells.ContainsKey(e.Cell))
            {
                e.AlreadyPaintedCells.Add(e.Cell, true);
                RenderGrid(e.Context, GetCellRect(e.Cell));
                RenderCellBackgroung(e.Context, e.Cell);
            }
            else
            {
                RenderGrid(e.Context, GetCellRect(new CellLocation { Column = e.Col, Row = e.Row }));
            }
        };
        // Draws a Cell's content once, at the first position where it is met.
        _renderCellAction = (sender, e) =>
        {
            if (e.Cell != null && !e.AlreadyPaintedCells.ContainsKey(e.Cell))
            {
                e.AlreadyPaintedCells.Add(e.Cell, true);
                RenderCell(e.Context, e.Cell);
            }
        };
    }

    #region public properties

    private float _scale = 1f;
    public override float Scale
    {
        get => _scale;
        set => _scale = value;
    }

    /// <summary>
    /// Set to 0 by BeforePrinting and incremented after each laid-out page; it picks the header and
    /// footer pagers.
    /// </summary>
    internal int CurrentPage { get; set; }

    /// <summary>
    /// Counts pages whose expressions were executed; incremented by ExecuteExpressions, not by
    /// rendering.
    /// </summary>
    public int CountOfPrintedPages { get; private set; }

    /// <summary>
    /// Set by a derived class and passed to every PagesCountExpression in ExecuteExpressions.
    /// </summary>
    public int CalcCountOfPages { get; protected set; }

    #endregion

    /// <summary>
    /// Printed output has no grid color, grid lines or bookmarks, and these setters ignore the
    /// value.
    /// </summary>
    public override string GridColor
    {
        set { }
        get { return string.Empty; }
    }

    public override bool ShowGridLines
    {
        get { return false; }
        set { }
    }

    public override bool ShowBookMarks
    {
        get { return false; }
        set { }
    }

    internal Pager GetCurrentHeader()
    {
        return GetCurrentPager(Manager.PrintSettings.Headers);
    }

    internal Pager GetCurrentFooter()
    {
        return GetCurrentPager(Manager.PrintSettings.Footers);
    }

    /// <summary>
    /// The first matching pager wins, and a ToPage of 0 leaves the range open-ended. For example,
    /// FromPage 2 with ToPage 0 applies from page 2 on, while FromPage 0 with ToPage 1 applies to
    /// pages 0 and 1. Returns null when nothing matches.
    /// </summary>
    private Pager GetCurrentPager(IEnumerable<Pager> pagers)
    {
        return pagers.FirstOrDefault(pager => pager.FromPage <= CurrentPage && (pager.ToPage == 0 || pager.ToPage >= CurrentPage));
    }

    /// <summary>
    /// Rewinds the window and counters and resets the expressions of every header and footer part,
    /// so a new pass starts from the first page.
    /// </summary>
    protected void BeforePrinting()
    {
        LeftColumn = 0;
        TopRow = 0;
        CountOfPrintedPages = 0;
        CurrentPage = 0;
        foreach (var pager in Manager.PrintSettings.Headers)
        {
            if (pager.Left != null)
            {
                pager.Left.ResetExpressions();
            }
            if (pager.Center != null)
            {
                pager.Center.ResetExpressions();
            }
            if (pager.Right != null)
            {
                pager.Right.ResetExpressions();
            }
        }
        foreach (var pager in Manager.PrintSettings.Footers)
        {
            if (pager.Left != null)
            {
                pager.Left.ResetExpressions();
            }
            if (pager.Center != null)
            {
                pager.Center.ResetExpressions();
            }
            if (pager.Right != null)
            {
                pager.Right.ResetExpressions();
            }
        }
    }

    /// <summary>
    /// Print a report
    /// </summary>
    /// <param name="printerName">Specify the name of the printer as to appear in the standard print dialog's Name: list box, or leave blank to use the default setting</param>
    public virtual void Print(string printerName = null)
    {
        // The reset must come before OnPrint, or a second print would continue from the last
        // page's window.
        BeforePrinting();
        OnPrint(false, printerName);
    }

    /// <summary> Print a report by use custom dialog
    /// </summary>
    public virtual void CustomPrint()
    {
        BeforePrinting();
        OnPrint(true);
    }

    /// <summary>  Print a report by use custom dialog
    /// </summary>
    protected abstract void OnPrint(bool useCustom, string printerName = null);

    /// <summary>
    /// Shows the custom print page setup dialog
    /// </summary>
    public abstract void ShowCustomPage();

    public abstract void ShowPreviewDialog();

    /// <summary>Will calculate page width based on scale and break-even of rows
    /// </summary>
    protected float GetCurrentPageWidth(Rectangle bounds)
    {
        // Adds whole columns from LeftColumn while the rounded total still fits bounds.Width.
        // Example: widths 50, 50 and 50 in a width of 120 stop at column 2 with pageWidth 100.
        float pageWidth = 0;
        int col;
        for (col = LeftColumn; col < Manager.ActualColumnsCount; col++)
        {
            if (Math.Round(pageWidth + GetColumnWidth(col)) > Math.Round(bounds.Width))
            {
                break;
            }
            pageWidth += GetColumnWidth(col);
        }
        // col is the column where the loop stopped, or the last column if every column fit. The
        // right-border weights of that column's cells, on rows that fit vertically, are converted
        // from millimeters, and twice the largest is added. For example, a border of 1 turns 100
        // into 102.
        col = col == Manager.ActualColumnsCount ? col - 1 : col;
        //
        float maxRightLine = 0;
        for (int r = TopRow; r < Manager.ActualRowsCount; r++)
        {
            if (GetTopOffset(r) + GetRowHeight(r) > bounds.Bottom)
            {
                break;
            }
            var c = Manager.GetCell(r, col);
            if (c != null)
            {
                maxRightLine = Math.Max(UnitsConverter.ConvertValue(c.Style.Borders.Right.Weight, GraphicsUnit.Millimeter, CurrentUnit, DeviceDpiY), maxRightLine);
            }
        }
        return pageWidth + maxRightLine * 2;
    }

    /// <summary>
    /// Per-position data for one callback. Cell may be null for an empty position, and
    /// AlreadyPaintedCells is shared by a whole walk and may be null when the action ignores it.
    /// </summary>
    protected class DoCellsEventArgs : EventArgs
    {
        public Cell Cell { get; set; }
        public int Row { get; set; }
        public int Col { get; set; }
        public object Context { get; set; }
        public Dictionary<Cell, bool> AlreadyPaintedCells { get; set; }
    }

    /// <summary>
    /// Visits positions row by row from TopRow and LeftColumn. Returns the last row that fit
    /// completely, or the row that ends at a page break, together with the last column visited.
    /// TopRow is visited even when it is taller than bounds, so every page covers at least one row.
    /// </summary>
    protected CellLocation DoCellsRange(object context, Dictionary<Cell, bool> alreadyPaintedCells, Rectangle bounds, EventHandler<DoCellsEventArgs> action)
    {
        var rightBottom = new CellLocation { Row = TopRow, Column = LeftColumn };
        for (int r = TopRow; r < Manager.ActualRowsCount; r++)
        {
            float rowTop = GetTopOffset(r);
            //end of page
            if (Math.Round(rowTop + GetRowHeight(r)) > Math.Round(bounds.Bottom) && r != TopRow)
            {
                break;
            }

            for (int c = LeftColumn; c < Manager.ActualColumnsCount; c++)
            {
                //end of page
                if (Math.Round(GetLeftOffset(c) + GetColumnWidth(c)) > Math.Round(bounds.Right))
                {
                    break;
                }
                rightBottom.Column = c;
                var cell = Manager.GetCell(r, c);

                if (action != null)
                {
                    action(this, new DoCellsEventArgs { Cell = cell, Row = r, Col = c, Context = context, AlreadyPaintedCells = alreadyPaintedCells });
                }
            }

            //end of page
            if (Math.Round(rowTop + GetRowHeight(r)) > Math.Round(bounds.Bottom))
            {
                break;
            }
            rightBottom.Row = r;
            //check is it rp break
            if (Manager.IsPageBreakRow(r))
            {
                break;
            }
        }
        return rightBottom;
    }

    /// <summary>
    /// Runs two full passes so that all grids and backgrounds are drawn before any content, which
    /// keeps content on top. The dictionary is cleared between the passes so each Cell is met once
    /// in each.
    /// </summary>
    protected CellLocation RenderCellsRange(object context, Rectangle bounds, EventHandler<DoCellsEventArgs> renderGridAction, EventHandler<DoCellsEventArgs> renderCellAction)
    {
        Dictionary<Cell, bool> alreadyPaintedCells = new Dictionary<Cell, bool>();
        var rightBottom = DoCellsRange(context, alreadyPaintedCells, bounds, renderGridAction);
        alreadyPaintedCells.Clear();
        DoCellsRange(context, alreadyPaintedCells, bounds, renderCellAction);
        return rightBottom;
    }

    protected void SetExpressionPrintMode(bool enable)
    {
        foreach (var expr in Manager.GetExpressions())
        {
            expr.PrintMode = enable;
        }
    }


    /// <summary>
    /// Prepares the expressions for the page spanning start to end. Page-count expressions get
    /// CalcCountOfPages and sum expressions get this range, then every header and footer part
    /// evaluates, and the page is counted as printed.
    /// </summary>
    protected void ExecuteExpressions(CellLocation start, CellLocation end)
    {
        foreach (var expr in Manager.GetExpressions())
        {
            if (expr is PagesCountExpression pagesCount)
            {
                pagesCount.SetValue(CalcCountOfPages);
            }
            if (expr is SumExpression sumExpr)
            {
                sumExpr.SetRange(start, end);
            }
        }
        foreach (var pager in Manager.PrintSettings.Headers)
        {
            if (pager.Left != null)
            {
                pager.Left.ExecuteExpressions();
            }
            if (pager.Center != null)
            {
                pager.Center.ExecuteExpressions();
            }
            if (pager.Right != null)
            {
                pager.Right.ExecuteExpressions();
            }
        }
        foreach (var pager in Manager.PrintSettings.Footers)
        {
            if (pager.Left != null)
            {
                pager.Left.ExecuteExpressions();
            }
            if (pager.Center != null)
            {
                pager.Center.ExecuteExpressions();
            }
            if (pager.Right != null)
            {
                pager.Right.ExecuteExpressions();
            }
        }
        CountOfPrintedPages++;
    }

    /// <summary>
    /// Fit-to-width sets Scale so the total column width spans AutoFitWidthPages page widths.
    /// Example: 2000 units in an 800-wide page over 2 pages gives 800 * 2 / 2000 = 0.8. If the
    /// columns already fit, Scale keeps its previous value.
    /// </summary>
    protected void RecalcScale(Rectangle bounds)
    {
        if (Manager.PrintSettings.AutoFitWidthPages > 0)
        {
            float visibleWidth = GetActualColumnsTotalWidth();
            if (visibleWidth > bounds.Width)
            {
                Scale = bounds.Width * Manager.PrintSettings.AutoFitWidthPages / visibleWidth;
            }
        }
        else
        {
            Scale = Manager.PrintSettings.Scale;
        }
    }

    /// <summary>
    /// The header is drawn at the top and the footer at the bottom, each with its height converted
    /// to device units. The returned rectangle is the space left for cells. RenderPager draws
    /// nothing with a null context, but the space is still taken, so the counting pass sees the
    /// same layout.
    /// </summary>
    protected Rectangle RenderHeaderAndFooter(object context, Rectangle bounds, EventHandler<DoCellsEventArgs> renderGridAction, EventHandler<DoCellsEventArgs> renderCellAction)
    {
        var pager = GetCurrentHeader();
        if (pager != null)
        {
            Renderer.RenderPager(context, pager, new Rectangle(bounds.X, bounds.Y, bounds.Width, ConvertToDeviceY(pager.Height)), Scale);
            bounds.Y += ConvertToDeviceY(pager.Height);
            bounds.Height -= ConvertToDeviceY(pager.Height);
        }
        var pagerFooter = GetCurrentFooter();
        if (pagerFooter != null)
        {
            Renderer.RenderPager(context, pagerFooter, new Rectangle(bounds.X, bounds.Bottom - ConvertToDeviceY(pagerFooter.Height), bounds.Width, ConvertToDeviceY(pagerFooter.Height)), Scale);
            bounds.Height -= ConvertToDeviceY(pagerFooter.Height);
        }
        return bounds;
    }

    /// <summary>
    /// Repeats configured rows at the top of pages where they would not show anyway. A dry
    /// DoCellsRange run over the full bounds finds this page's rows. Each range that is not in
    /// them, according to Range.IsIn, takes its row heights from the top of bounds and is drawn
    /// there.
    /// </summary>
    protected Rectangle RenderHeaderFixedRows(object context, Rectangle bounds, EventHandler<DoCellsEventArgs> renderGridAction, EventHandler<DoCellsEventArgs> renderCellAction)
    {
        if (Manager.PrintSettings.HeaderFixedRows.Count == 0)
        {
            return bounds;
        }
        DeviceOffsetX = bounds.X;
        DeviceOffsetY = bounds.Y;
        int startRow = int.MaxValue, endRow = int.MinValue;
        // The lambda ignores the dictionary, so null is passed.
        DoCellsRange(context, null, bounds, (s, e) =>
        {
            startRow = Math.Min(e.Row, startRow);
            endRow = Math.Max(e.Row, endRow);
        });
        var onPageRange = new Range(startRow, endRow);
        foreach (var range in Manager.PrintSettings.HeaderFixedRows)
        {
            if (!onPageRange.IsIn(range))
            {
                Rectangle fixBounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, 0);
                //to calc fix height
                for (int r = range.From; r <= range.To; r++)
                {
                    bounds.Y += ConvertToDeviceY(Manager.GetRowHeight(r));
                    bounds.Height -= ConvertToDeviceY(Manager.GetRowHeight(r));
                    fixBounds.Height += ConvertToDeviceY(Manager.GetRowHeight(r));
                }
                // TopRow is moved only to draw the repeated range and must be restored, because
                // paging continues from it.
                int top = TopRow;
                TopRow = range.From;
                RenderCellsRange(context, fixBounds, renderGridAction, renderCellAction);
                TopRow = top;
            }
        }
        return bounds;
    }

    /// <summary>
    /// Works like the header version but stacks the ranges at the bottom. The first loop finds the
    /// top y of all ranges to repeat, and the second draws them downward from there. Example: a
    /// bottom of 1000 with ranges 30 and 20 high gives y 950, drawing them at 950 and 980.
    /// </summary>
    protected Rectangle RenderFooterFixedRows(object context, Rectangle bounds, EventHandler<DoCellsEventArgs> renderGridAction, EventHandler<DoCellsEventArgs> renderCellAction)
    {
        if (Manager.PrintSettings.FooterFixedRows.Count == 0)
        {
            return bounds;
        }
        DeviceOffsetX = bounds.X;
        DeviceOffsetY = bounds.Y;
        int startRow = int.MaxValue, endRow = int.MinValue;
        DoCellsRange(context, null, bounds, (s, e) =>
        {
            startRow = Math.Min(e.Row, startRow);
            endRow = Math.Max(e.Row, endRow);
        });
        var onPageRange = new Range(startRow, endRow);
        //to calc fix height
        float y = bounds.Bottom;
        foreach (var range in Manager.PrintSettings.FooterFixedRows)
        {
            if (!onPageRange.IsIn(range))
            {
                for (int r = range.From; r <= range.To; r++)
                {
                    y -= ConvertToDeviceY(Manager.GetRowHeight(r));
                }
            }
        }
        foreach (var range in Manager.PrintSettings.FooterFixedRows)
        {
            if (!onPageRange.IsIn(range))
            {
                Rectangle fixBounds = new Rectangle(bounds.X, y, bounds.Width, 0);
                for (int r = range.From; r <= range.To; r++)
                {
                    bounds.Height -= ConvertToDeviceY(Manager.GetRowHeight(r));
                    fixBounds.Height += ConvertToDeviceY(Manager.GetRowHeight(r));
                }
                y += fixBounds.Height;
                int top = TopRow;
                TopRow = range.From;
                // The device offsets follow each block so its cells are placed inside fixBounds.
                DeviceOffsetX = fixBounds.X;
                DeviceOffsetY = fixBounds.Y;
                RenderCellsRange(context, fixBounds, renderGridAction, renderCellAction);
                TopRow = top;
            }
        }
        return bounds;
    }

    protected bool RenderPageAndCheckHasMorePage(object context, Rectangle bounds)
    {
        return RenderPageAndCheckHasMorePage(context, bounds, _renderGridAction, _renderCellAction, out _);
    }

    /// <summary>
    /// Lays out one page and moves the window on: pages go across column bands first, then down to
    /// the next row band. Example: with 10 columns, a page ending at column 5 sets LeftColumn to 6
    /// for the same rows. Once column 9 is reached, LeftColumn returns to 0 and TopRow moves past
    /// the last full row.
    /// </summary>
    protected bool RenderPageAndCheckHasMorePage(object context, Rectangle bounds, EventHandler<DoCellsEventArgs> renderGridAction, EventHandler<DoCellsEventArgs> renderCellAction, out CellLocation rightBottom)
    {
        rightBottom = new CellLocation { Row = 0, Column = 0 };
        // An empty grid returns false before the try block, so CurrentPage is not advanced.
        if (Manager.ActualColumnsCount == 0 || Manager.ActualRowsCount == 0)
        {
            return false;
        }
        // Each step shrinks bounds for the next, so the fixed-row steps work in the area left
        // after the header and footer.
        bounds = RenderHeaderAndFooter(context, bounds, renderGridAction, renderCellAction);
        bounds = RenderHeaderFixedRows(context, bounds, renderGridAction, renderCellAction);
        bounds = RenderFooterFixedRows(context, bounds, renderGridAction, renderCellAction);
        // The clip width is the whole-column width plus the border allowance, not bounds.Width.
        Renderer.SetClip(context, new Rectangle(bounds.X, bounds.Y, GetCurrentPageWidth(bounds), bounds.Height));

        DeviceOffsetX = bounds.X;
        DeviceOffsetY = bounds.Y;
        try
        {
            rightBottom = RenderCellsRange(context, bounds, renderGridAction, renderCellAction);
            if (rightBottom.Column < Manager.ActualColumnsCount - 1)
            {
                LeftColumn = rightBottom.Column + 1;
                return true;
            }
            // Printing ends only when both the last row and the last column have been reached.
            if (rightBottom.Row == Manager.ActualRowsCount - 1 && rightBottom.Column == Manager.ActualColumnsCount - 1)
            {
                return false;
            }
            LeftColumn = 0;
            TopRow = rightBottom.Row + 1;
            return true;
        }
        finally
        {
            // Runs on every exit from the try block, so the next page picks its own header and
            // footer.
            CurrentPage++;
        }
    }

    /// <summary>
    /// A layout-only run: the null context and no-op actions draw nothing but still advance
    /// LeftColumn, TopRow and CurrentPage.
    /// </summary>
    protected bool CalcPageEndCheckHasMorePage(Rectangle bounds, out CellLocation rightBottom)
    {
        return RenderPageAndCheckHasMorePage(null, bounds, _emptyAction, _emptyAction, out rightBottom);
    }

    ///<summary>Get count of pages
    /// </summary>
    protected int CalcPages(Rectangle bounds)
    {
        // Counts a page before each check, so the total is one more than the number of true
        // results; an empty grid counts as 1. It starts from the current window and leaves it past
        // the last page, so the window must be rewound before real rendering.
        int pageCounter = 0;
        Rectangle boundsCopy = bounds;
        CellLocation rightBottom;
        do
        {
            BeginRender();
            pageCounter++;
            EndRender();
        }
        while (CalcPageEndCheckHasMorePage(boundsCopy, out rightBottom));
        return pageCounter;
    }
}

/*
 * Hosts an interactive view of a cell report and connects a BaseDisplayPresenter to a
 * double-buffered paint panel, two scrollbars, row and column header resizers, a toolbar, a
 * context menu and a bookmarks tree. Mouse, wheel, key and touch gesture input becomes changes to
 * the presenter's TopRow, LeftColumn, Scale, CurrentCell and selection. Those values flow back to
 * the scrollbars through Update. Toggle handlers only flip settings; the Application.Idle handler
 * later copies those settings into the checked states and pane visibility. Print, export and save
 * actions build a PrintPresenter, an exporter or a CellTemplate from the presenter's Manager, and
 * show failures in message boxes.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using CellReport.Core;
using CellReport.Core.BookMarks;
using CellReport.Export;
using CellReport.Export.Excel;
using CellReport.Export.Html;
using CellReport.Export.Pdf;
using CellReport.Localization;
using CellReport.WinForms;
using CellReport.WinForms.Presenters.WinForms;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

#endregion

namespace CellReport.Presenters.WinForms
{
  /// <summary>
  /// Derives from GestureControl, so touch pan, zoom and two-finger tap arrive as overrides. All
  /// other input comes through events of the inner _paintPanel.
  /// </summary>
  public class PresentControl : GestureControl
  {
    #region Non desinger generated fiels

    /// <summary>
    /// Maps a bookmark image URI to its index in _bookMarksImageList, so each distinct image is
    /// decoded once. While the map is empty, the next image load first clears the image list.
    /// </summary>
    private readonly Dictionary<string, int> _bookMarkImages = new Dictionary<string, int>();
    /// <summary>
    /// Runs every 100 ms during a left-button drag and scrolls one row or column per tick while the
    /// cursor is outside the paint panel.
    /// </summary>
    private readonly Timer _moveTimer = new Timer();
    /// <summary>
    /// Pixels of pan movement not yet spent on whole rows. Kept between OnPan calls so slow pans
    /// still add up.
    /// </summary>
    private int _gestureShiftX;
    private int _gestureShiftY;
    private BaseDisplayPresenter _presenter;
    /// <summary>
    /// Scale and finger distance captured when a zoom gesture begins. Later zoom events are
    /// measured against them.
    /// </summary>
    private float _startScale;
    private long _zoomDistance;

    #endregion

    #region Designer generated fields

    // Required designer variable.
    private IContainer components = null;
    private VScrollBar _vScrollBar;
    private HScrollBar _hScrollBar;
    private Panel _gridPanel;
    private ColumnResizerControl _columnResizer;
    private RowResizerControl _rowsResizer;
    /// <summary>
    /// Surface the presenter paints into. Its mouse, key and double-click events drive selection
    /// and clicks.
    /// </summary>
    private DoubleBufferedControl _paintPanel;
    private ToolStrip _toolBar;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripButton _showGridButton;
    private ToolStripButton _showResizersButton;
    private ToolStripSplitButton _printButton;
    private ToolStripMenuItem _customPrintMenuItem;
    private ToolStripMenuItem _printPreviewMenuItem;
    private ToolStripMenuItem _pageSetupMenuItem;
    private ContextMenuStrip _contextMenu;
    private ToolStripMenuItem _printCntxMenuItem;
    private ToolStripMenuItem _customPrintCntxMenuItem;
    private ToolStripMenuItem _previewCntxMenuItem;
    private ToolStripMenuItem _customPageCntxMenuItem;
    private ToolStripSeparator toolStripSeparator2;
    private ToolStripMenuItem _showGridMenuItem;
    private ToolStripMenuItem _showResizersMenuItem;
    private ToolStripMenuItem _autoWidthMenuItem;
    private ToolStripMenuItem _autoWidthCntxMenuItem;
    private ToolStripSeparator toolStripSeparator3;
    private ToolStripComboBox _scaleComboBox;
    private ToolStripSeparator toolStripSeparator4;
    private ToolStripMenuItem _saveMenuItem;
    private ToolStripButton _excelExportButton;
    private ToolStripButton _pdfExportButton;
    private ToolStripMenuItem _exportExcelMenuItem;
    private ToolStripMenuItem _exportPdfMenuItem;
    private ToolStripMenuItem _goToRowMenuItem;
    private ToolStripMenuItem _findMenuItem;
    private ToolStripSeparator toolStripSeparator5;
    private ToolStripButton _findStripButton;
    private Splitter _bookMarksSplitter;
    private TreeView _bookMarksTreeView;
    private ToolStripButton _bookMarksStripButton;
    private ImageList _bookMarksImageList;

    /// <summary>
    /// True only when the settings ask for resizers and CellManager is not in design mode.
    /// </summary>
    private bool ShowResizers
    {
      get
      {
        return Manager.DisplaySettings.ShowResizers && !CellManager.IsDesignMode;
      }
    }

    /// <summary>
    /// Reads through _presenter, so a presenter must be set before this is used.
    /// </summary>
    private CellManager Manager
    {
      get
      {
        return _presenter.Manager;
      }
    }

    #endregion

    #region Public members

    public BaseDisplayPresenter Presenter
    {
      get
      {
        return _presenter;
      }
      set
      {
        _presenter = value;
      }
    }

    /// <summary>
    /// Printer chosen from the print drop-down. When null, OnLoad checks the printer that a new
    /// PrinterSettings reports.
    /// </summary>
    public String DefaultPrinterName { get; set; }
    /// <summary>
    /// Raised after the user picks a printer in the drop-down, just before printing to it.
    /// </summary>
    public event EventHandler DefaultPrinterNameChanged;

    #endregion
    #region Windows.Forms

    /// <summary>
    /// The designer sets item texts to "#" plus the keys registered below, and the defaults are
    /// registered before LocalizeControl runs over the control tree.
    /// </summary>
    public PresentControl()
    {
      InitializeComponent();

      _paintPanel.MouseWheel += PaintPanelMouseWheel;
      _paintPanel.MouseDown += PaintPanelMouseDown;
      _paintPanel.MouseUp += PaintPanelMouseUp;
      _paintPanel.MouseMove += PaintPanelMouseMove;
      _paintPanel.MouseClick += PaintPanelMouseClick;
      _paintPanel.ProcessKey += PaintPanelProcessKey;
      _paintPanel.DoubleClick += PaintPanelDoubleClick;

      // Application.Idle is a static event and holds this control until Dispose unsubscribes it.
      Application.Idle += Application_Idle;

      _moveTimer.Interval = 100;
      _moveTimer.Tick += MoveTimerOnTick;

      LocalizationManager.AddDefaultString("Report/Print", "Печать");
      LocalizationManager.AddDefaultString("Report/CustomPrint", "Выборочная печать");
      LocalizationManager.AddDefaultString("Report/Preview", "Предварительный просмотр");
      LocalizationManager.AddDefaultString("Report/PageSettings", "Параметры страницы");
      LocalizationManager.AddDefaultString("Report/AutoFitPage", "Автоширина по странице");
      LocalizationManager.AddDefaultString("Report/ShowHideGrid", "Отобразить или скрыть сетку");
      LocalizationManager.AddDefaultString("Report/ShowHideHeaders", "Отобразить или скрыть заголовки строк и"
                                                                                   +
                                                                                   " столбцов");
      LocalizationManager.AddDefaultString("Report/ExportToExcel", "Экспорт в Excel");
      LocalizationManager.AddDefaultString("Report/ExportToPdf", "Экспорт в PDF");
      LocalizationManager.AddDefaultString("Report/Search", "Поиск");
      LocalizationManager.AddDefaultString("Report/GoToLine", "Перейти к строке");
      LocalizationManager.AddDefaultString("Report/Save", "Сохранить");
      LocalizationManager.AddDefaultString("Report/BookMarks", "Закладки");

      LocalHelper.LocalizeControl(this);
    }

    public PresentControl(DisplayPresenter presenter)
      : this()
    {
      _presenter = presenter;
    }

    /// <summary>
    /// Both this method and the Idle handler dereference _presenter. Installed printers are
    /// inserted at positions 0..n-1, ahead of the designer's print items, and a separator follows
    /// them. With two printers, the printers sit at 0 and 1, the separator at 2, and the custom
    /// print item moves to 3.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
      if (PrinterSettings.InstalledPrinters.Count > 0)
      {
        var printName = DefaultPrinterName
                        ?? new PrinterSettings().PrinterName;
        var printersMenuList = new List<ToolStripMenuItem>();
        foreach (string printerName in PrinterSettings.InstalledPrinters)
        {
          var item = new ToolStripMenuItem(printerName) {Checked = printName == printerName};
          // Only one printer stays checked. Choosing one stores it, notifies listeners and prints
          // to it at once.
          item.Click += (s, _) =>
                        {
                          var curr = (ToolStripMenuItem)s;
                          printersMenuList.ForEach(i => i.Checked = false);
                          DefaultPrinterName = curr.Text;
                          curr.Checked = true;
                          DefaultPrinterNameChanged?.Invoke(this, new EventArgs());
                          Print(DefaultPrinterName);
                        };
          _printButton.DropDownItems.Insert(printersMenuList.Count, item);
          printersMenuList.Add(item);
        }

        _printButton.DropDownItems.Insert(printersMenuList.Count, new ToolStripSeparator());
      }

      // Choosing "100%" raises SelectedIndexChanged, which sets Scale to 1.
      _scaleComboBox.SelectedIndex = _scaleComboBox.Items.IndexOf("100%");

      _columnResizer.Presenter = _presenter;
      // The row header starts below the column header, so their top-left corners do not overlap.
      _rowsResizer.TopOffset = _columnResizer.Height;
      _rowsResizer.Presenter = _presenter;

      _presenter.ShowToolBarChanged += TopRowLeftColumnChanged;
      _paintPanel.Paint += (s, c) => _presenter.Render(s, c);

      _paintPanel.Focus();
      // Top-level bookmarks get a null parent. AddBookMark recurses into their children.
      foreach (var bookMark in _presenter.Manager.GetBookMarks())
      {
        AddBookMark(bookMark, null);
      }

      // Syncs scrollbars and visibility without forcing a repaint.
      Update(false);
    }

    protected override void OnTwoFingerTap(TwoFingerTapEventArgs e)
    {
      base.OnTwoFingerTap(e);
      _presenter.Scale = 1;
    }

    /// <summary>
    /// Each loop step takes one row's height off the accumulated shift and moves one row. A
    /// positive shift (dragging down) lowers TopRow. With TopRow 10, rows 20 px high and a shift of
    /// 45, the loop gives 25 at row 9, then 5 at row 8, so TopRow becomes 8 and 5 px carry over.
    /// The loop also stops once i leaves 0..RowsCount-1.
    /// </summary>
    protected override void OnPan(PanEventArgs e)
    {
      base.OnPan(e);

      _gestureShiftY += e.PanOffset.Y;
      var i = _presenter.TopRow;
      while (i >= 0 && i < _presenter.Manager.RowsCount
             && Math.Abs(_gestureShiftY) > Presenter.GetRowHeight(i))
      {
        var k = _gestureShiftY > 0 ? 1 : -1;
        _gestureShiftY -= (Convert.ToInt32(Presenter.GetRowHeight(i))) * k;
        i -= k;
      }

      _presenter.TopRow = i;
      // The same stepping for columns, using column widths and horizontal pan offsets.
      _gestureShiftX += e.PanOffset.X;
      var c = _presenter.LeftColumn;
      while (c >= 0 && c < _presenter.Manager.ColumnsCount
             && Math.Abs(_gestureShiftX) > Presenter.GetColumnWidth(c))
      {
        var k = _gestureShiftX > 0 ? 1 : -1;
        _gestureShiftX -= Convert.ToInt32(Presenter.GetColumnWidth(c)) * k;
        c -= k;
      }

      _presenter.LeftColumn = c;
    }

    /// <summary>
    /// Scale is the start scale plus the change in finger distance divided by 200, clamped to
    /// 0.25..300. Starting at 1.0, spreading the fingers 100 units further apart gives 1.5.
    /// </summary>
    protected override void OnZoom(ZoomEventArgs e)
    {
      base.OnZoom(e);
      if (e.Begin)
      {
        _zoomDistance = e.Distance;
        _startScale = _presenter.Scale;
      }

      var zoomOffset = e.Distance - _zoomDistance;
      var factor = 200F;
      var scale = _startScale + (zoomOffset / factor);
      _presenter.Scale = Math.Max(0.25F, Math.Min(300F, scale));
      if (e.End)
      {
        _zoomDistance = 0;
      }
    }

    /// <summary>
    /// Each edge is tested on its own, so a cursor below and to the right scrolls both axes in one
    /// tick. At 100 ms this is up to ten rows per second.
    /// </summary>
    private void MoveTimerOnTick(object sender, EventArgs eventArgs)
    {
      var p = _paintPanel.PointToClient(Cursor.Position);
      if (p.Y > _paintPanel.Height)
      {
        _presenter.TopRow++;
      }

      if (p.Y < 0)
      {
        _presenter.TopRow--;
      }

      if (p.X > _paintPanel.Width)
      {
        _presenter.LeftColumn++;
      }

      if (p.X < 0)
      {
        _presenter.LeftColumn--;
      }
    }

    /// <summary>
    /// Only while a left-button drag is active, the selection end follows the cell under the
    /// pointer.
    /// </summary>
    private void PaintPanelMouseMove(object sender, MouseEventArgs e)
    {
      if (Presenter == null)
      {
        return;
      }

      // Fill selected range on document
      if (!Presenter.IsSelectionMode)
      {
        return;
      }

      Presenter.EndSelection = Presenter.GetCellByDevicePoint(Convert.ToSingle(e.X), Convert.ToSingle(e.Y), false);
      Presenter.Update();
    }

    /// <summary>
    /// A click without movement, where start equals end, clears the selection. A release outside
    /// any cell also clears it. Both paths then leave selection mode, release capture and stop
    /// auto-scroll.
    /// </summary>
    private void PaintPanelMouseUp(object sender, MouseEventArgs e)
    {
      if (Presenter == null)
      {
        return;
      }

      if (e.Button != MouseButtons.Left)
      {
        return;
      }

      // Clear selection if start and end point are equals
      if (Presenter.StartSelection.Equals(Presenter.EndSelection))
      {
        Presenter.ClearSelection();
      }
      else
      {
        // End point lies outside the cells
        if (Presenter.EndSelection.Equals(CellLocation.None))
        {
          Presenter.ClearSelection();
        }

        Presenter.Update();
      }

      Presenter.IsSelectionMode = false;
      _paintPanel.Capture = false;
      _moveTimer.Stop();
    }

    /// <summary>
    /// Capture keeps MouseMove and MouseUp arriving when the pointer leaves the panel, which the
    /// auto-scroll timer relies on. The click is raised before the selection start is stored.
    /// </summary>
    private void PaintPanelMouseDown(object sender, MouseEventArgs e)
    {
      if (Presenter == null)
      {
        return;
      }

      if (e.Button != MouseButtons.Left)
      {
        return;
      }

      _paintPanel.Capture = true;

      Presenter.RaiseClick(this, e, Convert.ToSingle(e.X), Convert.ToSingle(e.Y));

      // Store start point of selection
      Presenter.StartSelection = Presenter.GetCellByDevicePoint(Convert.ToSingle(e.X), Convert.ToSingle(e.Y), false);
      Presenter.IsSelectionMode = true;
      _moveTimer.Start();
    }

    /// <summary>
    /// The first click of a double click already started selection mode and the timer, so both are
    /// stopped here. EventArgs has no coordinates, so the cursor position is converted to panel
    /// coordinates.
    /// </summary>
    private void PaintPanelDoubleClick(object sender, EventArgs e)
    {
      Presenter.IsSelectionMode = false;
      _paintPanel.Capture = false;
      _moveTimer.Stop();
      _presenter.RaiseDblClick(sender, e, _paintPanel.PointToClient(MousePosition).X,
        _paintPanel.PointToClient(MousePosition).Y);
    }

    /// <summary>
    /// Runs whenever the message queue empties. Keeps the toolbar and context menu checks and the
    /// bookmark pane in step with settings that click handlers only toggle.
    /// </summary>
    private void Application_Idle(object sender, EventArgs e)
    {
      _showGridButton.Checked = _showGridMenuItem.Checked = _presenter.ShowGridLines;
      _showResizersButton.Checked = _showResizersMenuItem.Checked = ShowResizers;
      _autoWidthMenuItem.Checked = _autoWidthCntxMenuItem.Checked = Manager.PrintSettings.AutoFitWidthPages != 0;
      _bookMarksStripButton.Checked = _presenter.ShowBookMarks;
      _bookMarksSplitter.Visible = _presenter.ShowBookMarks;
      _bookMarksTreeView.Visible = _presenter.ShowBookMarks;
    }

    /// <summary>
    /// Adds one tree node per bookmark, using an empty string for null text. It recurses through
    /// Child, so the tree mirrors the bookmark hierarchy. Tag keeps the BookMark for AfterSelect.
    /// </summary>
    private void AddBookMark(BookMark bookMark, TreeNode parent)
    {
      TreeNode node;
      if (parent != null)
      {
        node = parent.Nodes.Add(bookMark.GetText() ??  string.Empty);
      }
      else
      {
        node = _bookMarksTreeView.Nodes.Add(bookMark.GetText() ?? string.Empty);
      }

      if (!string.IsNullOrEmpty(bookMark.Image))
      {
        // Before the first bookmark image is loaded, the list is cleared of any designer images,
        // so indices start at 0.
        if (_bookMarkImages.Count == 0)
        {
          _bookMarksImageList.Images.Clear();
        }

        int imgIndex;

        // On a cache miss, TryGetValue leaves imgIndex at 0. If the URI data is null or empty,
        // nothing is cached and the node is given index 0.
        if (!_bookMarkImages.TryGetValue(bookMark.Image, out imgIndex))
        {
          var imgData = _presenter.Manager.GetDataByUri(bookMark.Image);
          if (imgData != null && imgData.Length != 0)
          {
            // The MemoryStream stays open, because GDI+ needs the source stream for the life of an
            // Image made by FromStream.
            var img = Image.FromStream(new MemoryStream(imgData));

            // The count read before Add equals the new image's position in the list.
            imgIndex = _bookMarksImageList.Images.Count;
            _bookMarkImages.Add(bookMark.Image, imgIndex);
            _bookMarksImageList.Images.Add(img);
          }
        }

        node.ImageIndex = imgIndex;
        node.StateImageIndex = imgIndex;
        node.SelectedImageIndex = imgIndex;
      }

      node.Tag = bookMark;
      foreach (var child in bookMark.Child)
      {
        AddBookMark(child, node);
      }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Refreshes visibility and scroll ranges from the presenter. With invalidate true, it also
    /// repaints the headers and the grid.
    /// </summary>
    public void Update(bool invalidate)
    {
      _columnResizer.Visible = ShowResizers;
      _rowsResizer.Visible = ShowResizers;
      _toolBar.Visible = _presenter.ShowToolBar;
      // Maximum is set before Value, because a ScrollBar throws when Value lies outside
      // Minimum..Maximum.
      _hScrollBar.Maximum = _presenter.Manager.ColumnsCount;
      _vScrollBar.Maximum = _presenter.Manager.RowsCount;
      // Setting Value raises ValueChanged, which writes TopRow or LeftColumn back to the
      // presenter. Only the scrollbar that changed is read there.
      _vScrollBar.Value = _presenter.TopRow;
      _hScrollBar.Value = _presenter.LeftColumn;

      if (invalidate)
      {
        _rowsResizer.Invalidate(true);
        _columnResizer.Invalidate(true);
        _paintPanel.Invalidate(true);
      }
    }

    #endregion

    #region Presenter envets

    /// <summary>
    /// Subscribed to ShowToolBarChanged in OnLoad. Does a full refresh with repaint.
    /// </summary>
    private void TopRowLeftColumnChanged(object sender, EventArgs e)
    {
      Update(true);
    }

    #endregion

    #region Handlers

    /// <summary>
    /// Both scrollbars share this handler, which tells them apart by sender. The null check covers
    /// events that arrive before a presenter is assigned.
    /// </summary>
    private void ScrollBar_ValueChanged(object sender, EventArgs e)
    {
      if (_presenter != null)
      {
        if (sender == _vScrollBar)
        {
          _presenter.TopRow = _vScrollBar.Value;
        }
        else
        {
          _presenter.LeftColumn = _hScrollBar.Value;
        }
      }
    }

    private void ShowGridButtonClick(object sender, EventArgs e)
    {
      _presenter.Manager.DisplaySettings.ShowGridLines = !_presenter.Manager.DisplaySettings.ShowGridLines;
    }

    /// <summary>
    /// Writes the negation of the combined value. In design mode ShowResizers reads false, so this
    /// always sets the setting to true.
    /// </summary>
    private void ShowResizersButtonClick(object sender, EventArgs e)
    {
      Manager.DisplaySettings.ShowResizers = !ShowResizers;
    }

    private void PrintButtonClick(object sender, EventArgs e)
    {
      Print(DefaultPrinterName);
    }

    /// <summary>
    /// A null printer name is passed on to PrintPresenter unchanged. Any exception is shown as a
    /// message box rather than thrown.
    /// </summary>
    private void Print(string printerName = null)
    {
      try
      {
        new PrintPresenter(_presenter.Manager).Print(printerName);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void CustomPrintMenuItemClick(object sender, EventArgs e)
    {
      try
      {
        new PrintPresenter(_presenter.Manager).CustomPrint();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void PageSetupMenuItemClick(object sender, EventArgs e)
    {
      try
      {
        new PrintPresenter(_presenter.Manager).ShowCustomPage();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void PrintPreviewMenuItemClick(object sender, EventArgs e)
    {
      try
      {
        new PrintPresenter(_presenter.Manager).ShowPreviewDialog();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    /// <summary>
    /// Switches between 0 (auto width off) and 1 page wide. The Idle handler reads any nonzero
    /// value as checked.
    /// </summary>
    private void AutoWidthMenuItemClick(object sender, EventArgs e)
    {
      Manager.PrintSettings.AutoFitWidthPages = Manager.PrintSettings.AutoFitWidthPages == 0 ? 1 : 0;
    }

    /// <summary>
    /// "125%" becomes "125" and then 1.25. Empty text falls back to 100. Focus goes back to the
    /// panel so keys reach the grid.
    /// </summary>
    private void ScaleComboBoxSelectedIndexChanged(object sender, EventArgs e)
    {
      var text = string.IsNullOrEmpty(_scaleComboBox.Text) ? "100" : _scaleComboBox.Text.Replace("%", string.Empty);
      _presenter.Scale = float.Parse(text, CultureInfo.InvariantCulture)/100f;
      _paintPanel.Focus();
    }

    /// <summary>
    /// Multiplying before dividing keeps integer precision. With a delta of 120, 3 scroll lines and
    /// a scroll delta of 120, the result is 120*3/120 = 3, so TopRow drops by 3. A delta of -120
    /// moves it down 3 rows.
    /// </summary>
    private void PaintPanelMouseWheel(object sender, MouseEventArgs e)
    {
      if (_presenter != null)
      {
        var wheelDelta = e.Delta*SystemInformation.MouseWheelScrollLines/SystemInformation.MouseWheelScrollDelta;
        _presenter.TopRow = _presenter.TopRow - wheelDelta;
      }
    }
    private void PaintPanelMouseClick(object sender, MouseEventArgs e)
    {

    }

    /// <summary>
    /// Returns the presenter's result for the key unchanged.
    /// </summary>
    private bool PaintPanelProcessKey(object sender, EventArgs e)
    {
      return _presenter.RaiseProcessKey(sender, e);
    }

    internal RectangleF GetPaintPanelBounds()
    {
      return _paintPanel.Bounds;
    }

    /// <summary>
    /// The filter lists the exporter's extension first and then all files. The default name is
    /// DocumentName plus that extension. File.Create overwrites an existing file. With openFile
    /// set, the saved file is opened in its associated application. Only IO errors and launch
    /// failures are caught; other exceptions propagate.
    /// </summary>
    private void Export(BaseExporter exp, bool openFile)
    {
      using (var saveDialog = new SaveFileDialog())
      {
        saveDialog.Filter = string.Format("{0} файлы (*.{1})|*.{1}|Все файлы (*.*)|*.*", exp.Name, exp.Extension);
        saveDialog.FileName = _presenter.Manager.Properties.DocumentName + "." + exp.Extension;
        saveDialog.FilterIndex = 1;
        if (saveDialog.ShowDialog() != DialogResult.OK)
        {
          return;
        }

        try
        {
          using (var stream = File.Create(saveDialog.FileName))
          {
            exp.ExportTo(stream);
          }

          if (openFile)
          {
            Process.Start(saveDialog.FileName);
          }
        }
        catch (IOException)
        {
          MessageBox.Show(
            "Невозможно сохранить файл. Возможно, файл занят другим приложением.", "Ошибка", MessageBoxButtons.OK,
            MessageBoxIcon.Hand);
        }
        catch (System.ComponentModel.Win32Exception)
        {
          MessageBox.Show(
            "Не удалось запустить приложения ассоциированное с файлом.", "Ошибка", MessageBoxButtons.OK,
            MessageBoxIcon.Hand);
        }
      }
    }

    /// <summary>
    /// The Excel exporter also takes the presenter's renderer. The file opens after saving.
    /// </summary>
    private void ExportExcelButtonClick(object sender, EventArgs e)
    {
      var exp = new ExcelExporter(_presenter.Manager, _presenter.Renderer);
      Export(exp, true);
    }

    private void ExportPdfButtonClick(object sender, EventArgs e)
    {
      var exp = PdfExporter.CreateVectorExporter(_presenter.Manager);
      Export(exp, true);
    }

    /// <summary>
    /// The format comes from the chosen file name's ending, not from FilterIndex. ".xlsx", ".html"
    /// and ".pdf" use an exporter. Any other name is saved as a template: a name ending in "tcrp"
    /// is a package, and anything else, "report.txt" included, is XML.
    /// </summary>
    private void SaveMenuItemClick(object sender, EventArgs e)
    {
      using (var saveDialog = new SaveFileDialog())
      {
        saveDialog.Filter = "Excel (*.xlsx)|*.xlsx|"
                            + "HTML (*.html)|*.html|"
                            + "PDF (*.pdf)|*.pdf|"
                            + "CellReport шаблон (*.tcr)|*.tcr|"
                            + "CellReport шаблон пакетный (*.tcrp)|*.tcrp|"
                            + "All files (*.*)|*.*";
        saveDialog.FileName = _presenter.Manager.Properties.DocumentName + ".xlsx";
        saveDialog.FilterIndex = 1;
        if (saveDialog.ShowDialog() != DialogResult.OK)
        {
          return;
        }

        try
        {
          BaseExporter exporter = null;
          if (saveDialog.FileName.EndsWith(".xlsx"))
          {
            exporter = new ExcelExporter(_presenter.Manager, _presenter.Renderer);
          }
          if (saveDialog.FileName.EndsWith(".html"))
          {
            exporter = new HtmlExporter(_presenter.Manager, _presenter.Renderer);
          }
          if (saveDialog.FileName.EndsWith(".pdf"))
          {
            exporter = PdfExporter.CreateVectorExporter(_presenter.Manager);
          }

          if (exporter != null)
          {
            using (var stream = File.Create(saveDialog.FileName))
            {
              exporter.ExportTo(stream);
            }
          }
          else
          {
            var template = new CellTemplate(_presenter.Manager);
            template.Save(saveDialog.FileName, saveDialog.FileName.EndsWith("tcrp") ? TemplateType.Package : TemplateType.Xml);
          }
        }
        catch (IOException)
        {
          MessageBox.Show(
            "Невозможно сохранить файл. Возможно, файл занят другим приложением.", "Ошибка", MessageBoxButtons.OK,
            MessageBoxIcon.Hand);
        }
      }
    }

    /// <summary>
    /// The dialog counts rows from 1 and CurrentCell counts from 0. Current row index 4 is shown as
    /// 5, and entering 7 moves to index 6 in the same column.
    /// </summary>
    private void GoToRowMenuItemClick(object sender, EventArgs e)
    {
      using (var form = new GoToRowForm())
      {
        form.MaxSelectedRow = _presenter.Manager.RowsCount;
        form.SelectedRow = _presenter.CurrentCell.Row + 1;
        if (form.ShowDialog() == DialogResult.OK)
        {
          _presenter.CurrentCell = new CellLocation {Column = _presenter.CurrentCell.Column, Row = form.SelectedRow - 1};
        }
      }
    }

    private void FindMenuItemClick(object sender, EventArgs e)
    {
      using (var form = new FindForm())
      {
        form.Presenter = Presenter;
        form.ShowDialog();
      }
    }

    private void BookMarksStripButtonClick(object sender, EventArgs e)
    {
      _presenter.ShowBookMarks = !_presenter.ShowBookMarks;
    }

    /// <summary>
    /// Scrolls so the bookmark's row is at the top, then makes its cell current.
    /// </summary>
    private void BookMarksTreeViewAfterSelect(object sender, TreeViewEventArgs e)
    {
      if (e.Node != null && e.Node.Tag != null)
      {
        var bookMark = e.Node.Tag as BookMark;
        if (bookMark != null)
        {
          _presenter.TopRow = bookMark.Location.Row;
          _presenter.CurrentCell = bookMark.Location;
        }
      }
    }

    #endregion

    #region Component Designer generated code

    /// <summary>
    /// Unsubscribes the static Idle event and disposes the timer, which is not in the components
    /// container.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }

      base.Dispose(disposing);
      Application.Idle -= Application_Idle;
      _moveTimer.Dispose();
    }

    #region Windows Form Designer generated code

    /// <summary>
    ///   Required method for Designer support - do not modify
    ///   the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      components = new Container();
      _vScrollBar = new VScrollBar();
      _hScrollBar = new HScrollBar();
      _gridPanel = new Panel();
      _paintPanel = new DoubleBufferedControl();
      _contextMenu = new ContextMenuStrip(components);
      _printCntxMenuItem = new ToolStripMenuItem();
      _customPrintCntxMenuItem = new ToolStripMenuItem();
      _previewCntxMenuItem = new ToolStripMenuItem();
      _customPageCntxMenuItem = new ToolStripMenuItem();
      _autoWidthCntxMenuItem = new ToolStripMenuItem();
      toolStripSeparator2 = new ToolStripSeparator();
      _showGridMenuItem = new ToolStripMenuItem();
      _showResizersMenuItem = new ToolStripMenuItem();
      _goToRowMenuItem = new ToolStripMenuItem();
      _findMenuItem = new ToolStripMenuItem();
      _exportExcelMenuItem = new ToolStripMenuItem();
      _exportPdfMenuItem = new ToolStripMenuItem();
      _saveMenuItem = new ToolStripMenuItem();
      _columnResizer = new ColumnResizerControl();
      _rowsResizer = new RowResizerControl();
      _bookMarksSplitter = new Splitter();
      _bookMarksTreeView = new TreeView();

      _bookMarksImageList =  new ImageList(components);
      _toolBar = new ToolStrip();
      _printButton = new ToolStripSplitButton();
      _customPrintMenuItem = new ToolStripMenuItem();
      _printPreviewMenuItem = new ToolStripMenuItem();
      _pageSetupMenuItem = new ToolStripMenuItem();
      _autoWidthMenuItem = new ToolStripMenuItem();
      toolStripSeparator1 = new ToolStripSeparator();
      _showGridButton = new ToolStripButton();
      _showResizersButton = new ToolStripButton();
      toolStripSeparator3 = new ToolStripSeparator();
      _scaleComboBox = new ToolStripComboBox();
      toolStripSeparator4 = new ToolStripSeparator();
      _excelExportButton = new ToolStripButton();
      _pdfExportButton = new ToolStripButton();
      toolStripSeparator5 = new ToolStripSeparator();
      _findStripButton = new ToolStripButton();
      _bookMarksStripButton = new ToolStripButton();
      _gridPanel.SuspendLayout();
      _contextMenu.SuspendLayout();
      _toolBar.SuspendLayout();
      SuspendLayout();

      _vScrollBar.Anchor =
        ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Right)));
      _vScrollBar.LargeChange = 5;
      _vScrollBar.Location = new Point(1118, 0);
      _vScrollBar.Name = "_vScrollBar";
      _vScrollBar.Size = new Size(17, 1055);
      _vScrollBar.TabIndex = 0;
      _vScrollBar.ValueChanged += ScrollBar_ValueChanged;

      _hScrollBar.Anchor =
        ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
      _hScrollBar.LargeChange = 5;
      _hScrollBar.Location = new Point(0, 1055);
      _hScrollBar.Name = "_hScrollBar";
      _hScrollBar.Size = new Size(1118, 17);
      _hScrollBar.TabIndex = 1;
      _hScrollBar.ValueChanged += ScrollBar_ValueChanged;

      _gridPanel.Anchor =
        ((AnchorStyles)
          (((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)
           | AnchorStyles.Right));
      _gridPanel.Controls.Add(_paintPanel);
      _gridPanel.Controls.Add(_columnResizer);
      _gridPanel.Controls.Add(_rowsResizer);
      _gridPanel.Controls.Add(_bookMarksSplitter);
      _gridPanel.Controls.Add(_bookMarksTreeView);
      _gridPanel.Controls.Add(_toolBar);
      _gridPanel.Location = new Point(0, 0);
      _gridPanel.Margin = new Padding(6, 7, 6, 7);
      _gridPanel.Name = "_gridPanel";
      _gridPanel.Size = new Size(1118, 1055);
      _gridPanel.TabIndex = 3;

      _paintPanel.BackColor = Color.White;
      _paintPanel.ContextMenuStrip = _contextMenu;
      _paintPanel.Dock = DockStyle.Fill;
      _paintPanel.Location = new Point(422, 82);
      _paintPanel.Margin = new Padding(6, 7, 6, 7);
      _paintPanel.Name = "_paintPanel";
      _paintPanel.Size = new Size(696, 973);
      _paintPanel.TabIndex = 2;

      _contextMenu.ImageScalingSize = new Size(28, 28);
      _contextMenu.Items.AddRange(new ToolStripItem[]
                                 {
                                   _printCntxMenuItem,
                                   toolStripSeparator2,
                                   _showGridMenuItem,
                                   _showResizersMenuItem,
                                   _goToRowMenuItem,
                                   _findMenuItem,
                                   _exportExcelMenuItem,
                                   _exportPdfMenuItem,
                                   _saveMenuItem
                                 });
      _contextMenu.Name = "_contextMenu";
      _contextMenu.RenderMode = ToolStripRenderMode.System;
      _contextMenu.Size = new Size(349, 298);

      _printCntxMenuItem.DropDownItems.AddRange(new ToolStripItem[]
      {
        _customPrintCntxMenuItem,
        _previewCntxMenuItem,
        _customPageCntxMenuItem,
        _autoWidthCntxMenuItem
      });
      _printCntxMenuItem.Image = ToolbarIcons.Print;
      _printCntxMenuItem.Name = "_printCntxMenuItem";
      _printCntxMenuItem.Size = new Size(348, 36);
      _printCntxMenuItem.Text = "#Report/Print";
      _printCntxMenuItem.Click += PrintButtonClick;

      _customPrintCntxMenuItem.Image = ToolbarIcons.Print;
      _customPrintCntxMenuItem.Name = "_customPrintCntxMenuItem";
      _customPrintCntxMenuItem.ShortcutKeys = ((Keys.Control | Keys.P));
      _customPrintCntxMenuItem.Size = new Size(397, 40);
      _customPrintCntxMenuItem.Text = "#Report/CustomPrint";
      _customPrintCntxMenuItem.Click += CustomPrintMenuItemClick;

      _previewCntxMenuItem.Image = ToolbarIcons.PrintPreview;
      _previewCntxMenuItem.Name = "_previewCntxMenuItem";
      _previewCntxMenuItem.Size = new Size(397, 40);
      _previewCntxMenuItem.Text = "#Report/Preview";
      _previewCntxMenuItem.Click += PrintPreviewMenuItemClick;

      _customPageCntxMenuItem.Image = ToolbarIcons.PrintSetup;
      _customPageCntxMenuItem.Name = "_customPageCntxMenuItem";
      _customPageCntxMenuItem.Size = new Size(397, 40);
      _customPageCntxMenuItem.Text = "#Report/PageSettings";
      _customPageCntxMenuItem.Click += PageSetupMenuItemClick;

      _autoWidthCntxMenuItem.Name = "_autoWidthCntxMenuItem";
      _autoWidthCntxMenuItem.Size = new Size(397, 40);
      _autoWidthCntxMenuItem.Text = "#Report/AutoFitPage";
      _autoWidthCntxMenuItem.Click += AutoWidthMenuItemClick;

      toolStripSeparator2.Name = "toolStripSeparator2";
      toolStripSeparator2.Size = new Size(345, 6);

      _showGridMenuItem.Image = ToolbarIcons.ShowGrid16x16;
      _showGridMenuItem.Name = "_showGridMenuItem";
      _showGridMenuItem.Size = new Size(348, 36);
      _showGridMenuItem.Text = "#Report/ShowHideGrid";
      _showGridMenuItem.Click += ShowGridButtonClick;

      _showResizersMenuItem.Image = ToolbarIcons.ShowColumns16x16;
      _showResizersMenuItem.Name = "_showResizersMenuItem";
      _showResizersMenuItem.Size = new Size(348, 36);
      _showResizersMenuItem.Text = "#Report/ShowHideHeaders";
      _showResizersMenuItem.Click += ShowResizersButtonClick;

      _goToRowMenuItem.Name = "_goToRowMenuItem";
      _goToRowMenuItem.ShortcutKeys = (Keys.Control | Keys.G);
      _goToRowMenuItem.Size = new Size(348, 36);
      _goToRowMenuItem.Text = "#Report/GoToLine";
      _goToRowMenuItem.Click += GoToRowMenuItemClick;

      _findMenuItem.Image = ToolbarIcons.Find;
      _findMenuItem.Name = "_findMenuItem";
      _findMenuItem.ShortcutKeys = ((Keys.Control | Keys.F));
      _findMenuItem.Size = new Size(348, 36);
      _findMenuItem.Text = "#Report/Search";
      _findMenuItem.Click += FindMenuItemClick;

      _exportExcelMenuItem.Image = ToolbarIcons.Excel2013_16;
      _exportExcelMenuItem.Name = "_exportExcelMenuItem";
      _exportExcelMenuItem.Size = new Size(348, 36);
      _exportExcelMenuItem.Text = "#Report/ExportToExcel";
      _exportExcelMenuItem.Click += ExportExcelButtonClick;

      _exportPdfMenuItem.Image = ToolbarIcons.Pdf2616_32;
      _exportPdfMenuItem.Name = "_exportPdfMenuItem";
      _exportPdfMenuItem.Size = new Size(348, 36);
      _exportPdfMenuItem.Text = "#Report/ExportToPdf";
      _exportPdfMenuItem.Click += ExportPdfButtonClick;

      _saveMenuItem.Image = ToolbarIcons.Save;
      _saveMenuItem.Name = "_saveMenuItem";
      _saveMenuItem.Size = new Size(348, 36);
      _saveMenuItem.Text = "#Report/Save";
      _saveMenuItem.Click += SaveMenuItemClick;

      _columnResizer.BackColor = SystemColors.ActiveBorder;
      _columnResizer.Dock = DockStyle.Top;
      _columnResizer.ForeColor = Color.FromArgb(39, 65, 62);
      _columnResizer.Location = new Point(422, 40);
      _columnResizer.Margin = new Padding(12, 16, 12, 16);
      _columnResizer.Name = "_columnResizer";
      _columnResizer.Presenter = null;
      _columnResizer.Size = new Size(696, 42);
      _columnResizer.TabIndex = 3;
      _columnResizer.TabStop = false;

      _rowsResizer.BackColor = SystemColors.ActiveBorder;
      _rowsResizer.Dock = DockStyle.Left;
      _rowsResizer.ForeColor = Color.FromArgb(39, 65, 62);
      _rowsResizer.Location = new Point(342, 40);
      _rowsResizer.Margin = new Padding(6, 7, 6, 7);
      _rowsResizer.Name = "_rowsResizer";
      _rowsResizer.Presenter = null;
      _rowsResizer.Size = new Size(80, 1015);
      _rowsResizer.TabIndex = 4;
      _rowsResizer.TabStop = false;
      _rowsResizer.TopOffset = 0;

      _bookMarksSplitter.Location = new Point(336, 40);
      _bookMarksSplitter.Margin = new Padding(6, 7, 6, 7);
      _bookMarksSplitter.Name = "_bookMarksSplitter";
      _bookMarksSplitter.Size = new Size(6, 1015);
      _bookMarksSplitter.TabIndex = 7;
      _bookMarksSplitter.TabStop = false;
      _bookMarksSplitter.Visible = false;

      _bookMarksTreeView.Dock = DockStyle.Left;
      _bookMarksTreeView.ImageIndex = 0;
      _bookMarksTreeView.ImageList = _bookMarksImageList;
      _bookMarksTreeView.Location = new Point(0, 40);
      _bookMarksTreeView.Margin = new Padding(12, 7, 12, 7);
      _bookMarksTreeView.Name = "_bookMarksTreeView";
      _bookMarksTreeView.SelectedImageIndex = 0;
      _bookMarksTreeView.Size = new Size(336, 1015);
      _bookMarksTreeView.TabIndex = 6;
      _bookMarksTreeView.Visible = false;
      _bookMarksTreeView.AfterSelect += BookMarksTreeViewAfterSelect;

      _bookMarksImageList.ColorDepth = ColorDepth.Depth32Bit;
      _bookMarksImageList.ImageSize = new Size(16, 16);
      _bookMarksImageList.TransparentColor = System.Drawing.Color.Transparent;

      _toolBar.GripStyle = ToolStripGripStyle.Hidden;
      _toolBar.ImageScalingSize = new Size(28, 28);
      _toolBar.Items.AddRange(
        new ToolStripItem[]
        {
          _printButton,
          toolStripSeparator1,
          _showGridButton,
          _showResizersButton,
          toolStripSeparator3,
          _scaleComboBox,
          toolStripSeparator4,
          _excelExportButton,
          _pdfExportButton,
          toolStripSeparator5,
          _findStripButton, _bookMarksStripButton
        });
      _toolBar.Location = new Point(0, 0);
      _toolBar.Name = "_toolBar";
      _toolBar.Padding = new Padding(0, 0, 4, 0);
      _toolBar.RenderMode = ToolStripRenderMode.System;
      _toolBar.Size = new Size(1118, 40);
      _toolBar.TabIndex = 5;

      _printButton.DropDownItems.AddRange(new ToolStripItem[]
      {
        _customPrintMenuItem,
        _printPreviewMenuItem,
        _pageSetupMenuItem,
        _autoWidthMenuItem
      });
      _printButton.Image = ToolbarIcons.Print;
      _printButton.ImageTransparentColor = Color.Magenta;
      _printButton.Name = "_printButton";
      _printButton.Size = new Size(189, 34);
      _printButton.Text = "#Report/Print";
      _printButton.ButtonClick += PrintButtonClick;

      _customPrintMenuItem.Image = ToolbarIcons.Print;
      _customPrintMenuItem.Name = "_customPrintMenuItem";
      _customPrintMenuItem.Size = new Size(331, 40);
      _customPrintMenuItem.Text = "#Report/CustomPrint";
      _customPrintMenuItem.Click += CustomPrintMenuItemClick;

      _printPreviewMenuItem.Image = ToolbarIcons.PrintPreview;
      _printPreviewMenuItem.Name = "_printPreviewMenuItem";
      _printPreviewMenuItem.Size = new Size(331, 40);
      _printPreviewMenuItem.Text = "#Report/Preview";
      _printPreviewMenuItem.Click += PrintPreviewMenuItemClick;

      _pageSetupMenuItem.Image = ToolbarIcons.PrintSetup;
      _pageSetupMenuItem.Name = "_pageSetupMenuItem";
      _pageSetupMenuItem.Size = new Size(331, 40);
      _pageSetupMenuItem.Text = "#Report/PageSettings";
      _pageSetupMenuItem.Click += PageSetupMenuItemClick;

      _autoWidthMenuItem.Name = "_autoWidthMenuItem";
      _autoWidthMenuItem.Size = new Size(331, 40);
      _autoWidthMenuItem.Text = "#Report/AutoFitPage";
      _autoWidthMenuItem.Click += AutoWidthMenuItemClick;

      toolStripSeparator1.Name = "toolStripSeparator1";
      toolStripSeparator1.Size = new Size(6, 40);

      _showGridButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
      _showGridButton.Image = ToolbarIcons.ShowGrid16x16;
      _showGridButton.ImageTransparentColor = Color.Magenta;
      _showGridButton.Name = "_showGridButton";
      _showGridButton.Size = new Size(40, 34);
      _showGridButton.Text = "#Report/ShowHideGrid";
      _showGridButton.Click += ShowGridButtonClick;

      _showResizersButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
      _showResizersButton.Image = ToolbarIcons.ShowColumns16x16;
      _showResizersButton.ImageTransparentColor = Color.Magenta;
      _showResizersButton.Name = "_showResizersButton";
      _showResizersButton.Size = new Size(40, 34);
      _showResizersButton.Text = "#Report/ShowHideHeaders";
      _showResizersButton.Click += ShowResizersButtonClick;

      toolStripSeparator3.Name = "toolStripSeparator3";
      toolStripSeparator3.Size = new Size(6, 40);
      _scaleComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
      _scaleComboBox.Items.AddRange(new object[]
      {
        "50%",
        "75%",
        "85%",
        "100%",
        "125%",
        "150%",
        "175%",
        "200%",
        "300%",
        "500%"
      });
      _scaleComboBox.Name = "_scaleComboBox";
      _scaleComboBox.Size = new Size(146, 40);
      _scaleComboBox.SelectedIndexChanged += ScaleComboBoxSelectedIndexChanged;

      toolStripSeparator4.Name = "toolStripSeparator4";
      toolStripSeparator4.Size = new Size(6, 40);

      _excelExportButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
      _excelExportButton.Image = ToolbarIcons.Excel2013_16;
      _excelExportButton.ImageTransparentColor = Color.Magenta;
      _excelExportButton.Name = "_excelExportButton";
      _excelExportButton.Size = new Size(40, 34);
      _excelExportButton.Text = "#Report/ExportToExcel";
      _excelExportButton.Click += ExportExcelButtonClick;

      _pdfExportButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
      _pdfExportButton.Image = ToolbarIcons.Pdf2616_32;
      _pdfExportButton.ImageTransparentColor = Color.Magenta;
      _pdfExportButton.Name = "_pdfExportButton";
      _pdfExportButton.Size = new Size(40, 34);
      _pdfExportButton.Text = "#Report/ExportToPdf";
      _pdfExportButton.Click += ExportPdfButtonClick;

      toolStripSeparator5.Name = "toolStripSeparator5";
      toolStripSeparator5.Size = new Size(6, 40);

      _findStripButton.Image = ToolbarIcons.Find;
      _findStripButton.ImageTransparentColor = Color.Magenta;
      _findStripButton.Name = "_findStripButton";
      _findStripButton.Size = new Size(188, 34);
      _findStripButton.Text = "#Report/Search";
      _findStripButton.Click += FindMenuItemClick;


      _bookMarksStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
      _bookMarksStripButton.Image = ToolbarIcons.Bookmark;
      _bookMarksStripButton.ImageTransparentColor = Color.Magenta;
      _bookMarksStripButton.Name = "_bookMarksStripButton";
      _bookMarksStripButton.Size = new Size(40, 34);
      _bookMarksStripButton.Text = "#Report/BookMarks";
      _bookMarksStripButton.Click += BookMarksStripButtonClick;

      AutoScaleDimensions = new SizeF(12F, 30F);
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(_gridPanel);
      Controls.Add(_hScrollBar);
      Controls.Add(_vScrollBar);
      Margin = new Padding(6, 7, 6, 7);
      Name = "PresentControl";
      Size = new Size(1152, 1094);
      _gridPanel.ResumeLayout(false);
      _gridPanel.PerformLayout();
      _contextMenu.ResumeLayout(false);
      _toolBar.ResumeLayout(false);
      _toolBar.PerformLayout();
      ResumeLayout(false);
    }

    #endregion

    #endregion
  }
}

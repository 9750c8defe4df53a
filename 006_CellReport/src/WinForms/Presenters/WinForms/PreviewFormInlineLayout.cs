/*
 * Shows a PrintPresenter's document in a print preview window, with a tool strip for printing,
 * page setup, auto-fit width, page navigation and zoom. SetPresenter stores the presenter and
 * builds the preview. Every action that changes the layout calls UpdateDocument, which replaces
 * the preview control with a fresh one and reapplies the chosen zoom. The page buttons move the
 * control's zero-based StartPage and mirror it, one-based, in the read-only page box, while the
 * Application.Idle handler keeps the button states in step until the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CellReport.Presenters.WinForms;
using CellReport.WinForms.Properties;

namespace CellReport.WinForms.Presenters.WinForms
{
   public class PreviewFormInlineLayout : Form
   {
      /// <summary>
      /// Null until SetPresenter; the Idle handler checks it, the click handlers do not.
      /// </summary>
      private PrintPresenter _presenter;
      private System.ComponentModel.IContainer components;
      private ToolStrip _previewToolStrip;
      /// <summary>
      /// Replaced on every UpdateDocument, so a reference kept elsewhere may point to a disposed
      /// control.
      /// </summary>
      internal PrintPreviewControl _previewControl;
      private ToolStripButton _printButton;
      private ToolStripButton _customPageButton;
      private ToolStripButton _autoWidthButton;
      private ToolStripSeparator toolStripSeparator1;
      private ToolStripButton _firstPageButton;
      private ToolStripButton _prevPageButton;
      private ToolStripTextBox _currentPageTextBox;
      private ToolStripButton _nextPageButton;
      private ToolStripButton _lastPageButton;
      private ToolStripSeparator toolStripSeparator2;
      /// <summary>
      /// Created here rather than in InitializeComponent; the constructor fills it and hosts it on
      /// the tool strip.
      /// </summary>
      private ComboBox _scaleComboBox = new ComboBox();

      public PreviewFormInlineLayout()
      {
         InitializeComponent();

         // Application.Idle is a static event, so it keeps this form alive until OnClosed detaches
         // it. Between messages the handler refreshes the toggle and the navigation buttons.
         Application.Idle += Application_Idle;

         // Добавляем ZoomControl
         _scaleComboBox.Width = 100;
         // DropDownList allows only the listed entries to be picked.
         _scaleComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
         _scaleComboBox.Items.Add(new ZoomInfo { Name = "Авто", IsAuto = true, Scale = 1.0 });
         _scaleComboBox.Items.Add(new ZoomInfo { Name = "25%", Scale = 0.25 });
         _scaleComboBox.Items.Add(new ZoomInfo { Name = "50%", Scale = 0.50 });
         _scaleComboBox.Items.Add(new ZoomInfo { Name = "75%", Scale = 0.75 });
         _scaleComboBox.Items.Add(new ZoomInfo { Name = "100%", Scale = 1.00 });
         _scaleComboBox.Items.Add(new ZoomInfo { Name = "150%", Scale = 1.50 });
         _scaleComboBox.Items.Add(new ZoomInfo { Name = "200%", Scale = 2.00 });
         _scaleComboBox.Items.Add(new ZoomInfo { Name = "250%", Scale = 2.50 });
         // The index is set before the handler is attached, so no zoom is applied while the
         // control has no document.
         _scaleComboBox.SelectedIndex = 0;
         _scaleComboBox.SelectedIndexChanged += CcomboBoxSelectedIndexChanged;

         // A ComboBox is not a ToolStripItem, so it is wrapped in a host and added after the
         // second separator.
         ToolStripControlHost toolStripControlHost = new ToolStripControlHost(_scaleComboBox);
         _previewToolStrip.Items.Add(toolStripControlHost);
      }

      /// <summary>
      /// UpdateDocument also calls this directly, with this form as sender.
      /// </summary>
      private void CcomboBoxSelectedIndexChanged(object sender, EventArgs e)
      {
         // When nothing is selected, as yields null and the zoom is left unchanged.
         ZoomInfo zoomInfo = _scaleComboBox.SelectedItem as ZoomInfo;
         if (zoomInfo != null)
         {
            // Setting Zoom switches AutoZoom off in PrintPreviewControl, so AutoZoom must be
            // assigned after it or the "auto" entry would never stay on.
            _previewControl.Zoom = zoomInfo.Scale;
            _previewControl.AutoZoom = zoomInfo.IsAuto;
            // Focus moves from the combo box back to the preview.
            _previewControl.Focus();
         }
      }

      private void Application_Idle(object sender, EventArgs e)
      {
         // Idle can fire before SetPresenter, so every use of the presenter is guarded.
         _autoWidthButton.Checked = _presenter != null && _presenter.Manager.PrintSettings.AutoFitWidthPages > 0;
         // Enabled only past the first page.
         _prevPageButton.Enabled = _firstPageButton.Enabled = _previewControl.StartPage > 0;
         // StartPage is zero-based, so with 5 pages the last one is 4.
         _nextPageButton.Enabled = _lastPageButton.Enabled = _presenter != null && _previewControl.StartPage != _presenter.CountOfPrintedPages - 1;
      }

      protected override void OnClosed(EventArgs e)
      {
         base.OnClosed(e);
         Application.Idle -= Application_Idle;
      }

      /// <summary>
      /// Must be called before any toolbar click, since the handlers use the presenter without
      /// checks.
      /// </summary>
      public void SetPresenter(PrintPresenter presenter)
      {
         // Stored first, since UpdateDocument reads it.
         _presenter = presenter;
         UpdateDocument();
         // The current title keeps its text and gains ' [ name ]' at the end; a second call
         // appends a second bracket.
         Text = string.Format("{0} [ {1} ]", Text, _presenter.Manager.Properties.DocumentName);
      }

      private void UpdateDocument()
      {
         // The fresh control has the default Columns and Rows, not the 3 by 3 set in
         // InitializeComponent.
         Controls.Remove(_previewControl);
         _previewControl.Dispose();
         _previewControl = new PrintPreviewControl();
         Controls.Add(_previewControl);

         _previewControl.Dock = DockStyle.Fill;
         // Docking follows z-order. Bringing the Fill control to the front docks it last, so it
         // takes only the space left beside the tool strip.
         _previewControl.BringToFront();
         // A document is fetched from the presenter each time the control is rebuilt.
         _previewControl.Document = _presenter.GetDocument();

         // The new control starts at StartPage 0, so the page box resets to 1.
         UpdateCurrentPage();
         // A new control starts with default zoom, so the selected zoom entry is applied to it
         // again.
         CcomboBoxSelectedIndexChanged(this, EventArgs.Empty);
      }

      private void _printButton_Click(object sender, EventArgs e)
      {
         _presenter.Print();
      }

      private void _customPrintButton_Click(object sender, EventArgs e)
      {
         _presenter.CustomPrint();
      }

      private void _customPageButton_Click(object sender, EventArgs e)
      {
         // The page-setup dialog is shown first, and the preview is rebuilt after it returns.
         _presenter.ShowCustomPage();
         // Page setup can change the layout, so the document is rebuilt.
         UpdateDocument();
      }

      private void _autoWidthButton_Click(object sender, EventArgs e)
      {
         // Toggles between 0 (off) and 1, and any other nonzero value also turns it off.
         _presenter.Manager.PrintSettings.AutoFitWidthPages = _presenter.Manager.PrintSettings.AutoFitWidthPages == 0 ? 1 : 0;
         // The preview is rebuilt so the new fit setting is applied.
         UpdateDocument();
      }

      private void UpdateCurrentPage()
      {
         // Shown one-based, so StartPage 0 reads "1".
         _currentPageTextBox.Text = (_previewControl.StartPage + 1).ToString();
      }

      private void _firstPageButton_Click(object sender, EventArgs e)
      {
         _previewControl.StartPage = 0;
         UpdateCurrentPage();
      }

      private void _prevPageButton_Click(object sender, EventArgs e)
      {
         // On the first page it stays 0.
         _previewControl.StartPage = _previewControl.StartPage > 0 ? _previewControl.StartPage - 1 : _previewControl.StartPage;
         UpdateCurrentPage();
      }

      private void _nextPageButton_Click(object sender, EventArgs e)
      {
         // With 5 pages, StartPage 4 stays 4.
         _previewControl.StartPage = _previewControl.StartPage < _presenter.CountOfPrintedPages - 1 ? _previewControl.StartPage + 1 : _previewControl.StartPage;
         UpdateCurrentPage();
      }

      private void _lastPageButton_Click(object sender, EventArgs e)
      {
         // Jumps straight to the last zero-based page, e.g. 4 of 5.
         _previewControl.StartPage = _presenter.CountOfPrintedPages - 1;
         UpdateCurrentPage();
      }

      protected override void Dispose(bool disposing)
      {
         // Child controls are released by base.Dispose through the Controls collection; only
         // components is handled here.
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      #region Component Designer generated code

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         _previewToolStrip = new ToolStrip();
         _printButton = new ToolStripButton();
         _customPageButton = new ToolStripButton();
         _autoWidthButton = new ToolStripButton();
         toolStripSeparator1 = new ToolStripSeparator();
         _firstPageButton = new ToolStripButton();
         _prevPageButton = new ToolStripButton();
         _currentPageTextBox = new ToolStripTextBox();
         _nextPageButton = new ToolStripButton();
         _lastPageButton = new ToolStripButton();
         toolStripSeparator2 = new ToolStripSeparator();
         _previewControl = new PrintPreviewControl();
         _previewToolStrip.SuspendLayout();
         SuspendLayout();
         // 
         // _previewToolStrip
         // 
         _previewToolStrip.GripStyle = ToolStripGripStyle.Hidden;
         _previewToolStrip.Items.AddRange(new ToolStripItem[] { _printButton, _customPageButton, _autoWidthButton, toolStripSeparator1, _firstPageButton, _prevPageButton, _currentPageTextBox, _nextPageButton, _lastPageButton, toolStripSeparator2 });
         _previewToolStrip.Location = new Point(0, 0);
         _previewToolStrip.Name = "_previewToolStrip";
         _previewToolStrip.RenderMode = ToolStripRenderMode.System;
         _previewToolStrip.Size = new Size(800, 25);
         _previewToolStrip.TabIndex = 1;
         // 
         // _printButton
         // 
         _printButton.Image = Resources.print;
         _printButton.ImageTransparentColor = Color.Magenta;
         _printButton.Name = "_printButton";
         _printButton.Size = new Size(66, 22);
         _printButton.Text = "Печать";
         _printButton.ToolTipText = "Быстрая печать";
         _printButton.Click += _printButton_Click;
         // 
         // _customPageButton
         // 
         _customPageButton.Image = Resources.print_setup;
         _customPageButton.ImageTransparentColor = Color.Magenta;
         _customPageButton.Name = "_customPageButton";
         _customPageButton.Size = new Size(148, 22);
         _customPageButton.Text = "Параметры страницы";
         _customPageButton.ToolTipText = "Параметры страницы";
         _customPageButton.Click += _customPageButton_Click;
         // 
         // _autoWidthButton
         // 
         _autoWidthButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
         _autoWidthButton.Image = Resources.document_arrow_leftright;
         _autoWidthButton.ImageTransparentColor = Color.Magenta;
         _autoWidthButton.Name = "_autoWidthButton";
         _autoWidthButton.Size = new Size(23, 22);
         _autoWidthButton.ToolTipText = "Автоширина по странице";
         _autoWidthButton.Click += _autoWidthButton_Click;
         // 
         // toolStripSeparator1
         // 
         toolStripSeparator1.Name = "toolStripSeparator1";
         toolStripSeparator1.Size = new Size(6, 25);
         // 
         // _firstPageButton
         // 
         _firstPageButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
         _firstPageButton.Image = Resources.nav_blue_left;
         _firstPageButton.ImageTransparentColor = Color.Magenta;
         _firstPageButton.Name = "_firstPageButton";
         _firstPageButton.Size = new Size(23, 22);
         _firstPageButton.ToolTipText = "Первая страница";
         _firstPageButton.Click += _firstPageButton_Click;
         // 
         // _prevPageButton
         // 
         _prevPageButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
         _prevPageButton.Image = Resources.arrow_left;
         _prevPageButton.ImageTransparentColor = Color.Magenta;
         _prevPageButton.Name = "_prevPageButton";
         _prevPageButton.Size = new Size(23, 22);
         _prevPageButton.Text = "toolStripButton2";
         _prevPageButton.ToolTipText = "Предыдущая страница";
         _prevPageButton.Click += _prevPageButton_Click;
         // 
         // _currentPageTextBox
         // 
         _currentPageTextBox.Enabled = false;
         _currentPageTextBox.Font = new Font("Segoe UI", 9F);
         _currentPageTextBox.MaxLength = 3;
         _currentPageTextBox.Name = "_currentPageTextBox";
         _currentPageTextBox.Size = new Size(30, 25);
         _currentPageTextBox.TextBoxTextAlign = HorizontalAlignment.Right;
         // 
         // _nextPageButton
         // 
         _nextPageButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
         _nextPageButton.Image = Resources.arrow_right;
         _nextPageButton.ImageTransparentColor = Color.Magenta;
         _nextPageButton.Name = "_nextPageButton";
         _nextPageButton.Size = new Size(23, 22);
         _nextPageButton.Text = "toolStripButton3";
         _nextPageButton.ToolTipText = "Следующая страница";
         _nextPageButton.Click += _nextPageButton_Click;
         // 
         // _lastPageButton
         // 
         _lastPageButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
         _lastPageButton.Image = Resources.nav_blue_right;
         _lastPageButton.ImageTransparentColor = Color.Magenta;
         _lastPageButton.Name = "_lastPageButton";
         _lastPageButton.Size = new Size(23, 22);
         _lastPageButton.Text = "toolStripButton4";
         _lastPageButton.ToolTipText = "Последняя страница";
         _lastPageButton.Click += _lastPageButton_Click;
         // 
         // toolStripSeparator2
         // 
         toolStripSeparator2.Name = "toolStripSeparator2";
         toolStripSeparator2.Size = new Size(6, 25);
         // 
         // _previewControl
         // 
         _previewControl.Columns = 3;
         _previewControl.Dock = DockStyle.Fill;
         _previewControl.Location = new Point(0, 25);
         _previewControl.Name = "_previewControl";
         _previewControl.Rows = 3;
         _previewControl.Size = new Size(800, 425);
         _previewControl.TabIndex = 6;
         // 
         // PreviewFormInlineLayout
         // 
         AutoScaleDimensions = new SizeF(6F, 13F);
         AutoScaleMode = AutoScaleMode.Font;
         ClientSize = new Size(800, 450);
         Controls.Add(_previewControl);
         Controls.Add(_previewToolStrip);
         Name = "PreviewFormInlineLayout";
         Text = "Предварительный просмотр";
         WindowState = FormWindowState.Maximized;
         _previewToolStrip.ResumeLayout(false);
         _previewToolStrip.PerformLayout();
         ResumeLayout(false);
         PerformLayout();
      }

      /// <summary>
      /// ToString supplies the text the combo box shows.
      /// </summary>
      private class ZoomInfo
      {
         public bool IsAuto { get; set; }
         public string Name { get; set; }
         public double Scale { get; set; }

         public override string ToString()
         {
            return Name;
         }
      }

      #endregion
   }
}

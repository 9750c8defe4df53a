/*
 * Print preview window driven by a PrintPresenter. SetPresenter stores the presenter and builds
 * the preview from its GetDocument, and each settings change rebuilds the preview control. The
 * toolbar buttons move the control's StartPage and show it, one-based, in the page box. An
 * Application.Idle handler keeps the navigation and auto-width buttons in step with the presenter.
 * A zoom combo box is added to the toolbar at run time and reapplied after each rebuild.
 * SetPresenter must run before any toolbar button is used, since the click handlers call the
 * presenter directly.
 */
using System;
using System.Windows.Forms;
using GP = System.Drawing.Printing;

namespace CellReport.Presenters.WinForms
{
    internal partial class PreviewForm : Form
    {
        #region Fields

        private PrintPresenter _presenter;

        #endregion

        #region Constructors

        public PreviewForm()
        {
            InitializeComponent();
            // Application.Idle is a static event, so this subscription outlives the form unless
            // OnClosed removes it.
            Application.Idle += new EventHandler(Application_Idle);
            _scaleComboBox.Width = 100;
            _scaleComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _scaleComboBox.Items.Add(new ZoomInfo() { Name = "Авто", IsAuto = true, Scale = 1 });
            _scaleComboBox.Items.Add(new ZoomInfo() { Name = "25%", Scale = .25 });
            _scaleComboBox.Items.Add(new ZoomInfo() { Name = "50%", Scale = .5 });
            _scaleComboBox.Items.Add(new ZoomInfo() { Name = "75%", Scale = .75 });
            _scaleComboBox.Items.Add(new ZoomInfo() { Name = "100%", Scale = 1 });
            _scaleComboBox.Items.Add(new ZoomInfo() { Name = "150%", Scale = 1.5 });
            _scaleComboBox.Items.Add(new ZoomInfo() { Name = "200%", Scale = 2 });
            _scaleComboBox.Items.Add(new ZoomInfo() { Name = "250%", Scale = 2.5 });
            _scaleComboBox.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so the initial selection does
            // not fire it; UpdateDocument applies the zoom instead.
            _scaleComboBox.SelectedIndexChanged += new EventHandler(CcomboBoxSelectedIndexChanged);
            var host = new ToolStripControlHost(_scaleComboBox);
            _previewToolStrip.Items.Add(host);
        }

        #endregion

        private readonly ComboBox _scaleComboBox = new ComboBox();

        private class ZoomInfo
        {
            #region Properties

            public bool IsAuto
            { get; set; }

            public string Name
            { get; set; }

            public double Scale
            { get; set; }

            #endregion

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Zoom is set before AutoZoom because setting Zoom on a PrintPreviewControl switches
        /// AutoZoom off; in the other order the automatic item would not stay automatic.
        /// </summary>
        private void CcomboBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            var info = _scaleComboBox.SelectedItem as ZoomInfo;
            if (info != null)
            {
                _previewControl.Zoom = info.Scale;
                _previewControl.AutoZoom = info.IsAuto;
                _previewControl.Focus();
            }
        }

        /// <summary>
        /// Runs whenever the message loop goes idle. Auto-width shows as checked when
        /// AutoFitWidthPages is above zero. The back buttons are disabled at StartPage 0. The
        /// forward buttons are disabled when there is no presenter or StartPage equals
        /// CountOfPrintedPages minus one; with 5 pages, StartPage 4 disables them.
        /// </summary>
        private void Application_Idle(object sender, EventArgs e)
        {
            _autoWidthButton.Checked = _presenter != null && _presenter.Manager.PrintSettings.AutoFitWidthPages > 0;
            var first = _previewControl.StartPage <= 0;
            _prevPageButton.Enabled = _firstPageButton.Enabled = !first;
            var last = _presenter == null || _previewControl.StartPage == _presenter.CountOfPrintedPages - 1;
            _nextPageButton.Enabled = _lastPageButton.Enabled = !last;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Idle -= new EventHandler(Application_Idle);
        }

        public void SetPresenter(PrintPresenter presenter)
        {
            _presenter = presenter;
            UpdateDocument();
            Text = string.Format("{0} [ {1} ]", Text, _presenter.Manager.Properties.DocumentName);
        }

        /// <summary>
        /// Disposes the current preview control and docks a fresh one with default settings.
        /// BringToFront keeps the Fill-docked control front-most in z-order, so it fills only the
        /// space below the toolbar.
        /// </summary>
        private void UpdateDocument()
        {
            Controls.Remove(_previewControl);
            _previewControl.Dispose();
            _previewControl = new PrintPreviewControl();
            Controls.Add(_previewControl);
            _previewControl.Dock = DockStyle.Fill;
            _previewControl.BringToFront();
            _previewControl.Document = _presenter.GetDocument();
            // The fresh control starts at page 0, so the page box is reset and the chosen zoom is
            // reapplied by calling the combo handler directly.
            UpdateCurrentPage();
            CcomboBoxSelectedIndexChanged(this, EventArgs.Empty);
        }

        private void _printButton_Click(object sender, EventArgs e)
        {
            _presenter.Print(null);
        }

        private void _customPrintButton_Click(object sender, EventArgs e)
        {
            _presenter.CustomPrint();
        }

        private void _customPageButton_Click(object sender, EventArgs e)
        {
            _presenter.ShowCustomPage();
            UpdateDocument();
        }

        /// <summary>
        /// Toggles fitting to one page wide: 0 becomes 1, and any nonzero value becomes 0. The
        /// rebuilt document then uses the new setting.
        /// </summary>
        private void _autoWidthButton_Click(object sender, EventArgs e)
        {
            _presenter.Manager.PrintSettings.AutoFitWidthPages =
                _presenter.Manager.PrintSettings.AutoFitWidthPages == 0 ? 1 : 0;
            UpdateDocument();
        }

        private void UpdateCurrentPage()
        {
            _currentPageTextBox.Text = (_previewControl.StartPage + 1).ToString();
        }

        private void _firstPageButton_Click(object sender, EventArgs e)
        {
            _previewControl.StartPage = 0;
            UpdateCurrentPage();
        }

        private void _prevPageButton_Click(object sender, EventArgs e)
        {
            _previewControl.StartPage = _previewControl.StartPage > 0 ?
            _previewControl.StartPage - 1 : _previewControl.StartPage;
            UpdateCurrentPage();
        }

        /// <summary>
        /// Advances only while StartPage is below CountOfPrintedPages minus one; with 3 pages it
        /// stops at StartPage 2.
        /// </summary>
        private void _nextPageButton_Click(object sender, EventArgs e)
        {
            _previewControl.StartPage = _previewControl.StartPage < _presenter.CountOfPrintedPages - 1 ?
            _previewControl.StartPage + 1 : _previewControl.StartPage;
            UpdateCurrentPage();
        }

        private void _lastPageButton_Click(object sender, EventArgs e)
        {
            _previewControl.StartPage = _presenter.CountOfPrintedPages - 1;
            UpdateCurrentPage();
        }
    }
}

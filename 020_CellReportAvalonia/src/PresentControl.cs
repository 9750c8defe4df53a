/*
 * Connects a CellReport view model and its CellManager to the on-screen cell grid, the column and
 * row resizers, two scroll bars and a print split button. When the DataContext becomes a
 * PresentControlViewModel, the control subscribes to its property and printer-list changes,
 * attaches the manager and builds the print flyout. Attaching creates one AvaloniaDisplayPresenter
 * that the cell control and both resizers share. Scroll bar moves write LeftColumn and TopRow into
 * the presenter. Update copies presenter state back into the scroll bars under a guard flag.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Material.Icons;
using CellReport.Avalonia.ViewModels;
using CellReport.Core;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;

namespace CellReport.Avalonia
{
    /// <summary>
    /// Hosts the report canvas with its resizers, scroll bars and the printing flyout.
    /// </summary>
    public partial class PresentControl : UserControl
    {
        private CellControl _cellControl;
        private ColumnResizerControl _columnsResizer;
        private RowResizerControl _rowsResizer;
        private ScrollBar _hScrollBar;
        private ScrollBar _vScrollBar;
        private SplitButton _printSplitButton;
        private AvaloniaDisplayPresenter _presenter;
        /// <summary>
        /// Holds only the per-printer entries, not the action entries, so checkmark updates touch
        /// printers alone; it is cleared and refilled with the flyout.
        /// </summary>
        private readonly List<MenuItem> _printerMenuItems = new();
        private PresentControlViewModel _viewModel;
        /// <summary>
        /// Set while Update writes scroll bar values, so the value-change handlers do not push
        /// those same values back into the presenter.
        /// </summary>
        private bool _updatingScrollBars;

        /// <summary>
        /// The named parts must exist in the XAML, because the handler subscriptions below
        /// dereference them right away.
        /// </summary>
        public PresentControl()
        {
            InitializeComponent();
            _cellControl = this.Find<CellControl>("cellControl");
            _columnsResizer = this.Find<ColumnResizerControl>("columnsResizer");
            _rowsResizer = this.Find<RowResizerControl>("rowsResizer");
            _hScrollBar = this.Find<ScrollBar>("hScrollBar");
            _vScrollBar = this.Find<ScrollBar>("vScrollBar");
            _printSplitButton = this.Find<SplitButton>("printSplitButton");

            _hScrollBar.PropertyChanged += OnHorizontalScrollBarChanged;
            _vScrollBar.PropertyChanged += OnVerticalScrollBarChanged;
            _columnsResizer.LayoutUpdated += OnColumnsResizerLayoutUpdated;
            this.DataContextChanged += OnPresentControlDataContextChanged;
        }

        /// <summary>
        /// Stays null until AttachManager runs with a non-null manager.
        /// </summary>
        public AvaloniaDisplayPresenter Presenter => _presenter;

        private void OnPresentControlDataContextChanged(object sender, System.EventArgs e)
        {
            // Detaches from the previous view model so it no longer drives this control after the
            // DataContext changes.
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.Printers.CollectionChanged -= OnPrintersChanged;
            }

            // Any other DataContext type leaves _viewModel null, with its handlers already
            // removed; an existing presenter is kept.
            _viewModel = DataContext as PresentControlViewModel;
            if (_viewModel == null)
                return;

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.Printers.CollectionChanged += OnPrintersChanged;

            // Manager may still be null here; OnViewModelPropertyChanged attaches it once the
            // property is set.
            if (_viewModel.Manager != null)
            {
                AttachManager(_viewModel.Manager);
            }

            UpdateContextMenuDataContext();
            BuildPrintFlyout();
        }

        private void OnPrintersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            BuildPrintFlyout();
        }

        private void UpdateContextMenuDataContext()
        {
            if (_cellControl.ContextMenu != null)
                _cellControl.ContextMenu.DataContext = _viewModel;
        }

        /// <summary>
        /// Rebuilds the whole flyout: one checkable item per printer, with its name in both Header
        /// and Tag, then the three action items. For example, two printers give 2 printer items, a
        /// separator and 3 actions, 6 items in all. Nothing changes if the flyout is not a
        /// MenuFlyout.
        /// </summary>
        private void BuildPrintFlyout()
        {
            if (_viewModel == null)
                return;

            var menu = _printSplitButton.Flyout as MenuFlyout;
            if (menu == null)
                return;

            menu.Items.Clear();
            _printerMenuItems.Clear();

            foreach (var printer in _viewModel.Printers)
            {
                var item = new MenuItem
                {
                    Header = printer,
                    Tag = printer
                };
                item.Click += OnPrinterMenuClick;
                menu.Items.Add(item);
                _printerMenuItems.Add(item);
            }

            // The separator is skipped when the list is empty, so the flyout then holds only the
            // three actions.
            if (_viewModel.Printers.Count > 0)
                menu.Items.Add(new Separator());

            menu.Items.Add(CreateActionMenuItem(_viewModel.CustomPrintLabel, _viewModel.CustomPrintCommand, MaterialIconKind.PrinterSettings));
            menu.Items.Add(CreateActionMenuItem(_viewModel.PreviewLabel, _viewModel.PrintPreviewCommand, MaterialIconKind.Eye));
            menu.Items.Add(CreateActionMenuItem(_viewModel.PageSetupLabel, _viewModel.PageSetupCommand, MaterialIconKind.FileCog));

            UpdatePrinterCheckmarks();
        }

        /// <summary>
        /// The two style classes let shared styles size and tint the icon like the toolbar icons.
        /// </summary>
        private static MenuItem CreateActionMenuItem(string header, ICommand command, MaterialIconKind iconKind)
        {
            var icon = new Material.Icons.Avalonia.MaterialIcon { Kind = iconKind };
            icon.Classes.Add("toolbar-icon");
            icon.Classes.Add("icon-muted");

            var item = new MenuItem
            {
                Header = header,
                Command = command,
                Icon = icon
            };
            return item;
        }

        private void OnPrinterMenuClick(object sender, RoutedEventArgs e)
        {
            // The selection is stored before PrintCommand runs, so the command prints to the
            // printer that was clicked.
            if (sender is MenuItem mi && mi.Tag is string printerName && _viewModel != null)
            {
                _viewModel.SelectedPrinter = printerName;
                UpdatePrinterCheckmarks();
                _viewModel.PrintCommand.Execute(null);
            }
        }

        private void PrintSplitButton_Click(object sender, RoutedEventArgs e)
        {
            // A click on the main part opens the printer menu instead of printing; the IsOpen
            // check avoids reopening a visible flyout.
            if (_printSplitButton.Flyout != null && !_printSplitButton.Flyout.IsOpen)
            {
                _printSplitButton.Flyout.ShowAt(_printSplitButton);
            }
        }

        private void UpdatePrinterCheckmarks()
        {
            var selected = _viewModel?.SelectedPrinter;
            foreach (var mi in _printerMenuItems)
            {
                var printerName = mi.Tag as string;
                // Matches by exact string; a null selection leaves every printer unchecked.
                mi.IsChecked = printerName != null && printerName == selected;
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The else-if means a Manager change does not run UpdateResizerVisibility here, though
            // Update inside AttachManager does. SelectedPrinter is tested separately so it is
            // handled with either branch.
            if (e.PropertyName == nameof(PresentControlViewModel.Manager) && _viewModel?.Manager != null)
            {
                // Attach when manager is set
                AttachManager(_viewModel.Manager);
            }
            else if (e.PropertyName is nameof(PresentControlViewModel.ShowResizers)
                or nameof(PresentControlViewModel.ShowToolBar))
            {
                UpdateResizerVisibility();
            }

            if (e.PropertyName == nameof(PresentControlViewModel.SelectedPrinter))
            {
                UpdatePrinterCheckmarks();
            }
        }

        /// <summary>
        /// Each call builds a new presenter and replaces the one the child controls held. It also
        /// clears the static design-mode flag for all CellManager users. The presenter is handed to
        /// the children before the view model and Update read it.
        /// </summary>
        public void AttachManager(CellManager manager)
        {
            if (manager == null)
                return;

            CellManager.IsDesignMode = false;
            _presenter = new AvaloniaDisplayPresenter(manager, this, _cellControl);
            _cellControl.Presenter = _presenter;
            _columnsResizer.Presenter = _presenter;
            _rowsResizer.Presenter = _presenter;

            _viewModel?.AttachPresenter(_presenter, this);
            Update();
        }

        private void UpdateResizerVisibility()
        {
            // Resizers stay hidden until a presenter exists, and also in design mode, whatever
            // ShowResizers says.
            bool visible = _presenter != null && _presenter.ShowResizers && !CellManager.IsDesignMode;
            _columnsResizer.IsVisible = visible;
            _rowsResizer.IsVisible = visible;
            UpdateRowResizerTopOffset();
        }

        /// <summary>
        /// Layout passes can change the column resizer height, so the row resizer offset is
        /// recomputed after each one.
        /// </summary>
        private void OnColumnsResizerLayoutUpdated(object sender, System.EventArgs e)
        {
            UpdateRowResizerTopOffset();
        }

        /// <summary>
        /// Starts the row resizer below the column resizer: a visible column resizer 24 pixels high
        /// gives a TopOffset of 24, and a hidden one gives 0.
        /// </summary>
        private void UpdateRowResizerTopOffset()
        {
            _rowsResizer.TopOffset = _columnsResizer.IsVisible
                ? _columnsResizer.Bounds.Height
                : 0;
        }

        private void OnHorizontalScrollBarChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (_updatingScrollBars || _presenter == null)
                return;

            // Only the Value property is acted on; the cast truncates, so a value of 3.7 selects
            // column 3.
            if (e.Property == RangeBase.ValueProperty)
            {
                _presenter.LeftColumn = (int)_hScrollBar.Value;
            }
        }

        private void OnVerticalScrollBarChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (_updatingScrollBars || _presenter == null)
                return;

            if (e.Property == RangeBase.ValueProperty)
            {
                _presenter.TopRow = (int)_vScrollBar.Value;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Syncs the view model and resizers first, then the scroll bars, and repaints last, so the
        /// drawing uses the updated state.
        /// </summary>
        internal void Update()
        {
            if (_presenter == null)
                return;

            _viewModel?.SyncFromPresenter();
            UpdateResizerVisibility();

            _updatingScrollBars = true;
            try
            {
                // The ranges equal the column and row counts, so the top value can reach the last
                // index plus one.
                _hScrollBar.Maximum = _presenter.Manager.ColumnsCount;
                _vScrollBar.Maximum = _presenter.Manager.RowsCount;
                _hScrollBar.Value = _presenter.LeftColumn;
                _vScrollBar.Value = _presenter.TopRow;
            }
            finally
            {
                // The finally block resets the guard even if a setter throws, so user scrolling is
                // never left ignored.
                _updatingScrollBars = false;
            }
            Invalidate();
        }

        internal void Invalidate()
        {
            // The null-conditional calls tolerate a part that was not found.
            _cellControl?.InvalidateVisual();
            _columnsResizer?.InvalidateVisual();
            _rowsResizer?.InvalidateVisual();
        }
    }
}

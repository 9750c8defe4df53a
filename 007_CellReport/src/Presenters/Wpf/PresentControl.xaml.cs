/*
 * Code-behind for the composite view holding the cell control, column and row resizers, and two
 * scroll bars. SetPresenter gives all three views the same presenter and must run before Update or
 * any scroll event, since both read _presenter. Update copies row and column counts and the TopRow
 * and LeftColumn position into the scroll bars, shows or hides the resizer hosts and invalidates
 * the views, while scroll bar changes flow back into the presenter.
 */
using CellReport.Core;
using CellReport.Presenters.WinForms;
using CellReport.WinForms.Presenters;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CellReport.Presenters.Wpf
{
	public partial class PresentControl : System.Windows.Controls.UserControl
	{
		private BaseDisplayPresenter _presenter;

		public PresentControl()
		{
			InitializeComponent();
		}

		public void SetPresenter(DisplayPresenter presenter)
		{
			_cellControl.Presenter = presenter;
			_columnResizer.Presenter = _cellControl.Presenter;
			_rowResizer.Presenter = _cellControl.Presenter;

			_presenter = _cellControl.Presenter;
		}

		internal void Update()
		{
			// Maximum is set before Value so the new position is not clamped to the old range.
			_hScrollBar.Maximum = _presenter.Manager.ColumnsCount;
			_vScrollBar.Maximum = _presenter.Manager.RowsCount;

			_vScrollBar.Value = _presenter.TopRow;
			_hScrollBar.Value = _presenter.LeftColumn;

			_columnResizerHost.Visibility = ShowResizers ? Visibility.Visible : Visibility.Collapsed;
			_rowResizerHost.Visibility = ShowResizers ? Visibility.Visible : Visibility.Collapsed;

			_columnResizer.Invalidate(true);
			_rowResizer.Invalidate(true);
			_cellControl.Invalidate(true);
		}

		private bool ShowResizers => Manager.DisplaySettings.ShowResizers || (Manager.DisplaySettings.ShowDesignerResizers && CellManager.IsDesignMode);
		private CellManager Manager => _presenter.Manager;

		private void HScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Convert.ToInt32 rounds half to even, so 2.5 gives column 2 and 3.5 gives 4.
			_presenter.LeftColumn = Convert.ToInt32(e.NewValue);
		}

		private void VScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			_presenter.TopRow = Convert.ToInt32(e.NewValue);
		}

		public CellReport.Presenters.WinForms.PresentControl GetWinFormsControl()
		{
			return _cellControl;
		}
	}
}

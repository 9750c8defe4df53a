/*
 * Backs a report viewer's toolbar. It mirrors the display settings of a presenter attached through
 * AttachPresenter, pushes user changes back to it, lists installed printers and the report's
 * bookmarks, and routes export, print, search and window commands to services and dialogs. Load
 * sets the manager and fills the printer list. Every command except the window toggle, the
 * bookmark toggle and Copy returns early until a presenter and host are attached. The shared
 * _syncing flag lets values copied from the presenter reach the bound properties without being
 * written back.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using CellReport.Avalonia.Services;
using CellReport.Avalonia.Views;
using CellReport.Core;
using CellReport.Presenters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CellReport.Avalonia.ViewModels;

public partial class PresentControlViewModel : ObservableObject
{
	/// <summary>
	/// Presenter whose settings the bound properties mirror; AttachPresenter replaces it and moves
	/// the toolbar event subscription to the new one.
	/// </summary>
	private BaseDisplayPresenter? _presenter;
	/// <summary>
	/// Visual inside the report window, used to find the owning window for dialogs and to pass to
	/// the export and print services.
	/// </summary>
	private global::Avalonia.Visual? _host;
	/// <summary>
	/// True only while values are copied from the presenter; the change handlers then return early,
	/// so the presenter is neither set again nor redrawn.
	/// </summary>
	private bool _syncing;

	[ObservableProperty]
	private ObservableCollection<string> _printers = new();

	[ObservableProperty]
	private string? _selectedPrinter;

	[ObservableProperty]
	private CellManager? _manager;

	[ObservableProperty]
	private bool _showGridLines;

	[ObservableProperty]
	private bool _showResizers;

	[ObservableProperty]
	private bool _showBookMarks;

	[ObservableProperty]
	private bool _showToolBar = true;

	/// <summary>
	/// Index into ScaleOptions; 3 selects "100%".
	/// </summary>
	[ObservableProperty]
	private int _selectedScaleIndex = 3;

	[ObservableProperty]
	private BookMarkItemViewModel? _selectedBookMark;

	public ObservableCollection<BookMarkItemViewModel> BookMarks { get; } = new();

	public string ExportExcelLabel => ReportLocalization.Get("Report/ExportToExcel");
	public string ExportHtmlLabel => ReportLocalization.Get("Report/ExportToHtml");
	public string ExportImageLabel => ReportLocalization.Get("Report/ExportToImage");
	public string ExportPdfLabel => ReportLocalization.Get("Report/ExportToPdf");
	public string SaveLabel => ReportLocalization.Get("Report/Save");
	public string FindLabel => ReportLocalization.Get("Report/Search");
	public string GoToRowLabel => ReportLocalization.Get("Report/GoToLine");
	public string BookMarksLabel => ReportLocalization.Get("Report/BookMarks");
	public string ShowGridLabel => ReportLocalization.Get("Report/ShowHideGrid");
	public string ShowResizersLabel => ReportLocalization.Get("Report/ShowHideHeaders");
	public string ScaleLabel => ReportLocalization.Get("Report/Scale");
	public string PrintLabel => ReportLocalization.Get("Report/Print");
	public string CustomPrintLabel => ReportLocalization.Get("Report/CustomPrint");
	public string PreviewLabel => ReportLocalization.Get("Report/Preview");
	public string PageSetupLabel => ReportLocalization.Get("Report/PageSettings");
	public string AutoFitPageLabel => ReportLocalization.Get("Report/AutoFitPage");
	public string CopyLabel => ReportLocalization.Get("Report/Copy");
	public string FullScreenLabel => ReportLocalization.Get("Report/FullScreen");

	/// <summary>
	/// Positions matter, since GetScaleIndex and OnSelectedScaleIndexChanged work by index, and
	/// each entry must be an integer followed by "%" because both strip the sign and parse the
	/// rest.
	/// </summary>
	public string[] ScaleOptions { get; } = { "50%", "75%", "85%", "100%", "125%", "150%", "175%", "200%", "300%", "500%" };

	public void Load(CellManager? manager)
	{
		Manager = manager;
		LoadPrinters();
	}

	private void LoadPrinters()
	{
		Printers.Clear();
		foreach (var printer in WindowsPrinterService.GetInstalledPrinters())
		{
			Printers.Add(printer);
		}

		// With no default printer the first installed one is used, and null when the list is
		// empty.
		SelectedPrinter = WindowsPrinterService.GetDefaultPrinter() ?? (Printers.Count > 0 ? Printers[0] : null);
	}

	public void AttachPresenter(BaseDisplayPresenter presenter, global::Avalonia.Visual host)
	{
		// Unsubscribe first so toolbar changes from a replaced presenter no longer reach this view
		// model.
		if (_presenter != null)
		{
			_presenter.ShowToolBarChanged -= OnPresenterShowToolBarChanged;
		}

		_presenter = presenter;
		_host = host;
		_presenter.ShowToolBarChanged += OnPresenterShowToolBarChanged;
		// Both calls read _presenter, so they must follow the assignment above.
		LoadBookMarks();
		SyncFromPresenter();
	}

	public void SyncFromPresenter()
	{
		if (_presenter == null)
		{
			return;
		}

		_syncing = true;
		try
		{
			ShowGridLines = _presenter.ShowGridLines;
			ShowResizers = _presenter.ShowResizers;
			ShowBookMarks = _presenter.ShowBookMarks;
			ShowToolBar = _presenter.ShowToolBar;
			// A scale with no matching option shows 100% without changing the presenter, because
			// the handler skips while _syncing is set.
			SelectedScaleIndex = GetScaleIndex(_presenter.Scale);
		}
		finally
		{
			_syncing = false;
		}
	}

	private void LoadBookMarks()
	{
		BookMarks.Clear();
		if (_presenter == null)
		{
			return;
		}

		// Manager is assumed to be non-null on an attached presenter.
		foreach (var bookMark in _presenter.Manager!.GetBookMarks())
		{
			BookMarks.Add(new BookMarkItemViewModel(bookMark));
		}
	}

	private int GetScaleIndex(float scale)
	{
		// For example, 1.25f becomes 125 and matches index 4, while 0.333f rounds to 33, matches
		// nothing and falls back to 3.
		var scalePercent = (int)Math.Round(scale * 100);
		for (var i = 0; i < ScaleOptions.Length; i++)
		{
			if (int.Parse(ScaleOptions[i].TrimEnd('%'), CultureInfo.InvariantCulture) == scalePercent)
			{
				return i;
			}
		}

		return 3;
	}

	/// <summary>
	/// Raised by the presenter when its toolbar visibility changes; only that one flag is copied
	/// back.
	/// </summary>
	private void OnPresenterShowToolBarChanged(object? sender, EventArgs e)
	{
		if (_presenter == null)
		{
			return;
		}

		_syncing = true;
		try
		{
			ShowToolBar = _presenter.ShowToolBar;
		}
		finally
		{
			_syncing = false;
		}
	}

	[RelayCommand]
	private async Task ExportExcelAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		await ReportExportService.ExportExcelAsync(_host, _presenter, true);
	}

	[RelayCommand]
	private async Task ExportHtmlAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		await ReportExportService.ExportHtmlAsync(_host, _presenter, true);
	}

	[RelayCommand]
	private async Task ExportImageAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		await ReportExportService.ExportImageAsync(_host, _presenter, true);
	}

	[RelayCommand]
	private async Task ExportPdfAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		await ReportExportService.ExportPdfAsync(_host, _presenter, true);
	}

	[RelayCommand]
	private async Task SaveAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		await ReportExportService.SaveAsync(_host, _presenter);
	}

	[RelayCommand]
	private async Task PrintAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		// SelectedPrinter may be null when no printer was found; CustomPrint instead passes true
		// and no printer.
		await ReportPrintService.PrintAsync(_host, _presenter.Manager!, false, SelectedPrinter);
	}

	[RelayCommand]
	private async Task CustomPrintAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		await ReportPrintService.PrintAsync(_host, _presenter.Manager!, true, null);
	}

	[RelayCommand]
	private async Task PrintPreviewAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		await ReportPrintService.ShowPreviewAsync(_host, _presenter.Manager!);
	}

	[RelayCommand]
	private async Task PageSetupAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		await ReportPrintService.ShowPageSetupAsync(_host, _presenter.Manager!);
	}

	[RelayCommand]
	private async Task FindAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		// Dialogs need an owning Window; if the host's top level is not a window, the command does
		// nothing.
		var owner = global::Avalonia.Controls.TopLevel.GetTopLevel(_host) as global::Avalonia.Controls.Window;
		if (owner == null)
		{
			return;
		}

		await new FindDialog(_presenter).ShowDialog(owner);
	}

	[RelayCommand]
	private async Task GoToRowAsync()
	{
		if (_presenter == null || _host == null)
		{
			return;
		}

		var owner = global::Avalonia.Controls.TopLevel.GetTopLevel(_host) as global::Avalonia.Controls.Window;
		if (owner == null)
		{
			return;
		}

		// The dialog gets the current row and the row count of the manager.
		var viewModel = new GoToRowDialogViewModel(_presenter.CurrentCell.Row, _presenter.Manager!.RowsCount);
		var dialog = new GoToRowDialog(viewModel);
		var result = await dialog.ShowDialog<bool?>(owner);
		// The row moves only when the dialog returns true and its view model also reports success.
		if (result == true && viewModel.DialogResult)
		{
			// SelectedRow is treated as one-based, so entering 10 moves to row index 9 in the same
			// column.
			_presenter.CurrentCell = new CellLocation
			{
				Column = _presenter.CurrentCell.Column,
				Row = viewModel.SelectedRow - 1
			};
		}
	}

	[RelayCommand]
	private void Copy()
	{
		// The same copy as Ctrl+C: the selection, or the current cell in design mode.
		(_presenter as AvaloniaDisplayPresenter)?.CopySelectionToClipboard();
	}

	[RelayCommand]
	private void FullScreen()
	{
		// The window that hosts the report switches between full screen and its normal state.
		if (_host == null || global::Avalonia.Controls.TopLevel.GetTopLevel(_host) is not global::Avalonia.Controls.Window owner)
		{
			return;
		}

		owner.WindowState = owner.WindowState == global::Avalonia.Controls.WindowState.FullScreen
			? global::Avalonia.Controls.WindowState.Normal
			: global::Avalonia.Controls.WindowState.FullScreen;
	}

	[RelayCommand]
	private void ToggleBookMarks()
	{
		// Setting the property runs OnShowBookMarksChanged, which applies the value to the
		// presenter.
		ShowBookMarks = !ShowBookMarks;
	}

	partial void OnShowGridLinesChanged(bool value)
	{
		if (_syncing || _presenter == null)
		{
			return;
		}

		_presenter.ShowGridLines = value;
		// Each setting change is followed by Update so the presenter redraws with it.
		_presenter.Update();
	}

	partial void OnShowResizersChanged(bool value)
	{
		if (_syncing || _presenter == null)
		{
			return;
		}

		_presenter.ShowResizers = value;
		_presenter.Update();
	}

	partial void OnShowBookMarksChanged(bool value)
	{
		if (_syncing || _presenter == null)
		{
			return;
		}

		_presenter.ShowBookMarks = value;
		_presenter.Update();
	}

	partial void OnSelectedScaleIndexChanged(int value)
	{
		// Out-of-range indices, such as -1 from a cleared selection, are ignored.
		if (_syncing || _presenter == null || value < 0 || value >= ScaleOptions.Length)
		{
			return;
		}

		var scale = ScaleOptions[value].Replace("%", string.Empty);
		// For example, "125%" becomes "125" and then a scale of 1.25f.
		_presenter.Scale = float.Parse(scale, CultureInfo.InvariantCulture) / 100f;
		_presenter.Update();
	}

	/// <summary>
	/// Unlike the other handlers this ignores _syncing; a null selection does nothing.
	/// </summary>
	partial void OnSelectedBookMarkChanged(BookMarkItemViewModel? value)
	{
		if (value == null || _presenter == null)
		{
			return;
		}

		// The bookmarked row is scrolled to the top, and then its cell becomes current.
		_presenter.TopRow = value.Location.Row;
		_presenter.CurrentCell = value.Location;
	}
}

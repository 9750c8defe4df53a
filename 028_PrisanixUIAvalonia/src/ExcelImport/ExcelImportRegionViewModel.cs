/*
 * Drives the first import step: it loads the sheet into a presenter with no toolbar, relies on the
 * view to attach its PresentControl, and on Next turns the current selection into an
 * ExcelDataRegion. The close callback gets true only after a non-empty region is stored in Result,
 * while Cancel passes false. A failed attempt keeps the dialog open and reports the problem
 * through StatusText.
 */
using System;
using CellReport.Avalonia;
using CellReport.Avalonia.ViewModels;
using CellReport.Core;
using CellReport.Presenters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ExcelImport
{
    /// <summary>
    /// Excel import step 1: shows the file in PresentControl and reports the user's cell selection
    /// (<see cref="BaseDisplayPresenter.HaveSelection"/>) plus a header checkbox.
    /// </summary>
    public partial class ExcelImportRegionViewModel : ObservableObject
    {
        private readonly Action<bool> _close;
        private PresentControl? _presentControl;

        [ObservableProperty]
        private bool _firstRowIsHeader = true;

        [ObservableProperty]
        private string _statusText = string.Empty;

        public ExcelImportRegionViewModel(CellManager manager, Action<bool> close)
        {
            _close = close ?? throw new ArgumentNullException(nameof(close));
            Manager = manager ?? throw new ArgumentNullException(nameof(manager));
            Presenter = new PresentControlViewModel
            {
                ShowToolBar = false
            };
            Presenter.Load(manager);
            HintText = L.Get("#ExcelImport/SelectRegionHint");
        }

        public CellManager Manager { get; }
        public PresentControlViewModel Presenter { get; }
        public string HintText { get; }
        public ExcelDataRegion? Result { get; private set; }

        /// <summary>
        /// The view has to call this before Next runs; without a control, the selection lookup
        /// receives null and Next reports that nothing is selected.
        /// </summary>
        public void AttachPresentControl(PresentControl? control)
        {
            _presentControl = control;
        }

        [RelayCommand]
        private void Next()
        {
            if (!ExcelImportRegionExtractor.TryGetSelection(_presentControl?.Presenter,
                    out CellLocation start,
                    out CellLocation end))
            {
                StatusText = L.Get("#ExcelImport/NoSelection");
                return;
            }

            // Result is assigned before the emptiness check, so after a region with no data rows
            // it still holds that empty region while the dialog stays open.
            Result = ExcelImportRegionExtractor.Extract(Manager, start, end, FirstRowIsHeader);
            if (Result.Rows.Count == 0)
            {
                StatusText = L.Get("#ExcelImport/EmptyRegion");
                return;
            }

            _close(true);
        }

        [RelayCommand]
        private void Cancel() => _close(false);
    }
}

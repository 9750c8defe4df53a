/*
 * Shows a loaded sheet in a presenter set to selection mode so the user can mark a cell range,
 * which becomes an ExcelDataRegion when Forward is pressed. The static ShowDialog creates, shows
 * and disposes the form and returns Result only after an OK close. A missing selection or a region
 * with no rows keeps the form open and shows a message in the status label.
 */
using System;
using System.Windows.Forms;

using CellReport.Core;
using CellReport.Presenters.WinForms;

using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
	partial class ExcelImportRegionForm : Form
	{
		private readonly CellManager _manager;
		private readonly DisplayPresenter _presenter;

		public ExcelImportRegionForm( CellManager manager )
		{
			_manager = manager ?? throw new ArgumentNullException( nameof( manager ) );
			InitializeComponent();
			// The presenter is created after InitializeComponent because it needs _presenterHost
			// to exist; it runs with the toolbar hidden and selection mode on.
			_presenter = new DisplayPresenter( _manager, _presenterHost, null ) { ShowToolBar = false, IsSelectionMode = true };
		}

		public ExcelDataRegion Result { get; private set; }

		/// <summary>Применяет локализацию к элементам после создания всех дочерних контролов.</summary>
		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			LocalHelper.LocalizeForm( this );
		}

		private void NextButtonClick( object sender, EventArgs e )
		{
			if ( !ExcelImportRegionExtractor.TryGetSelection( _presenter, out var first, out var last ) )
			{
				_statusLabel.Text = LocalHelper.GetLocalString( "#ExcelImport/NoSelection" );
				return;
			}

			// Result is set before the row check, so it stays filled after an empty region, but
			// ShowDialog returns it only when DialogResult is OK.
			Result = ExcelImportRegionExtractor.Extract( _manager, first, last, _firstRowIsHeaderCheckBox.Checked );
			if ( Result.Rows.Count == 0 )
			{
				_statusLabel.Text = LocalHelper.GetLocalString( "#ExcelImport/EmptyRegion" );
				return;
			}

			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>Показывает форму выбора области в модальном режиме. Возвращает null при отмене.</summary>
		public static ExcelDataRegion ShowDialog( IWin32Window owner, CellManager manager )
		{
			using ( var form = new ExcelImportRegionForm( manager ) )
			{
				return form.ShowDialog( owner ) == DialogResult.OK ? form.Result : null;
			}
		}
	}
}

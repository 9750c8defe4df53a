/*
 * Modal report for a finished import: the bold label shows the inserted, skipped and created
 * dictionary item counts, and the read-only text box lists the result messages, one per line.
 */
using System;
using System.Windows.Forms;

using Prisanix.UI.Abstractions.Localization;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
	partial class ExcelImportSummaryForm: Form
	{
		public ExcelImportSummaryForm( ExcelImportApplyResult result )
		{
			InitializeComponent();
			// A null result is replaced by a new ExcelImportApplyResult, so ApplyResult never
			// dereferences null and still fills the label.
			ApplyResult( result ?? new ExcelImportApplyResult() );
		}

		/// <summary>Применяет локализацию к элементам после создания всех дочерних контролов.</summary>
		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			LocalHelper.LocalizeForm( this );
		}

		private void ApplyResult( ExcelImportApplyResult result )
		{
			_summaryLabel.Text = UiLocalizer.Format( "#ExcelImport/Summary", result.Inserted, result.Skipped, result.CreatedDictionaryItems );
			_detailsTextBox.Text = result.Messages.Count == 0 ? string.Empty : string.Join( Environment.NewLine, result.Messages );
		}

		/// <summary>Модально показывает сводку.</summary>
		public static void ShowDialog( IWin32Window owner, ExcelImportApplyResult result )
		{
			using ( var form = new ExcelImportSummaryForm( result ) )
			{
				form.ShowDialog( owner );
			}
		}
	}
}

/*
 * Runs the Excel import into a document table part as a chain of modal steps. It reads a sheet
 * from a given or chosen file, asks for the region, maps columns to importable fields and asks for
 * a template group for each dictionary that would get new items. It then applies the rows and
 * shows a summary. Each step returns null on cancel or failure, and Run stops with false at the
 * first null, so nothing is applied unless every earlier step completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using CellReport.Core;

using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Localization;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
	static class ExcelImportWizard
	{
		/// <summary>
		/// Запускает мастер импорта: файл -> область -> сопоставление -> выбор справочников -> вставка -> сводка.
		/// Возвращает true, если строки были вставлены.
		/// </summary>
		public static bool Run( IWin32Window owner, DocumentTableObject table, DocTablePartMetadata tablePart, string documentName, string filePath = null )
		{
			// Missing arguments end the wizard with false, and no dialog is shown.
			if ( owner == null || table == null || tablePart == null )
				return false;

			CellManager manager;
			try
			{
				manager = string.IsNullOrEmpty( filePath )
					? SelectAndImport( owner )
					: ImportFile( owner, filePath );
			}
			catch ( Exception exception )
			{
				// The error dialog uses the inner exception's message when there is one, otherwise
				// the outer message.
				UiServices.Current.Dialogs.ShowError( exception.InnerException?.Message ?? exception.Message, owner: owner );
				return false;
			}
			if ( manager == null )
				return false;

			// A sheet with zero rows or zero columns has no cells to select, so it is rejected
			// before the region form opens.
			if ( manager.RowsCount <= 0 || manager.ColumnsCount <= 0 )
			{
				UiServices.Current.Dialogs.ShowError( LocalHelper.GetLocalString( "#ExcelImport/EmptyFile" ), owner: owner );
				return false;
			}

			var region = ExcelImportRegionForm.ShowDialog( owner, manager );
			if ( region == null )
				return false;

			var mappings = ExcelImportMappingForm.ShowDialog( owner, region, ExcelImportFields.GetImportableFields( tablePart ) );
			if ( mappings == null )
				return false;

			var templates = AskTemplates( owner, table, tablePart, region, mappings );
			if ( templates == null )
				return false;

			var result = ExcelImportApplier.Apply( table, tablePart, region, mappings, templates );
			ExcelImportSummaryForm.ShowDialog( owner, result );
			// The summary is shown even when nothing was inserted. True means at least one row
			// went in: for example, 0 inserted and 3 skipped returns false.
			return result.Inserted > 0;
		}

		/// <summary>Запрашивает файл и возвращает прочитанный лист; null - файл не выбран.</summary>
		private static CellManager SelectAndImport( IWin32Window owner )
		{
			using ( var dialog = new OpenFileDialog() )
			{
				dialog.Title = LocalHelper.GetLocalString( "#ExcelImport/SelectFile" );
				dialog.Filter = "Excel|*.xlsx;*.xls|All|*.*";
				dialog.CheckFileExists = true;
				if ( dialog.ShowDialog( owner ) != DialogResult.OK )
					return null;

				return ImportFile( owner, dialog.FileName );
			}
		}

		/// <summary>Читает указанный Excel-файл; при ошибке чтения показывает сообщение.</summary>
		private static CellManager ImportFile( IWin32Window owner, string filePath )
		{
			// An empty or missing path returns null without any message, so Run returns false
			// quietly.
			if ( string.IsNullOrEmpty( filePath ) || !File.Exists( filePath ) )
				return null;

			try
			{
				return CellReportExcelImporter.Import( filePath );
			}
			catch ( Exception exception )
			{
				UiServices.Current.Dialogs.ShowError( exception.InnerException?.Message ?? exception.Message, owner: owner );
				return null;
			}
		}

		/// <summary>Спрашивает шаблон для каждого справочника, куда нужно добавить новые значения. null - отмена.</summary>
		private static Dictionary<string, DictionaryObject> AskTemplates( IWin32Window owner, DocumentTableObject table, DocTablePartMetadata tablePart, ExcelDataRegion region, IReadOnlyList<ExcelColumnMapping> mappings )
		{
			// Keys ignore case, so dictionary names that differ only in case share one entry, and
			// the last choice for such a name wins.
			var result = new Dictionary<string, DictionaryObject>( StringComparer.OrdinalIgnoreCase );
			foreach ( var plan in ExcelImportApplier.CollectCreatePlans( table, tablePart, region, mappings ) )
			{
				// Only dictionaries that allow creation and have at least one new value need a
				// template. If no plan qualifies, the method returns an empty, non-null map and
				// the import continues.
				if ( !plan.CanCreate || plan.NewNames.Count == 0 )
					continue;

				var dictionaryTitle = GetDictionaryTitle( plan.DictionaryName );
				UiServices.Current.Dialogs.Show(
					UiLocalizer.Format( "#ExcelImport/SelectTemplateHint", plan.NewNames.Count, dictionaryTitle ),
					LocalHelper.GetLocalString( "#ExcelImport/SelectTemplateTitle" ),
					UiDialogButtons.Ok,
					UiMessageIcon.Information,
					owner );

				DictionaryObject chosen = null;
				// The callback returns true to keep the selection dialog open and false to close
				// it. Only a non-empty choice that passes the Groups check closes the dialog and
				// sets chosen.
				ActionDialogs.SelectDictionary(
					plan.DictionaryName,
					null,
					DictionaryStatusFilter.All,
					DictionaryTypeFilter.All,
					items =>
					{
						var item = items?.FirstOrDefault();
						if ( item == null )
							return true; //пустой выбор - остаемся в форме

						if ( !DictionaryUtils.CheckDictionarySelect( DictionaryStatusFilter.All, DictionaryTypeFilter.Groups, item ) )
							return true; //выбрана не группа верхнего уровня

						chosen = item;
						return false; //закрыть
					} );

				if ( chosen == null )
					return null; //шаблон не выбран - отмена всего импорта

				result[plan.DictionaryName] = chosen;
			}
			return result;
		}

		private static string GetDictionaryTitle( string dictionaryName )
		{
			var metadata = KApp.Context?.Metadata?.GetDictionary( dictionaryName );
			// Falls back to the raw dictionary name when the context, its metadata or the local
			// name is missing.
			return !string.IsNullOrEmpty( metadata?.LocalName ) ? UiLocalizer.Text( metadata.LocalName ) : dictionaryName;
		}
	}
}

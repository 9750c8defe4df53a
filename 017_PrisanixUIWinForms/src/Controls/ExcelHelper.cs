/*
 * Lets the user pick an Excel workbook and loads its first sheet into a DataTable, turning the
 * first row of each sheet into column names. Read and parse errors all come out as IOException,
 * which the dialog path turns into an error message and a null result.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using ExcelDataReader;

using Prisanix.Core;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls
{
	public static class ExcelHelper
	{
		/// <summary>
		/// Получение данных из файла Excel.
		/// Определяет наличие заголовков таблицы.
		/// </summary>
		/// <returns>Возвращает таблицу с данными.</returns>
		public static DataTable SelectAndReadExcelFile()
		{
			string fileName;
			using (var openFileDialog = new OpenFileDialog())
			{
				openFileDialog.Filter = @"Файлы Excel (*.xls;*.xlsx)|*.xls;*.xlsx";
				openFileDialog.CheckFileExists = true;
				openFileDialog.CheckPathExists = true;

				// If the dialog is cancelled or the file name is empty, null is returned and
				// nothing is read.
				if (openFileDialog.ShowDialog() == DialogResult.OK && openFileDialog.FileName.Length > 0)
					fileName = openFileDialog.FileName;
				else
					return null;
			}
			try
			{
				return ReadExcelFile(fileName);
			}
			catch (IOException)
			{
				UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#Utils/ExcelOpenFileError"));
				return null;
			}
		}

		/// <summary>
		/// Чтение данных из файла Excel.
		/// Производит определение заголовков.
		/// </summary>
		/// <param name="fileName">Имя файла.</param>
		/// <returns>Возвращает таблицу с данными.</returns>
		public static DataTable ReadExcelFile(string fileName)
		{
			try
			{
				using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
				{
					// Only a .xlsx extension, in any case, selects the OpenXml reader; every other
					// extension, including none, goes to the binary reader.
					using (var excelReader = (Path.GetExtension(fileName) ?? string.Empty).ToUpper() == ".XLSX"
						? ExcelReaderFactory.CreateOpenXmlReader(stream)
						: ExcelReaderFactory.CreateBinaryReader(stream))
					{
						DataSet result = excelReader.AsDataSet();

						foreach (DataTable dataTable in result.Tables)
						{
							if (dataTable.Rows.Count > 0)
							{
								// Find header
								for (int i = 0; i < dataTable.Columns.Count; i++)
								{
									string columnValue = dataTable.Rows[0][dataTable.Columns[i]].ToString().Trim();
									// Empty cells and names already held by another column leave
									// the column name as it was, so first-row values "Id", "",
									// "Id" rename only the first column.
									if (string.IsNullOrEmpty(columnValue) || dataTable.Columns.Cast<DataColumn>().Any(c => c.ColumnName == columnValue))
										continue;
									dataTable.Columns[i].ColumnName = columnValue;
								}
								// Delete only marks the header row as deleted; AcceptChanges then
								// removes it, leaving just the data rows.
								dataTable.Rows[0].Delete();
								dataTable.AcceptChanges();
							}
						}
						// The result of each spreadsheet is in result.Tables
						if (result.Tables.Count > 0)
							return result.Tables[0];
					}
				}
			}
			catch (IOException)
			{
				// An IOException is rethrown unchanged so the general catch below does not wrap it
				// a second time.
				throw;
			}
			catch (Exception e)
			{
				// A corrupt file is reported like an unreadable one.
				throw new IOException(e.Message, e);
			}
			// Reached only when the workbook has no sheets.
			return null;
		}
	}
}

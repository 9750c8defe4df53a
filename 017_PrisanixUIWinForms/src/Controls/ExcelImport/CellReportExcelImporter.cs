/*
 * Turns the first sheet of an Excel workbook into a CellManager, cell by cell, with rows and
 * columns at the same zero-based positions as in the sheet. The workbook is read whole into a
 * DataSet before any cells are built. The content of each cell is chosen from the runtime type of
 * the value ExcelDataReader returns.
 */
using System;
using System.Data;
using System.IO;
using CellReport.Core;
using CellReport.Core.Contents;
using ExcelDataReader;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
    /// <summary>
    /// Reads the first sheet of an Excel file (.xlsx or .xls) into a cell sheet: numbers become
    /// decimal cells, dates date cells and everything else text cells; empty values stay empty.
    /// </summary>
    public static class CellReportExcelImporter
    {
        public static CellManager Import(string filePath)
        {
            DataSet dataSet;
            // FileShare.ReadWrite lets the file be read while another program still has it open
            // for writing.
            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = string.Equals(Path.GetExtension(filePath), ".xls", StringComparison.OrdinalIgnoreCase)
                ? ExcelReaderFactory.CreateBinaryReader(stream)
                : ExcelReaderFactory.CreateOpenXmlReader(stream))
            {
                // With no configuration every row, the first included, is data, so no header row
                // is dropped.
                dataSet = reader.AsDataSet();
            }

            // A workbook with no sheets gives an empty table and so a blank sheet.
            DataTable table = dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
            // The sheet is at least one row by one column, even when the table is empty.
            var manager = new CellManager(Math.Max(1, table.Rows.Count), Math.Max(1, table.Columns.Count));
            for (int row = 0; row < table.Rows.Count; row++)
            {
                for (int column = 0; column < table.Columns.Count; column++)
                {
                    object value = table.Rows[row][column];
                    if (value == null || value is DBNull || value is string s && s.Length == 0)
                        continue;
                    Cell cell = manager.CreateCell(row, column);
                    switch (value)
                    {
                        case DateTime date:
                            cell.Content = new DateTimeContent(manager) { Value = date };
                            break;
                        case double _:
                        case float _:
                        case decimal _:
                        case int _:
                        case long _:
                            // A double too large for decimal makes Convert.ToDecimal throw
                            // OverflowException; booleans and other types fall to text, for
                            // example true becomes "True".
                            cell.Content = new DecimalContent(manager) { Value = Convert.ToDecimal(value) };
                            break;
                        default:
                            cell.Content = new TextContent(manager) { Text = Convert.ToString(value) };
                            break;
                    }
                }
            }
            return manager;
        }
    }
}

// Stand-in for the ExcelDataReader.DataSet package (its AsDataSet extension), which no registry serves.
// Only the member the callers use is here: IExcelDataReader.AsDataSet(), copying every sheet into a
// DataTable of the returned DataSet (columns Column0, Column1, ... of type object, one row per sheet row).
using System;
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader self)
        {
            if (self == null)
                throw new ArgumentNullException(nameof(self));

            self.Reset();
            var result = new DataSet();
            do
            {
                var table = new DataTable(UniqueName(result, self.Name));
                table.BeginLoadData();
                while (self.Read())
                {
                    int fieldCount = self.FieldCount;
                    while (table.Columns.Count < fieldCount)
                        table.Columns.Add("Column" + table.Columns.Count, typeof(object));

                    var values = new object[table.Columns.Count];
                    for (int i = 0; i < fieldCount; i++)
                        values[i] = self.GetValue(i) ?? DBNull.Value;
                    for (int i = fieldCount; i < values.Length; i++)
                        values[i] = DBNull.Value;
                    table.Rows.Add(values);
                }
                table.EndLoadData();
                result.Tables.Add(table);
            }
            while (self.NextResult());

            result.AcceptChanges();
            return result;
        }

        private static string UniqueName(DataSet dataSet, string name)
        {
            if (string.IsNullOrEmpty(name))
                name = "Sheet" + (dataSet.Tables.Count + 1);
            var candidate = name;
            for (int i = 1; dataSet.Tables.Contains(candidate); i++)
                candidate = name + "_" + i;
            return candidate;
        }
    }
}

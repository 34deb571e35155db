// Stand-in for the ExcelDataReader.DataSet package (ExcelDataReaderExtensions.AsDataSet), which is not served here: it reads
// every worksheet of the reader into a DataTable named after the sheet, one row a spreadsheet row, columns Column0, Column1, ...
using System;
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader self)
        {
            var result = new DataSet();
            do
            {
                var table = new DataTable(self.Name);
                while (self.Read())
                {
                    while (table.Columns.Count < self.FieldCount)
                        table.Columns.Add("Column" + table.Columns.Count, typeof(object));
                    DataRow row = table.NewRow();
                    for (int i = 0; i < self.FieldCount; i++)
                        row[i] = self.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(row);
                }
                result.Tables.Add(table);
            }
            while (self.NextResult());
            return result;
        }
    }
}

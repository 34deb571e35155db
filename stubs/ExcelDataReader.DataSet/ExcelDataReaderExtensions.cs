// Stand-in for the ExcelDataReader.DataSet package (ExcelDataReaderExtensions.AsDataSet), which is not served here: it reads
// every worksheet of the reader into a DataTable named after the sheet, one row a spreadsheet row, columns Column0, Column1, ...
// (or, with UseHeaderRow, named after the first row's cells, which then is no data row).
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader self)
        {
            return AsDataSet(self, null);
        }

        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration)
        {
            var result = new DataSet();
            do
            {
                var table = new DataTable(self.Name);
                bool header = configuration?.ConfigureDataTable?.Invoke(self)?.UseHeaderRow ?? false;
                while (self.Read())
                {
                    if (header)
                    {
                        for (int i = 0; i < self.FieldCount; i++)
                        {
                            string name = Convert.ToString(self.GetValue(i));
                            if (string.IsNullOrEmpty(name)) name = "Column" + i;
                            string unique = name;
                            for (int n = 1; table.Columns.Contains(unique); n++) unique = name + "_" + n;
                            table.Columns.Add(unique, typeof(object));
                        }
                        header = false;
                        continue;
                    }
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

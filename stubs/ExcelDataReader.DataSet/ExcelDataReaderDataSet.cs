// Stand-in for ExcelDataReader.DataSet: AsDataSet reads every sheet of an IExcelDataReader into a DataTable.
// Limit: only the UseHeaderRow setting is known; columns are of type object.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader oReader, ExcelDataSetConfiguration oConfig)
        {
            DataSet oDs = new DataSet();
            do
            {
                ExcelDataTableConfiguration oTableConfig = oConfig?.ConfigureDataTable?.Invoke(oReader) ?? new ExcelDataTableConfiguration();
                DataTable oTable = new DataTable(oReader.Name);
                bool bHeader = oTableConfig.UseHeaderRow;
                while (oReader.Read())
                {
                    object[] oValues = new object[oReader.FieldCount];
                    for (int i = 0; i < oValues.Length; i++) oValues[i] = oReader.GetValue(i) ?? DBNull.Value;
                    while (oTable.Columns.Count < oValues.Length)
                        oTable.Columns.Add(bHeader ? Convert.ToString(oValues[oTable.Columns.Count]) : null, typeof(object));
                    if (bHeader) { bHeader = false; continue; }
                    oTable.Rows.Add(oValues);
                }
                oDs.Tables.Add(oTable);
            } while (oReader.NextResult());
            return oDs;
        }
    }
}

using System;
using DevExpress.Spreadsheet;

namespace Wrench_FileManager
{
    /// <summary>
    /// Holds one DevExpress workbook for ReadFromExcel: the file is opened once and its sheets are
    /// then fetched by name.
    /// </summary>
    public class CDevExpress
    {
        #region Variables
        private Workbook moWorkbook = null;
        #endregion

        #region Workbook
        /// <summary>
        /// Loads the .xls or .xlsx at sFilePath; a load failure is thrown to the caller.
        /// </summary>
        public void OpenWorkBook(string sFilePath)
        {
            moWorkbook = new Workbook();
            moWorkbook.LoadDocument(sFilePath);
        }

        /// <summary>
        /// Returns the worksheet named sSheetName, or null when the workbook has none of that name
        /// or no workbook is open. With bIgnoreCase, "sheet1" finds "Sheet1".
        /// </summary>
        public Worksheet GetWorkSheet(string sSheetName, bool bIgnoreCase)
        {
            if (moWorkbook == null) return null;
            foreach (Worksheet oWorksheet in moWorkbook.Worksheets)
            {
                if (string.Compare(oWorksheet.Name, sSheetName, bIgnoreCase) == 0) return oWorksheet;
            }
            return null;
        }
        #endregion
    }
}

// Stand-in for DevExpress.Spreadsheet (Workbook, worksheets, cells): cells of .xls/.xlsx are read through ExcelDataReader.
// Limits: DisplayText is the value's plain text (number formats are not applied); CurrentRegion is the sheet's used range.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using ExcelDataReader;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat { Undefined, Xls, OpenXml }

    public class WorksheetCollection : List<Worksheet> { }

    public class Workbook : IDisposable
    {
        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

        // The cells are read into memory, so nothing is held open.
        public void Dispose() { }

        public void LoadDocument(string sPath) => LoadDocument(sPath, DocumentFormat.Undefined);

        // The format picks the reader (OpenXml reads only .xlsx, Xls only binary .xls); Undefined tells them apart from the content.
        public void LoadDocument(string sPath, DocumentFormat eFormat)
        {
            Worksheets.Clear();
            using (FileStream oStream = File.Open(sPath, FileMode.Open, FileAccess.Read))
            using (IExcelDataReader oReader = eFormat == DocumentFormat.OpenXml ? ExcelReaderFactory.CreateOpenXmlReader(oStream)
                : eFormat == DocumentFormat.Xls ? ExcelReaderFactory.CreateBinaryReader(oStream) : ExcelReaderFactory.CreateReader(oStream))
            {
                do
                {
                    List<object[]> oRows = new List<object[]>();
                    while (oReader.Read())
                    {
                        oRows.Add(Enumerable.Range(0, oReader.FieldCount).Select(oReader.GetValue).ToArray());
                    }
                    Worksheets.Add(new Worksheet(oReader.Name, oRows));
                } while (oReader.NextResult());
            }
        }

        /// <summary>
        /// Writes every worksheet as plain text, one line per row, with blank cells left out and
        /// the rest joined by two spaces, so cells lose their columns. DevExpress prints the cell
        /// grid with its formatting.
        /// </summary>
        public void ExportToPdf(string sPath)
        {
            using (FileStream oStream = new FileStream(sPath, FileMode.Create))
                DevExpress.XtraPrinting.PdfTextWriter.Write(oStream, Worksheets.SelectMany(oSheet => oSheet.TextLines()), null);
        }
    }

    public class Worksheet
    {
        private readonly List<object[]> moRows;

        internal Worksheet(string sName, List<object[]> oRows) { Name = sName; moRows = oRows; }

        public string Name { get; }

        public CellRange Cells => new CellRange(this, 0, 0, 1048575, 16383);

        internal object GetValue(int iRow, int iCol)
        {
            object oValue = iRow < moRows.Count && iCol < moRows[iRow].Length ? moRows[iRow][iCol] : null;
            return oValue is DBNull ? null : oValue;
        }

        public CellRange GetUsedRange()
        {
            int iTop = -1, iLeft = int.MaxValue, iBottom = 0, iRight = 0;
            for (int iRow = 0; iRow < moRows.Count; iRow++)
                for (int iCol = 0; iCol < moRows[iRow].Length; iCol++)
                    if (GetValue(iRow, iCol) != null)
                    {
                        if (iTop < 0) iTop = iRow;
                        iBottom = iRow; iLeft = Math.Min(iLeft, iCol); iRight = Math.Max(iRight, iCol);
                    }
            return iTop < 0 ? new CellRange(this, 0, 0, 0, 0) : new CellRange(this, iTop, iLeft, iBottom, iRight);
        }

        // Only the columns are made, named from the header row (or Column1, Column2...); no rows are filled.
        public DataTable CreateDataTable(CellRange oRange, bool bRangeHasHeaders, bool bAllowEmptyColumns)
        {
            DataTable oTable = new DataTable(Name);
            for (int iCol = 0; iCol < oRange.ColumnCount; iCol++)
                oTable.Columns.Add(bRangeHasHeaders ? oRange[0, iCol].DisplayText : "Column" + (iCol + 1), typeof(string));
            return oTable;
        }

        internal IEnumerable<string> TextLines() =>
            moRows.Select(oRow => string.Join("  ", oRow.Select(CellRange.Text).Where(s => s.Length > 0)));
    }

    public class CellRange
    {
        private readonly Worksheet moSheet;
        private readonly int miTop, miLeft, miBottom, miRight;

        internal CellRange(Worksheet oSheet, int iTop, int iLeft, int iBottom, int iRight)
        {
            moSheet = oSheet; miTop = iTop; miLeft = iLeft; miBottom = iBottom; miRight = iRight;
        }

        // Zero-based row and column inside this range.
        public CellRange this[int iRow, int iCol] => new CellRange(moSheet, miTop + iRow, miLeft + iCol, miTop + iRow, miLeft + iCol);

        // A reference such as "B4", relative to this range.
        public CellRange this[string sReference]
        {
            get
            {
                string sRef = sReference.Trim().ToUpperInvariant();
                int iPos = 0, iCol = 0;
                while (iPos < sRef.Length && char.IsLetter(sRef[iPos])) iCol = iCol * 26 + (sRef[iPos++] - 'A' + 1);
                if (iPos == 0 || iPos == sRef.Length) throw new ArgumentException("Invalid cell reference: " + sReference);
                return this[int.Parse(sRef.Substring(iPos), CultureInfo.InvariantCulture) - 1, iCol - 1];
            }
        }

        public int RowCount => miBottom - miTop + 1;
        public int ColumnCount => miRight - miLeft + 1;
        public CellRange CurrentRegion => moSheet.GetUsedRange();

        // The first cell's value; a blank cell gives an empty string.
        public object Value => moSheet.GetValue(miTop, miLeft) ?? string.Empty;
        public string DisplayText => Text(moSheet.GetValue(miTop, miLeft));

        internal static string Text(object oValue)
        {
            if (oValue is bool bValue) return bValue ? "TRUE" : "FALSE";
            return Convert.ToString(oValue, CultureInfo.CurrentCulture) ?? string.Empty;
        }
    }
}

// Stand-in for Microsoft.Office.Interop.Excel (Excel automation needs the Excel program, not here): the sheet keeps the
// values it is given and SaveAs writes them as tab-separated text. Limit: no Excel file format, formulas or formatting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Application() { Workbooks = new Workbooks(this); }
        public Workbooks Workbooks { get; }
        public Worksheet ActiveSheet { get; internal set; }
        public bool Visible { get; set; }
        public void Quit() { }
    }

    public class Workbooks
    {
        private readonly Application moApp;
        internal Workbooks(Application oApp) { moApp = oApp; }

        public Workbook Add()
        {
            Workbook oBook = new Workbook();
            moApp.ActiveSheet = oBook.Sheet;
            return oBook;
        }
    }

    public class Workbook
    {
        internal Worksheet Sheet { get; } = new Worksheet();
    }

    public class Worksheet
    {
        internal readonly Dictionary<Tuple<int, int>, object> moValues = new Dictionary<Tuple<int, int>, object>();

        public Range Cells => new Range(this, 1, 1, 1, 1);

        public Range get_Range(Range oFrom, Range oTo) => new Range(this, oFrom.miRow, oFrom.miCol, oTo.miRow, oTo.miCol);

        public void SaveAs(string sFileName)
        {
            int iRows = moValues.Keys.Select(k => k.Item1).DefaultIfEmpty(0).Max(), iCols = moValues.Keys.Select(k => k.Item2).DefaultIfEmpty(0).Max();
            File.WriteAllLines(sFileName, Enumerable.Range(1, iRows).Select(iRow => string.Join("\t",
                Enumerable.Range(1, iCols).Select(iCol => moValues.TryGetValue(Tuple.Create(iRow, iCol), out object oValue) ? Convert.ToString(oValue) : ""))));
        }
    }

    public class Range
    {
        private readonly Worksheet moSheet;
        internal readonly int miRow, miCol, miLastRow, miLastCol;

        internal Range(Worksheet oSheet, int iRow, int iCol, int iLastRow, int iLastCol)
        {
            moSheet = oSheet; miRow = iRow; miCol = iCol; miLastRow = iLastRow; miLastCol = iLastCol;
        }

        // One-based row and column, as in Excel.
        public Range this[int iRow, int iCol] => new Range(moSheet, miRow + iRow - 1, miCol + iCol - 1, miRow + iRow - 1, miCol + iCol - 1);

        // A two-dimensional array fills the range row by row; a one-dimensional array fills each of its rows.
        public object Value
        {
            get => moSheet.moValues.TryGetValue(Tuple.Create(miRow, miCol), out object oValue) ? oValue : null;
            set
            {
                for (int iRow = miRow; iRow <= miLastRow; iRow++)
                    for (int iCol = miCol; iCol <= miLastCol; iCol++)
                        moSheet.moValues[Tuple.Create(iRow, iCol)] = value is object[,] oGrid ? oGrid[iRow - miRow, iCol - miCol]
                            : value is object[] oList ? oList[iCol - miCol] : value;
            }
        }
    }
}

/*
 * Exercises the Office-document jobs of CFileManager against workbooks and documents that each
 * test builds with the Open XML SDK in its own temporary folder. Results are checked through
 * request DataSets, read-back sheets, or PDF text extracted with PdfPig. Each test instance
 * creates a fresh folder in the constructor, and Dispose deletes it with everything the jobs
 * wrote. The file manager is built once per instance around a CBaton passed by reference, and
 * several tests count that baton's Messages to check that failures are reported rather than
 * thrown. Request tables use the columns LOCATION, CONTAINER, VALUE and BOOKMARK_MSG, and the read
 * jobs are expected to write their results into VALUE.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using Wrench_FileManager;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Wrench_FileManager.Tests
{
    public class OfficeJobTests : IDisposable
    {
        /// <summary>
        /// Passed by ref to the file manager; tests read its Messages afterwards and expect one
        /// entry per reported failure.
        /// </summary>
        private Wrench_Shared.CBaton moBaton = new Wrench_Shared.CBaton();
        private readonly CFileManager moFm;
        /// <summary>
        /// A GUID-named folder under the temp path keeps repeated or concurrent runs from sharing
        /// input and output files.
        /// </summary>
        private readonly string msDir = Path.Combine(Path.GetTempPath(), "wfm_office_" + Guid.NewGuid().ToString("N"));

        public OfficeJobTests()
        {
            Directory.CreateDirectory(msDir);
            moFm = new CFileManager(ref moBaton);
        }

        /// <summary>
        /// A recursive delete removes every workbook, document and PDF a test wrote, including
        /// outputs the jobs created.
        /// </summary>
        public void Dispose() { Directory.Delete(msDir, true); }

        // Each sheet is a name and its rows; a string is stored as an inline string, anything else as a number.
        private string MakeXlsx(string sName, params (string sSheet, object[][] oRows)[] oSheets)
        {
            string sPath = Path.Combine(msDir, sName);
            using (SpreadsheetDocument oDoc = SpreadsheetDocument.Create(sPath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart oBook = oDoc.AddWorkbookPart();
                oBook.Workbook = new S.Workbook(new S.Sheets());
                // Sheet ids start at 1 and rise by one per sheet in the order given, so the first
                // tuple becomes the workbook's first sheet, which is the one
                // ConvertExcelToDataTable is expected to read.
                uint iId = 1;
                foreach (var oSheet in oSheets)
                {
                    WorksheetPart oPart = oBook.AddNewPart<WorksheetPart>();
                    // Rows and cells carry no explicit reference, so their positions follow their
                    // order: the row { "Pump", 42 } given second becomes A2 as an inline string
                    // and B2 as the number 42, which ReadFromExcel reports as "42".
                    oPart.Worksheet = new S.Worksheet(new S.SheetData(oSheet.oRows.Select(oRow => new S.Row(oRow.Select(o => o is string s
                        ? new S.Cell { DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text(s)) }
                        : new S.Cell { CellValue = new S.CellValue(Convert.ToDouble(o)) })))));
                    // The sheet entry refers to the worksheet part by its relationship id; without
                    // this entry the part would not be listed among the workbook's sheets.
                    oBook.Workbook.Sheets.Append(new S.Sheet { Id = oBook.GetIdOfPart(oPart), SheetId = iId++, Name = oSheet.sSheet });
                }
            }
            return sPath;
        }

        /// <summary>
        /// Builds a table cell with one paragraph and one run, the shape the Word tests address by
        /// row and column.
        /// </summary>
        private static W.TableCell WordCell(string s) => new W.TableCell(new W.Paragraph(new W.Run(new W.Text(s))));

        // A paragraph, a 2x2 table and a paragraph holding the bookmark DUE around "2024-05-01".
        private string MakeDocx(string sName)
        {
            string sPath = Path.Combine(msDir, sName);
            using (WordprocessingDocument oDoc = WordprocessingDocument.Create(sPath, WordprocessingDocumentType.Document))
            {
                // Bookmark start and end share id 1 and enclose only the run that follows "Due:",
                // so reading bookmark DUE should give that run's text alone.
                oDoc.AddMainDocumentPart().Document = new W.Document(new W.Body(
                    new W.Paragraph(new W.Run(new W.Text("Site report"))),
                    new W.Table(new W.TableRow(WordCell("Pump"), WordCell("Valve")), new W.TableRow(WordCell("Open"), WordCell("Closed"))),
                    new W.Paragraph(new W.Run(new W.Text("Due:")), new W.BookmarkStart { Name = "DUE", Id = "1" },
                        new W.Run(new W.Text("2024-05-01")), new W.BookmarkEnd { Id = "1" })));
            }
            return sPath;
        }

        /// <summary>
        /// The columns are added in the order LOCATION, CONTAINER, VALUE, BOOKMARK_MSG, and each
        /// string array fills one row by position, so its fields must follow that order.
        /// </summary>
        private static DataSet Requests(params string[][] sRows)
        {
            DataTable oTable = new DataTable();
            foreach (string sCol in new[] { "LOCATION", "CONTAINER", "VALUE", "BOOKMARK_MSG" }) oTable.Columns.Add(sCol);
            foreach (string[] sRow in sRows) oTable.Rows.Add(sRow);
            DataSet oDs = new DataSet();
            oDs.Tables.Add(oTable);
            return oDs;
        }

        /// <summary>
        /// Joins the text of all pages with newlines and returns the document's Author metadata
        /// through the out parameter.
        /// </summary>
        private static string PdfText(string sPath, out string sAuthor)
        {
            using (PdfDocument oPdf = PdfDocument.Open(sPath))
            {
                sAuthor = oPdf.Information.Author;
                return string.Join("\n", oPdf.GetPages().Select(oPage => oPage.Text));
            }
        }

        [Fact]
        public void ReadFromExcel_ReadsCellsByLocationAndKeepsValueOfMissingSheet()
        {
            // LOCATION names the sheet and CONTAINER the cell address, so the request Costs/B2
            // expects the numeric cell 42 as text.
            string sXlsx = MakeXlsx("in.xlsx", ("Costs", new[] { new object[] { "Item", "Cost" }, new object[] { "Pump", 42 } }),
                ("Notes", new[] { new object[] { "Checked" } }));
            DataSet oDs = Requests(new[] { "Costs", "B2", "old", "" }, new[] { "Costs", "A2", "old", "" },
                new[] { "Absent", "A1", "kept", "" }, new[] { "Notes", "A1", "old", "" });

            // The read is expected to return 1 even though one request names a sheet the workbook
            // lacks; that row keeps "kept" instead of failing the whole read.
            Assert.Equal(1, moFm.ReadFromExcel(sXlsx, ref oDs));
            Assert.Equal(new[] { "42", "Pump", "kept", "Checked" }, oDs.Tables[0].Rows.Cast<DataRow>().Select(r => r["VALUE"].ToString()));
        }

        [Fact]
        public void ReadFromExcel_MissingFileFailsWithMessage()
        {
            DataSet oDs = Requests(new[] { "Costs", "B2", "old", "" });
            // A missing workbook returns -1, leaves VALUE as "old" and adds exactly one baton
            // message.
            Assert.Equal(-1, moFm.ReadFromExcel(Path.Combine(msDir, "none.xlsx"), ref oDs));
            Assert.Equal("old", oDs.Tables[0].Rows[0]["VALUE"]);
            Assert.Single(moBaton.Messages);
        }

        [Fact]
        public void ConvertExcelToDataTable_FirstSheetWithHeaderNamesAndDisplayTexts()
        {
            string sXlsx = MakeXlsx("t.xlsx", ("First", new[] { new object[] { "Name", "Qty" }, new object[] { "Bolt", 3.5 }, new object[] { "Nut", 7 } }),
                ("Second", new[] { new object[] { "Other" } }));

            // Only the first sheet is expected. Its first row supplies the column names and later
            // rows come back as display strings, so 3.5 is compared with the current culture's
            // formatting of 3.5, and 7 with "7".
            DataTable oTable = moFm.ConvertExcelToDataTable(sXlsx);

            Assert.Equal(new[] { "Name", "Qty" }, oTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, oTable.Rows.Count);
            Assert.Equal(new object[] { "Bolt", 3.5.ToString() }, oTable.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Nut", "7" }, oTable.Rows[1].ItemArray);
        }

        [Fact]
        public void ConvertExcelToDataSetExcelDataReader_EverySheetWithHeaderRow()
        {
            string sXlsx = MakeXlsx("two.xlsx", ("A", new[] { new object[] { "Code", "Size" }, new object[] { "X1", 10 }, new object[] { "X2", 20 } }),
                ("B", new[] { new object[] { "Owner" }, new object[] { "Ann" } }));

            // Unlike the first-sheet conversion, every sheet becomes a table named after it with
            // its first row as the header. Numbers stay doubles, so 20 reads back as 20d.
            DataSet oDs = moFm.ConvertExcelToDataSetExcelDataReader(sXlsx);

            Assert.Equal(new[] { "A", "B" }, oDs.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal(new[] { "Code", "Size" }, oDs.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "X2", 20d }, oDs.Tables[0].Rows[1].ItemArray);
            Assert.Equal("Ann", oDs.Tables[1].Rows.Cast<DataRow>().Single()["Owner"]);
        }

        /// <summary>
        /// A two-row table with an int column whose second value is DBNull, used to check how an
        /// empty cell is exported.
        /// </summary>
        private static DataTable Parts()
        {
            DataTable oTable = new DataTable("Parts");
            oTable.Columns.Add("Part");
            oTable.Columns.Add("Count", typeof(int));
            oTable.Rows.Add("Gear", 4);
            oTable.Rows.Add("Shaft", DBNull.Value);
            return oTable;
        }

        [Fact]
        public void ExportToExcel_WritesXlsxThatReadsBack()
        {
            string sXlsx = Path.Combine(msDir, "out.xlsx");
            // The export is read back with the reader-based conversion. The table name Parts is
            // expected to become the sheet name, the int 4 comes back as the string "4", and the
            // null count as a null or empty string.
            Assert.Equal(1, moFm.ExportToExcel(Parts(), sXlsx));

            DataTable oBack = moFm.ConvertExcelToDataSetExcelDataReader(sXlsx).Tables["Parts"];
            Assert.Equal(new[] { "Part", "Count" }, oBack.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "Gear", "4" }, oBack.Rows[0].ItemArray);
            Assert.Equal("Shaft", oBack.Rows[1]["Part"]);
            Assert.True(string.IsNullOrEmpty(oBack.Rows[1]["Count"] as string));
        }

        [Fact]
        public void ConvertToExcelFromDataTable_FailureBecomesMessage()
        {
            List<string> sErrors = new List<string>();
            // The target's parent folder "no" is never created, so the write fails. The test
            // expects -1 and exactly one entry in the caller's error list.
            Assert.Equal(-1, moFm.ConvertToExcelFromDataTable(Parts(), Path.Combine(msDir, "no", "out.xlsx"), ref sErrors));
            Assert.Single(sErrors);
        }

        [Fact]
        public void ExportToExcelNotUsed_FileHoldsHeaderAndRows()
        {
            string sPath = Path.Combine(msDir, "auto.xls");
            // Writing a stale file first means the exact-lines check below also proves that the
            // export replaces the old content rather than appending to it.
            File.WriteAllText(sPath, "stale");
            Assert.Equal(1, moFm.ExportToExcelNotUsed(Parts(), sPath));
            // The expected output is tab-separated text: a header line, then one line per row,
            // with the DBNull cell written as nothing after the tab.
            Assert.Equal(new[] { "Part\tCount", "Gear\t4", "Shaft\t" }, File.ReadAllLines(sPath));
        }

        [Fact]
        public void ReadFromWord_ReadsTableCellAndBookmark()
        {
            string sDocx = MakeDocx("in.docx");
            // CONTAINER "row,column" counts from 1 within table LOCATION, so "2,2" is Closed and
            // "1,2" is Valve. A row with an empty LOCATION but bookmark DUE reads the bookmarked
            // run, and the unknown bookmark NOPE falls back to its table cell.
            DataSet oDs = Requests(new[] { "1", "2,2", "old", "" }, new[] { "", "", "old", "DUE" }, new[] { "1", "1,2", "old", "NOPE" });

            Assert.Equal(1, moFm.ReadFromWord(sDocx, ref oDs));
            Assert.Equal(new[] { "Closed", "2024-05-01", "Valve" }, oDs.Tables[0].Rows.Cast<DataRow>().Select(r => r["VALUE"].ToString()));
        }

        [Fact]
        public void ReadFromWord_BookmarkOverridesTableAndBadContainerFails()
        {
            string sDocx = MakeDocx("in.docx");
            // The first row names both a cell and bookmark DUE and expects the bookmark text. The
            // second row names table 2, which the document lacks, and expects VALUE to stay "old"
            // while the read still returns 1.
            DataSet oDs = Requests(new[] { "1", "1,1", "old", "DUE" }, new[] { "2", "1,1", "old", "" });
            Assert.Equal(1, moFm.ReadFromWord(sDocx, ref oDs));
            Assert.Equal("2024-05-01", oDs.Tables[0].Rows[0]["VALUE"]);
            Assert.Equal("old", oDs.Tables[0].Rows[1]["VALUE"]);

            // CONTAINER "3" has no comma; the test expects that shape to fail the whole read with
            // -1 and one message.
            oDs = Requests(new[] { "1", "3", "old", "" });
            Assert.Equal(-1, moFm.ReadFromWord(sDocx, ref oDs));
            Assert.Single(moBaton.Messages);
            // The failed read leaves the document closed.
            using (File.Open(sDocx, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void BetaDistribution_EvaluatesBetadist()
        {
            // The result starts at -1 so that a call which never wrote it would fail the equality
            // check.
            double dResult = -1;
            string sError = null;
            // 0.6875 is the regularized incomplete beta I(0.5; 2, 3) = (6 + 4 + 1) / 16, the
            // cumulative beta probability at 0.5 with bounds 0 and 1.
            Assert.Equal(1, moFm.BetaDistribution(0.5, 2, 3, 0, 1, ref dResult, ref sError));
            Assert.Equal(0.6875, dResult);
            Assert.Null(sError);

            // A culture with a decimal comma gives the same result.
            System.Globalization.CultureInfo oCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The thread's culture is swapped for one with a decimal comma, and the finally block
            // restores the saved culture so that later tests on this thread are unaffected.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal(1, moFm.BetaDistribution(0.5, 2, 3, 0, 1, ref dResult, ref sError));
                Assert.Equal(0.6875, dResult);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = oCulture; }
        }

        [Fact]
        public void BetaDistribution_ScalesBoundsAndOutOfRangeGivesZero()
        {
            double dResult = -1;
            string sError = null;
            // With bounds 10 and 20, x = 15 maps to (15 - 10) / (20 - 10) = 0.5, so the result
            // matches the unscaled case.
            Assert.Equal(1, moFm.BetaDistribution(15, 2, 3, 10, 20, ref dResult, ref sError));
            Assert.Equal(0.6875, dResult);
            // x = 0.1 lies above the upper bound 0.05; the test expects a result of 0 with return
            // code 1, not an error.
            Assert.Equal(1, moFm.BetaDistribution(0.1, 2, 3, 0, 0.05, ref dResult, ref sError));
            Assert.Equal(0, dResult);
            // With alpha = beta = 1 the distribution is uniform, so the result equals x; the
            // expected 0.123457 shows rounding to six decimals.
            Assert.Equal(1, moFm.BetaDistribution(0.123456789, 1, 1, 0, 1, ref dResult, ref sError));
            Assert.Equal(0.123457, dResult);
            Assert.Null(sError);
        }

        [Fact]
        public void CreatePDF_WritesTextOfSpreadsheetAndDocument()
        {
            // One workbook and one document are converted in turn, and each PDF's extracted text
            // is checked for cell or paragraph words.
            string sXlsx = MakeXlsx("sheet.xlsx", ("S", new[] { new object[] { "Alpha", "Beta" }, new object[] { "Gamma", 5 } }));
            string sTarget = Path.Combine(msDir, "sheet.pdf");
            Assert.Equal(1, moFm.CreatePDF(sXlsx, ref sTarget));
            string sText = PdfText(sTarget, out string sAuthor);
            Assert.Contains("Alpha", sText);
            Assert.Contains("Gamma", sText);

            string sDocx = MakeDocx("doc.docx");
            sTarget = Path.Combine(msDir, "doc.pdf");
            Assert.Equal(1, moFm.CreatePDF(sDocx, ref sTarget));
            sText = PdfText(sTarget, out sAuthor);
            // Spaces are removed before matching so the check does not depend on how the extracted
            // text spaces the paragraph's words.
            Assert.Contains("Sitereport", sText.Replace(" ", ""));
            Assert.Contains("Valve", sText);
            // Only the document's PDF has its Author checked; the spreadsheet PDF's author is read
            // but ignored.
            Assert.Equal("WRENCH", sAuthor);
            // Both conversions together must leave the baton without a single message.
            Assert.Empty(moBaton.Messages);
        }

        [Fact]
        public void CreatePDF_ReadsALegacyXlsAsBinary()
        {
            // A raw BIFF2 worksheet stream: BOF, one LABEL cell, EOF.
            string sXls = Path.Combine(msDir, "legacy.xls");
            // BitConverter writes each value in the machine's byte order. Only the .xls name marks
            // the format, and the test expects CreatePDF to read this binary stream and put the
            // label text into the PDF.
            using (BinaryWriter oW = new BinaryWriter(File.Create(sXls)))
            {
                oW.Write(new ushort[] { 0x0009, 4, 0x0002, 0x0010, 0x0004, 8 + 6, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
                oW.Write(new byte[] { 0, 0, 0, 6 });
                oW.Write(System.Text.Encoding.ASCII.GetBytes("Legacy"));
                oW.Write(new ushort[] { 0x000A, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
            }
            string sTarget = Path.Combine(msDir, "legacy.pdf");
            Assert.Equal(1, moFm.CreatePDF(sXls, ref sTarget));
            Assert.Contains("Legacy", PdfText(sTarget, out _));
        }

        [Fact]
        public void CreatePDF_ReportsUnsupportedExtensionAndMissingTarget()
        {
            string sTxt = Path.Combine(msDir, "a.txt");
            File.WriteAllText(sTxt, "x");
            string sTarget = Path.Combine(msDir, "a.pdf");
            // An unsupported .txt source returns -1 and writes no PDF. The single message names
            // the extension in upper case.
            Assert.Equal(-1, moFm.CreatePDF(sTxt, ref sTarget));
            Assert.Contains(".TXT", moBaton.Messages.Single());
            Assert.False(File.Exists(sTarget));

            // An empty target path is also rejected with -1, adding a second message to the same
            // baton.
            sTarget = string.Empty;
            Assert.Equal(-1, moFm.CreatePDF(sTxt, ref sTarget));
            Assert.Equal(2, moBaton.Messages.Count);
        }
    }
}

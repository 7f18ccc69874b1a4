/*
 * Reads comment records from a JSON file in the local temp folder into a DataSet, writes a
 * DataTable to a single-sheet Open XML workbook, and deletes old files and subdirectories from a
 * folder. It also declares a native-interop layout, a JSON record type and nested enumerations for
 * the rest of the partial class. ExtractCommentFromjson and ConvertToExcelFromDataTable report
 * failures by returning -1 and adding the exception message to the caller's error list.
 * ExportToExcel instead throws, and ConvertToExcelFromDataTable turns that into the list-based
 * form.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;

using Excel = Microsoft.Office.Interop.Excel;

using global::Wrench_Shared;

namespace Wrench_FileManager
{
    public partial class CFileManager
    {
        private static readonly Mutex oLock = new Mutex(false);

        /// <summary>
        /// Sequential layout keeps the fields in declaration order when the object is marshalled to
        /// native code, so the field order must not be changed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public int dwScope;
            public ResourceType dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string Comment;
            public string lpProvider;
        }

        /// <summary>
        /// The values match the Win32 RESOURCETYPE constants and are what gets written into the
        /// dwType field.
        /// </summary>
        private enum ResourceType
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000003,
        }
        /// <summary>
        /// Each property is filled from the JSON key of the same name and copied into the DataTable
        /// column of the same name in ExtractCommentFromjson, so renaming one means renaming all
        /// three.
        /// </summary>
        private class JsonComment
        {
            public string Content { get; set; }
            public string Page { get; set; }
            public string Type { get; set; }
            public string CommentDate { get; set; }
            public string CommentedBy { get; set; }
            public string CommentedUserName { get; set; }
        }

        public class CEnumerator : Wrench_Shared.CEnumerator
        {
            public enum PropType
            {
                Standard = 1,
                Custom = 2,
                ExternalText = 3,
                ExternalList = 4,
                ExternalCheck = 5
            }

            /// <summary>
            /// The new modifier hides the base class's ReturnCode, so code that names
            /// CEnumerator.ReturnCode through this nested class gets these values.
            /// </summary>
            public new enum ReturnCode
            {
                NoAction = 0,
                Success = 1,
                SuccessWithWarnings = 2,
                Failure = -1,
                UnexpectedError = -2
            }
            public enum TransportModeFiles
            {
                ChunkBased = 1,
                WebRequest = 2,
                WebRequestPost = 3
            }
        }
        /// <summary>
        /// Returns 1 only when the file exists and yields at least one comment with non-empty
        /// Content. Returns -1 for a missing file, an empty or null list, or any exception, whose
        /// message is appended to sError, so sError must not be null.
        /// </summary>
        public int ExtractCommentFromjson(string sServerURL, string sFileUrl, ref DataSet roDsComments, ref List<string> sError)
        {
            int iRes = -1;
            string sFilePath = string.Empty;
            string sLocalFilesPath = string.Empty;
            DataTable dt = new DataTable();

            try
            {
                sLocalFilesPath = GetTempFilePath();
                // Only the last path segment of sFileUrl is used. For example, "docs/notes.json"
                // becomes "notes.json" under the temp folder.
                sFilePath = System.IO.Path.Combine(sLocalFilesPath, Path.GetFileName(sFileUrl));

                if (File.Exists(sFilePath))
                {
                    // The DataSet is replaced only when the file exists. A caller whose file is
                    // missing keeps whatever DataSet it passed in. A file that parses but yields
                    // no rows still leaves the caller with a new, empty DataSet.
                    roDsComments = new DataSet();

                    dt.Columns.Add(new DataColumn("Content"));
                    dt.Columns.Add(new DataColumn("Page"));
                    dt.Columns.Add(new DataColumn("Type"));
                    dt.Columns.Add(new DataColumn("CommentDate"));
                    dt.Columns.Add(new DataColumn("CommentedBy"));
                    dt.Columns.Add(new DataColumn("CommentedUserName"));

                    string json = System.IO.File.ReadAllText(sFilePath);
                    // JSON text of null gives a null list. JSON that is not an array of objects
                    // throws, which the catch turns into -1.
                    var jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<List<JsonComment>>(json);

                    if (jsonObject != null && jsonObject.Count > 0)
                    {
                        DataRow dr = null;
                        for (int i = 0; i < jsonObject.Count; i++)
                        {
                            // Entries with null or empty Content are dropped. Three entries where
                            // one has "" as Content give two rows.
                            if (jsonObject[i].Content != null && jsonObject[i].Content.Length > 0)
                            {
                                dr = dt.NewRow();
                                dr["Content"] = jsonObject[i].Content;
                                dr["Page"] = jsonObject[i].Page;
                                dr["Type"] = jsonObject[i].Type;
                                dr["CommentDate"] = jsonObject[i].CommentDate;
                                dr["CommentedBy"] = jsonObject[i].CommentedBy;
                                dr["CommentedUserName"] = jsonObject[i].CommentedUserName;
                                dt.Rows.Add(dr);
                            }

                        }

                        // The table is attached only when it has rows, which is what makes 1 mean
                        // at least one comment was found.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            roDsComments.Tables.Add(dt);
                            iRes = 1;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                sError.Add(ex.Message);
                return iRes;
            }

            return iRes;
        }
        /// <summary>
        /// Converts ExportToExcel's thrown exceptions into the -1 and error-list convention, so
        /// callers get 1 on success and -1 otherwise.
        /// </summary>
        public int ConvertToExcelFromDataTable(DataTable oDt, string sPath, ref List<string> sError)
        {
            int iRes = -1;
            try
            {
                iRes = ExportToExcel(oDt, sPath);
            }
            catch (Exception e)
            {
                sError.Add(e.Message);
                return iRes;
            }
            finally
            {

            }

            return iRes;
        }
        public int ExportToExcelDev(DataTable dtDataTable, string ExcelFilePath)
        {
            int iRes = -1;
            return iRes;

        }
        /// <summary>
        /// Writes the table as one sheet: a header row of column names, then one row per DataRow.
        /// Every cell is a string with no cell reference. Returns 1 on success. Any failure is
        /// rethrown as a plain Exception that carries only the original message.
        /// </summary>
        public int ExportToExcel(DataTable table, string destination)
        {
            try
            {
                // Disposing the document at the end of the using block saves the package to
                // destination. Nothing reaches disk before then.
                using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(destination, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
                {
                    DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart = document.AddWorkbookPart();
                    document.WorkbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                    document.WorkbookPart.Workbook.Sheets = new DocumentFormat.OpenXml.Spreadsheet.Sheets();

                    uint sheetId = 1;

                    DocumentFormat.OpenXml.Packaging.WorksheetPart sheetPart = document.WorkbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
                    DocumentFormat.OpenXml.Spreadsheet.SheetData sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
                    sheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sheetData);

                    // The Sheets element is the one assigned just above, so this lookup returns
                    // that freshly created, empty collection.
                    DocumentFormat.OpenXml.Spreadsheet.Sheets sheets = document.WorkbookPart.Workbook.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Sheets>();
                    string relationshipId = document.WorkbookPart.GetIdOfPart(sheetPart);

                    // Because the collection is empty here, this branch is skipped and the single
                    // sheet always gets SheetId 1.
                    if (sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Count() > 0)
                    {
                        sheetId = sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Select(s => s.SheetId.Value).Max() + 1;
                    }

                    // Id links the sheet entry to the worksheet part through its relationship id.
                    // The tab name comes from table.TableName.
                    DocumentFormat.OpenXml.Spreadsheet.Sheet sheet = new DocumentFormat.OpenXml.Spreadsheet.Sheet() { Id = relationshipId, SheetId = sheetId, Name = table.TableName };
                    sheets.Append(sheet);

                    DocumentFormat.OpenXml.Spreadsheet.Row headerRow = new DocumentFormat.OpenXml.Spreadsheet.Row();

                    // The column names are recorded in header order, so each data row writes its
                    // cells in the same order as the header.
                    List<string> columns = new List<string>();
                    foreach (DataColumn column in table.Columns)
                    {
                        columns.Add(column.ColumnName);

                        DocumentFormat.OpenXml.Spreadsheet.Cell cell = new DocumentFormat.OpenXml.Spreadsheet.Cell();
                        cell.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String;
                        cell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(column.ColumnName);
                        headerRow.AppendChild(cell);
                    }


                    sheetData.AppendChild(headerRow);

                    foreach (DataRow dsrow in table.Rows)
                    {
                        DocumentFormat.OpenXml.Spreadsheet.Row newRow = new DocumentFormat.OpenXml.Spreadsheet.Row();
                        foreach (String col in columns)
                        {
                            DocumentFormat.OpenXml.Spreadsheet.Cell cell = new DocumentFormat.OpenXml.Spreadsheet.Cell();
                            cell.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String;
                            // ToString turns DBNull into an empty string. Numbers and dates are
                            // written as text in the current culture's format rather than as
                            // numeric cells.
                            cell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(dsrow[col].ToString());
                            newRow.AppendChild(cell);
                        }

                        sheetData.AppendChild(newRow);
                    }

                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }


            return 1;
        }

        public int ExportToExcelNotUsed(DataTable dtDataTable, string ExcelFilePath)
        {
            int iRes = -1;
            try
            {
                int iColCount = 0;

                if (dtDataTable != null)
                {
                    iColCount = dtDataTable.Columns.Count;
                }

                if (iColCount > 0)
                {
                    Excel.Application oXL;
                    Excel.Workbook oWB;
                    Excel.Worksheet oSheet;
                    oXL = new Excel.Application();
                    oWB = oXL.Workbooks.Add();
                    oSheet = oXL.ActiveSheet;
                    object[] Header = new object[iColCount];
                    for (int i = 0; i < iColCount; i++)
                        Header[i] = dtDataTable.Columns[i].ColumnName;
                    Excel.Range HeaderRange = oSheet.get_Range((Excel.Range)(oSheet.Cells[1, 1]), (Excel.Range)(oSheet.Cells[1, iColCount]));
                    HeaderRange.Value = Header;
                    int iRowCount = dtDataTable.Rows.Count;
                    object[,] Cells = new object[iRowCount, iColCount];
                    for (int j = 0; j < iRowCount; j++)
                    {
                        for (int i = 0; i < iColCount; i++)
                        {
                            Cells[j, i] = dtDataTable.Rows[j][i];
                        }
                    }

                    oSheet.get_Range((Excel.Range)(oSheet.Cells[2, 1]), (Excel.Range)(oSheet.Cells[iRowCount + 1, iColCount])).Value = Cells;

                    if (ExcelFilePath != null && ExcelFilePath != "")
                    {
                        try
                        {
                            if (File.Exists(ExcelFilePath))
                            {
                                File.Delete(ExcelFilePath);
                            }

                            oSheet.SaveAs(ExcelFilePath);


                            oXL.Quit();

                        }
                        catch (Exception ex)
                        {
                            oXL.Quit();
                            throw new Exception(ex.Message);
                        }
                    }
                    else
                    {
                        oXL.Visible = true;
                    }
                }

                iRes = 1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {

            }

            return iRes;
        }
        /// <summary>
        /// Deletes files directly inside sDirectoryPath, without recursing, whose last access day
        /// is earlier than dtDate's day. When bDeleteChildDirectory is true, it also deletes
        /// matching subdirectories with their contents. Returns 1 whenever the try block completes,
        /// including when the path is empty, missing, or dtDate is DateTime.MinValue. Returns -1
        /// only when an exception escapes, such as a null path failing on Length.
        /// </summary>
        public int ClearFiles(string sDirectoryPath, DateTime dtDate, bool bDeleteChildDirectory)
        {
            int iRes = -1;
            int iFileArrayLength = 0;

            try
            {
                DirectoryInfo oParentDirectoryInfo;

                // An empty path or DateTime.MinValue skips all deletion but still returns 1.
                if (sDirectoryPath.Length > 0 && dtDate != DateTime.MinValue)
                {
                    if (Directory.Exists(sDirectoryPath))
                    {
                        oParentDirectoryInfo = new DirectoryInfo(sDirectoryPath);

                        foreach (var file in oParentDirectoryInfo.EnumerateFiles())
                        {
                            // The counter is raised before the check, so exactly 2500 files are
                            // examined per call, whether or not they are deleted. Later files wait
                            // for a following call.
                            iFileArrayLength += 1;
                            if (iFileArrayLength > 2500)
                            {
                                break;
                            }
                            // Formatting to "yyyy/MM/dd" and parsing back drops the time of day. A
                            // file accessed at any time on dtDate's own day is kept, while one
                            // accessed late on the day before is deleted.
                            if (Convert.ToDateTime(file.LastAccessTime.ToString("yyyy/MM/dd")) < Convert.ToDateTime(dtDate.ToString("yyyy/MM/dd")))
                            {
                                // Clearing the read-only flag lets Delete succeed on read-only
                                // files. A file that still cannot be deleted is skipped silently
                                // and the loop continues.
                                file.IsReadOnly = false;

                                try
                                {
                                    file.Delete();
                                }
                                catch (Exception)
                                {


                                }

                            }


                        }
                        if (bDeleteChildDirectory)
                        {
                            // Resetting the counter gives subdirectories their own limit of 1000,
                            // separate from the file limit.
                            iFileArrayLength = 0;

                            // delete child directory
                            foreach (var dir in oParentDirectoryInfo.EnumerateDirectories())
                            {
                                iFileArrayLength += 1;
                                if (iFileArrayLength > 1000)
                                {
                                    break;
                                }
                                // The directory's own last access time is compared, not the times
                                // of the files inside it.
                                if (Convert.ToDateTime(dir.LastAccessTime.ToString("yyyy/MM/dd")) < Convert.ToDateTime(dtDate.ToString("yyyy/MM/dd")))
                                {
                                    try
                                    {
                                        // The recursive delete removes the whole subtree. If it
                                        // fails, the directory is skipped silently, though part of
                                        // the subtree may already be gone.
                                        dir.Delete(true);
                                    }
                                    catch (Exception)
                                    {


                                    }

                                }

                            }
                        }

                    }
                }
                // Reached whether or not any deletion happened or succeeded, so 1 only means no
                // exception escaped.
                iRes = 1;
            }
            catch (Exception)
            {


            }
            finally
            {

            }

            return iRes;
        }
    }



}

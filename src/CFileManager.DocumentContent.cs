/*
 * Reads values out of Word, Excel and PDF files into the VALUE column of a caller's DataSet, whose
 * first table says where each value lives. It also turns image files into Base64 text and back,
 * collects substrings between two markers, builds an EML mail file from a correspondence DataSet,
 * and writes a PDF of the differences between two PDFs. Most methods return an int status and
 * report problems to moBaton.Messages or to a caller's error list. Several resolve file names
 * against the GetTempFilePath directory and write their outputs there. The plain-path Base64
 * encoder and the text extractor hold the shared oLock mutex for their whole body.
 */
using MailBee;
using MailBee.Mime;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using dbAutoTrack.PDFWriter;
using ExcelDataReader;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using System.Data.Common;
using Wrench_Shared;
using Wrench_MessageBank;
using static Wrench_Shared.CEnumerator;

namespace Wrench_FileManager
{
    public partial class CFileManager
    {
        /// <summary>
        /// Fills VALUE for each row of oDsResult.Tables[0]. LOCATION is a 1-based number among the
        /// body's top-level tables and CONTAINER is a 1-based "row,cell" pair, so LOCATION "2" with
        /// CONTAINER "3,1" reads the first cell of the third row of the second table. A non-blank
        /// BOOKMARK_MSG is handled afterwards, and its text replaces the table value when that text
        /// is not blank. The result is Failure for an empty path or any exception.
        /// </summary>
        public int ReadFromWord(string sSourcePath, ref DataSet oDsResult)
        {

            CEnumerator.ReturnCode eReturnCode = CEnumerator.ReturnCode.Failure;
            int iRow = -1;
            int iCell = -1;
            int iTable = -1;
            string sIsTable = string.Empty;
            string sRowCell = string.Empty;
            string sDocValue = string.Empty;
            string sNamedRange = string.Empty;
            WordprocessingDocument wordDocument = null;
            try
            {
                if (sSourcePath.Length <= 0)
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.Wrench_FileManager, 2));
                    return (int)eReturnCode;
                }

                Table oMsTable = null;
                TableRow oMsTableRow = null;
                TableCell oMsTableCell = null;

                // The file is opened with write access, and its main part is saved back before the
                // document is disposed.
                wordDocument = WordprocessingDocument.Open(sSourcePath, true);
                for (int i = 0; i < oDsResult.Tables[0].Rows.Count; i++)
                {
                    sIsTable = oDsResult.Tables[0].Rows[i]["LOCATION"].ToString();
                    sRowCell = oDsResult.Tables[0].Rows[i]["CONTAINER"].ToString();
                    sDocValue = oDsResult.Tables[0].Rows[i]["VALUE"].ToString();
                    sNamedRange = oDsResult.Tables[0].Rows[i]["BOOKMARK_MSG"].ToString();
                    if (!string.IsNullOrWhiteSpace(sRowCell))
                    {
                        // Empty pieces are dropped, so "3,,1" gives ["3","1"]. Index 1 is read
                        // without a count check, so a single number throws and the whole call ends
                        // with Failure.
                        List<string> arrIndex = sRowCell.ToString().Trim().Split(',').Where(x => !string.IsNullOrEmpty(x)).ToList();
                        if (arrIndex != null && arrIndex.Count > 0)
                        {
                            iRow = Convert.ToInt32(arrIndex[0]);
                            iCell = Convert.ToInt32(arrIndex[1]);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(sIsTable) && !string.IsNullOrWhiteSpace(sRowCell))
                    {
                        // The numbers become zero-based. ElementAtOrDefault yields null when a
                        // table, row or cell is out of range, and VALUE is then left as it was.
                        // Only tables that are direct children of the body are counted, so nested
                        // tables are not reachable.
                        iTable = Convert.ToInt32(sIsTable) - 1;
                        iRow--; iCell--;
                        oMsTable = wordDocument.MainDocumentPart.Document.Body.Elements<Table>().ElementAtOrDefault(iTable);
                        if (oMsTable != null)
                        {
                            oMsTableRow = oMsTable.Elements<TableRow>().ElementAtOrDefault(iRow);
                            if (oMsTableRow != null)
                            {
                                oMsTableCell = oMsTableRow.Elements<TableCell>().ElementAtOrDefault(iCell);
                                if (oMsTableCell != null) oDsResult.Tables[0].Rows[i]["VALUE"] = oMsTableCell.InnerText.ToString().Trim();
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(sNamedRange))
                    {
                        // The value is cleared so that only bookmark text decides the result.
                        // Every BookmarkStart in the document with the matching name is visited,
                        // and a later non-blank match overwrites an earlier one.
                        sDocValue = string.Empty;
                        foreach (BookmarkStart bookmarkStart in wordDocument.MainDocumentPart.RootElement.Descendants<BookmarkStart>())
                        {
                            if ((string)(bookmarkStart.Name) == sNamedRange)
                            {
                                ReadFromBookmark(bookmarkStart, ref sDocValue);
                                if (string.IsNullOrWhiteSpace(sDocValue)) continue;
                                oDsResult.Tables[0].Rows[i]["VALUE"] = sDocValue.ToString().Trim();
                            }
                        }
                    }
                }

                // The finally block disposes the document again whenever it is not null, which
                // covers the exception path as well.
                wordDocument.MainDocumentPart.Document.Save();
                wordDocument.Dispose();
                eReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception ex)
            {
                // Rows handled before the exception keep the VALUE they were already given.
                moBaton.Messages.Add(ex.Message.ToString());
            }
            finally { if (wordDocument != null) wordDocument.Dispose(); }
            return (int)eReturnCode;

        }

        /// <summary>
        /// Concatenates the inner text of the siblings that follow the bookmark start, up to the
        /// next BookmarkEnd sibling. Any BookmarkEnd stops the walk, whatever its id. Only siblings
        /// are walked, so when the end marker lies outside the start's parent, the text stops at
        /// that parent's last child.
        /// </summary>
        public void ReadFromBookmark(BookmarkStart bookmarkStart, ref string text)
        {
            text = string.Empty;

            OpenXmlElement element = bookmarkStart.NextSibling();

            try
            {
                // A BookmarkEnd directly after the start is stepped over once, so collection
                // carries on up to the following end marker or the last sibling.
                if (element is BookmarkEnd)
                {
                    element = element.NextSibling();
                }

                while (element != null && !(element is BookmarkEnd))
                {
                    text += element.InnerText;
                    element = element.NextSibling();
                }
            }
            catch (Exception ex)
            {
                // On an exception, text keeps whatever had been collected before it.
                moBaton.Messages.Add(ex.Message.ToString());
            }
        }


        /// <summary>
        /// For each row of Tables[0], LOCATION names the worksheet passed to
        /// CDevExpress.GetWorkSheet, and CONTAINER is the cell reference used as the Cells indexer.
        /// The cell's value is written to VALUE as text.
        /// </summary>
        public int ReadFromExcel(string sSourcePath, ref DataSet oDsResult)
        {
            CEnumerator.ReturnCode eReturnCode = CEnumerator.ReturnCode.Failure;
            CDevExpress oCDevExpress = new CDevExpress();
            DevExpress.Spreadsheet.Worksheet oWorksheet = null;
            string sPrevLocation = string.Empty;

            try
            {
                if (sSourcePath.Length <= 0)
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.Wrench_FileManager, 2));
                    return (int)eReturnCode;
                }

                oCDevExpress.OpenWorkBook(sSourcePath);
                for (int i = 0; i < oDsResult.Tables[0].Rows.Count; i++)
                {
                    // The sheet is fetched again only when LOCATION differs from the previous row,
                    // so rows grouped by sheet share one lookup. sPrevLocation starts empty, so
                    // leading rows with a blank LOCATION never fetch a sheet and keep their VALUE.
                    if (sPrevLocation != oDsResult.Tables[0].Rows[i]["LOCATION"].ToString())
                    {
                        sPrevLocation = oDsResult.Tables[0].Rows[i]["LOCATION"].ToString();
                        oWorksheet = oCDevExpress.GetWorkSheet(sPrevLocation, true);
                    }
                    // When GetWorkSheet returns null, every following row with the same LOCATION
                    // is skipped.
                    if (oWorksheet != null)
                    {
                        // CONTAINER is trimmed first. An exception here, such as from a bad
                        // reference, stops the loop and returns Failure, and earlier rows stay
                        // filled.
                        oDsResult.Tables[0].Rows[i]["VALUE"] = oWorksheet.Cells[oDsResult.Tables[0].Rows[i]["CONTAINER"].ToString().Trim()].Value.ToString();
                    }
                }
                eReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception ex)
            {
                moBaton.Messages.Add(ex.Message.ToString());
            }
            finally { }
            return (int)eReturnCode;
        }
        /// <summary>
        /// Builds an iSize by iSize thumbnail of the temp-directory file that has the same file
        /// name as sFileURL. Only the last segment of sFileURL is used, so "docs/img/b.png" maps to
        /// "&lt;temp&gt;/b.png". The thumbnail is always square, so a 200×100 image becomes 64×64
        /// by default. The result is 1 when encoded and -1 for bad input or a missing file. There
        /// is no catch, so errors from loading the image reach the caller.
        /// </summary>
        public int GenerateBase64String(string sFileURL, bool bRemoveFile, ref string sBase64String, ref List<string> sError, int iSize = 64)
        {
            string tempPath = string.Empty;
            int iResult = -1;
            try
            {
                // A null, empty or whitespace URL, or a size of zero or less, adds an error and
                // returns -1. sError must not be null.
                if (sFileURL == null || string.IsNullOrEmpty(sFileURL) || sFileURL.Trim().Length == 0 || iSize <= 0)
                {
                    sError.Add(CMsgManager.GetMessage(CEnumerator.Modules.Wrench_FileManager, 2).ToString());
                    return iResult;
                }
                tempPath = GetTempFilePath();
                tempPath = Path.Combine(tempPath, Path.GetFileName(sFileURL));
                if (File.Exists(tempPath))
                {
                    using (Image image = Image.FromFile(tempPath))
                    {
                        // GetThumbnailImage requires an abort callback and callback data. The
                        // callback here never aborts.
                        Image thumb = image.GetThumbnailImage(iSize, iSize, () => false, IntPtr.Zero);

                        byte[] byteImage = (Byte[])(new ImageConverter()).ConvertTo(thumb, typeof(Byte[]));
                        sBase64String = Convert.ToBase64String(byteImage, 0, byteImage.Length);
                        thumb.Dispose();
                        iResult = 1;
                    }
                    // The delete comes after the using block because Image.FromFile keeps the file
                    // locked until the image is disposed.
                    if (bRemoveFile) File.Delete(tempPath);
                }
            }
            finally { }
            return iResult;
        }
        /// <summary>
        /// Encodes the whole image file at the given path, not a file in the temp directory. The
        /// mutex is taken inside try, so the finally block releases it on the early return and on
        /// exceptions alike. A null path throws out of the method after the release.
        /// </summary>
        public int GenerateBase64String(string sFileURL, ref string sBase64String, ref List<string> sError)
        {
            int iResult = -1;
            try
            {
                oLock.WaitOne();
                if (sFileURL.Trim().Length == 0)
                {
                    sError.Add(CMsgManager.GetMessage(CEnumerator.Modules.Wrench_FileManager, 2));
                    return iResult;
                }
                if (File.Exists(sFileURL))
                {
                    // The extension check ignores case. "chart.emz" is decompressed to "chart"
                    // beside it, and that extensionless file is then loaded and left on disk.
                    if (Path.GetExtension(sFileURL).ToUpper() == ".EMZ")
                    {
                        FileInfo fileToDecompress = new FileInfo(sFileURL);
                        DecompressFile(fileToDecompress);
                        sFileURL = sFileURL.Remove(sFileURL.Length - Path.GetExtension(sFileURL).Length);
                        using (Bitmap image = new Bitmap(sFileURL))
                        {
                            ImageConverter converter = new ImageConverter();
                            byte[] imgbyte = (Byte[])converter.ConvertTo(image, typeof(Byte[]));
                            sBase64String = Convert.ToBase64String(imgbyte);
                        }
                        iResult = 1;
                    }
                    else
                    {
                        using (Image image = Image.FromFile(sFileURL))
                        {
                            using (MemoryStream m = new MemoryStream())
                            {
                                // Saving with RawFormat keeps the file's own image format, so a
                                // JPEG is encoded as JPEG.
                                image.Save(m, image.RawFormat);
                                byte[] imageBytes = m.ToArray();
                                // Convert byte[] to Base64 String
                                sBase64String = Convert.ToBase64String(imageBytes);
                                iResult = 1;
                            }
                        }
                    }
                }
            }
            finally { oLock.ReleaseMutex(); }
            return iResult;
        }

        /// <summary>
        /// Writes the gzip-decompressed content to the same path minus its last extension, so
        /// "a.emz" becomes "a". File.Create overwrites any file already at that path.
        /// </summary>
        public void DecompressFile(FileInfo fileToDecompress)
        {
            using (FileStream originalFileStream = fileToDecompress.OpenRead())
            {
                string currentFileName = fileToDecompress.FullName;
                string newFileName = currentFileName.Remove(currentFileName.Length - fileToDecompress.Extension.Length);

                using (FileStream decompressedFileStream = File.Create(newFileName))
                {
                    using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(decompressedFileStream);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the whole file as text using StreamReader's default encoding detection; sFileType
        /// has no effect. The file is opened for reading only; a failure to open it is added to
        /// sError.
        /// </summary>
        public int ExtractContentFromFile(string sFilePath, string sFileType, ref string sFileContent, ref List<string> sError)
        {
            sFileContent = string.Empty;
            int iResult = -1;
            try
            {
                // Acquiring the mutex inside try lets the finally block release it on the early
                // return for a missing file too.
                oLock.WaitOne();
                if (!(File.Exists(sFilePath)))
                {
                    sError.Add(CMsgManager.GetMessage(CEnumerator.Modules.Wrench_FileManager, 80).ToString());
                    return iResult;
                }

                using (FileStream fs = File.Open(sFilePath, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        sFileContent = sr.ReadToEnd();
                    }
                }
                iResult = 1;
            }
            catch (Exception ex)
            {
                sError.Add(ex.Message);
            }
            finally { oLock.ReleaseMutex(); }
            return iResult;
        }
        /// <summary>
        /// Decodes Base64 text, with or without a data-URI prefix, into a new GUID-named file in
        /// the temp directory, and returns that path through sFilePath. sError is replaced with a
        /// fresh list, so the caller's earlier entries are not carried over. An empty string
        /// returns 0 before anything is written, and sFilePath keeps its passed value.
        /// </summary>
        public int SaveImageFromBase64(string sBase64string, ref string sFilePath, string FileType, ref List<string> sError)
        {
            CEnumerator.ReturnCode eReturnCode = CEnumerator.ReturnCode.Failure;

            string fileName = string.Empty;
            string tempPath = string.Empty;
            sError = new List<string>();

            try
            {
                if (sBase64string.Length == 0) return 0;

                // When no type is given, the extension is inferred from the data-URI prefix. An
                // unknown prefix gives no extension. A given FileType is appended as is, so it
                // needs its leading dot: ".png" gives "<guid>.png".
                if (FileType.Length == 0)
                {
                    if (sBase64string.Contains("data:image/jpeg;base64,")) FileType = ".jpeg";
                    else if (sBase64string.Contains("data:image/png;base64,")) FileType = ".png";
                    else if (sBase64string.Contains("data:image/bmp;base64,")) FileType = ".bmp";
                    else if (sBase64string.Contains("data:image/gif;base64,")) FileType = ".gif";
                    else FileType = string.Empty;
                }

                tempPath = GetTempFilePath();
                sFilePath = string.Empty;
                fileName = string.Format("{0}", Guid.NewGuid());
                // The path is built by plain concatenation rather than Path.Combine, so the temp
                // path must end in a separator for the file to land inside that directory.
                sFilePath = tempPath + fileName + FileType;
                // Everything up to and including the first "base64," is dropped, so
                // "data:image/png;base64,AAAA" leaves "AAAA".
                if (sBase64string.Contains("base64,"))
                    sBase64string = sBase64string.Substring(sBase64string.IndexOf("base64,") + "base64,".Length);
                // Invalid Base64 throws FormatException before the stream opens, so no file is
                // created. The error is recorded and Failure is returned.
                var bytes = Convert.FromBase64String(sBase64string);
                using (FileStream stream = new FileStream(sFilePath, FileMode.Create))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                eReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception ex)
            {
                sError.Add(ex.Message);
            }
            finally { }
            return (int)eReturnCode;
        }
        /// <summary>
        /// Collects every substring that lies between an occurrence of sStartString and the next
        /// sEndString after it. The first time a start marker has no end after it, the text to the
        /// end of the content is taken instead. For "x&lt;a&gt;y&lt;b" with "&lt;" and "&gt;", the
        /// result is ["a","b"]. Empty content returns 1 with an empty list. On an exception, -1 is
        /// returned and sReturnResult keeps the matches found so far.
        /// </summary>
        public int ExtractContentBetweenStrings(string sStringContent, ref List<string> sReturnResult, string sStartString, string sEndString)
        {
            string sStringResult = string.Empty;
            sReturnResult = new List<string>();
            List<string> sError = null;
            int iStatus = -1;

            int iIndexEnd = 0;
            int iContentEnd = 0;
            try
            {
                iContentEnd = sStringContent.Length;
                int index1 = 0;
                while (true)
                {
                    index1 = sStringContent.IndexOf(sStartString, index1);
                    sStringResult = string.Empty;
                    if (index1 == -1)
                    {
                        break;
                    }

                    index1 += sStartString.Length;
                    // The end marker is searched for from just past the start marker, so the two
                    // never overlap.
                    iIndexEnd = sStringContent.IndexOf(sEndString, index1);

                    //This is for Temporary Solution when end string not available in found string
                    if (iContentEnd > 0 && iIndexEnd < 0)
                    {
                        // iContentEnd is set to zero after this single use, so a later start
                        // marker without an end stops the loop at the check below.
                        iIndexEnd = iContentEnd;
                        iContentEnd = 0;
                    }

                    if (iIndexEnd < 0)
                    {
                        break;
                    }
                    sStringResult = sStringContent.Substring(index1, iIndexEnd - index1);
                    sReturnResult.Add(sStringResult);

                    // The search resumes right after the start marker just matched, not past the
                    // end marker, so overlapping or nested start markers inside a match are found again.
                }
                iStatus = 1;
            }
            catch (Exception ex)
            {
                sError = new List<string>();
                sError.Add(ex.Message);
                iStatus = -1;
            }
            finally
            {

            }
            return iStatus;
        }
        /// <summary>
        /// Builds a mail from the first row of DOC_DETAILS. The HTML body is read from the
        /// temp-directory file named after FILE_URL, and the row also supplies the subject, an
        /// optional date and the sender. The message is saved as an .eml file in the temp
        /// directory, and a URL under the server's TEMP folder is returned. Any failure, such as a
        /// missing body or attachment file, a bad address or a bad number, is reported through
        /// moBaton and returns -1.
        /// </summary>
        public int GenerateEMLFile(string sServerURL, DataSet oDsCorrDetails, ref string sEMLFileUrl, ref List<string> slstErrors)
        {
            string sEMLFileName = string.Empty;
            string sTempFilePath = string.Empty;
            int iResult = -1;
            List<string> sError;
            MailMessage oMailMessage = new MailMessage();
            string sBody = string.Empty;
            EmailAddress oEmailAddress_From;
            List<string> lstToRecientsAdded = new List<string>();
            List<string> lstCCRecientsAdded = new List<string>();
            try
            {
                if (oMailMessage == null)
                {
                    throw new NucleusException(CMsgManager.GetMessage(CEnumerator.Modules.Wrench_Correspondence, 2));
                }
                sTempFilePath = GetTempFilePath();
                sEMLFileName = sTempFilePath;

                sBody = File.ReadAllText(Path.Combine(sTempFilePath, Path.GetFileName(oDsCorrDetails.Tables["DOC_DETAILS"].Rows[0]["FILE_URL"].ToString())));

                oMailMessage.BodyHtmlText = sBody;
                oMailMessage.Subject = oDsCorrDetails.Tables["DOC_DETAILS"].Rows[0]["MAIL_SUBJECT"].ToString();
                // The date is set only when APPROVED_ON is non-blank. DateTime.Parse uses the
                // current culture, and text it cannot parse aborts the whole method.
                if (oDsCorrDetails.Tables["DOC_DETAILS"].Rows[0]["APPROVED_ON"].ToString().Trim().Length > 0)
                    oMailMessage.Date = DateTime.Parse(oDsCorrDetails.Tables["DOC_DETAILS"].Rows[0]["APPROVED_ON"].ToString());

                oEmailAddress_From = new EmailAddress(oDsCorrDetails.Tables["DOC_DETAILS"].Rows[0]["MAIL_FROM"].ToString());
                oMailMessage.From = oEmailAddress_From;

                for (int i = 0; i < oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows.Count; i++)
                {
                    // RECIPIENTS_TYPE 0 goes to To and 1 goes to Cc, and any other number is
                    // ignored. Int32.Parse throws on blank or non-numeric text, which ends the
                    // method with -1.
                    if (Int32.Parse(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["RECIPIENTS_TYPE"].ToString()) == 0)
                    {
                        if (oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["GROUP_NAME"].ToString().Trim().Length > 0)
                        {
                            // Duplicates are skipped by exact, case-sensitive name, using one list
                            // per field. The same name can therefore appear in both To and Cc, and
                            // the list stores group names without the "+" prefix.
                            if (!lstToRecientsAdded.Contains(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["GROUP_NAME"].ToString()))
                            {
                                lstToRecientsAdded.Add(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["GROUP_NAME"].ToString());
                                oMailMessage.To.Add("+" + oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["GROUP_NAME"].ToString());
                            }
                        }
                        else
                        {
                            if (!lstToRecientsAdded.Contains(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["USER_NAME"].ToString()))
                            {
                                lstToRecientsAdded.Add(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["USER_NAME"].ToString());
                                oMailMessage.To.Add(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["USER_NAME"].ToString());
                            }
                        }
                    }
                    else if (Int32.Parse(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["RECIPIENTS_TYPE"].ToString()) == 1)
                    {
                        if (oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["GROUP_NAME"].ToString().Trim().Length > 0)
                        {
                            if (!lstCCRecientsAdded.Contains(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["GROUP_NAME"].ToString()))
                            {
                                lstCCRecientsAdded.Add(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["GROUP_NAME"].ToString());
                                oMailMessage.Cc.Add("+" + oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["GROUP_NAME"].ToString());
                            }
                        }
                        else
                        {
                            if (!lstCCRecientsAdded.Contains(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["USER_NAME"].ToString()))
                            {
                                lstCCRecientsAdded.Add(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["USER_NAME"].ToString());
                                oMailMessage.Cc.Add(oDsCorrDetails.Tables["CORRESPONDENCE_RECIENTS"].Rows[i]["USER_NAME"].ToString());
                            }
                        }
                    }
                }

                for (int i = 0; i < oDsCorrDetails.Tables["ASSO_ATTACHMENT"].Rows.Count; i++)
                {
                    // Only the file name of FILE_URL is used, joined to the temp directory.
                    // DISP_NAME is passed as the attachment's name.
                    oMailMessage.Attachments.Add(Path.Combine(sTempFilePath, Path.GetFileName(oDsCorrDetails.Tables["ASSO_ATTACHMENT"].Rows[i]["FILE_URL"].ToString())),
                        oDsCorrDetails.Tables["ASSO_ATTACHMENT"].Rows[i]["DISP_NAME"].ToString());
                }

                for (int i = 0; i < oDsCorrDetails.Tables["CORRESPONDENCE_DISTRIBUTION_OPTION_FILES"].Rows.Count; i++)
                {
                    // Distribution-option files are attached the same way, named by
                    // ORIGINAL_F_NAME.
                    oMailMessage.Attachments.Add(Path.Combine(sTempFilePath, Path.GetFileName(oDsCorrDetails.Tables["CORRESPONDENCE_DISTRIBUTION_OPTION_FILES"].Rows[i]["FILE_URL"].ToString())),
                        oDsCorrDetails.Tables["CORRESPONDENCE_DISTRIBUTION_OPTION_FILES"].Rows[i]["ORIGINAL_F_NAME"].ToString());
                }

                // The name combines a two-digit year, the full month name, the day and the time
                // with a 12-hour hour and no AM/PM, followed by a random file name. The random
                // part keeps names distinct within the same second.
                sEMLFileName = Path.Combine(sEMLFileName, DateTime.Now.ToString("yy_MMMM_dd_hhmmss_") + Path.GetRandomFileName() + ".eml");
                oMailMessage.SaveMessage(sEMLFileName);
                // The last segment of sServerURL is cut off, so "srv/app/Page.aspx" becomes
                // "srv/app/", and then "TEMP//<name>.eml" is appended. A URL ending in "/" is kept
                // whole.
                sEMLFileUrl = Path.Combine(sServerURL.Substring(0, sServerURL.Length - Path.GetFileName(sServerURL).Length), "TEMP//" + Path.GetFileName(sEMLFileName));
                iResult = 1;
            }
            catch (Exception ex)
            {
                sError = new List<string>();
                sError.Add(ex.Message);
                moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.Wrench_Correspondence, 1, sError, (int)CEnumerator.ErrorType.Error));
            }
            finally { sError = null; }
            return iResult;

        }

        /// <summary>
        /// GetFieldsFromPDF supplies a table with FIELD_NAME and VALUE. Each row's CONTAINER is
        /// compared to FIELD_NAME without regard to case, and the first match's VALUE is copied.
        /// Unmatched rows keep their value. When there are no fields or no tables, nothing changes
        /// but Success is still returned.
        /// </summary>
        public int ReadFromPDF(string sSourcePath, ref DataSet oDsResult)
        {
            CEnumerator.ReturnCode eReturnCode = CEnumerator.ReturnCode.Failure;
            DataTable pdfFieldDataTable = new DataTable();
            string sValue = string.Empty;
            List<string> slstValues = new List<string>();
            string sFieldName = string.Empty;

            try
            {
                if (sSourcePath.Length <= 0)
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.Wrench_FileManager, 2));
                    return (int)eReturnCode;
                }

                pdfFieldDataTable = GetFieldsFromPDF(sSourcePath);
                if (pdfFieldDataTable != null && pdfFieldDataTable.Rows.Count > 0 && oDsResult != null && oDsResult.Tables.Count > 0)
                {
                    for (int i = 0; i < oDsResult.Tables[0].Rows.Count; i++)
                    {
                        sValue = string.Empty;
                        slstValues = new List<string>();
                        sFieldName = oDsResult.Tables[0].Rows[i]["CONTAINER"].ToString();
                        slstValues = pdfFieldDataTable.AsEnumerable().Where(x => x.Field<string>("FIELD_NAME").ToUpper() == sFieldName.ToUpper()).
                                                Select(x => x.Field<string>("VALUE")).ToList();
                        if (slstValues != null && slstValues.Count > 0)
                        {
                            sValue = slstValues[0];
                            oDsResult.Tables[0].Rows[i]["VALUE"] = sValue;
                        }
                    }
                    // AcceptChanges marks every row as unchanged, so these edits do not show as
                    // modifications to a later data adapter update.
                    oDsResult.AcceptChanges();
                }
                eReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception ex)
            {
                moBaton.Messages.Add(ex.Message.ToString());
            }
            finally { pdfFieldDataTable = null; slstValues = null; }
            return (int)eReturnCode;
        }

        /// <summary>
        /// Returns the tag parsed as an integer when it falls between 1 and 5, and -1 otherwise.
        /// "3" gives 3, "7" gives -1, "abc" gives -1 and null gives -1.
        /// </summary>
        private int GetPropType(Object oTag)
        {
            int iReturn = -1;

            if (oTag != null)
            {
                if (Int32.TryParse(oTag.ToString(), out iReturn))
                {
                    if (iReturn < 1 || iReturn > 5) iReturn = -1;
                }
                else iReturn = -1;
            }
            return iReturn;
        }

        /// <summary>
        /// Copies the two files named by FILE_URL_1 and FILE_URL_2 from the temp directory to
        /// copies named "&lt;id&gt;_&lt;login&gt;_&lt;time&gt;". Both copies are read into
        /// PDFEditor instances, and each page is compared with the page of the same number. The
        /// differences PDF is written to the temp directory, and its server URL is built the same
        /// way as for the EML file. sError must not be null.
        /// </summary>
        public int ComparePDFUsingdbAutoTrack(string sServerURL, DataSet oDsInput, ref string sComparedFileURL, ref List<string> sError)
        {
            FileStream fst = null;
            FileStream fsu = null;
            int iStatus = -1;
            int iPageCount = -1;
            string sSourceFileURL1 = string.Empty;
            string sSourceFileURL2 = string.Empty;
            string sFilePath = string.Empty;
            string sFileName = string.Empty;
            string sFileURL = string.Empty;
            int iFileId1 = 0;
            int iFileId2 = 0;

            PDFEditor pdfOriginal = null;
            PDFEditor pdfModified = null;
            PDFEditor pdfResult = null;
            PdfComparer pdfComparer = null;
            try
            {

                pdfResult = new PDFEditor();
                pdfResult.LicenseKey = sdbAutoTrackLicense;
                pdfResult.CreateNewDocument();

                sFilePath = GetTempFilePath();

                // When the id does not parse, it stays 0 and is still used in the name. File.Copy
                // does not overwrite, so equal ids in the same second make the second copy throw.
                Int32.TryParse(oDsInput.Tables[0].Rows[0]["FILE_ID_1"].ToString(), out iFileId1);
                sFileName = iFileId1.ToString() + "_" + moBaton.msLoginName + "_" + DateTime.Now.ToString("yy_MMM_dd_hhmmss_");
                sSourceFileURL1 = Path.Combine(sFilePath, sFileName);
                sFileURL = Path.Combine(sFilePath, Path.GetFileName(oDsInput.Tables[0].Rows[0]["FILE_URL_1"].ToString()));
                File.Copy(sFileURL, sSourceFileURL1);

                Int32.TryParse(oDsInput.Tables[0].Rows[0]["FILE_ID_2"].ToString(), out iFileId2);
                sFileName = iFileId2.ToString() + "_" + moBaton.msLoginName + "_" + DateTime.Now.ToString("yy_MMM_dd_hhmmss_");
                sSourceFileURL2 = Path.Combine(sFilePath, sFileName);
                sFileURL = Path.Combine(sFilePath, Path.GetFileName(oDsInput.Tables[0].Rows[0]["FILE_URL_2"].ToString()));
                File.Copy(sFileURL, sSourceFileURL2);


                fst = new FileStream(sSourceFileURL1, FileMode.Open, FileAccess.ReadWrite);
                fst.Position = 0;

                pdfOriginal = new PDFEditor();
                pdfOriginal.ReadPdf(fst);

                fsu = new FileStream(sSourceFileURL2, FileMode.Open, FileAccess.ReadWrite);
                fsu.Position = 0;

                pdfModified = new PDFEditor();
                pdfModified.ReadPdf(fsu);

                pdfComparer = new PdfComparer(pdfOriginal, pdfModified, pdfResult);
                // The three branches pick the smaller page count. For 5 pages against 8, only
                // pages 1 to 5 are compared, and the extra pages are never examined.
                if (pdfOriginal.PageCount == pdfModified.PageCount)
                {
                    iPageCount = pdfOriginal.PageCount;
                }
                else if (pdfOriginal.PageCount < pdfModified.PageCount)
                {
                    iPageCount = pdfOriginal.PageCount;
                }
                else
                {
                    iPageCount = pdfModified.PageCount;
                }

                for (int i = 1; i <= iPageCount; i++)
                {
                    pdfComparer.Compare(i, i);
                }

                sFilePath = Path.Combine(sFilePath, DateTime.Now.ToString("yy_MMM_dd_hhmmss_") + "PDFC_differences.pdf");

                using (FileStream fileStream = new FileStream(sFilePath, FileMode.Create, FileAccess.ReadWrite))
                {
                    pdfResult.SavePDF(fileStream);
                }

                sComparedFileURL = Path.Combine(sServerURL.Substring(0, sServerURL.Length - Path.GetFileName(sServerURL).Length), "TEMP//" + Path.GetFileName(sFilePath));
                iStatus = 1;
            }
            catch (Exception ex)
            {
                sError.Add(ex.Message);
            }
            finally
            {
                // The streams are closed before the copies are deleted, because Windows refuses to
                // delete a file that is still open.
                if (fst != null)
                {
                    fst.Dispose();
                }
                if (fsu != null)
                {
                    fsu.Dispose();
                }
                // Each delete has its own try block, so a failed first delete still lets the
                // second run. If a copy was never made, its path is empty, and the exception from
                // File.Delete is swallowed.
                try
                {
                    File.Delete(sSourceFileURL1);
                }
                catch { };
                try
                {
                    File.Delete(sSourceFileURL2);
                }
                catch { };
                pdfOriginal = null;
                pdfModified = null;
                pdfResult = null;
                pdfComparer = null;
            }
            return iStatus;
        }
    }
}

/*
 * Builds one PDF that carries every reviewer's markup, copies files to remote shares with
 * credentials for each server, and pulls comments out of PDFs and XML markup files into DataSets.
 * CommentConsolidation copies a base PDF and each reviewer PDF from the temp directory, and hands
 * each reviewer copy to MergeAnnots, which relabels its annotations and merges them page by page
 * into the base document held in memory. The four sync methods share one flow: read
 * ServerDetails.xml, select the requested servers, rewrite the share path to the server's IP,
 * connect with that server's credentials, then run a sync or a test write. ExtractPdfComment
 * exports annotations to an .xlsx file and reads it back through
 * ConvertExcelToDataSetExcelDataReader. Input files are expected to be in the directory that
 * GetTempFilePath returns, named as the last segment of their URL.
 */
namespace Wrench_FileManager
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Net;
    using System.Linq;
    using System.Runtime.InteropServices;
    using static Wrench_Shared.CEnumerator;
    using dbPDFWriter = dbAutoTrack.PDFWriter;
    using DevExpress.Spreadsheet;
    using System.Data.OleDb;
    using System.Data.Common;
    using ExcelDataReader;
    using Wrench_MessageBank;
    using FolderSharing;
    public partial class CFileManager
    {
        #region Consolidate Pdf

        /// <summary>
        /// Returns 1 and sets sConsolidatedFileURL on success, or -1 with messages in sError on
        /// failure. The table must hold exactly one row with MAIN_COMMENT = 0 for the base PDF, and
        /// may hold any number of rows with MAIN_COMMENT = 1 for reviewer PDFs. Each row's FILE_URL
        /// file must already be in the temp directory. The merged result stays in that directory so
        /// the returned URL can reach it.
        /// </summary>
        public int CommentConsolidation(string sServerURL, DataSet oDsFileDetails,
            ref string sConsolidatedFileURL, ref List<string> sError)
        {
            string sMainPdfFilepath = string.Empty;
            string sPdfFilepath = string.Empty;
            string sConsolidatedFileName = string.Empty;
            string sRevNo = string.Empty;
            string sOriginalFileName = string.Empty;
            string sCompletePdfFilepath = string.Empty;
            string sCompletePath = string.Empty;
            string sFilename = string.Empty;
            string sErrorDetail = "";
            // Every early failure path returns this value. The success path returns the literal 1.
            int nReturnValue = -1;
            int nFileId = 0;
            // This value does not survive the parse below: int.TryParse writes 0 when it fails, so
            // an unparsable VERSION_NO puts 0, not -1, into the consolidated file name.
            int nVersionNo = -1;
            // Supplies the random part of each reviewer copy name.
            Random oRand = new Random();
            // Collects every working copy this method creates, so the finally block can remove
            // them. The consolidated output is never added, which keeps it on disk for the
            // returned URL.
            List<string> sFilePaths = new List<string>();
            List<string> sArgs = new List<string>();
            DataRow[] drRows = null;
            dbPDFWriter.PDFEditor oMainDoc = null;
            try
            {
                // sError is passed by ref and replaced here, so any entries the caller added
                // before the call are no longer reachable through the argument.
                sError = new List<string>();
                if (oDsFileDetails == null || oDsFileDetails.Tables.Count <= 0 ||
                    oDsFileDetails.Tables[0].Rows.Count <= 0)
                {
                    // Returns before any file is touched, so nothing in the temp directory changes
                    // on this path.
                    sError.Add(CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.COMM, 397).ToString());
                    return nReturnValue;
                }

                // The revision and version values come from the first row of the table, whichever
                // MAIN_COMMENT value that row has.
                if (oDsFileDetails.Tables.Count > 0 && oDsFileDetails.Tables[0].Rows.Count > 0)
                {
                    sRevNo = oDsFileDetails.Tables[0].Rows[0]["REV_NO_VALUE"].ToString();
                    int.TryParse(oDsFileDetails.Tables[0].Rows[0]["VERSION_NO"].ToString(), out nVersionNo);
                }

                // The base and reviewer files are looked up in this directory by the file-name
                // part of their FILE_URL, and all copies and the output are written here.
                string sTempDirectory = GetTempFilePath();
                // If no row has MAIN_COMMENT = 0, drRows is empty and drRows[0] throws
                // IndexOutOfRangeException. The catch below turns that into a -1 return.
                drRows = oDsFileDetails.Tables[0].Select("MAIN_COMMENT = 0");
                int.TryParse(drRows[0]["FILE_ID"].ToString(), out nFileId);
                // For file id 42 and login "user" this gives "42_user_" followed by the two-digit
                // year, month abbreviation, day and 24-hour time, with a trailing underscore. No
                // extension is added to the base copy.
                sFilename = nFileId.ToString() + "_" + moBaton.msLoginName + "_" +
                DateTime.Now.ToString("yy_MMM_dd_HHmmss_");
                sMainPdfFilepath = Path.Combine(sTempDirectory, sFilename);
                sCompletePath = Path.Combine(sTempDirectory, Path.GetFileName(drRows[0]["FILE_URL"].ToString()));
                // File.Copy without the overwrite flag throws if a file with this timestamped name
                // already exists. That can happen when the same user consolidates the same file
                // twice within one second.
                File.Copy(sCompletePath, sMainPdfFilepath);
                // The delivered source file is removed once it has been copied. A failed delete is
                // ignored and leaves the source in the temp directory.
                try
                {
                    File.Delete(sCompletePath);
                }
                catch
                {

                }
                // Registered before any later step can fail, so the finally block removes the copy
                // on every exit path.
                sFilePaths.Add(sMainPdfFilepath);

                // path of the file to create

                sOriginalFileName = drRows[0]["ORIGINAL_F_NAME"].ToString();

                // Example: ORIGINAL_F_NAME "Plan.pdf", login "user", REV_NO_VALUE "B" and
                // VERSION_NO "3" give "Plan_CONSOLIDATED_user_B_3.pdf". The extension of the
                // original name is kept.
                sConsolidatedFileName = Path.GetFileNameWithoutExtension(sOriginalFileName) + "_CONSOLIDATED_" +
                    moBaton.msLoginName + "_" + sRevNo + "_" + nVersionNo +
                    Path.GetExtension(sOriginalFileName);
                sCompletePdfFilepath = Path.Combine(sTempDirectory, sConsolidatedFileName);

                // When there are no reviewer rows, the base document is the consolidated file.
                drRows = oDsFileDetails.Tables[0].Select("MAIN_COMMENT = 1");

                // With reviewer rows present, the base PDF is parsed once and every reviewer's
                // annotations are merged into that single in-memory document before it is saved.
                if (drRows.Length > 0)
                {
                    // The base copy is opened read-only because the merged result is written to a
                    // separate file, sCompletePdfFilepath.
                    using (FileStream oFile = new FileStream(sMainPdfFilepath, FileMode.Open, FileAccess.Read))
                    {
                        oFile.Position = 0;
                        oMainDoc = new dbPDFWriter.PDFEditor();
                        // Each PDFEditor instance gets the class's license key before it reads a
                        // document. MergeAnnots repeats this step for its own editor.
                        oMainDoc.LicenseKey = sdbAutoTrackLicense;
                        oMainDoc.ReadPdf(oFile);
                        // Null Pages means the base PDF could not be parsed. The else branch then
                        // reports the reader's error text and returns -1.
                        if (oMainDoc.Pages != null)
                        {
                            // Reviewers are merged in the order Select returns their rows. All of
                            // them write into the same oMainDoc.
                            for (int nCnt = 0; nCnt < drRows.Length; nCnt++)
                            {
                                int.TryParse(drRows[nCnt]["FILE_ID"].ToString(), out nFileId);
                                // The random number keeps reviewer copy names distinct when
                                // several copies are made within the same second for the same file
                                // id.
                                sFilename = nFileId.ToString() + "_" + moBaton.msLoginName + "_" +
                                oRand.Next().ToString() + "_" + DateTime.Now.ToString("yy_MMM_dd_hhmmss_");
                                // Unlike the base copy, reviewer copies get a .PDF extension.
                                sPdfFilepath = Path.Combine(sTempDirectory, sFilename + ".PDF");

                                sCompletePath = Path.Combine(sTempDirectory, Path.GetFileName(drRows[nCnt]["FILE_URL"].ToString()));
                                // MergeAnnots opens this copy rather than the delivered file. The
                                // delivered file is deleted just below, and the copy is removed
                                // later by the finally block.
                                File.Copy(sCompletePath, sPdfFilepath);
                                sFilePaths.Add(sPdfFilepath);
                                try
                                {
                                    // As with the base file, a failed delete of the delivered
                                    // reviewer file is ignored.
                                    File.Delete(sCompletePath);
                                }
                                catch
                                {

                                }
                                // start merging merkup for each revision
                                MergeAnnots(sPdfFilepath, oMainDoc, drRows[nCnt]["USER_NAME"].ToString(), ref sError);
                            }

                            // create consolodate pdf file path
                            using (FileStream oConsFile = new FileStream(sCompletePdfFilepath, FileMode.Create,
                        FileAccess.ReadWrite))
                            {
                                // save main document to path
                                oMainDoc.SavePDF(oConsFile);
                            }
                        }
                        else
                        {
                            // The reader's own error description is appended when one exists,
                            // separated by a leading space and a trailing semicolon.
                            if (oMainDoc.ReadErrors != null &&
                                oMainDoc.ReadErrors.ErrorDescription.Length > 0)
                            {
                                sErrorDetail = " " + oMainDoc.ReadErrors.ErrorDescription + ";";
                            }
                            // The message takes one argument, passed as an empty string here. Any
                            // reader error detail follows the formatted message text.
                            sArgs = new List<string>();
                            sArgs.Add("");
                            sError.Add(CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FMGT, 62, sArgs) +
                                sErrorDetail);
                            // Returning inside the using block still closes the base stream, and
                            // the finally block still deletes the working copies. No consolidated
                            // file is written on this path.
                            return nReturnValue;
                        }
                    }
                }
                else
                    File.Copy(sMainPdfFilepath, sCompletePdfFilepath, true);

                // The URL is built from text alone: the last path segment of sServerURL is cut off
                // and "TEMP//" plus the output file name is appended. For example,
                // "a/b/Service.asmx" becomes "a/b/TEMP//Plan_CONSOLIDATED_user_B_3.pdf". The file
                // itself is not moved.
                sConsolidatedFileURL = Path.Combine(sServerURL.Substring(0, sServerURL.Length -
                    Path.GetFileName(sServerURL).Length), "TEMP//" + Path.GetFileName(sCompletePdfFilepath));
                return 1;
            }
            catch (Exception ex)
            {
                // Catches missing input files, copy name collisions, a missing base row and PDF
                // library exceptions, including those thrown inside MergeAnnots.
                sError.Add(ex.Message);
                return -1;
            }
            finally
            {
                // The temporary copies listed in sFilePaths are deleted; a locked one is left.
                foreach (string sTempCopy in sFilePaths)
                {
                    try
                    {
                        // Runs for success, early return and exception alike. The consolidated
                        // file is not in the list and is kept.
                        File.Delete(sTempCopy);
                    }
                    catch
                    {

                    }
                }
                // Only local references are dropped here. The PDF editor is not disposed
                // explicitly.
                oRand = null;
                sArgs = null;
                sFilePaths = null;
                oMainDoc = null;
            }
        }

        
        /// <summary>
        /// MergeAnnots() Merges the annotations between root pdf and target pdf.
        /// </summary>
        /// <param name="sourcePdfFilePath"></param>
        /// <param name="rootDocument"></param>
        /// <param name="sTitle"></param>
        /// <param name="sError"></param>
        private void MergeAnnots(string sourcePdfFilePath, dbPDFWriter.PDFEditor rootDocument,
            string sTitle, ref List<string> sError)
        {
            // The reviewer copy is opened with read/write access but is only read. Title changes
            // live only in mergedDocument in memory and reach rootDocument through the library's
            // page-level merge. Exceptions are not caught here, so they surface in
            // CommentConsolidation's catch.
            using (FileStream targetFile = new FileStream(sourcePdfFilePath, FileMode.Open,
                FileAccess.ReadWrite))
            {
                List<string> sArgs = new List<string>();
                string sErrorDetail = "";
                targetFile.Position = 0;
                // A fresh editor is created for each reviewer file, so relabelled titles from one
                // reviewer never carry over to the next.
                dbPDFWriter.PDFEditor mergedDocument = new dbPDFWriter.PDFEditor();
                mergedDocument.LicenseKey = sdbAutoTrackLicense;
                mergedDocument.ReadPdf(targetFile);
                // Null Pages signals a parse failure. The else branch then records a message
                // without throwing.
                if (mergedDocument.Pages != null)
                {
                    bool bContentChanged = false;
                    // GetPage is 1-based, hence the loop from 1 to Pages.Count inclusive.
                    for (int i = 1; i <= mergedDocument.Pages.Count; i++)
                    {
                        dbPDFWriter.Page page = mergedDocument.GetPage(i);
                        if (page != null)
                        {
                            // The flag is reset for every page, so IsModified reflects only
                            // whether this page's own annotations were relabelled.
                            bContentChanged = false;
                            List<dbPDFWriter.Element.PdfObject> annots = dbPDFWriter.PDFEditor.GetPageAnnots(page);
                            // A page with a null annotation list is skipped and keeps its existing
                            // IsModified state.
                            if (annots != null)
                            {
                                for (int annotsIndex = 0; annotsIndex < annots.Count; annotsIndex++)
                                {
                                    dbPDFWriter.Element.PdfObject annot = annots[annotsIndex];
                                    // Update the Title.
                                    dbPDFWriter.PdfData titleData = annot.GetDictionaryItem("T");
                                    if (titleData != null)
                                    {
                                        if (titleData is dbPDFWriter.PdfString)
                                        {
                                            // Title Also Changed, So Set the Content Changed Flag.
                                            bContentChanged = true;
                                            // Set the Title.
                                            titleData.RawData = sTitle;
                                            // Update the Data To annots.
                                            annot.SetDictionaryItem("T", titleData);
                                        }
                                    }
                                }
                                // A page is marked modified only when at least one annotation
                                // title on it was replaced.
                                page.IsModified = bContentChanged;
                            }
                        }
                    }
                    // Only pages that exist in both documents are merged. For example, a 5-page
                    // reviewer file and a 3-page base merge pages 1 to 3, and the annotations on
                    // reviewer pages 4 and 5 are dropped.
                    int maxPageCount = Math.Min(mergedDocument.Pages.Count, rootDocument.Pages.Count);
                    for (int rootIndex = 1; rootIndex <= maxPageCount; rootIndex++)
                    {
                        // The first argument is the source page from the reviewer file, the second
                        // is the target page in the base document, and the third is the base
                        // document that owns the target page.
                        dbPDFWriter.PDFEditor.MergeAnnots(mergedDocument.GetPage(rootIndex),
                             rootDocument.GetPage(rootIndex), rootDocument);
                    }
                }
                else
                {
                    // This path only adds to sError. CommentConsolidation does not check sError
                    // after the call, so it goes on to the next reviewer and can still return 1
                    // with this message in the list.
                    if (mergedDocument.ReadErrors != null &&
                        mergedDocument.ReadErrors.ErrorDescription.Length > 0)
                    {
                        sErrorDetail = " " + mergedDocument.ReadErrors.ErrorDescription + ";";
                    }
                    sArgs = new List<string>();
                    // A COMM module message is formatted in as the single argument of FMGT message
                    // 62, and the reader's error text follows it.
                    sArgs.Add(CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.COMM, 398).ToString());
                    sError.Add(CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FMGT, 62,
                        sArgs) + sErrorDetail);
                }
            }
        }
        #endregion

        #region syncthread
        /// <summary>
        /// For each server whose SERVER_ID appears in sServerIDs, connects to the input file's
        /// directory with that server's stored credentials and runs cDeltaSecurity.DeltaSyncThread.
        /// Failures of a single sync are only logged. Any exception stops the loop and returns
        /// GeneralFailureCode, otherwise the result is SuccessCode.
        /// </summary>
        public ReturnCode PushRevitSecurityToremoteServer(DataSet oDsInput, string sError,string sServerIDs)
        {
            try
            {
                string sUserName = string.Empty;
                string sPassword = string.Empty;
                string sDomain = string.Empty;
                string sIpAddress = string.Empty;
                string sDestinationPath = string.Empty;
                string sPrimaryDestinationDir = string.Empty;
                string sPrimaryDestinationFileName = string.Empty;
                string sErrorMsg = string.Empty;

                // sErrorMsg starts as the caller's text and is passed by ref to the sync call, so
                // it holds that call's message for the log. The caller's string is not changed.
                sErrorMsg = sError;


                NetworkCredential networkCredential = null;

                DataSet dsServerDetails = new DataSet();

                string sInputdirectoryPath = "";
                // The INPUT_DIRECTORY table and its first row are required. If either is missing,
                // an exception is thrown here and the catch returns GeneralFailureCode.
                sInputdirectoryPath = oDsInput.Tables["INPUT_DIRECTORY"].Rows[0]["DIRECTORY_PATH"].ToString();
                cDeltaSecurity oDeltaSecurity = new cDeltaSecurity();
                // Without ServerDetails.xml in the application base directory, no server is
                // contacted and the method still returns SuccessCode.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetails.xml"))
                {
                    if (!string.IsNullOrEmpty(sInputdirectoryPath))
                    {
                        // Example: DIRECTORY_PATH "\\Srv01\Share\Proj\File1" gives the directory
                        // "\\Srv01\Share\Proj" and the file name "File1".
                        sPrimaryDestinationDir = Path.GetDirectoryName(sInputdirectoryPath);
                        sDestinationPath = Path.GetDirectoryName(sInputdirectoryPath);
                        sPrimaryDestinationFileName = Path.GetFileName(sInputdirectoryPath);
                        // ReadXml infers the schema from the file. Only its first table is used,
                        // and it needs the SERVER_ID, UserName, Password, Domain, IPADDRESS and
                        // SERVERNAME columns.
                        dsServerDetails.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetails.xml");

                        if (dsServerDetails != null && dsServerDetails.Tables != null &&
                            dsServerDetails.Tables.Count > 0 && dsServerDetails.Tables[0].Rows.Count > 0)
                        {
                            // sServerIDs is inserted into the filter as raw text, so it must be a
                            // valid list such as "1,3", which gives "SERVER_ID IN(1,3)". An empty
                            // string makes an invalid expression, which throws and leads to
                            // GeneralFailureCode.
                            DataRow[] drServerDetail = dsServerDetails.Tables[0].Select("SERVER_ID IN(" + sServerIDs + ")");

                            // Servers are handled one after another. An exception for one server
                            // ends processing of all servers after it.
                            for (int nIndex = 0; nIndex < drServerDetail.Length; nIndex++)
                            {
                                sUserName = drServerDetail[nIndex]["UserName"].ToString();
                                sPassword = drServerDetail[nIndex]["Password"].ToString();
                                sDomain = drServerDetail[nIndex]["Domain"].ToString();
                                sIpAddress = drServerDetail[nIndex]["IPADDRESS"].ToString();
                                // The path is reset for each server because the previous iteration
                                // may have replaced its host with another server's IP.
                                sDestinationPath = sPrimaryDestinationDir;
                                string serverName = drServerDetail[nIndex]["SERVERNAME"].ToString();

                                // The log records user name, domain, IP and server name for each
                                // server. The password is not written.
                                oDeltaSecurity.WriteLog("UserName    :" + sUserName);
                                oDeltaSecurity.WriteLog("Domain    :" + sDomain);
                                oDeltaSecurity.WriteLog("SourceIP    :" + sIpAddress);
                                oDeltaSecurity.WriteLog("SERVERNAME    :" + serverName);

                                // These are static properties assigned through the class name, so
                                // every cDeltaSecurity instance shares them. After the loop they
                                // hold the last server's values.
                                cDeltaSecurity.Domain = sDomain;
                                cDeltaSecurity.Password = sPassword;
                                cDeltaSecurity.SourceIP = sIpAddress;
                                cDeltaSecurity.UserName = sUserName;
                                if (!string.IsNullOrWhiteSpace(sIpAddress))
                                {
                                    // The path must be parseable as a Uri, such as a UNC path,
                                    // or the constructor throws and the whole method fails.
                                    Uri tempURI = new Uri(sDestinationPath);
                                    // Only the first match of the lowered host is replaced, and
                                    // the whole path is lower-cased along the way. For example,
                                    // "\\Srv01\Share\Proj" becomes "\\" followed by the IP value
                                    // and "\share\proj".
                                    sDestinationPath = sDestinationPath.ToLower();
                                    sDestinationPath = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(tempURI.Host.ToLower())).Replace(sDestinationPath, sIpAddress, 1);
                                }
                                // A server with a blank user name or password is skipped
                                // completely: no connection is made and no sync runs for it.
                                if (!string.IsNullOrWhiteSpace(sUserName) && !string.IsNullOrWhiteSpace(sPassword))
                                {
                                    if (!string.IsNullOrWhiteSpace(sDomain))
                                    {
                                        networkCredential = new NetworkCredential(sUserName, sPassword, sDomain);
                                    }
                                    else
                                    {
                                        networkCredential = new NetworkCredential(sUserName, sPassword);
                                    }
                                    try
                                    {
                                        // Any existing connection to the path is dropped before
                                        // connecting with this server's credentials. A failure
                                        // here is logged and does not stop the server's sync.
                                        NetworkConnection.DisconnectNetwork(sDestinationPath);
                                    }
                                    catch (Exception exNetwork)
                                    {
                                        cSynchronize oSync = new cSynchronize();
                                        oSync.WriteLog(exNetwork.ToString());
                                    }
                                    // The connection exists only for the duration of this block
                                    // and is released when the sync call returns or throws.
                                    using (new NetworkConnection(sDestinationPath, networkCredential))
                                    {
                                       
                                            // Arguments are passed in the order file name,
                                            // original local directory, rewritten remote path.
                                            // sErrorMsg receives the sync's message.
                                            int retval = oDeltaSecurity.DeltaSyncThread(sPrimaryDestinationFileName,
                                                         sPrimaryDestinationDir, sDestinationPath, ref sErrorMsg);
                                            if (retval == (int)ReturnCode.SuccessCode)
                                            {
                                            }
                                            else
                                            {
                                                // A failed sync is only logged. The loop moves on to
                                                // the next server and the method still ends with
                                                // SuccessCode.
                                                oDeltaSecurity.WriteLog("Delta sync error ############   " + sErrorMsg);

                                            }


                                    }
                                }
                            }
                        }
                    }
                }
                // SuccessCode is returned even when no server matched, every server was skipped,
                // or individual syncs reported errors.
                return ReturnCode.SuccessCode;

            }
            catch (Exception ex)
            {
                // The catch creates a new logger instance because the one built in the try block
                // is out of scope here.
                cDeltaSecurity oDeltaSecurity = new cDeltaSecurity();
                oDeltaSecurity.WriteLog(" Exception    -:" + ex.ToString());
                return ReturnCode.GeneralFailureCode;
            }
        }

        /// <summary>
        /// Follows the same per-server flow as PushRevitSecurityToremoteServer, but runs
        /// cPullDelta.DeltaSync and does not set the shared cDeltaSecurity credentials. Single sync
        /// failures are only logged. An exception ends the loop and returns GeneralFailureCode.
        /// </summary>
        public ReturnCode SyncCentralFiles(DataSet oDsInput, string sError, string sServerIDs)
        {
            try
            {
                string sUserName = string.Empty;
                string sPassword = string.Empty;
                string sDomain = string.Empty;
                string sIpAddress = string.Empty;
                string sDestinationPath = string.Empty;
                string sPrimaryDestinationDir = string.Empty;
                string sPrimaryDestinationFileName = string.Empty;
                string sErrorMsg = string.Empty;


                NetworkCredential networkCredential = null;

                DataSet dsServerDetails = new DataSet();

                string sInputdirectoryPath = "";
                sInputdirectoryPath = oDsInput.Tables["INPUT_DIRECTORY"].Rows[0]["DIRECTORY_PATH"].ToString();
                cPullDelta oPullDelta = new cPullDelta();
                // The caller's error text seeds sErrorMsg, which the sync call may overwrite
                // through its ref parameter.
                sErrorMsg = sError;
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetails.xml"))
                {
                    if (!string.IsNullOrEmpty(sInputdirectoryPath))
                    {
                        
                        sDestinationPath = Path.GetDirectoryName(sInputdirectoryPath);
                        sPrimaryDestinationDir = Path.GetDirectoryName(sInputdirectoryPath);
                        sPrimaryDestinationFileName = Path.GetFileName(sInputdirectoryPath);
                        dsServerDetails.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetails.xml");

                        if (dsServerDetails != null && dsServerDetails.Tables != null &&
                            dsServerDetails.Tables.Count > 0 && dsServerDetails.Tables[0].Rows.Count > 0)
                        {
                            // The same raw-text IN filter as the push methods, so sServerIDs must
                            // be a valid comma-separated list.
                            DataRow[] drServerDetail = dsServerDetails.Tables[0].Select("SERVER_ID IN(" + sServerIDs + ")");

                            for (int nIndex = 0; nIndex < drServerDetail.Length; nIndex++)
                            {
                                sUserName = drServerDetail[nIndex]["UserName"].ToString();
                                sPassword = drServerDetail[nIndex]["Password"].ToString();
                                sDomain = drServerDetail[nIndex]["Domain"].ToString();
                                sIpAddress = drServerDetail[nIndex]["IPADDRESS"].ToString();
                                sDestinationPath = sPrimaryDestinationDir;
                                string serverName = drServerDetail[nIndex]["SERVERNAME"].ToString();

                                oPullDelta.WriteLog("UserName    :" + sUserName);
                                oPullDelta.WriteLog("Domain    :" + sDomain);
                                oPullDelta.WriteLog("SourceIP    :" + sIpAddress);
                                oPullDelta.WriteLog("SERVERNAME    :" + serverName);
                                // The host in the path is replaced by the server's IP in the same
                                // way as above. A path that is not a valid URI throws and ends the
                                // whole method.
                                if (!string.IsNullOrWhiteSpace(sIpAddress))
                                {
                                    Uri tempURI = new Uri(sDestinationPath);
                                    sDestinationPath = sDestinationPath.ToLower();
                                    sDestinationPath = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(tempURI.Host.ToLower())).Replace(sDestinationPath, sIpAddress, 1);
                                }
                                if (!string.IsNullOrWhiteSpace(sUserName) && !string.IsNullOrWhiteSpace(sPassword))
                                {
                                    if (!string.IsNullOrWhiteSpace(sDomain))
                                    {
                                        networkCredential = new NetworkCredential(sUserName, sPassword, sDomain);
                                    }
                                    else
                                    {
                                        networkCredential = new NetworkCredential(sUserName, sPassword);
                                    }
                                    try
                                    {
                                        NetworkConnection.DisconnectNetwork(sDestinationPath);
                                    }
                                    catch (Exception exNetwork)
                                    {
                                        cSynchronize oSync = new cSynchronize();
                                        oSync.WriteLog(exNetwork.ToString());
                                    }
                                    using (new NetworkConnection(sDestinationPath, networkCredential))
                                    {
                                        

                                        // DeltaSync receives the rewritten remote path before the
                                        // original local directory, the reverse of the order the
                                        // push methods use with DeltaSyncThread.
                                        int retval = oPullDelta.DeltaSync(sPrimaryDestinationFileName,
                                            sDestinationPath, sPrimaryDestinationDir, ref sErrorMsg);
                                        if (retval == (int)ReturnCode.SuccessCode)
                                        {
                                        }
                                        else
                                        {
                                            // Only logged. The remaining servers are still
                                            // processed.
                                            oPullDelta.WriteLog("Delta sync error ############   " + sErrorMsg);

                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                // SuccessCode does not mean any server was synced.
                return ReturnCode.SuccessCode;

            }
            catch (Exception ex)
            {
                // Exceptions from this method are written through cDeltaSecurity's logger, not
                // cPullDelta's.
                cDeltaSecurity oDeltaSecurity = new cDeltaSecurity();
                oDeltaSecurity.WriteLog(" Exception    -:" + ex.ToString());
                return ReturnCode.GeneralFailureCode;
            }
        }

        /// <summary>
        /// Follows the same per-server flow as the security push but runs
        /// cAddDocumentToRemoteServers.DeltaSyncThread. The shared static cDeltaSecurity
        /// credentials are still set for each server before its sync.
        /// </summary>
        public ReturnCode PushRevitFilesToremoteServer(DataSet oDsInput, string sError, string sServerIDs)
        {
            try
            {
                string sUserName = string.Empty;
                string sPassword = string.Empty;
                string sDomain = string.Empty;
                string sIpAddress = string.Empty;
                string sDestinationPath = string.Empty;
                string sPrimaryDestinationDir = string.Empty;
                string sPrimaryDestinationFileName = string.Empty;
                string sErrorMsg = string.Empty;

                NetworkCredential networkCredential = null;

                DataSet dsServerDetails = new DataSet();

                string sInputdirectoryPath = "";
                sInputdirectoryPath = oDsInput.Tables["INPUT_DIRECTORY"].Rows[0]["DIRECTORY_PATH"].ToString();
                // Seeds the ref error text handed to the sync call. The caller's sError is not
                // updated.
                sErrorMsg = sError;
                cAddDocumentToRemoteServers oAddDocumentToRemoteServers = new cAddDocumentToRemoteServers();
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetails.xml"))
                {
                    if (!string.IsNullOrEmpty(sInputdirectoryPath))
                    {
                        
                        sPrimaryDestinationDir = Path.GetDirectoryName(sInputdirectoryPath);
                        sDestinationPath = Path.GetDirectoryName(sInputdirectoryPath);
                        sPrimaryDestinationFileName = Path.GetFileName(sInputdirectoryPath);
                        dsServerDetails.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetails.xml");
                        if (dsServerDetails != null && dsServerDetails.Tables != null &&
                            dsServerDetails.Tables.Count > 0 && dsServerDetails.Tables[0].Rows.Count > 0)
                        {
                            DataRow[] drServerDetail = dsServerDetails.Tables[0].Select("SERVER_ID IN(" + sServerIDs + ")");

                            for (int nIndex = 0; nIndex < drServerDetail.Length; nIndex++)
                            {
                                sUserName = drServerDetail[nIndex]["UserName"].ToString();
                                sPassword = drServerDetail[nIndex]["Password"].ToString();
                                sDomain = drServerDetail[nIndex]["Domain"].ToString();
                                sIpAddress = drServerDetail[nIndex]["IPADDRESS"].ToString();
                                sDestinationPath = sPrimaryDestinationDir;
                                string serverName = drServerDetail[nIndex]["SERVERNAME"].ToString();

                                // Set before logging and before the credential check, so a server
                                // skipped for a blank password still overwrites the shared static
                                // values.
                                cDeltaSecurity.Domain = sDomain;
                                cDeltaSecurity.Password = sPassword;
                                cDeltaSecurity.SourceIP = sIpAddress;
                                cDeltaSecurity.UserName = sUserName;
                                oAddDocumentToRemoteServers.WriteLog("UserName    :" + sUserName);
                                oAddDocumentToRemoteServers.WriteLog("Domain    :" + sDomain);
                                oAddDocumentToRemoteServers.WriteLog("SourceIP    :" + sIpAddress);
                                oAddDocumentToRemoteServers.WriteLog("SERVERNAME    :" + serverName);
                                if (!string.IsNullOrWhiteSpace(sIpAddress))
                                {
                                    Uri tempURI = new Uri(sDestinationPath);
                                    sDestinationPath = sDestinationPath.ToLower();
                                    sDestinationPath = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(tempURI.Host.ToLower())).Replace(sDestinationPath, sIpAddress, 1);
                                }
                                if (!string.IsNullOrWhiteSpace(sUserName) && !string.IsNullOrWhiteSpace(sPassword))
                                {
                                    if (!string.IsNullOrWhiteSpace(sDomain))
                                    {
                                        networkCredential = new NetworkCredential(sUserName, sPassword, sDomain);
                                    }
                                    else
                                    {
                                        networkCredential = new NetworkCredential(sUserName, sPassword);
                                    }
                                    try
                                    {
                                        NetworkConnection.DisconnectNetwork(sDestinationPath);
                                    }
                                    catch (Exception exNetwork)
                                    {
                                        cSynchronize oSync = new cSynchronize();
                                        oSync.WriteLog(exNetwork.ToString());
                                    }
                                    using (new NetworkConnection(sDestinationPath, networkCredential))
                                    {
                                        

                                          
                                            // The argument order matches the security push: file
                                            // name, original local directory, rewritten remote
                                            // path.
                                            int retval = oAddDocumentToRemoteServers.DeltaSyncThread(sPrimaryDestinationFileName, 
                                                sPrimaryDestinationDir, sDestinationPath, ref sErrorMsg);
                                            if (retval == (int)ReturnCode.SuccessCode)
                                            {
                                            }
                                            else
                                            {
                                                // Logged only. The method's return value does not
                                                // reflect this failure.
                                                oAddDocumentToRemoteServers.WriteLog("Delta sync error ############   " + sErrorMsg);

                                            }

                                        
                                    }
                                }
                            }
                        }
                    }
                }
                // SuccessCode is returned whenever no exception escaped, regardless of individual
                // sync results.
                return ReturnCode.SuccessCode;

            }
            catch (Exception ex)
            {
                cDeltaSecurity oDeltaSecurity = new cDeltaSecurity();
                oDeltaSecurity.WriteLog(" Exception    -:" + ex.ToString());
                return ReturnCode.GeneralFailureCode;
            }
        }

        /// <summary>
        /// Tests access to each selected server by connecting with its credentials and opening, or
        /// creating, testConn.txt in the input file's directory on that share. The first failure
        /// throws and returns GeneralFailureCode, and the remaining servers are not tried.
        /// </summary>
        public ReturnCode CheckVPNConnection(DataSet oDsInput, string sError, string sServerIDs)
        {
            string sErrorMsg = "";
            try
            {
                string sUserName = string.Empty;
                string sPassword = string.Empty;
                string sDomain = string.Empty;
                string sIpAddress = string.Empty;
                string sDestinationPath = string.Empty;
                string sPrimaryDestinationDir = string.Empty;
                string sPrimaryDestinationFileName = string.Empty;


                NetworkCredential networkCredential = null;

                DataSet dsServerDetails = new DataSet();

                string sInputdirectoryPath = "";
                // The caller's text is copied into a local variable. The caller receives only the
                // return code.
                sErrorMsg = sError;
                sInputdirectoryPath = oDsInput.Tables["INPUT_DIRECTORY"].Rows[0]["DIRECTORY_PATH"].ToString();

                cAddDocumentToRemoteServers oAddDocumentToRemoteServers = new cAddDocumentToRemoteServers();

                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetails.xml"))
                {
                    if (!string.IsNullOrEmpty(sInputdirectoryPath))
                    {
                        sDestinationPath = Path.GetDirectoryName(sInputdirectoryPath);
                        sPrimaryDestinationDir = Path.GetDirectoryName(sInputdirectoryPath);
                        sPrimaryDestinationFileName = Path.GetFileName(sInputdirectoryPath);
                        dsServerDetails.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetails.xml");

                        if (dsServerDetails != null && dsServerDetails.Tables != null &&
                            dsServerDetails.Tables.Count > 0 && dsServerDetails.Tables[0].Rows.Count > 0)
                        {
                            DataRow[] drServerDetail = dsServerDetails.Tables[0].Select("SERVER_ID IN(" + sServerIDs + ")");

                            for (int nIndex = 0; nIndex < drServerDetail.Length; nIndex++)
                            {
                                sUserName = drServerDetail[nIndex]["UserName"].ToString();
                                sPassword = drServerDetail[nIndex]["Password"].ToString();
                                sDomain = drServerDetail[nIndex]["Domain"].ToString();
                                sIpAddress = drServerDetail[nIndex]["IPADDRESS"].ToString();
                                sDestinationPath = sPrimaryDestinationDir;
                                string serverName = drServerDetail[nIndex]["SERVERNAME"].ToString();

                                oAddDocumentToRemoteServers.WriteLog("UserName    :" + sUserName);
                                oAddDocumentToRemoteServers.WriteLog("Domain    :" + sDomain);
                                oAddDocumentToRemoteServers.WriteLog("SourceIP    :" + sIpAddress);
                                oAddDocumentToRemoteServers.WriteLog("SERVERNAME    :" + serverName);
                                // The host is replaced by the IP as in the sync methods, so the
                                // test reaches the same rewritten path a sync would use.
                                if (!string.IsNullOrWhiteSpace(sIpAddress))
                                {
                                    Uri tempURI = new Uri(sDestinationPath);
                                    sDestinationPath = sDestinationPath.ToLower();
                                    sDestinationPath = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(tempURI.Host.ToLower())).Replace(sDestinationPath, sIpAddress, 1);
                                }
                                if (!string.IsNullOrWhiteSpace(sUserName) && !string.IsNullOrWhiteSpace(sPassword))
                                {
                                    if (!string.IsNullOrWhiteSpace(sDomain))
                                    {
                                        networkCredential = new NetworkCredential(sUserName, sPassword, sDomain);
                                    }
                                    else
                                    {
                                        networkCredential = new NetworkCredential(sUserName, sPassword);
                                    }
                                    try
                                    {
                                        NetworkConnection.DisconnectNetwork(sDestinationPath);
                                    }
                                    catch (Exception exNetwork)
                                    {
                                        cSynchronize oSync = new cSynchronize();
                                        oSync.WriteLog(exNetwork.ToString());
                                    }
                                    // The test write happens only for servers with both a user
                                    // name and a password. Other servers are not checked and do
                                    // not affect the result.
                                    using (new NetworkConnection(sDestinationPath, networkCredential))
                                    {

                                        string sPath = sDestinationPath;
                                        // For a rewritten directory "\\<ip>\share\proj", the probe
                                        // file is "\\<ip>\share\proj\testConn.txt".
                                        sPath = sPath + "\\testConn.txt";

                                        // OpenOrCreate creates an empty file when none exists and
                                        // leaves it on the share afterwards. The empty block just
                                        // opens and closes the file to prove read/write access.
                                        using (FileStream fs = File.Open(sPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                                        {

                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                // SuccessCode means every server that had credentials accepted the open. It is
                // also returned when no server was tested.
                return ReturnCode.SuccessCode;

            }
            catch (Exception ex)
            {
                // The exception message is kept only in the local variable. The caller sees just
                // GeneralFailureCode.
                sErrorMsg = ex.Message;
                return ReturnCode.GeneralFailureCode;

            }
        }


        #endregion syncthread

        #region ExtractPdfComment 

        /// <summary>
        /// Exports every annotation of the PDF named by sFileUrl to an .xlsx file beside it, then
        /// loads that sheet into roDsComments. Returns 1 when the export succeeded, otherwise -1.
        /// sConsolidatedFileURL is set only when the .xlsx file exists. sError must be a non-null
        /// list, because both catch blocks add to it.
        /// </summary>
        public int ExtractPdfComment(string sServerURL, string sFileUrl, ref string sConsolidatedFileURL,
    ref DataSet roDsComments, ref List<string> sError)
        {

            int nReturnValue = -1;
            string sTempFilesDirectory = string.Empty;

            try
            {
                // Each entry pairs a PDF annotation dictionary key with the column header used in
                // the spreadsheet. The list order sets the column order of the exported sheet.
                List<dbPDFWriter.XlsAnnotKey> sColumns = new List<dbPDFWriter.XlsAnnotKey>();
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("P", "Page", 1f)); // PdfObjectHead.PageRef
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("Subtype", "Type", 1f)); // Subtype
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("IT", "Intent", 1.2f)); // Annotation Intent
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("Contents", "Contents", 3f));
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("T", "Title", 1.2f));
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("Subj", "Subject", 1.5f));
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("CreationDate", "CreationDate", 1.5f));
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("M", "ModifiedDate", 1.5f));
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("Open", "Open", 1f));
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("State", "State", 1f));
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("StateModel", "StateModel", 1f));


                // FS is the file specification of attachment annotations, and Name is the icon
                // name of text or stamp annotations. Both are standard PDF annotation keys.
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("FS", "FileSpecification", 1.5f));
                sColumns.Add(new dbPDFWriter.XlsAnnotKey("Name", "Name", 1f));

                // The PDF is expected to be in this directory already, under the last path segment
                // of sFileUrl.
                sTempFilesDirectory = GetTempFilePath();

                // path of the file to be processed
                string fullPath = Path.Combine(sTempFilesDirectory, Path.GetFileName(sFileUrl));
                // Stays false if the export throws, so the catch returns -1.
                bool bExport = false;

                // The PDF is opened read-only. A missing file throws here and is reported through
                // sError.
                using (FileStream oFile = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                {
                    dbPDFWriter.ExportAnnotXLS pdfExporter = new dbPDFWriter.ExportAnnotXLS();
                    pdfExporter.Title = "Wrench";
                    pdfExporter.Subject = "Wrench";
                    // Applies to the CreationDate and ModifiedDate columns, which are written as
                    // text such as "2024/01/31 14:05".
                    pdfExporter.DateFormat = "yyyy/MM/dd HH:mm";

                    // The workbook is written next to the PDF with the same base name. For
                    // example, "...\Plan.pdf" gives "...\Plan.xlsx", and an existing file of that
                    // name is the target of the export.
                    string sXlsPath = Path.GetDirectoryName(fullPath) + "\\" + Path.GetFileNameWithoutExtension(fullPath) + ".xlsx";

                    bExport = pdfExporter.Export(oFile, null, sXlsPath, sColumns); // xlsx path


                    if (bExport && File.Exists(sXlsPath))
                    {
                        roDsComments = new DataSet();
                        try
                        {
                            // A failure to read the workbook is recorded, but the URL is still set
                            // and the method still returns 1. roDsComments is then left as the
                            // empty DataSet created just above.
                            roDsComments = ConvertExcelToDataSetExcelDataReader(sXlsPath);
                        }
                        catch (Exception ex)
                        {
                            sError.Add(ex.Message);
                        }
                        // Built the same way as the consolidated PDF URL: the last segment of
                        // sServerURL is replaced by "TEMP//" and the workbook name.
                        sConsolidatedFileURL = Path.Combine (sServerURL.Substring(0, sServerURL.Length -
                Path.GetFileName(sServerURL).Length), "TEMP//" + Path.GetFileName(sXlsPath));
                    }
                    // Success depends only on the exporter's result. A true result with no .xlsx
                    // on disk still returns 1, without a URL or comment rows.
                    if (bExport) nReturnValue = 1;
                }
            }
            catch (Exception ex)
            {
                // The error message is appended to the caller's list. If that list is null, the
                // Add call itself throws out of the method.
                sError.Add(ex.Message);
                return nReturnValue;



            }
            return nReturnValue;
            
        }

        /// <summary>
        /// Reads the first worksheet of a workbook into a DataTable. The used range's first row is
        /// treated as the header, and each later row is filled cell by cell with the text as
        /// displayed.
        /// </summary>
        public DataTable ConvertExcelToDataTable(string fullFilePath)
        {
            // Open the Excel Workbook
            Workbook workbook = new Workbook();
            // Loading reads the whole workbook into memory. An unreadable file throws here, before
            // any table exists.
            workbook.LoadDocument(fullFilePath);

            // Load the first Worksheet into memory
            Worksheet worksheet = workbook.Worksheets[0];
            // The used range marks the rows and columns holding data. Its row count drives the
            // loop below.
            DevExpress.Spreadsheet.CellRange usedRange = worksheet.GetUsedRange();

            // Create a DataTable from the Worksheet
            DataTable dataTable = worksheet.CreateDataTable(usedRange.CurrentRegion, true, true);

            // Iterate through the used range of the Worksheet
            for (int i = 1; i <= usedRange.RowCount - 1; i++)
            {
                // Row 0 is the header, so data starts at index 1. A used range of 4 rows produces
                // 3 data rows, from indices 1 to 3.
                DataRow row = dataTable.NewRow();
                // The column count comes from the range's current region, which is the same region
                // the table's columns were created from, so every index j has a matching column.
                for (int j = 0; j <= usedRange.CurrentRegion.ColumnCount - 1; j++)
                {
                    // Read the cell value and save it to the new row
                    row[j] = worksheet.Cells[i, j].DisplayText;
                }
                // Each cell is stored as its DisplayText, so numbers and dates arrive as formatted
                // strings rather than typed values.
                dataTable.Rows.Add(row);
            }
            // Releases the workbook once all values have been copied into the table.
            workbook.Dispose();
            
            // The returned table no longer depends on the disposed workbook.
            return dataTable;
        }

        
        /// <summary>
        /// Reads every sheet of an .xls or .xlsx file into a DataSet with one table per sheet,
        /// taking column names from each sheet's first row. ExtractPdfComment relies on it to read
        /// back the exported annotation workbook.
        /// </summary>
        public DataSet ConvertExcelToDataSetExcelDataReader(string fullFilePath)
        {
            var result = new DataSet();
            // The stream is opened read-only and is closed by the using block even if reading
            // throws.
            using (var stream = File.Open(fullFilePath, FileMode.Open, FileAccess.Read))
            {

                // Auto-detect format, supports:
                //  - Binary Excel files (2.0-2003 format; *.xls)
                //  - OpenXml Excel files (2007 format; *.xlsx)
                var reader = ExcelReaderFactory.CreateReader(stream);

                // UseHeaderRow turns each sheet's first row into column names instead of a data
                // row, so the annotation headers such as "Page" and "Contents" become the column
                // names.
                result = reader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                    {
                        UseHeaderRow = true
                    }
                });
                // The reader is disposed before the stream that it reads from.
                reader.Dispose();

                // The result of each spreadsheet is in result.Tables
            }
            // Returns the empty DataSet only if no sheet was read. Read errors propagate to the
            // caller as exceptions.
            return result;
        }
        #endregion ExtractPdfComment
        #region REVIT comments Extraction
        /// <summary>
        /// Scans an XML markup file for entity blocks whose Type is 9 or 10, and adds one row per
        /// block to roDsComments.Tables[0] with the text, a class of 1 or 2, and a 1-based page
        /// number. Returns 1 when the file held at least one block, and -1 when the file is missing
        /// or parsing throws. roDsComments must already contain a first table with COMMENTS,
        /// COMMENT_TYPE and PAGE_NO columns.
        /// </summary>
        public int ExtractCommentFromrxml(string sServerURL, string sFileUrl,
    ref DataSet roDsComments, ref List<string> sError)
        {

            int nReturnValue = -1;
            string sTempFilesDirectory = string.Empty;
            string rxmldata = string.Empty;
            string[] revitComments = null;
            DataRow oRow;
            // Reset to 0 for each block, then overwritten by the parsed View value plus one.
            int pageCommentNo = -1;
            try
            {
                sTempFilesDirectory = GetTempFilePath();

                // path of the file to be processed
                string fullPath = Path.Combine(sTempFilesDirectory, Path.GetFileName(sFileUrl));
                // A missing file returns -1 without adding any message to sError.
                if (File.Exists(fullPath))
                {
                    string xml = File.ReadAllText(fullPath);
                    // Everything before the first "<Entities>" is dropped. If the tag is absent,
                    // IndexOf returns -1, Substring(-1) throws, and the catch returns -1.
                    rxmldata = xml.Substring(xml.IndexOf("<Entities>"));
                    // Every "<Entities>" occurrence is removed. The closing "</Entities>" stays in
                    // the last block, which does no harm to the Contains checks below.
                    rxmldata = rxmldata.Replace("<Entities>", string.Empty);


                    string[] delimiterString = { "<Entity" };// <Entity->mark start selection point split with string array
                    // RemoveEmptyEntries drops only empty pieces. A leading piece made of
                    // whitespace survives but has no Type tag, so the loop ignores it.
                    revitComments = rxmldata.Split(delimiterString,
                             System.StringSplitOptions.RemoveEmptyEntries);
                    // An empty split means no block was found, and the method returns -1.
                    if (revitComments.Length > 0)
                    {
                        for (int i = 0; i < revitComments.Length; i++)
                        {
                            // These defaults are written to the row whenever the Text tags are
                            // missing.
                            int CommentClass = -1;
                            string CommentText = string.Empty;
                            pageCommentNo = 0;
                            //split for main pdf
                            if (revitComments[i].Contains("<Type>9</Type>"))
                            {
                                string startTag = "<Text>";
                                // Only the first Text tag pair in the block is used. Any later
                                // Text elements in the same block are ignored.
                                int startTagIndex = revitComments[i].IndexOf(startTag);
                                string endTag = "</Text>";
                                int endTagIndex = revitComments[i].IndexOf(endTag);
                                if (startTagIndex != -1 && endTagIndex != -1)
                                {
                                    // The length is the end index minus the start index minus the
                                    // tag length. For "<Text>Fix</Text>" the start is 0 and the
                                    // end is 9, so the length is 9 - 6 - 0 = 3, giving "Fix".
                                    CommentText = revitComments[i].Substring(startTagIndex + startTag.Length,
                                    endTagIndex - startTag.Length - startTagIndex);
                                    // A chunk without Text tags gets an empty text and a class of -1.
                                    CommentClass = 1;
                                }
                                //page number
                                startTag = "<View>";
                                // Unlike the Text tags, the View tags are not checked before use.
                                startTagIndex = revitComments[i].IndexOf(startTag);
                                endTag = "</View>";
                                endTagIndex = revitComments[i].IndexOf(endTag);
                                // A missing View tag makes the index -1. Substring then throws,
                                // which returns -1, and any rows already added stay in
                                // roDsComments.
                                string MainCommentValue = revitComments[i].Substring(startTagIndex + startTag.Length,
                                   endTagIndex - startTag.Length - startTagIndex);
                                // A non-numeric View value makes TryParse leave 0, so the page
                                // number becomes 1.
                                int.TryParse(MainCommentValue, out pageCommentNo);
                                // View values start at 0, and PAGE_NO starts at 1: a View of 0
                                // gives page 1, and a View of 4 gives page 5.
                                pageCommentNo = pageCommentNo + 1;
                                // Rows are appended to whatever the caller's first table already
                                // holds. Nothing is cleared first.
                                oRow = roDsComments.Tables[0].NewRow();
                                oRow["COMMENTS"] = CommentText;
                                oRow["COMMENT_TYPE"] = CommentClass;
                                oRow["PAGE_NO"] = pageCommentNo;
                                roDsComments.Tables[0].Rows.Add(oRow);
                            }

                            //split for door 
                            else if (revitComments[i].Contains("<Type>10</Type>"))
                            {
                                // Type 10 blocks follow the same extraction as Type 9. A block
                                // containing both Type tags is handled only by the Type 9 branch.
                                string startTag = "<Text>";
                                int startTagIndex = revitComments[i].IndexOf(startTag);
                                string endTag = "</Text>";
                                int endTagIndex = revitComments[i].IndexOf(endTag);
                                if (startTagIndex != -1 && endTagIndex != -1)
                                {
                                    CommentText = revitComments[i].Substring(startTagIndex + startTag.Length,
                                        endTagIndex - startTag.Length - startTagIndex);
                                    // Type 10 blocks get class 2. As with Type 9, a block without
                                    // Text tags keeps -1 and an empty text.
                                    CommentClass = 2;
                                }
                                //page number
                                startTag = "<View>";
                                startTagIndex = revitComments[i].IndexOf(startTag);
                                endTag = "</View>";
                                endTagIndex = revitComments[i].IndexOf(endTag);
                                string DoorCommentValue = revitComments[i].Substring(startTagIndex + startTag.Length,
                                    endTagIndex - startTag.Length - startTagIndex);
                                // The same rules apply as above: a non-numeric View gives page 1,
                                // and a missing View tag throws out of the method.
                                int.TryParse(DoorCommentValue, out pageCommentNo);
                                pageCommentNo = pageCommentNo + 1;
                                oRow = roDsComments.Tables[0].NewRow();
                                oRow["COMMENTS"] = CommentText;
                                oRow["COMMENT_TYPE"] = CommentClass;
                                oRow["PAGE_NO"] = pageCommentNo;
                                roDsComments.Tables[0].Rows.Add(oRow);

                            }
                        }
                        // Set to 1 once the loop completes, even if no block matched Type 9 or 10
                        // and no row was added.
                        nReturnValue = 1;
                    }
                }

            }
            catch (Exception ex)
            {
                // The message goes to the caller's list, which must be non-null. Rows added before
                // the failure are kept.
                sError.Add(ex.Message);
                return nReturnValue;



            }
            return nReturnValue;

        }
        #endregion
    }
}

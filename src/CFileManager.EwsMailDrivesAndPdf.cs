/*
 * Imports Inbox mail from Exchange through MailBee's EWS client, creates directories, writes text
 * files under a shared mutex, connects and disconnects network drives, evaluates a beta
 * distribution through a spreadsheet formula, converts spreadsheets, Word documents and CAD
 * drawings to PDF, and reads block attribute values out of a DWG drawing. Most methods report
 * failure by adding a message to moBaton.Messages or to a caller-supplied error holder and
 * returning a Failure code, often cast to int. CAD conversion runs CreatePDF, then
 * WriteDefaultLayoutToPdf, then WriteLayoutToPdf or WriteModelToPdf; these helpers return 1 on
 * success and -1 on failure. AppendAllTextIntoFile and WriteAllText both lock the oLock mutex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Microsoft.Synchronization.Files;
using Microsoft.Synchronization;
using System.IO;
using DevExpress.Spreadsheet;
using DevExpress.XtraPrinting;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing;
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;
using SpreadsheetGear;
using System.Security.Permissions;
using System.Xml;
using Microsoft.Exchange.WebServices.Data;
using MailBee;
using MailBee.Mime;
using MailBee.EwsMail;
using WW.Cad.IO;
using WW.Cad.Model;
using WW.Cad.Model.Objects;
using WW.Cad.Model.Entities;
using WW.Cad.Drawing;
using WW.Cad.Base;
using System.Linq.Expressions;
using WW.Cad.Model.Tables;

namespace Wrench_FileManager
{
    public partial class CFileManager
    {
        /// <summary>
        /// Reads MAIL_SERVER_UID, MAIL_FROM_DATE and MAIL_TO_DATE from row 0 of INPUT_MAIN and
        /// takes one of three paths: every Inbox item received within the date range, a single item
        /// when no mail has been imported yet, or the items received after the last imported mail.
        /// Each downloaded message goes to ExtractMailMessage with a serial number and
        /// oDsMailDetails. The method returns Success only after every extraction has succeeded,
        /// and it stops at the first one that fails.
        /// </summary>
        public Wrench_Shared.CEnumerator.ReturnCode ImportEWSMailsUsingMailBee(ref DataSet oDsInput, string sMailServerName, string sMailPort, string sEmailId, string sEmailPassword, string sCurrentServerURL, ref DataSet oDsMailDetails)
        {
            // Starts as Failure, so every early return reports Failure; it becomes Success only
            // after all branches have finished.
            Wrench_Shared.CEnumerator.ReturnCode eRetCode = Wrench_Shared.CEnumerator.ReturnCode.Failure;
            MailBee.Mime.MailMessage oEmail = null;
            MailBee.EwsMail.Ews oEws = null;
            FolderId oInboxFolderId = null;
            MailBee.EwsMail.EwsItemList oEwsItemList = null;
                       
            string sLastUploadedMailId = string.Empty;

            try
            {
                #region Initialize the Mailbee com object

                // If the input has tables but none named INPUT_MAIN, the name lookup returns null
                // and reading Rows throws, which the outer catch reports as message 1 instead of
                // message 2.
                if (oDsInput == null || oDsInput.Tables.Count <= 0 || oDsInput.Tables["INPUT_MAIN"].Rows.Count <= 0)
                {
                    moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FILEMANAGER, 2, null, (int)CEnumerator.ErrorType.Error));
                    return eRetCode;
                }

                // The server name, email id and password must each be non-empty; IsNullOrEmpty
                // already covers the null and length tests.
                if (sMailServerName == null || String.IsNullOrEmpty(sMailServerName) || sMailServerName.Length == 0
                    || sEmailId == null || String.IsNullOrEmpty(sEmailId) || sEmailId.Length == 0
                    || sEmailPassword == null || String.IsNullOrEmpty(sEmailPassword) || sEmailPassword.Length == 0)
                {
                    moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FILEMANAGER, 2, null, (int)CEnumerator.ErrorType.Error));
                    return eRetCode;
                }

                MailBee.Global.LicenseKey = "YOUR-MAILBEE-LICENSE-KEY";

                #endregion

                // The property is set through the type, so it applies to every Ews instance in the
                // process, not just the one created next.
                MailBee.EwsMail.Ews.EnableSslCertValidation = true;
                oEws = new MailBee.EwsMail.Ews();
                //Initializes EWS client, should be called before other actions including setting up credentials.
                oEws.InitEwsClient();
                // Each setup call has its own catch so the user sees which step failed: message 41
                // for the server URL and 42 for the credentials, each carrying the exception text.
                try
                {
                    oEws.SetServerUrl(sMailServerName);
                }
                catch (Exception ex)
                {
                    List<string> sLst = new List<string>();
                    sLst.Add(ex.Message);
                    moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FILEMANAGER, 41, sLst, (int)CEnumerator.ErrorType.Error));
                    return eRetCode;
                }

                //Sets credentials.
                try
                {
                    oEws.SetCredentials(sEmailId, sEmailPassword);
                }
                catch (Exception ex)
                {
                    List<string> sLst = new List<string>();
                    sLst.Add(ex.Message);
                    moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FILEMANAGER, 42, sLst, (int)CEnumerator.ErrorType.Error));
                    return eRetCode;
                }

                //Returns FolderId object corresponding to the specified mailbox folder, by folder full name.
                oInboxFolderId = oEws.FindFolderIdByFullName("Inbox");                

                // The unique id of the last imported mail; an empty value means nothing has been
                // imported yet. If the column is missing, the lookup throws into the outer catch.
                sLastUploadedMailId = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_SERVER_UID"].ToString().Trim();
                
                //Get temporary file path
                string sTempFilePath = GetTempFilePath();
                
                //To support the mail date range-----
                string sFromDate = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_FROM_DATE"].ToString().Trim();
                // The range branch needs both dates. If only one of them is given, control falls
                // through to the last-imported-mail logic.
                string sToDate = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_TO_DATE"].ToString().Trim();

                // One-based serial passed to ExtractMailMessage. It advances only after a mail has
                // been extracted successfully.
                int iMailSerial = 1;
                // Both bounds are inclusive on DateTimeReceived, and the collection combines them
                // with AND, its default. Convert.ToDateTime parses with the current culture; a bad
                // date throws outside the inner try and is reported as message 1.
                if(sFromDate.Length > 0 && sToDate.Length > 0)
                {
                    Microsoft.Exchange.WebServices.Data.SearchFilter.SearchFilterCollection oSearchFilterCollection = new Microsoft.Exchange.WebServices.Data.SearchFilter.SearchFilterCollection();
                    oSearchFilterCollection.Add(new Microsoft.Exchange.WebServices.Data.SearchFilter.IsGreaterThanOrEqualTo(Microsoft.Exchange.WebServices.Data.ItemSchema.DateTimeReceived, Convert.ToDateTime(sFromDate)));
                    oSearchFilterCollection.Add(new Microsoft.Exchange.WebServices.Data.SearchFilter.IsLessThanOrEqualTo(Microsoft.Exchange.WebServices.Data.ItemSchema.DateTimeReceived, Convert.ToDateTime(sToDate)));
                    oEwsItemList = oEws.Search(oInboxFolderId, oSearchFilterCollection);
                    // An empty range is reported as message 43 and returns Failure rather than
                    // Success with no rows.
                    if(oEwsItemList.Count == 0)
                    {
                        moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FILEMANAGER, 43, null, (int)CEnumerator.ErrorType.Error));
                        return eRetCode;
                    }

                    // Items are handled in the order Search returns them. An exception from a
                    // download propagates to the outer catch.
                    foreach (var oEwsItem in oEwsItemList)
                    {
                        oEmail = oEws.DownloadEntireMessage(oEwsItem.Id);

                        #region ExtractMailMessage
                        // No message is added here when extraction fails. Whatever earlier
                        // iterations put into oDsMailDetails stays in it.
                        if (ExtractMailMessage(oEmail, oEwsItem.UniqueId, iMailSerial, sTempFilePath, sCurrentServerURL, ref oDsMailDetails) != CEnumerator.ReturnCode.Success)
                        {
                            return eRetCode;
                        }
                        #endregion

                        iMailSerial++;
                    }
                }
                else
                {
                    // Any exception on this path, including a failure to bind a stored id that no
                    // longer exists, is reported as message 43 instead of the generic message 1.
                    try
                    {
                        //If there is no mail uploaded till date, the below condition will be satisfied.
                        if (sLastUploadedMailId.Trim().Length == 0)
                        {
                            // On the first import, only the item at index Count - 1 of the
                            // downloaded list is extracted. An empty Inbox makes that index -1,
                            // which throws and leads to message 43.
                            oEwsItemList = oEws.DownloadItems(oInboxFolderId, false);

                            MailBee.EwsMail.EwsItem oEwsItem = oEwsItemList[oEwsItemList.Count - 1];
                            oEmail = oEws.DownloadEntireMessage(oEwsItem.Id);

                            #region ExtractMailMessage
                            if (ExtractMailMessage(oEmail, oEwsItem.UniqueId, iMailSerial, sTempFilePath, sCurrentServerURL, ref oDsMailDetails) != CEnumerator.ReturnCode.Success)
                            {
                                return eRetCode;
                            }
                            #endregion
                        }
                        else
                        {
                            //Bind method allows to get full mail object by its item Id (item Id is a property of MimeProperties object)
                            //Since this is an EWS generic method, to get mail data, Exchange 2007 EmailMessage object should be used 
                            //that is a wrapper of EWS generic methods
                            EmailMessage oLastUploadedMail = EmailMessage.Bind(oEws.Service, new ItemId(sLastUploadedMailId));
                            // Matches only items received strictly later than the last imported
                            // mail, as measured by the server's DateTimeReceived.
                            Microsoft.Exchange.WebServices.Data.SearchFilter oSearchFilter = new Microsoft.Exchange.WebServices.Data.SearchFilter.IsGreaterThan(Microsoft.Exchange.WebServices.Data.ItemSchema.DateTimeReceived, oLastUploadedMail.DateTimeReceived);
                            
                            //We need this to search in specified folder in the search filter, the mail last uploaded mail date- so that we can get to know the mails arrived after this date.
                            oEwsItemList = oEws.Search(oInboxFolderId, oSearchFilter);
                            // Walks the result from the highest index down to 0 and skips any item
                            // whose Id equals the last imported mail's Id.
                            for (int iMailIndx = oEwsItemList.Count - 1; iMailIndx >= 0; iMailIndx--)
                            {
                                if (oLastUploadedMail != null && oEwsItemList[iMailIndx].Id.ToString() != oLastUploadedMail.Id.ToString())
                                {
                                    MailBee.EwsMail.EwsItem oEwsItem = oEwsItemList[iMailIndx];
                                    oEmail = oEws.DownloadEntireMessage(oEwsItem.Id);

                                    #region ExtractMailMessage
                                    if (ExtractMailMessage(oEmail, oEwsItem.UniqueId, iMailSerial, sTempFilePath, sCurrentServerURL, ref oDsMailDetails) != CEnumerator.ReturnCode.Success)
                                    {
                                        return eRetCode;
                                    }
                                    #endregion

                                    // Example: with matches at indexes 0 to 2, index 2 is
                                    // extracted first. If its DateReceived differs from the stored
                                    // mail's DateTimeReceived, the loop ends after that one item
                                    // and iMailSerial is not incremented.
                                    if (oEmail.DateReceived != oLastUploadedMail.DateTimeReceived)
                                    {
                                        break;
                                    }
                                    iMailSerial++;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FILEMANAGER, 43, null, (int)CEnumerator.ErrorType.Error));
                        return eRetCode;
                    }

                    
                }

                // Reached only after whichever branch ran has finished without an early return.
                eRetCode = Wrench_Shared.CEnumerator.ReturnCode.Success;
            }
            catch (Exception oErr)
            {
                // Unexpected errors are reported as message 1, carrying the exception text.
                List<string> oLstMsg = new List<string>();
                oLstMsg.Add(oErr.Message);
                moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.FILEMANAGER, 1, oLstMsg, (int)CEnumerator.ErrorType.Error));
            }
            finally
            {
                oEmail = null;
                oEws = null;
            }

            return eRetCode;
        }

        /// <summary>
        /// Returns Success when the directory is created, NoAction when it already exists and
        /// Failure on an empty path or an exception. sError must be a non-null list, because every
        /// error path calls Add on it.
        /// </summary>
        public int CreateDirectory(string sDirectoryPath, ref List<string> sError)
        {
            CEnumerator.ReturnCode eRetCode = CEnumerator.ReturnCode.Failure;
            List<string> sLst = new List<string>();
            string sResult = null;

            try
            {
                // An empty path adds COMMON message 2 and returns Failure without touching the
                // file system.
                if (sDirectoryPath == null || string.IsNullOrEmpty(sDirectoryPath) || sDirectoryPath.Length == 0)
                {
                    sError.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.COMMON, 2, null, (int)CEnumerator.ErrorType.Error).ToString());
                    return (int)eRetCode;
                }

                // Directory.CreateDirectory also creates any missing parent folders. The Exists
                // test lets the caller tell a new folder (Success) from an existing one
                // (NoAction).
                if (!Directory.Exists(sDirectoryPath))
                {
                    Directory.CreateDirectory(sDirectoryPath);
                    eRetCode = CEnumerator.ReturnCode.Success;
                }
                else
                {
                    eRetCode = CEnumerator.ReturnCode.NoAction;
                }
            }
            catch (Exception oErr)
            {
                // The exception text is wrapped in COMMON message 1 and appended, and the return
                // value stays Failure.
                sLst.Add(oErr.Message.ToString());
                sResult = Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.COMMON, 1, sLst, (int)CEnumerator.ErrorType.Error).ToString();
                sError.Add(sResult);
            }
            finally
            {
                sResult = null;
            }

            return (int)eRetCode;
        }

        /// <summary>
        /// Appends text while holding oLock, so callers of this method and WriteAllText take turns.
        /// File.AppendAllText creates the file if it is absent. Exceptions are swallowed, so the
        /// caller gets no sign that the write failed. The finally releases the mutex on every path.
        /// </summary>
        public void AppendAllTextIntoFile(string sPath, string sContents)
        {
            try
            {
                oLock.WaitOne();
                File.AppendAllText(sPath, sContents);
            }
            catch (Exception)
            {
            }
            finally
            {
                // release ownership of mutex object by current thread 
                oLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Creates the file or replaces its whole content while holding the same oLock mutex as
        /// AppendAllTextIntoFile. Errors are swallowed in the same way.
        /// </summary>
        public void WriteAllText(string sPath, string sContents)
        {
            try
            {
                oLock.WaitOne();
                File.WriteAllText(sPath, sContents);
            }
            catch (Exception)
            {
            }
            finally
            {
                // release ownership of mutex object by current thread 
                oLock.ReleaseMutex();
            }
        }

        //Drive Mapping Code
        public static void MapNetworkDrive(string sNetworkPath, string sUserName, string sPassWord)
        {
            // Connects to the remote share given as lpRemoteName. No local name is set here, so no
            // drive letter is assigned by this call.
            try
            {
                // Create the NetResource Structure
                NETRESOURCE myReNetResource = new NETRESOURCE();
                // RESOURCETYPE_ANY lets the connection match whatever kind of resource the remote
                // path names.
                myReNetResource.dwType = ResourceType.RESOURCETYPE_ANY;
                myReNetResource.lpRemoteName = sNetworkPath;
                myReNetResource.lpProvider = null;
                // The password comes before the user name, matching the parameter order of the
                // Win32 call. Flags of 0 request no profile update, so the connection is not
                // remembered across logons. The return code is discarded, and exceptions are
                // swallowed.
                WNetAddConnection2(myReNetResource, sPassWord, sUserName, 0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Despite returning nothing, this method force-disconnects the given letter whenever it
        /// appears among the logical drives.
        /// </summary>
        public static void IsDriveMapped(string sDriveLetter)
        {
            try
            {
                string[] drivelist = Environment.GetLogicalDrives();

                for (int q = 0; q < drivelist.Length; q++)
                {
                    // Ordinal, case-sensitive comparison. "Z" builds "Z:\\" and matches a "Z:\\"
                    // entry, but "z" would not match it.
                    if (sDriveLetter + ":\\" == drivelist[q].ToString())
                    {
                        DisconnectNetworkDrive(sDriveLetter, true);

                    }
                }
            }
            catch (Exception)
            {
            }
        }

        //Drive Disconnection Code
        public static int DisconnectNetworkDrive(string sDriveLetter, bool bForceDisconnect)
        {
            // Returns the WNetCancelConnection2 result (0 means success in Win32) or -1 when the
            // call throws.
            int iRetVal = -1;
            int ret;

            try
            {
                if (bForceDisconnect == true)
                {
                    // The third argument is the force flag. A value of 1 disconnects even when
                    // files are open on the drive; 0 lets the call fail in that case. The flags of
                    // 0 leave the user profile unchanged.
                    ret = WNetCancelConnection2(sDriveLetter + ":", 0, 1);
                }
                else
                {
                    ret = WNetCancelConnection2(sDriveLetter + ":", 0, 0);
                }
            }
            catch (Exception)
            {
                ret = iRetVal;
            }

            return ret;
        }

        /// <summary>
        /// Evaluates BETADIST in a throwaway SpreadsheetGear workbook and returns the six-decimal
        /// result in dResult. It returns Success unless evaluation throws, in which case sError
        /// receives COMMON message 1.
        /// </summary>
        public int BetaDistribution(
            double dValue,
            double dAlpha,
            double dBeta,
            double dLowerBound,
            double dUpperBound,
            ref double dResult,
            ref string sError)
        {
            CEnumerator.ReturnCode eRetCode = CEnumerator.ReturnCode.Failure;
            List<string> sLst = new List<string>();
            string sResult = null;

            try
            {
                // A new in-memory workbook is created for each call and is never saved. Only its
                // first sheet is used as the evaluation context.
                SpreadsheetGear.IWorkbook oExcel = SpreadsheetGear.Factory.GetWorkbook();
                SpreadsheetGear.IWorksheet oSheet = oExcel.Worksheets[0];

                // The value is rounded to six decimals by the TEXT format. For example, a raw
                // result of 0.68753214 comes back as "0.687532".
                // The arguments are written with a decimal point, as the formula's comma separates them.
                object oRes = oSheet.EvaluateValue("TEXT(BETADIST(" + dValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + 
                    dAlpha.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + 
                    dBeta.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + 
                    dLowerBound.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + 
                    dUpperBound.ToString(System.Globalization.CultureInfo.InvariantCulture) + "), \"0.000000\")");

                // If the result is null, dResult keeps the caller's value. If the text is not a
                // number, TryParse sets dResult to 0 and the method still returns Success.
                if (oRes != null)
                    double.TryParse(oRes.ToString(), out dResult);

                eRetCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception oErr)
            {
                sLst.Add(oErr.Message.ToString());
                sResult = Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.COMMON, 1, sLst, (int)CEnumerator.ErrorType.Error).ToString();
                sError = sResult;
            }
            finally
            {
                sResult = null;
            }

            return (int)eRetCode;
        }

        /// <summary>
        /// Converts the source file to PDF according to its extension: XLS and XLSX through a
        /// DevExpress workbook, DOC and DOCX through RichEditDocumentServer, and DWG through the
        /// CAD helpers. Any other extension, or any exception, adds the raw message text and
        /// returns Failure. Both paths must be non-null, because their Length is read.
        /// </summary>
        public int CreatePDF(string sSourcePath, ref string sTargetPath)
        {
            int iRetVal = -1;
            CEnumerator.ReturnCode eRetCode = CEnumerator.ReturnCode.Failure;
            string sExtnsion = string.Empty;

            //Setup the workbook.
            DevExpress.Spreadsheet.Workbook workbook = new DevExpress.Spreadsheet.Workbook();

            //Setup options for saving the document as PDF.
            PdfExportOptions options = new PdfExportOptions();

            // Disposed in the finally together with the workbook, even when the PDF was produced
            // by another branch.
            DevExpress.XtraRichEdit.RichEditDocumentServer oDoc = new DevExpress.XtraRichEdit.RichEditDocumentServer();
            FileStream fs = null;
            System.Drawing.Printing.PaperSize oPageSize = null;
            DxfModel oModel = null;
            float fMargins;
            string sErr = string.Empty;
            
            try
            {
                // An empty source or target path adds COMMON message 2 and returns Failure.
                if (sSourcePath.Length > 0 && sTargetPath.Length > 0)
                {
                    // Upper-casing lets ".xlsx" and ".XLSX" reach the same case.
                    sExtnsion = Path.GetExtension(sSourcePath).ToUpper();

                    switch (sExtnsion)
                    {
                        // The load format follows the extension: Xls for ".XLS" and OpenXml for
                        // ".XLSX". Export uses the workbook defaults, not the options object set
                        // up for Word files.
                        case ".XLS":
                        case ".XLSX":
                            //Load an Excel document from the specified file.
                            workbook.LoadDocument(sSourcePath, sExtnsion == ".XLS" ? DevExpress.Spreadsheet.DocumentFormat.Xls : DevExpress.Spreadsheet.DocumentFormat.OpenXml);

                            //Save the document as PDF.
                            workbook.ExportToPdf(sTargetPath);
                            break;
                        // Sets fresh options with the author, no compression and the highest JPEG
                        // quality. FileMode.Create overwrites an existing target, and the using
                        // block closes the stream before the finally runs.
                        case ".DOC":
                            oDoc.LoadDocument(sSourcePath, DevExpress.XtraRichEdit.DocumentFormat.Doc);
                            options = new DevExpress.XtraPrinting.PdfExportOptions();
                            options.DocumentOptions.Author = "WRENCH";
                            options.Compressed = false;
                            options.ImageQuality = PdfJpegImageQuality.Highest;

                            using (fs = new FileStream(sTargetPath, FileMode.Create))
                            {
                            oDoc.ExportToPdf(fs, options);
                            }
                            break;

                        // Same export as ".DOC"; only the load format differs (OpenXml).
                        case ".DOCX":
                            oDoc.LoadDocument(sSourcePath, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
                            options = new DevExpress.XtraPrinting.PdfExportOptions();
                            options.DocumentOptions.Author = "WRENCH";
                            options.Compressed = false;
                            options.ImageQuality = PdfJpegImageQuality.Highest;

                            using (fs = new FileStream(sTargetPath, FileMode.Create))
                            {
                                oDoc.ExportToPdf(fs, options);
                            }
                            break;
                        // DWG files are read into a CAD model and drawn on Letter paper with
                        // half-inch margins, embedded fonts and line weight 1.
                        case ".DWG":
                            iRetVal = -1;
                            oModel = null;
                            string sInputPath = string.Empty;
                            string sOutputFormat = string.Empty;
                            
                            sInputPath = sSourcePath;
                            sOutputFormat = "PDF";
                            try
                            {
                                sExtnsion = Path.GetExtension(sInputPath);
                                if (String.Compare(sExtnsion, ".dwg", true) == 0)
                                {
                                    oModel = WW.Cad.IO.DwgReader.Read(sInputPath);
                                }
                                else
                                {
                                    oModel = DxfReader.Read(sInputPath);
                                }
                                // PaperSize measures in hundredths of an inch, so Letter is 850 by
                                // 1100. The helpers divide by 100 and use the margin in inches.
                                oPageSize = PaperSizes.GetPaperSize(PaperKind.Letter);
                                fMargins = 0.5f;

                                iRetVal = WriteDefaultLayoutToPdf(oModel, oPageSize, fMargins, sTargetPath, true, 1, sOutputFormat, ref sErr);
                                
                                // Anything other than 1 is turned into an exception that carries
                                // sErr. The inner catch records it and returns Failure, and the
                                // finally still runs.
                                if (iRetVal != 1)
                                    throw new Exception("Error while converting AutoCad file to PDF. " + sErr);
                            }
                            catch (Exception e)
                            {
                                moBaton.Messages.Add(e.Message.ToString());
                                return (int)eRetCode;

                            }
                            break;
                        default:
                            // Caught by the outer catch, which adds this text as the message.
                            throw new Exception("Cannot convert files with extension: '" + sExtnsion + "'");
                    }
                }
                else
                {
                    moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.COMMON, 2, null, (int)CEnumerator.ErrorType.Error));
                    return (int)eRetCode;
                }

                eRetCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception oErr)
            {
                // Adds the raw exception text rather than a message bank entry.
                moBaton.Messages.Add(oErr.Message.ToString());
                return (int)eRetCode;
            }
            finally
            {
                // Runs on every return, including those from inside the switch, so both DevExpress
                // objects are always disposed.
                oDoc.Dispose();
                workbook.Dispose();
                oDoc = null;
                workbook = null;
                options = null;
                fs = null;
                oPageSize = null;
                oModel = null;

            }

            return (int)eRetCode;
        }

        /// <summary>
        /// When the header shows model space or there is no active layout, the whole model is drawn
        /// on a single page; otherwise WriteLayoutToPdf draws every layout of the model. Any
        /// exception becomes sErr and a return of -1.
        /// </summary>
        private int WriteDefaultLayoutToPdf(DxfModel model, System.Drawing.Printing.PaperSize paperSize, float margin, string outfile, bool embedFonts, short lineWeight, string sFormat, ref string sErr)
        {
            int iRetVal = -1;
            try
            {
                DxfLayout layout = model.Header.ShowModelSpace ? null : model.ActiveLayout;
                if (layout != null)
                    iRetVal = WriteLayoutToPdf(model, layout, paperSize, margin, outfile, embedFonts, lineWeight, ref sErr);
                else
                    iRetVal = WriteModelToPdf(model, paperSize, margin, outfile, embedFonts, lineWeight, ref sErr);
            }
            catch (Exception oErr)
            {
                sErr = oErr.Message.ToString();
            }

            return iRetVal;
        }

        /// <summary>
        /// Fits the model's full bounding box onto one page and writes it to outfile. Returns 1 on
        /// success or -1 with sErr set.
        /// </summary>
        private int WriteModelToPdf(DxfModel model, System.Drawing.Printing.PaperSize paperSize, float margin, string outfile, bool embedFonts, short lineWeight, ref string sErr)
        {
            int iRetVal = -1;
            try
            {
                BoundsCalculator calculator = new BoundsCalculator();
                calculator.GetBounds(model);
                WW.Math.Bounds3D bounds = calculator.Bounds;
                // Example for Letter: 8.5 by 11 inches. With a 0.5 margin, the target box runs
                // from (36, 36) to (576, 756) points, because 72 points make an inch.
                float width = paperSize.Width / 100f;
                float height = paperSize.Height / 100f;
                double zoom;
                // Maps the model bounds into that box and aligns the model's top-center point with
                // the page's top-center point (306, 756 for Letter). The zoom factor comes back
                // through zoom.
                WW.Math.Matrix4D modelTransform = DxfUtil.GetScaleTransform(
                    bounds.Corner1,
                    bounds.Corner2,
                    new WW.Math.Point3D(bounds.Center.X, bounds.Corner2.Y, 0),
                    new WW.Math.Point3D(new WW.Math.Vector3D(margin, margin, 0) * 72),
                    new WW.Math.Point3D(new WW.Math.Vector3D((double)width - margin, (double)height - margin, 0) * 72),
                    new WW.Math.Point3D(new WW.Math.Vector3D(width / 2, (double)height - margin, 0) * 72), out zoom);
                // File.Create replaces any existing file. Disposing the stream after EndDocument
                // closes the finished PDF.
                using (Stream stream = File.Create(outfile))
                {
                    PdfExporter exporter = new PdfExporter(stream);
                    exporter.ExportLayers = true;
                    exporter.UseMultipleLayers = false;
                    exporter.EmbedFonts = embedFonts;
                    // The shared preset is cloned so the changes below do not alter the static
                    // configuration other callers use.
                    GraphicsConfig gConfig = (GraphicsConfig)GraphicsConfig.AcadLikeWithWhiteBackground.Clone();
                    // Text is drawn as text only when fonts are embedded.
                    gConfig.TryDrawingTextAsText = embedFonts;
                    gConfig.DefaultLineWeight = lineWeight;

                    // A null layout and null viewports make the exporter draw model space.
                    exporter.DrawPage(model, gConfig, modelTransform, zoom, (DxfLayout)null, (ICollection<DxfViewport>)null, paperSize);
                    exporter.EndDocument();
                    iRetVal = 1; // success

                }
                
            }
            catch (Exception oErr)
            {
                iRetVal = -1;
                sErr = oErr.Message.ToString();
            }

            return iRetVal;
        }

        /// <summary>
        /// Writes one PDF page per layout of the model into a single file, using one exporter.
        /// Layouts whose bounds are uninitialized or have zero size get no page. Returns 1 on
        /// success or -1 with sErr set.
        /// </summary>
        private int WriteLayoutToPdf(
            DxfModel model, DxfLayout layout1,
            System.Drawing.Printing.PaperSize paperSize, float margin, string outfile, bool embedFonts, short lineWeight, ref string sErr)
        {
            int iRetVal = -1;
            Stream stream = null;

            try
            {
                stream = File.Create(outfile);
                PdfExporter exporter = new PdfExporter(stream);

                foreach (DxfLayout layout in model.Layouts)
                {
                    BoundsCalculator calculator = new BoundsCalculator();
                    // The layout named "Model" is measured over model space; every other layout is
                    // measured within that layout.
                    if (layout.Name == "Model")
                    {
                        calculator.GetBounds(model);
                    }
                    else
                    {
                        calculator.GetBounds(model, layout);
                    }

                    WW.Math.Bounds3D bounds = calculator.Bounds;
                    // Skips empty layouts, which would otherwise give a degenerate scale
                    // transform.
                    if (bounds.Initialized && !bounds.Delta.Equals(WW.Math.Vector3D.Zero))
                    {
                        float width = paperSize.Width / 100f;
                        float height = paperSize.Height / 100f;
                        double zoom;
                        // Each page gets its own transform, built from that layout's bounds with
                        // the same top-center alignment as WriteModelToPdf.
                        WW.Math.Matrix4D modelTransform = DxfUtil.GetScaleTransform(
                            bounds.Corner1,
                            bounds.Corner2,
                            new WW.Math.Point3D(bounds.Center.X, bounds.Corner2.Y, 0),
                            new WW.Math.Point3D(new WW.Math.Vector3D(margin, margin, 0) * 72),
                            new WW.Math.Point3D(new WW.Math.Vector3D((double)width - margin, (double)height - margin, 0) * 72),
                            new WW.Math.Point3D(new WW.Math.Vector3D(width / 2, (double)height - margin, 0) * 72), out zoom);
                        exporter.ExportLayers = true;
                        exporter.UseMultipleLayers = false;
                        exporter.EmbedFonts = embedFonts;
                        // Draws everything in black on white at the default line weight of 0,
                        // whatever colors the drawing uses.
                        GraphicsConfig gConfig = new GraphicsConfig((WW.Drawing.ArgbColor)System.Drawing.Color.White)
                        {
                            DefaultLineWeight = 0,
                            FixedForegroundColor = (WW.Drawing.ArgbColor)System.Drawing.Color.Black
                        };
                        if (layout.Name == "Model")
                        {
                            exporter.DrawPage(model, gConfig, modelTransform, paperSize);
                        }
                        else
                        {
                            exporter.DrawPage(model, gConfig, modelTransform, zoom, layout, (ICollection<DxfViewport>)null, paperSize);

                        }
                    }
                }
                // EndDocument finishes the PDF after all pages are written. The finally also
                // closes the stream when an exception skips this point.
                exporter.EndDocument();
                stream.Close();

                iRetVal = 1;
            }
            catch (Exception oErr)
            {
                sErr = oErr.Message;
                iRetVal = -1;
            }
            finally
            {
                if (stream != null) stream.Close();
            }

            return iRetVal;
        }

        /// <summary>
        /// For each row of the first table in oDsResult, finds a block insert attribute whose tag
        /// equals CONTAINER and writes that attribute's text into VALUE. Matching is
        /// case-insensitive, and the insert's block must be named LOCATION or be an anonymous block
        /// whose extended data holds LOCATION. Rows with no match keep their previous VALUE.
        /// </summary>
        public int ReadFromAutocad(string sSourcePath, ref DataSet oDsResult)
        {
            CEnumerator.ReturnCode eRetCode = CEnumerator.ReturnCode.Failure;
            DxfModel oModel = null;

            bool bFlagVal = false;

            try
            {
                // An empty path adds COMMON message 1 and returns Failure. A null path throws into
                // the catch instead.
                if (sSourcePath.Length > 0)
                {
                    // The file is always read as DWG, whatever its extension.
                    oModel = DwgReader.Read(sSourcePath);

                    #region extract values from file

                    if (oModel != null && oModel.Entities != null)
                    {
                        // The rows need CONTAINER, LOCATION and VALUE columns; a missing column
                        // throws into the catch.
                        for (int iIndx = 0; iIndx < oDsResult.Tables[0].Rows.Count; iIndx++)
                        {
                            // Reset for each row so that a match on one row does not stop the scan
                            // for the next row.
                            bFlagVal = false;
                            // Only top-level entities are searched, not entities nested inside
                            // block definitions.
                            foreach (DxfEntity entity in oModel.Entities)
                            {
                                DxfInsert insert = entity as DxfInsert;
                                if (insert != null)
                                {
                                    foreach (DxfAttribute attribute in insert.Attributes)
                                    {
                                        if (attribute.TagString.ToUpper() == oDsResult.Tables[0].Rows[iIndx]["CONTAINER"].ToString().ToUpper())
                                        {
                                            if (insert.Block.Name.ToString().ToUpper() == oDsResult.Tables[0].Rows[iIndx]["LOCATION"].ToString().ToUpper())
                                            {
                                                bFlagVal = true;
                                                oDsResult.Tables[0].Rows[iIndx]["VALUE"] = attribute.ToString();
                                                // Leaves the attribute loop; the check further down
                                                // then stops the entity scan for this row.
                                                break;
                                            }
                                            // Used when the insert's block name is not LOCATION:
                                            // anonymous blocks with the same name are searched for
                                            // an extended data value equal to LOCATION.
                                            foreach (DxfBlock block in oModel.AnonymousBlocks)
                                            {
                                                if (block.Name == insert.Block.Name)
                                                {
                                                    for (int iIndxNo = 0; iIndxNo < block.ExtendedDataCollection.Count; iIndxNo++)
                                                    {
                                                        for (int iIndx1 = 0; iIndx1 < block.ExtendedDataCollection[iIndxNo].Values.Count; iIndx1++)
                                                        {
                                                            if (((block.ExtendedDataCollection[iIndxNo].Values[iIndx1]).ToString().ToUpper() == oDsResult.Tables[0].Rows[iIndx]["LOCATION"].ToString().ToUpper()))
                                                            {
                                                                bFlagVal = true;
                                                                oDsResult.Tables[0].Rows[iIndx]["VALUE"] = attribute.ToString();
                                                                // This break leaves only the innermost loop. The
                                                                // remaining extended data, blocks and attributes of
                                                                // the same insert are still scanned, and a later
                                                                // match overwrites VALUE before the entity loop
                                                                // stops.
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (bFlagVal)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    // Success is returned even when the model or its entity collection is null, in
                    // which case no rows are touched.
                    eRetCode = CEnumerator.ReturnCode.Success;
                    #endregion
                }
                else
                {
                    moBaton.Messages.Add(Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.COMMON, 1, null, (int)CEnumerator.ErrorType.Error));
                    return (int)eRetCode;
                }
            }
            catch (Exception oErr)
            {
                // Adds the raw exception text; the return value stays Failure.
                moBaton.Messages.Add(oErr.Message.ToString());
            }
            finally
            {
                oModel = null;
            }
            return (int)eRetCode;
        }
    }
}

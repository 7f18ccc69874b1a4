/*
 * Imports mail from an IMAP or POP3 account into the caller's DataSet: each chosen message becomes
 * a row in MAIL_DETAILS plus an HTML file, and each attachment becomes a saved file plus a row in
 * ATTACHMENTS. Both import methods check the first INPUT_MAIN row and the credentials, connect and
 * log in through MailBee, then choose messages in one of two ways. When MAIL_FROM_DATE and
 * MAIL_TO_DATE are both filled they take every message in that range; otherwise they take one
 * message found from the stored MAIL_SERVER_UID and write the position they used into
 * NEW_MAIL_SERVER_UID. Every chosen message goes through ExtractMailMessage, which writes into the
 * same oDsMailDetails, so the caller must supply both tables with their columns defined.
 * Exceptions inside the methods are caught and reported through moBaton.Messages and a ReturnCode.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using Wrench_Shared;
using Wrench_MessageBank;
//MailBee
using MailBee.Mime;
using MailBee.ImapMail;
using MailBee.Pop3Mail;
//EWS
using Microsoft.Exchange.WebServices.Data;
//SyncFx
using Microsoft.Synchronization.Files;
using Microsoft.Synchronization;
using System.Threading;
using System.Web;
using System.Linq;

namespace Wrench_FileManager
{
    public partial class CFileManager
    {
        #region "***************Function Member ImportIMAPMailsUsingMailBee*************************"
        /// <summary>
        /// Returns Success only after the mail row and every attachment row have been added. A
        /// blank sTempPath or sMailServerUID, a missing table or any I/O error is caught below,
        /// reported as IMAP_MAIL_SYNC_FAILED and returns Failure. Files and rows written before the
        /// failure stay in place.
        /// </summary>
        public CEnumerator.ReturnCode ExtractMailMessage(MailMessage mMessage, string sMailServerUID,int iCount,string sTempPath, string sCurrentServerURL, ref DataSet oDsMailDetails)
        {
            DataRow oDrMail = null;
            string sFilePath = string.Empty;
            string sFileServerPath = string.Empty;
            List<string> sParameters = null;
            CEnumerator.ReturnCode oRetCode = CEnumerator.ReturnCode.Failure;
            string sFileName = string.Empty;

            try
            {
                // A null argument throws NullReferenceException here instead of NucleusException;
                // both end in the same catch.
                if (sTempPath.Length <= 0 || sMailServerUID.Length <= 0)
                {
                    throw new Wrench_Shared.NucleusException(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.NO_INPUT_MSG, null, (int)CEnumerator.ErrorType.Error));
                }
                // The header fields are HTML-encoded before they go into markup, so a sender such
                // as "A <a@b>" shows as text. Convert.ToString turns a null To or Cc into an empty
                // string.
                string sFromHtml = HttpUtility.HtmlEncode(mMessage.From.AsString);
                string sToHtml = HttpUtility.HtmlEncode(Convert.ToString(mMessage.To));
                string sCcHtml = HttpUtility.HtmlEncode(Convert.ToString(mMessage.Cc));
                string sSubjectHtml = HttpUtility.HtmlEncode(mMessage.Subject);
                // The meta tag blocks scripts in the saved page. The hidden paragraphs with ids
                // HiddenMailFromId, HiddenMailToId and HiddenMailCcId repeat the encoded addresses
                // apart from the visible header.
                string HeaderDetails = "<html><meta http-equiv='Content-Security-Policy' content=\"script-src 'none'\"><style> div.Maildiv{ font-size:12.0pt;color:#212121 font-family: Arial !important;} </style><div class='Maildiv'><b>From:</b>" + sFromHtml + "<br><b>Sent:</b> " + HttpUtility.HtmlEncode(mMessage.Date.ToString()) + "<br><b>To:</b>" + sToHtml + "<br><b>Cc:</b> " + sCcHtml + "<br><b>Subject:</b>" + sSubjectHtml + "<o:p></o:p></p></div></div></div>  <div style='display :none;'><p id='HiddenMailFromId'>" + sFromHtml + "</p> <p id='HiddenMailToId'>" + sToHtml + "</p><p id='HiddenMailCcId'> " + sCcHtml + " </p></div></html>";

                //Parse inbound email and save files under result folder
                sFilePath = Path.Combine(sTempPath, DateTime.Now.ToString("yy_MMMM_dd_hhmmss_") + Path.GetRandomFileName() + ".html");

                // The HTML body is written after the header without encoding. When it is blank,
                // the plain text is encoded and the whole page is wrapped in pre so its line
                // breaks survive. The file name combines a 12-hour timestamp with a random name,
                // so two mails saved in the same second do not collide.
                if (mMessage.BodyHtmlText.ToString().Trim().Length > 0)
                {
                    File.WriteAllText(sFilePath, HeaderDetails + mMessage.BodyHtmlText);                   
                }
                else
                {
                    File.WriteAllText(sFilePath, "<pre>" + HeaderDetails + HttpUtility.HtmlEncode(mMessage.BodyPlainText) + "</pre>");                    
                }

                sFileServerPath = Path.Combine(sCurrentServerURL.Substring(0, sCurrentServerURL.Length - Path.GetFileName(sCurrentServerURL).Length), "TEMP//" + Path.GetFileName(sFilePath));
                // MAIL_ID is the caller's 1-based counter, and the ATTACHMENTS rows below reuse it
                // to link back to this row.
                oDrMail = oDsMailDetails.Tables["MAIL_DETAILS"].NewRow();
                oDrMail["MAIL_ID"] = iCount;
                oDrMail["MAIL_SERVER_UID"] = sMailServerUID;
                // The row keeps the raw, unencoded values; only the HTML file uses the encoded
                // forms.
                oDrMail["BODY"] = mMessage.BodyPlainText;
                oDrMail["BODY_HTML"] = mMessage.BodyHtmlText;
                oDrMail["CC"] = mMessage.Cc.ToString();
                oDrMail["RECEIVED_TIME"] = mMessage.DateReceived;
                oDrMail["SENDER_NAME"] = mMessage.From.AsString;
                oDrMail["SENT_ON"] = mMessage.Date;
                oDrMail["SUBJECT"] = mMessage.Subject;
                oDrMail["TO"] = mMessage.To.ToString();
                oDrMail["MAIL_FILE_PATH"] = sFileServerPath;
                // IndexOnServer is the message's position in the mailbox when it was downloaded.
                // It is stored as text.
                oDrMail["INBOX_POSITION"] = mMessage.IndexOnServer.ToString();
                oDsMailDetails.Tables["MAIL_DETAILS"].Rows.Add(oDrMail);
                

                //Check Mail has any Attachments
                for (int iSno = 0; iSno < mMessage.Attachments.Count; iSno++)
                {
                    // A name whose trimmed length is over 100 characters is cut to its first 100;
                    // a 150-character name keeps characters 0 to 99. The extension is added back
                    // separately.
                    sFileName =Path.GetFileNameWithoutExtension(mMessage.Attachments[iSno].Filename);
                    if (sFileName.Trim().Length > 100)
                        sFileName = sFileName.Substring(0, 100);

                    //Prepare file path to save the attachments
                    sFilePath = Path.Combine(sTempPath, sFileName + DateTime.Now.ToString("_yy_MMMM_dd_hhmmss_fff_") + iSno + Path.GetExtension(mMessage.Attachments[iSno].Filename));
                    
                    //Save attachment to specified file
                    mMessage.Attachments[iSno].Save(sFilePath, true);

                    // The saved name is the base name, a timestamp with milliseconds, the loop
                    // index and the original extension. Because of the index, two attachments with
                    // the same name in one mail get different files, for example "a_..._0.pdf" and
                    // "a_..._1.pdf".
                    sFileServerPath = Path.Combine(sCurrentServerURL.Substring(0, sCurrentServerURL.Length - Path.GetFileName(sCurrentServerURL).Length), "TEMP//" + Path.GetFileName(sFilePath));                    
                    //Insert mail attachment details
                    oDrMail = null;
                    oDrMail = oDsMailDetails.Tables["ATTACHMENTS"].NewRow();
                    // ATTACHMENT_ID and POSITION are both the 1-based loop index, so the first
                    // attachment gets 1 in both.
                    oDrMail["ATTACHMENT_ID"] = iSno + 1;
                    oDrMail["MAIL_ID"] = iCount;
                    oDrMail["DISPLAY_NAME"] = mMessage.Attachments[iSno].Name;
                    oDrMail["FILE_NAME"] = mMessage.Attachments[iSno].Filename;
                    oDrMail["POSITION"] = iSno + 1;
                    oDrMail["ATTACHMENT_FILE_PATH"] = sFileServerPath;
                    oDsMailDetails.Tables["ATTACHMENTS"].Rows.Add(oDrMail);
                }
                // Reached only when the body file, the mail row and all attachments have been
                // saved.
                oRetCode = CEnumerator.ReturnCode.Success;

            }
            catch (Exception ex)
            {
                // The exception text goes in as the message parameter. The POP3 import reports its
                // failures under this same code.
                sParameters = new List<string>();
                sParameters.Add(ex.Message);
                moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.IMAP_MAIL_SYNC_FAILED, sParameters, (int)CEnumerator.ErrorType.Error));
            }
            finally
            {
                oDrMail = null;
                sParameters = null;                
            }
            return oRetCode;
        }

        /// <summary>
        /// Returns UnexpectedError after any validation, connection, login, download or extraction
        /// failure; those failures return early. It sets Success only after an explicit disconnect.
        /// Settings come from the first INPUT_MAIN row: FOLDER_NAME, MAIL_SERVER_UID,
        /// MAIL_FROM_DATE and MAIL_TO_DATE.
        /// </summary>
        public CEnumerator.ReturnCode ImportIMAPMailsUsingMailBee(ref DataSet oDsInput, string sMailServerName, string sMailPort, string sEmailId, string sEmailPassword, string sCurrentServerURL, ref DataSet oDsMailDetails)
        {
            CEnumerator.ReturnCode oRetcode = CEnumerator.ReturnCode.UnexpectedError;
            MailMessage mMailMessage = null;
            UidCollection uUIDstoDownload = null;
            Imap mImap = null;
            string sMailServerUID = string.Empty;
            string sTempPath = string.Empty;
            string sSearchClause = string.Empty;
            string sStartDate = string.Empty;
            string sEndDate = string.Empty;
            string sFolderName = "Inbox";
            List<string> sParameters = null;
            // lNewUID stays -1 when no UID is stored. lInputUID keeps the stored value so the
            // search result can be compared against it later.
            long lNewUID = -1;
            long lInputUID = -1;
            int iCount = 0;
            bool blogin = false;
            try
            {
                #region "Validations"
                // If the INPUT_MAIN table is absent, the indexer returns null and the Rows access
                // throws. The outer catch then reports a sync failure rather than NO_INPUT_MSG.
                if (oDsInput == null || oDsInput.Tables.Count <= 0 || !(oDsInput.Tables["INPUT_MAIN"].Rows.Count > 0))
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.NO_INPUT_MSG, null, (int)CEnumerator.ErrorType.Error));
                    return oRetcode;
                }
                // A null or empty server, port, id or password gives NO_INPUT_MSG without any
                // connection attempt.
                if (sMailServerName == null || string.IsNullOrEmpty(sMailServerName) || sMailServerName.Length == 0 || sMailPort == null || string.IsNullOrEmpty(sMailPort) || sMailPort.Length == 0 || sEmailId == null || string.IsNullOrEmpty(sEmailId) || sEmailId.Length == 0 || sEmailPassword == null || string.IsNullOrEmpty(sEmailPassword) || sEmailPassword.Length == 0)
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.NO_INPUT_MSG, null, (int)CEnumerator.ErrorType.Error));
                    return oRetcode;
                }
                #endregion

                // The license key is set on the static property before the client is created.
                MailBee.ImapMail.Imap.LicenseKey = "YOUR-MAILBEE-LICENSE-KEY";
                mImap = new Imap();
                // A port that is not numeric makes Convert.ToInt32 throw; the outer catch reports
                // it as a sync failure.
                blogin = mImap.Connect(sMailServerName, Convert.ToInt32(sMailPort));
                // blogin is still false here, so the finally block does not try to disconnect a
                // connection that never opened.
                if (!blogin)
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.INVALID_MAIL_SERVER, null, (int)CEnumerator.ErrorType.Error));
                    return oRetcode;
                }

                try
                {
                    if (!mImap.Login(sEmailId, sEmailPassword))
                    {
                        moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.INVALID_MAIL_CREDENTIALS, null, (int)CEnumerator.ErrorType.Error));
                        return oRetcode;
                    }
                }
                catch (Exception ex)
                {
                    // One known server logon-failure text is added with "bad" reworded to
                    // "invalid"; any other exception text is added as it is.
                    // INVALID_MAIL_CREDENTIALS follows in both cases.
                    if (ex.Message.Contains("Wrong account name and/or password. The server responded: -ERR Logon failure: unknown user name or bad password."))
                        moBaton.Messages.Add("Wrong account name and/or password. The server responded: -ERR Logon failure: unknown user name or invalid password.");

                    else
                         moBaton.Messages.Add(ex.Message);
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.INVALID_MAIL_CREDENTIALS, null, (int)CEnumerator.ErrorType.Error));
                    return oRetcode;
                }
                // A blank FOLDER_NAME keeps the default "Inbox".
                if (oDsInput.Tables["INPUT_MAIN"].Rows[0]["FOLDER_NAME"].ToString().Trim().Length > 0)
                    sFolderName = oDsInput.Tables["INPUT_MAIN"].Rows[0]["FOLDER_NAME"].ToString().Trim();
                mImap.SelectFolder(sFolderName);

                //Read last processed mail server UID from input
                sMailServerUID = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_SERVER_UID"].ToString().Trim();
                // A blank value leaves lNewUID at -1. A value that fails TryParse sets it to 0.
                // Both count as "no stored UID" below.
                if (sMailServerUID.Length > 0)
                {
                    long.TryParse(sMailServerUID, out lNewUID);
                }
                lInputUID = lNewUID;


                //Prepare temp path to save mail attachments
                sTempPath = GetTempFilePath();

                sStartDate = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_FROM_DATE"].ToString().Trim();
                sEndDate = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_TO_DATE"].ToString().Trim();
                // Both dates must be present for range mode; if either is blank, one message is
                // fetched by UID instead.
                if (sStartDate.Length > 0 && sEndDate.Length > 0)
                {
                    // SENTBEFORE is exclusive, so the day after sEndDate keeps mails of that date.
                    sSearchClause = "(" + "SENTSINCE " + Convert.ToDateTime(sStartDate).ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture) + " SENTBEFORE " + Convert.ToDateTime(sEndDate).AddDays(1).ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture) + ")";
                    // With the first argument true, Search returns UIDs. Each one is downloaded
                    // and extracted in turn, and MAIL_ID is its 1-based position in the result. A
                    // single failed download or extraction ends the whole import with
                    // UnexpectedError, but rows already added remain.
                    uUIDstoDownload = (UidCollection)mImap.Search(true, sSearchClause);
                    if (uUIDstoDownload != null && uUIDstoDownload.Count > 0)
                    {
                        for (iCount = 0; iCount < uUIDstoDownload.Count; iCount++)
                        {
                            try
                            {
                                mMailMessage = mImap.DownloadEntireMessage(uUIDstoDownload[iCount], true);
                            }
                            catch
                            {
                                moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.DOWNLOAD_ENTIRE_MESSAGE_FAILED, null, (int)CEnumerator.ErrorType.Error));
                                return oRetcode;
                            }

                            // MAIL_SERVER_UID is set to the UID of each message in range.
                            if (ExtractMailMessage(mMailMessage, uUIDstoDownload[iCount].ToString(), (iCount + 1), sTempPath, sCurrentServerURL, ref oDsMailDetails) != CEnumerator.ReturnCode.Success)
                                return oRetcode;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // With no stored UID, the code searches with the criterion "1" and takes
                        // the first UID returned. An empty result makes the [0] index throw, which
                        // the catch below reports as a download failure.
                        if (lNewUID <= 0)
                        {
                            lNewUID = 1;
                            uUIDstoDownload = (UidCollection)mImap.Search(true, lNewUID.ToString());
                            lNewUID = uUIDstoDownload[0];
                        }
                        else
                        {
                            // An empty criterion lists the folder's UIDs, and the loop takes the
                            // first one above the stored UID. Example: stored 40 and UIDs 38, 41,
                            // 45 give 41.
                            uUIDstoDownload = (UidCollection)mImap.Search(true, "");
                            if (uUIDstoDownload != null && uUIDstoDownload.Count > 0)
                            {
                                for (iCount = 0; iCount < uUIDstoDownload.Count; iCount++)
                                {
                                    if (uUIDstoDownload[iCount] > lNewUID)
                                    {
                                        lNewUID = uUIDstoDownload[iCount];
                                        break;
                                    }
                                }
                                // Equal values mean no listed UID was above the stored one. The
                                // UID is then raised by one (40 becomes 41), and whether that
                                // message downloads decides the result.
                                if (lInputUID == lNewUID)
                                    lNewUID = lNewUID + 1;
                            }
                        }
                        // The column is added on demand. Its value is written before the download,
                        // so it is set even when the download fails.
                        if (!oDsInput.Tables["INPUT_MAIN"].Columns.Contains("NEW_MAIL_SERVER_UID"))
                        {
                            oDsInput.Tables["INPUT_MAIN"].Columns.Add("NEW_MAIL_SERVER_UID", typeof(string));
                        }
                        oDsInput.Tables["INPUT_MAIN"].Rows[0]["NEW_MAIL_SERVER_UID"] = lNewUID.ToString();
                        mMailMessage = mImap.DownloadEntireMessage(lNewUID, true);
                        // MAIL_ID comes from iCount. It is 1 when the first message was used, the
                        // 1-based position of the UID the loop found, or the list count plus 1
                        // when the loop found nothing.
                        if (ExtractMailMessage(mMailMessage, lNewUID.ToString(), (iCount + 1), sTempPath, sCurrentServerURL, ref oDsMailDetails) != CEnumerator.ReturnCode.Success)
                            return oRetcode;
                    }
                    catch
                    {
                        moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.DOWNLOAD_ENTIRE_MESSAGE_FAILED, null, (int)CEnumerator.ErrorType.Error));
                        return oRetcode;
                    }
                }

                // blogin is cleared after the explicit disconnect, so the finally block does not
                // disconnect a second time.
                if (blogin)
                {
                    mImap.Disconnect();
                    blogin = false;
                }
                oRetcode = CEnumerator.ReturnCode.Success;

            }
            catch (Exception ex)
            {
                sParameters = new List<string>();
                sParameters.Add(ex.Message);
                moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.IMAP_MAIL_SYNC_FAILED, sParameters, (int)CEnumerator.ErrorType.Error));
            }
            finally
            {
                mMailMessage = null;
                uUIDstoDownload = null;
                // This catches the early returns made after login, which leave blogin true.
                if (blogin) mImap.Disconnect();
                mImap = null;
                sParameters = null;
            }
            return oRetcode;
        }

        /// <summary>
        /// Follows the IMAP flow, with these differences: POP3 has no folder or server-side search,
        /// stored UIDs are mapped to message indexes, and date filtering is done locally on
        /// downloaded headers, fetched in pages of 100 starting from the highest index.
        /// </summary>
        public CEnumerator.ReturnCode ImportPOP3MailsUsingMailBee(ref DataSet oDsInput, string sMailServerName, string sMailPort, string sEmailId, string sEmailPassword, string sCurrentServerURL, ref DataSet oDsMailDetails)
        {
            CEnumerator.ReturnCode oRetcode = CEnumerator.ReturnCode.UnexpectedError;
            MailMessage mMailMessage = null;
            MailMessageCollection mMailMessageCollection = null;
            Pop3 mPop3 = null;
            string sMailServerUID = string.Empty;
            string sTempPath = string.Empty;
            string sStartDate = string.Empty;
            string sEndDate = string.Empty;
            List<string> sParameters = null;
            int iCount = 0;
            // iLastCount counts how far back from the newest message the current page reaches:
            // 100, then 200, and so on, growing by 100 after each page that returns headers.
            int iLastCount = 100;
            int iInputIndex = -1;
            // iLatestIndex holds the inbox count read at the start of each page.
            int iLatestIndex = -1;
            // iSno counts extracted messages across all pages, so MAIL_ID stays consecutive from
            // 1.
            int iSno = 0;
            // Starts true so the loop runs at least once. Each pass then sets it again to say
            // whether another page should be fetched.
            bool bHeaderDownloaded = true;
            bool blogin = false;
            try
            {
                #region "Validations"
                if (oDsInput == null || oDsInput.Tables.Count <= 0 || !(oDsInput.Tables["INPUT_MAIN"].Rows.Count > 0))
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.NO_INPUT_MSG, null, (int)CEnumerator.ErrorType.Error));
                    return oRetcode;
                }
                if (sMailServerName == null || string.IsNullOrEmpty(sMailServerName) || sMailServerName.Length == 0 || sMailPort == null || string.IsNullOrEmpty(sMailPort) || sMailPort.Length == 0 || sEmailId == null || string.IsNullOrEmpty(sEmailId) || sEmailId.Length == 0 || sEmailPassword == null || string.IsNullOrEmpty(sEmailPassword) || sEmailPassword.Length == 0)
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.NO_INPUT_MSG, null, (int)CEnumerator.ErrorType.Error));
                    return oRetcode;
                }
                #endregion

                MailBee.Pop3Mail.Pop3.LicenseKey = "YOUR-MAILBEE-LICENSE-KEY";
                mPop3 = new Pop3();
                // The MailBee timeout is given in milliseconds, so 40000 is 40 seconds.
                mPop3.Timeout = 40000; // 40s

                blogin = mPop3.Connect(sMailServerName, Convert.ToInt32(sMailPort));
                if (!blogin)
                {
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.INVALID_MAIL_SERVER, null, (int)CEnumerator.ErrorType.Error));
                    return oRetcode;
                }

                try
                {
                    if (!mPop3.Login(sEmailId, sEmailPassword))
                    {
                        moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.INVALID_MAIL_CREDENTIALS, null, (int)CEnumerator.ErrorType.Error));
                        return oRetcode;
                    }
                }
                catch (Exception ex)
                {
                   
                    if (ex.Message.Contains("Wrong account name and/or password. The server responded: -ERR Logon failure: unknown user name or bad password."))
                        moBaton.Messages.Add("Wrong account name and/or password. The server responded: -ERR Logon failure: unknown user name or invalid password.");
                   
                    else
                         moBaton.Messages.Add(ex.Message);
                    moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.INVALID_MAIL_CREDENTIALS, null, (int)CEnumerator.ErrorType.Error));
                    return oRetcode;
                }

                //Read last processed mail server UID from input
                sMailServerUID = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_SERVER_UID"].ToString().Trim();

                if (sMailServerUID.Length > 0)
                {
                    // A positive index is raised by one so it points to the message after the last
                    // processed one. Any other result is left as it is and treated later as no
                    // usable position.
                    iInputIndex = mPop3.GetMessageIndexFromUid(sMailServerUID);
                    if(iInputIndex>0)
                    {
                        iInputIndex = iInputIndex + 1;                       
                    }
                }
                if (!oDsInput.Tables["INPUT_MAIN"].Columns.Contains("NEW_MAIL_SERVER_UID"))
                {
                    oDsInput.Tables["INPUT_MAIN"].Columns.Add("NEW_MAIL_SERVER_UID", typeof(string));
                }
                // In this method the column holds a message index as text, not a UID. It is -1
                // when no UID was stored, and it is written before any download.
                oDsInput.Tables["INPUT_MAIN"].Rows[0]["NEW_MAIL_SERVER_UID"] = iInputIndex.ToString();                

                //Prepare temp path to save mail attachments
                sTempPath = GetTempFilePath();

                sStartDate = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_FROM_DATE"].ToString().Trim();
                sEndDate = oDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_TO_DATE"].ToString().Trim();
                // The end time is widened to the last second of that day, but only when the text
                // contains "00:00:00".
                sEndDate = sEndDate.Replace("00:00:00", "23:59:59"); // to get emails for the same date of sEndDate
                if (sStartDate.Length > 0 && sEndDate.Length > 0)
                {
                    // Paging trace for 250 messages. Pass 1 (iLastCount 100) fetches 151 to 250.
                    // Pass 2 (200) fetches 51 to 150. Pass 3 (300) takes the else branch: 250
                    // minus (300 minus 100) gives a count of 50, so it fetches 1 to 50, and the
                    // loop ends because that branch never sets the flag.
                    while (bHeaderDownloaded)
                    {
                        bHeaderDownloaded = false;
                        iLatestIndex = mPop3.InboxMessageCount;
                        if (iLatestIndex > 100)
                        {
                            if (iLatestIndex > iLastCount)//account count 500, start index from 401 to 500-(400-1)=101
                            {
                                mMailMessageCollection = mPop3.DownloadMessageHeaders((mPop3.InboxMessageCount - (iLastCount - 1)), 100);
                                bHeaderDownloaded = true;
                            }
                            else
                                mMailMessageCollection = mPop3.DownloadMessageHeaders(1, (mPop3.InboxMessageCount - (iLastCount - 100)));//500-(400-100)=200
                        }
                        else
                        {
                            // With 100 messages or fewer, every header is fetched in one call
                            // (count -1), and the flag stays false, so the loop runs only once.
                            mMailMessageCollection = mPop3.DownloadMessageHeaders(1, -1);
                        }
                        if (mMailMessageCollection != null && mMailMessageCollection.Count > 0)
                        {
                            for (iCount = 0; iCount < mMailMessageCollection.Count; iCount++)
                            {
                                // A single header older than the start date stops paging after the
                                // current page. The rest of that page is still checked against the
                                // range.
                                if (mMailMessageCollection[iCount].Date < Convert.ToDateTime(sStartDate))
                                {
                                    bHeaderDownloaded = false;
                                }
                                // The range includes both ends: a message is taken when its date
                                // is on or after the start and on or before the widened end.
                                if (mMailMessageCollection[iCount].Date >= Convert.ToDateTime(sStartDate) && mMailMessageCollection[iCount].Date <= Convert.ToDateTime(sEndDate))
                                {
                                    try
                                    {
                                        // The full message is downloaded by its server index. Its
                                        // UID is then looked up so MAIL_SERVER_UID holds a UID,
                                        // not an index.
                                        mMailMessage = mPop3.DownloadEntireMessage(mMailMessageCollection[iCount].IndexOnServer);
                                    }
                                    catch
                                    {
                                        moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.DOWNLOAD_ENTIRE_MESSAGE_FAILED, null, (int)CEnumerator.ErrorType.Error));
                                        return oRetcode;
                                    }
                                    sMailServerUID = mPop3.GetMessageUidFromIndex(mMailMessageCollection[iCount].IndexOnServer);
                                    if (ExtractMailMessage(mMailMessage, sMailServerUID, (iSno + 1), sTempPath, sCurrentServerURL, ref oDsMailDetails) != CEnumerator.ReturnCode.Success)
                                        return oRetcode;
                                    iSno++;
                                }
                            }
                            iLastCount = iLastCount + 100;
                        }
                    }
                }
                else
                {
                    // A value of 1 or less means no usable stored position, so the header of
                    // message 1 is fetched and its index is used.
                    if (iInputIndex <= 1)
                    {
                        try
                        {
                            mMailMessageCollection = mPop3.DownloadMessageHeaders(1, 1);
                            iInputIndex = mMailMessageCollection[0].IndexOnServer;
                        }
                        catch
                        {
                            moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.DOWNLOAD_ENTIRE_MESSAGE_FAILED, null, (int)CEnumerator.ErrorType.Error));
                            return oRetcode;
                        }
                    }
                    try
                    {
                        // An index past the end of the inbox, such as last-processed plus one when
                        // no newer mail exists, makes this call throw, which is reported as a
                        // download failure.
                        mMailMessage = mPop3.DownloadEntireMessage(iInputIndex);
                    }
                    catch
                    {
                        moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.DOWNLOAD_ENTIRE_MESSAGE_FAILED, null, (int)CEnumerator.ErrorType.Error));
                        return oRetcode;
                    }
                    sMailServerUID = mPop3.GetMessageUidFromIndex(iInputIndex);
                    // iCount is still 0 on this path, so the single message always gets MAIL_ID 1.
                    if (ExtractMailMessage(mMailMessage, sMailServerUID, (iCount + 1), sTempPath, sCurrentServerURL, ref oDsMailDetails) != CEnumerator.ReturnCode.Success)
                        return oRetcode;
                }

                if (blogin)
                {
                    // blogin is cleared so the finally block does not disconnect again.
                    mPop3.Disconnect();
                    blogin = false;
                }
                oRetcode = CEnumerator.ReturnCode.Success;

            }
            catch (Exception ex)
            {
                sParameters = new List<string>();
                sParameters.Add(ex.Message);
                // POP3 failures are reported under the same IMAP_MAIL_SYNC_FAILED code, with the
                // exception text as its parameter.
                moBaton.Messages.Add(CMsgManager.GetMessage(CEnumerator.Modules.FILE_MANAGER, (int)FileManagerMessages.IMAP_MAIL_SYNC_FAILED, sParameters, (int)CEnumerator.ErrorType.Error));
            }
            finally
            {
                mMailMessage = null;
                mMailMessageCollection = null;
                if (blogin) mPop3.Disconnect();
                mPop3 = null;
                sParameters = null;
            }
            return oRetcode;
        }
        #endregion "***************Function Member ImportIMAPMailsUsingMailBee*************************"
    }
}

/*
 * Tests CFileManager's mail jobs. One turns a MailBee MailMessage into an HTML page and attachment
 * files, with rows in MAIL_DETAILS and ATTACHMENTS. Another builds an .eml file from
 * correspondence tables, which the tests read back with MimeKit. The rest are the IMAP, POP3 and
 * EWS imports. The extract and import jobs return enum codes and report into moBaton's Messages,
 * which several asserts compare as a whole list. GenerateEMLFile returns 1 or -1 and must leave
 * its ref error list empty, even when it fails. Files go into msDir or GetTempFilePath; Dispose
 * removes msDir and each temp file a test recorded in msTempFiles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MailBee.Mime;
using MimeKit;
using Wrench_FileManager;
using Wrench_MessageBank;
using Xunit;
using Modules = Wrench_Shared.CEnumerator.Modules;
using MailMessage = MailBee.Mime.MailMessage;

namespace Wrench_FileManager.Tests
{
    public class MailJobTests : IDisposable
    {
        private const string SERVER_URL = "http://srv/app/Default.aspx";
        private readonly Wrench_Shared.CBaton moBaton = new Wrench_Shared.CBaton();
        private readonly CFileManager moFm;
        private readonly string msDir = Path.Combine(Path.GetTempPath(), "wfm_mail_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Files written into the temp folder, which Dispose deletes; File.Delete does nothing for
        /// a file that is already gone.
        /// </summary>
        private readonly List<string> msTempFiles = new List<string>();

        public MailJobTests()
        {
            Directory.CreateDirectory(msDir);
            moFm = new CFileManager(ref moBaton);
        }

        public void Dispose()
        {
            Directory.Delete(msDir, true);
            msTempFiles.ForEach(File.Delete);
        }

        /// <summary>
        /// Builds the empty output DataSet, with the two tables and the columns that the asserts
        /// read by name; the jobs receive it by ref.
        /// </summary>
        private static DataSet MailDetails()
        {
            DataSet oDs = new DataSet();
            oDs.Tables.Add("MAIL_DETAILS");
            foreach (string sCol in new[] { "MAIL_ID", "MAIL_SERVER_UID", "BODY", "BODY_HTML", "CC", "RECEIVED_TIME", "SENDER_NAME", "SENT_ON", "SUBJECT", "TO", "MAIL_FILE_PATH", "INBOX_POSITION" })
                oDs.Tables["MAIL_DETAILS"].Columns.Add(sCol);
            oDs.Tables.Add("ATTACHMENTS");
            foreach (string sCol in new[] { "ATTACHMENT_ID", "MAIL_ID", "DISPLAY_NAME", "FILE_NAME", "POSITION", "ATTACHMENT_FILE_PATH" })
                oDs.Tables["ATTACHMENTS"].Columns.Add(sCol);
            return oDs;
        }

        /// <summary>
        /// Adds a table whose columns are all string-typed, since Columns.Add is given only a name,
        /// and adds each row in column order.
        /// </summary>
        private static DataTable Table(DataSet oDs, string sName, string[] sCols, params object[][] oRows)
        {
            DataTable oDt = oDs.Tables.Add(sName);
            foreach (string sCol in sCols) oDt.Columns.Add(sCol);
            foreach (object[] oRow in oRows) oDt.Rows.Add(oRow);
            return oDt;
        }

        private static string ServerFile(string sUrl) { return sUrl.Substring(sUrl.LastIndexOf('/') + 1); }

        [Fact]
        public void ExtractMailMessage_WritesHtmlWithHeadersRowsAndAttachments()
        {
            File.WriteAllText(Path.Combine(msDir, "a.txt"), "first");
            File.WriteAllBytes(Path.Combine(msDir, "b.bin"), new byte[] { 1, 2, 3 });
            // The subject holds &, < and >, and the sender has a display name, so the page's HTML
            // encoding can be checked; the second attachment has an empty display name.
            MailMessage oMail = new MailMessage { From = new EmailAddress("Ann <ann@x.com>"), Subject = "Q&A <1>", BodyHtmlText = "<p>Hi</p>" };
            oMail.To.Add("bob@x.com");
            oMail.To.Add("dan@x.com");
            oMail.Cc.Add("carol@x.com");
            oMail.Attachments.Add(Path.Combine(msDir, "a.txt"), "Report.txt");
            oMail.Attachments.Add(Path.Combine(msDir, "b.bin"), "");
            string sOut = Directory.CreateDirectory(Path.Combine(msDir, "out")).FullName;
            DataSet oDs = MailDetails();

            // The UID 77 and the id 3 go to MAIL_SERVER_UID and MAIL_ID. Files are written into
            // sOut, while their links are built from SERVER_URL.
            Assert.Equal(CFileManager.CEnumerator.ReturnCode.Success, moFm.ExtractMailMessage(oMail, "77", 3, sOut, SERVER_URL, ref oDs));

            DataRow oRow = oDs.Tables["MAIL_DETAILS"].Rows.Cast<DataRow>().Single();
            Assert.Equal("3", oRow["MAIL_ID"]);
            Assert.Equal("77", oRow["MAIL_SERVER_UID"]);
            // Recipients are joined with a comma and a space; the sender comes back with its name
            // in quotes.
            Assert.Equal("bob@x.com, dan@x.com", oRow["TO"]);
            Assert.Equal("carol@x.com", oRow["CC"]);
            Assert.Equal("\"Ann\" <ann@x.com>", oRow["SENDER_NAME"]);
            Assert.StartsWith("http://srv/app/TEMP//", oRow["MAIL_FILE_PATH"].ToString());
            string sHtml = File.ReadAllText(Path.Combine(sOut, ServerFile(oRow["MAIL_FILE_PATH"].ToString())));
            // Header values are HTML-encoded: a quote becomes &quot;, & becomes &amp;, and < and >
            // become &lt; and &gt;.
            Assert.Contains("<b>From:</b>&quot;Ann&quot; &lt;ann@x.com&gt;", sHtml);
            Assert.Contains("<b>Subject:</b>Q&amp;A &lt;1&gt;", sHtml);
            Assert.Contains("<p id='HiddenMailToId'>bob@x.com, dan@x.com</p>", sHtml);
            // The HTML body follows the closing </html> as it is, without encoding.
            Assert.EndsWith("</html><p>Hi</p>", sHtml);
            // The sender's HTML is shown with scripts off.
            Assert.StartsWith("<html><meta http-equiv='Content-Security-Policy' content=\"script-src 'none'\">", sHtml);

            DataRow[] oAtt = oDs.Tables["ATTACHMENTS"].Rows.Cast<DataRow>().ToArray();
            // An empty display name falls back to the file's own name, b.bin. Positions count from
            // 1, and every row carries the mail's id.
            Assert.Equal(new[] { "Report.txt", "b.bin" }, oAtt.Select(o => o["FILE_NAME"].ToString()));
            Assert.Equal(new[] { "1", "2" }, oAtt.Select(o => o["POSITION"].ToString()));
            Assert.All(oAtt, o => Assert.Equal("3", o["MAIL_ID"]));
            Assert.Equal("first", File.ReadAllText(Path.Combine(sOut, ServerFile(oAtt[0]["ATTACHMENT_FILE_PATH"].ToString()))));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(sOut, ServerFile(oAtt[1]["ATTACHMENT_FILE_PATH"].ToString()))));
            // The stored name keeps Report and .txt, with a generated part between them that ends
            // in _0.
            Assert.Matches(@"^Report_\d\d_\w+_\d\d_\d{6}_\d{3}_0\.txt$", ServerFile(oAtt[0]["ATTACHMENT_FILE_PATH"].ToString()));
        }

        [Fact]
        public void ExtractMailMessage_PlainBodyGoesInPre_MissingUidFails()
        {
            MailMessage oMail = new MailMessage { From = new EmailAddress("ann@x.com"), BodyPlainText = "a < b" };
            DataSet oDs = MailDetails();

            Assert.Equal(CFileManager.CEnumerator.ReturnCode.Success, moFm.ExtractMailMessage(oMail, "1", 1, msDir, SERVER_URL, ref oDs));
            string sHtml = File.ReadAllText(Path.Combine(msDir, ServerFile(oDs.Tables["MAIL_DETAILS"].Rows[0]["MAIL_FILE_PATH"].ToString())));
            // A plain-text body is HTML-encoded, and the whole page is wrapped in <pre>. A mail
            // without attachments adds no ATTACHMENTS rows.
            Assert.StartsWith("<pre><html>", sHtml);
            Assert.EndsWith("</html>a &lt; b</pre>", sHtml);
            Assert.Empty(oDs.Tables["ATTACHMENTS"].Rows);

            // An empty UID fails without adding a row. The baton's only message is 502 built
            // around 501, so the successful call before it added none.
            Assert.Equal(CFileManager.CEnumerator.ReturnCode.Failure, moFm.ExtractMailMessage(oMail, "", 2, msDir, SERVER_URL, ref oDs));
            Assert.Single(oDs.Tables["MAIL_DETAILS"].Rows);
            Assert.Equal(CMsgManager.GetMessage(Modules.FILE_MANAGER, 502, new List<string> { CMsgManager.GetMessage(Modules.FILE_MANAGER, 501) }), moBaton.Messages.Single());
        }

        [Fact]
        public void GenerateEMLFile_BuildsMailWithRecipientsAndAttachments()
        {
            string sTemp = moFm.GetTempFilePath();
            string sTag = Guid.NewGuid().ToString("N");
            // Writes three temp-folder files with a unique tag: the mail body, an attachment and a
            // distribution file. Each is registered for deletion.
            foreach (string sName in new[] { "body", "att", "dist" })
            {
                msTempFiles.Add(Path.Combine(sTemp, sName + sTag + ".dat"));
                File.WriteAllText(msTempFiles.Last(), sName == "body" ? "<p>Dear all</p>" : sName + " data");
            }
            DataSet oDs = new DataSet();
            // The body is referenced by a URL on another path, so only its last segment locates it
            // in the temp folder. The APPROVED_ON text must come back as the Date header.
            Table(oDs, "DOC_DETAILS", new[] { "FILE_URL", "MAIL_SUBJECT", "APPROVED_ON", "MAIL_FROM" }, new object[] { "http://srv/files/body" + sTag + ".dat", "Minutes", "2024-03-05 10:15:00", "Ann <ann@x.com>" });
            // Type 0 rows go to To and type 1 rows to Cc, and a group row becomes the address
            // +GroupName. The duplicate bob in type 0 appears once in To, but bob still appears in
            // Cc as well. The type 2 row (eve) must appear in neither To nor Cc.
            Table(oDs, "CORRESPONDENCE_RECIENTS", new[] { "RECIPIENTS_TYPE", "GROUP_NAME", "USER_NAME" },
                new object[] { "0", "Managers", "" }, new object[] { "0", "", "bob@x.com" }, new object[] { "0", "", "bob@x.com" },
                new object[] { "1", "", "bob@x.com" }, new object[] { "1", "Board", "" }, new object[] { "2", "", "eve@x.com" });
            Table(oDs, "ASSO_ATTACHMENT", new[] { "FILE_URL", "DISP_NAME" }, new object[] { "http://srv/files/att" + sTag + ".dat", "Plan.txt" });
            // The distribution file is given as a bare name and is also looked up in the temp
            // folder.
            Table(oDs, "CORRESPONDENCE_DISTRIBUTION_OPTION_FILES", new[] { "FILE_URL", "ORIGINAL_F_NAME" }, new object[] { "dist" + sTag + ".dat", "List.txt" });
            string sUrl = string.Empty;
            List<string> sErrors = new List<string>();

            // The job returns 1 and an .eml link built from SERVER_URL the same way the extract
            // job builds its links.
            Assert.Equal(1, moFm.GenerateEMLFile(SERVER_URL, oDs, ref sUrl, ref sErrors));

            Assert.Matches(@"^http://srv/app/TEMP//.+\.eml$", sUrl);
            msTempFiles.Add(Path.Combine(sTemp, ServerFile(sUrl)));
            MimeMessage oEml = MimeMessage.Load(msTempFiles.Last());
            Assert.Equal("Minutes", oEml.Subject);
            Assert.Equal(new DateTime(2024, 3, 5, 10, 15, 0), oEml.Date.DateTime);
            Assert.Equal("ann@x.com", oEml.From.Mailboxes.Single().Address);
            Assert.Equal(new[] { "+Managers", "bob@x.com" }, oEml.To.Mailboxes.Select(o => o.Address));
            Assert.Equal(new[] { "bob@x.com", "+Board" }, oEml.Cc.Mailboxes.Select(o => o.Address));
            Assert.Equal("<p>Dear all</p>", oEml.HtmlBody);
            // Attachment names come from DISP_NAME and ORIGINAL_F_NAME, in table order; the first
            // attachment carries the att file's content.
            Assert.Equal(new[] { "Plan.txt", "List.txt" }, oEml.Attachments.Select(o => o.ContentDisposition.FileName));
            MimePart oPart = (MimePart)oEml.Attachments.First();
            using (StreamReader oReader = new StreamReader(oPart.Content.Open()))
                Assert.Equal("att data", oReader.ReadToEnd());
            Assert.Empty(moBaton.Messages);
            Assert.Empty(sErrors);
        }

        [Fact]
        public void GenerateEMLFile_MissingBodyFileFails()
        {
            DataSet oDs = new DataSet();
            Table(oDs, "DOC_DETAILS", new[] { "FILE_URL", "MAIL_SUBJECT", "APPROVED_ON", "MAIL_FROM" }, new object[] { "none" + Guid.NewGuid().ToString("N") + ".html", "S", "", "ann@x.com" });
            string sUrl = string.Empty;
            List<string> sErrors = new List<string>();

            // A missing body file fails with -1, leaves sUrl empty and sErrors empty, and reports
            // through the baton. StartsWith lets that message carry more detail after the
            // formatted text.
            Assert.Equal(-1, moFm.GenerateEMLFile(SERVER_URL, oDs, ref sUrl, ref sErrors));
            Assert.Equal(string.Empty, sUrl);
            Assert.Empty(sErrors);
            Assert.StartsWith(CMsgManager.GetMessage(Modules.Wrench_Correspondence, 1, new List<string> { "" }), moBaton.Messages.Single());
        }

        /// <summary>
        /// One INPUT_MAIN row that asks for the Inbox folder, with no UID or date limits.
        /// </summary>
        private static DataSet ImportInput()
        {
            DataSet oDs = new DataSet();
            Table(oDs, "INPUT_MAIN", new[] { "FOLDER_NAME", "MAIL_SERVER_UID", "MAIL_FROM_DATE", "MAIL_TO_DATE" }, new object[] { "Inbox", "", "", "" });
            return oDs;
        }

        // The job stops at MailBee's licence refusal and reports it through its own catch message.
        private void AssertLicenceRefusal(Modules eModule, int iCode, DataSet oDsOut)
        {
            // Two messages: the first is left by the earlier call without a server name, the
            // second by the refusal.
            Assert.Equal(2, moBaton.Messages.Count);
            Assert.StartsWith(CMsgManager.GetMessage(eModule, iCode, new List<string> { "" }), moBaton.Messages[1]);
            Assert.Contains("licence key is not valid", moBaton.Messages[1]);
            Assert.Empty(oDsOut.Tables["MAIL_DETAILS"].Rows);
        }

        [Fact]
        public void ImportIMAPMails_NoServerName_ThenLicenceRefusal()
        {
            DataSet oDsIn = ImportInput(), oDsOut = MailDetails();
            // With an empty server name the job returns UnexpectedError and leaves only message
            // 501.
            Assert.Equal(CFileManager.CEnumerator.ReturnCode.UnexpectedError, moFm.ImportIMAPMailsUsingMailBee(ref oDsIn, "", "143", "u@x.com", "pw", SERVER_URL, ref oDsOut));
            Assert.Equal(CMsgManager.GetMessage(Modules.FILE_MANAGER, 501), moBaton.Messages.Single());

            // With a server name the job runs on to the licence refusal and still returns
            // UnexpectedError.
            Assert.Equal(CFileManager.CEnumerator.ReturnCode.UnexpectedError, moFm.ImportIMAPMailsUsingMailBee(ref oDsIn, "imap.x.com", "143", "u@x.com", "pw", SERVER_URL, ref oDsOut));
            AssertLicenceRefusal(Modules.FILE_MANAGER, 502, oDsOut);
        }

        [Fact]
        public void ImportPOP3Mails_NoServerName_ThenLicenceRefusal()
        {
            DataSet oDsIn = ImportInput(), oDsOut = MailDetails();
            Assert.Equal(CFileManager.CEnumerator.ReturnCode.UnexpectedError, moFm.ImportPOP3MailsUsingMailBee(ref oDsIn, "", "110", "u@x.com", "pw", SERVER_URL, ref oDsOut));
            Assert.Equal(CMsgManager.GetMessage(Modules.FILE_MANAGER, 501), moBaton.Messages.Single());

            // With a server name the POP3 job also reaches the refusal, with the same codes as
            // IMAP.
            Assert.Equal(CFileManager.CEnumerator.ReturnCode.UnexpectedError, moFm.ImportPOP3MailsUsingMailBee(ref oDsIn, "pop.x.com", "110", "u@x.com", "pw", SERVER_URL, ref oDsOut));
            AssertLicenceRefusal(Modules.FILE_MANAGER, 502, oDsOut);
        }

        [Fact]
        public void ImportEWSMails_NoServerName_ThenLicenceRefusal()
        {
            DataSet oDsIn = ImportInput(), oDsOut = MailDetails();
            // EWS returns Wrench_Shared's Failure, not CFileManager's UnexpectedError, and its
            // messages come from FILEMANAGER codes 2 and 1.
            Assert.Equal(Wrench_Shared.CEnumerator.ReturnCode.Failure, moFm.ImportEWSMailsUsingMailBee(ref oDsIn, "", "", "u@x.com", "pw", SERVER_URL, ref oDsOut));
            Assert.Equal(CMsgManager.GetMessage(Modules.FILEMANAGER, 2), moBaton.Messages.Single());

            // For EWS the server is the endpoint URL, and the port argument is empty.
            Assert.Equal(Wrench_Shared.CEnumerator.ReturnCode.Failure, moFm.ImportEWSMailsUsingMailBee(ref oDsIn, "https://mail.x.com/EWS/Exchange.asmx", "", "u@x.com", "pw", SERVER_URL, ref oDsOut));
            AssertLicenceRefusal(Modules.FILEMANAGER, 1, oDsOut);
        }
    }
}

/*
 * Runs CFileManager's local file jobs against real files in a new folder under the system temp
 * path, which the constructor creates and Dispose deletes with all its contents; xUnit builds a
 * new instance for each test, so each test gets its own folder. The jobs return 1 on success and
 * -1 on failure; CreateDirectory also returns 0 when there is nothing to do. They report problems
 * in a ref list of messages that the tests compare with CMsgManager texts, so these tests fix both
 * the wording and how each job fills the list. Some jobs write into GetTempFilePath, the
 * application's base folder, not msDir, so those tests delete their own files there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using Wrench_FileManager;
using Wrench_MessageBank;
using Xunit;
using Modules = Wrench_Shared.CEnumerator.Modules;

namespace Wrench_FileManager.Tests
{
    public class LocalFileJobTests : IDisposable
    {
        /// <summary>
        /// Passed by ref to CFileManager; these tests check only the ref error lists, never the
        /// baton.
        /// </summary>
        private readonly Wrench_Shared.CBaton moBaton = new Wrench_Shared.CBaton();
        private readonly CFileManager moFm;
        private readonly string msDir = Path.Combine(Path.GetTempPath(), "wfm_local_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One list serves every call in a test, so later asserts see what earlier calls left in
        /// it. CopyFile leaves only its latest message, while the other jobs append, as the asserts
        /// below show.
        /// </summary>
        private List<string> msErrors = new List<string>();

        public LocalFileJobTests()
        {
            Directory.CreateDirectory(msDir);
            moFm = new CFileManager(ref moBaton);
        }

        public void Dispose() { Directory.Delete(msDir, true); }

        /// <summary>
        /// Gives the expected text for a module and code, so the asserts follow the message bank's
        /// wording instead of fixed strings.
        /// </summary>
        private string Msg(Modules eModule, int iCode) { return CMsgManager.GetMessage(eModule, iCode); }

        private string MakeFile(string sName, string sText)
        {
            string sPath = Path.Combine(msDir, sName);
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        /// <summary>
        /// Returns the PNG encoding of a bitmap of the given size. The tests use it as input and as
        /// the reference for byte-for-byte and size checks after decoding.
        /// </summary>
        private static byte[] PngBytes(int iWidth, int iHeight)
        {
            using (Bitmap oBmp = new Bitmap(iWidth, iHeight))
            using (MemoryStream oMs = new MemoryStream())
            {
                oBmp.SetPixel(0, 0, Color.Red);
                oBmp.Save(oMs, ImageFormat.Png);
                return oMs.ToArray();
            }
        }

        [Fact]
        public void CopyFile_CopiesAndReportsEmptyMissingAndBadTarget()
        {
            string sSrc = MakeFile("a.txt", "alpha");
            string sDst = Path.Combine(msDir, "b.txt");
            // A successful copy reproduces the content and adds no message, which the exact
            // single-message asserts below rely on.
            Assert.Equal(1, moFm.CopyFile(sSrc, sDst, ref msErrors));
            Assert.Equal("alpha", File.ReadAllText(sDst));

            Assert.Equal(-1, moFm.CopyFile("", sDst, ref msErrors));
            Assert.Equal(new[] { Msg(Modules.WRENCH_FILE_MANAGER, 2) }, msErrors);
            Assert.Equal(-1, moFm.CopyFile(sSrc + ".none", sDst, ref msErrors));
            // The list now holds only 80, not 2 and 80, so a failing CopyFile leaves just its own
            // message.
            Assert.Equal(new[] { Msg(Modules.WRENCH_FILE_MANAGER, 80) }, msErrors);
            // A target inside a folder that does not exist fails with 399; the folder is not
            // created.
            Assert.Equal(-1, moFm.CopyFile(sSrc, Path.Combine(msDir, "no", "c.txt"), ref msErrors));
            Assert.Equal(new[] { Msg(Modules.WRENCH_FILE_MANAGER, 399) }, msErrors);
        }

        [Fact]
        public void CopyFile_ToServer_StagesInTempAndReturnsTempUrl()
        {
            string sSrc = MakeFile("stage.txt", "staged");
            string sUrl = null;
            Assert.Equal(1, moFm.CopyFile(sSrc, "http://srv/app/WrenchENTService.asmx", ref sUrl, ref msErrors));
            Assert.StartsWith("http://srv/app/TEMP//", sUrl);
            // Only the URL's last segment names the staged file under GetTempFilePath. The test
            // deletes it because that folder outlives msDir.
            string sStaged = Path.Combine(moFm.GetTempFilePath(), Path.GetFileName(sUrl));
            Assert.Equal("staged", File.ReadAllText(sStaged));
            File.Delete(sStaged);

            Assert.Equal(-1, moFm.CopyFile(sSrc, "", ref sUrl, ref msErrors));
            Assert.Contains(Msg(Modules.WRENCH_FILE_MANAGER, 2), msErrors);
        }

        [Fact]
        public void DeleteFile_IsFileExists_GetFileInfo()
        {
            string sPath = MakeFile("d.txt", "12345");
            string sCreated = null, sModified = null;
            long iSize = 0;
            Assert.True(moFm.IsFileExists(sPath, ref msErrors));
            // GetFileInfo fills the created time, the modified time and the size in bytes through
            // refs; five ASCII characters give 5.
            Assert.Equal(1, moFm.GetFileInfo(sPath, ref sCreated, ref sModified, ref iSize, ref msErrors));
            Assert.Equal(5, iSize);
            Assert.False(string.IsNullOrEmpty(sModified));
            Assert.Equal(1, moFm.DeleteFile(sPath, ref msErrors));
            Assert.False(File.Exists(sPath));
            Assert.Empty(msErrors);

            // Once the file is deleted, the same path fails with 80, and an empty path makes
            // IsFileExists return false and add 2. The three messages stay in call order, so these
            // jobs append to msErrors instead of replacing it.
            Assert.Equal(-1, moFm.DeleteFile(sPath, ref msErrors));
            Assert.False(moFm.IsFileExists("", ref msErrors));
            Assert.Equal(-1, moFm.GetFileInfo(sPath, ref sCreated, ref sModified, ref iSize, ref msErrors));
            Assert.Equal(new[] { Msg(Modules.WRENCH_FILE_MANAGER, 80), Msg(Modules.WRENCH_FILE_MANAGER, 2), Msg(Modules.WRENCH_FILE_MANAGER, 80) }, msErrors);
        }

        [Fact]
        public void GetTempFilePath_IsTheUpperCasedBaseFolderAndExists()
        {
            string sTemp = moFm.GetTempFilePath();
            // Directory.Exists finds the upper-cased path only on a case-insensitive file system
            // such as Windows's.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.ToUpper(), sTemp);
            Assert.True(Directory.Exists(sTemp));
        }

        [Fact]
        public void CreateDirectory_SuccessThenNoActionAndEmptyPath()
        {
            string sPath = Path.Combine(msDir, "x", "y");
            // One call creates both missing levels, x and y.
            Assert.Equal(1, moFm.CreateDirectory(sPath, ref msErrors));
            Assert.True(Directory.Exists(sPath));
            // When the folder already exists, the call returns 0 and adds no message.
            Assert.Equal(0, moFm.CreateDirectory(sPath, ref msErrors));
            // An empty path fails with a COMMON-module message, not a file manager one. The exact
            // list shows that the success and the no-op call added nothing.
            Assert.Equal(-1, moFm.CreateDirectory("", ref msErrors));
            Assert.Equal(new[] { Msg(Modules.COMMON, 2) }, msErrors);
        }

        [Fact]
        public void WriteAllText_ThenAppendAllTextIntoFile()
        {
            string sPath = Path.Combine(msDir, "w.txt");
            moFm.WriteAllText(sPath, "one");
            moFm.AppendAllTextIntoFile(sPath, ",two");
            // Writing into a missing folder must not throw, and it must leave w.txt as it was; the
            // next assert checks both.
            moFm.WriteAllText(Path.Combine(msDir, "no", "w.txt"), "lost");
            Assert.Equal("one,two", File.ReadAllText(sPath));
            // WriteAllText replaces an existing file's content rather than appending to it.
            moFm.WriteAllText(sPath, "three");
            Assert.Equal("three", File.ReadAllText(sPath));
        }

        [Fact]
        public void GetFileChunks_ThenPutFile_RebuildsTheFileAndChecksItsSize()
        {
            string sSrc = MakeFile("chunks.txt", "0123456789");
            string sDst = Path.Combine(msDir, "put.txt");
            byte[] bChunk = null;
            int iPos = 0, iCalls = 0;
            long iSize = 0;
            bool bDone = false;
            // The loop reads 4 bytes at a time: iPos and bDone advance through refs, and iSize
            // carries the source's length. The 10 bytes give chunks of 4, 4 and 2, so there are
            // three rounds, with bDone set on the last. Each chunk goes straight to PutFile, which
            // learns on the last chunk the size the rebuilt file must have.
            while (!bDone)
            {
                Assert.Equal(1, moFm.GetFileChunks(sSrc, ref bChunk, ref iPos, 4, ref iSize, ref bDone, ref msErrors));
                Assert.Equal(1, moFm.PutFile(sDst, bChunk, bDone, iSize, ref msErrors));
                iCalls++;
            }
            Assert.Equal(3, iCalls);
            Assert.Equal("0123456789", File.ReadAllText(sDst));

            // put.txt already holds 10 bytes. A final one-byte chunk gives either 11 bytes
            // (appended) or 1 byte (a fresh file), never 10, so PutFile must fail with message 1
            // built around 395.
            Assert.Equal(-1, moFm.PutFile(sDst, new byte[] { 65 }, true, 10, ref msErrors));
            Assert.Equal(new[] { CMsgManager.GetMessage(Modules.WRENCH_FILE_MANAGER, 1, new List<string> { Msg(Modules.WRENCH_FILE_MANAGER, 395) }) }, msErrors);
            // The list is cleared so the next assert sees only the two GetFileChunks messages.
            msErrors.Clear();
            // A chunk size of 0 fails with 2 and a missing source fails with 80; the assert below
            // finds both, in call order.
            Assert.Equal(-1, moFm.GetFileChunks(sSrc, ref bChunk, ref iPos, 0, ref iSize, ref bDone, ref msErrors));
            Assert.Equal(-1, moFm.GetFileChunks(sSrc + ".none", ref bChunk, ref iPos, 4, ref iSize, ref bDone, ref msErrors));
            Assert.Equal(new[] { Msg(Modules.WRENCH_FILE_MANAGER, 2), Msg(Modules.WRENCH_FILE_MANAGER, 80) }, msErrors);
        }

        [Fact]
        public void ClearFiles_RemovesWhatWasLastAccessedBeforeTheDay()
        {
            string sOld = MakeFile("old.txt", "o"), sNew = MakeFile("new.txt", "n");
            string sOldDir = Path.Combine(msDir, "olddir");
            Directory.CreateDirectory(sOldDir);
            // Last-access times are set explicitly, so the test does not depend on the file system
            // updating them. old.txt and olddir are three days old, new.txt is current, and the
            // cutoff is one day back.
            File.SetLastAccessTime(sOld, DateTime.Now.AddDays(-3));
            Directory.SetLastAccessTime(sOldDir, DateTime.Now.AddDays(-3));
            // With false, only old files are removed; olddir survives although it is older than
            // the cutoff.
            Assert.Equal(1, moFm.ClearFiles(msDir, DateTime.Now.AddDays(-1), false));
            Assert.False(File.Exists(sOld));
            Assert.True(File.Exists(sNew));
            Assert.True(Directory.Exists(sOldDir));
            // With true, old folders are removed as well.
            Assert.Equal(1, moFm.ClearFiles(msDir, DateTime.Now.AddDays(-1), true));
            Assert.False(Directory.Exists(sOldDir));
            // A null folder returns -1 instead of throwing.
            Assert.Equal(-1, moFm.ClearFiles(null, DateTime.Now, true));
        }

        [Fact]
        public void ExtractContentFromFile_AndBetweenStrings()
        {
            string sContent = null;
            List<string> sFound = null;
            // Reading a txt file returns its whole text unchanged.
            Assert.Equal(1, moFm.ExtractContentFromFile(MakeFile("c.txt", "x [a] y [bb] z"), "txt", ref sContent, ref msErrors));
            Assert.Equal("x [a] y [bb] z", sContent);
            // Each start-and-end marker pair yields the text between them, in order: [a] gives a
            // and [bb] gives bb.
            Assert.Equal(1, moFm.ExtractContentBetweenStrings(sContent, ref sFound, "[", "]"));
            Assert.Equal(new[] { "a", "bb" }, sFound);
            // Each search resumes right after the start marker it matched.
            Assert.Equal(1, moFm.ExtractContentBetweenStrings("START:a;START:b;START:c;", ref sFound, "START:", ";"));
            // sFound holds only this call's matches, so each call replaces the list instead of
            // extending it.
            Assert.Equal(new[] { "a", "b", "c" }, sFound);
            // Null content returns -1.
            Assert.Equal(-1, moFm.ExtractContentBetweenStrings(null, ref sFound, "[", "]"));

            Assert.Equal(-1, moFm.ExtractContentFromFile(Path.Combine(msDir, "none.txt"), "txt", ref sContent, ref msErrors));
            // The list holds only this message, so the successful calls above added none. This
            // assert uses the module name Wrench_FileManager, not WRENCH_FILE_MANAGER.
            Assert.Equal(new[] { Msg(Modules.Wrench_FileManager, 80) }, msErrors);
        }

        [Fact]
        public void SaveImageFromBase64_WritesTheDataUriIntoTemp()
        {
            byte[] bPng = PngBytes(3, 2);
            string sPath = null;
            // A data URI with an empty extension argument yields a .png file in the temp folder.
            // Its bytes must equal the decoded payload exactly.
            Assert.Equal(1, moFm.SaveImageFromBase64("data:image/png;base64," + Convert.ToBase64String(bPng), ref sPath, "", ref msErrors));
            Assert.StartsWith(moFm.GetTempFilePath(), sPath);
            Assert.EndsWith(".png", sPath);
            Assert.Equal(bPng, File.ReadAllBytes(sPath));
            File.Delete(sPath);
            // Text that is not base64 fails with a single message, even when an extension is
            // given.
            Assert.Equal(-1, moFm.SaveImageFromBase64("not base64!", ref sPath, ".png", ref msErrors));
            Assert.Single(msErrors);
        }

        [Fact]
        public void GenerateBase64String_ThumbnailWholeImageAndEmz()
        {
            string sTemp = moFm.GetTempFilePath();
            // An upper-case file name in the temp folder; the URL form below finds it through the
            // URL's last segment.
            string sName = "THUMB_" + Guid.NewGuid().ToString("N").ToUpper() + ".PNG";
            string sPath = Path.Combine(sTemp, sName);
            File.WriteAllBytes(sPath, PngBytes(40, 20));
            string sBase64 = null;

            // In the URL form with thumbnail size 16, a 40x20 image comes back as a 16x16 image,
            // so the thumbnail is square whatever the source's aspect ratio.
            Assert.Equal(1, moFm.GenerateBase64String("http://srv/TEMP/" + sName, false, ref sBase64, ref msErrors, 16));
            using (Image oImg = Image.FromStream(new MemoryStream(Convert.FromBase64String(sBase64))))
                Assert.Equal(new Size(16, 16), oImg.Size);

            // The path overload returns the file's bytes as they are, without resizing.
            Assert.Equal(1, moFm.GenerateBase64String(sPath, ref sBase64, ref msErrors));
            Assert.Equal(File.ReadAllBytes(sPath), Convert.FromBase64String(sBase64));

            // Only the extension is removed from a path with lower-case letters; System.Drawing sees no case folding.
            string sEmz = Path.Combine(msDir, "plan4.png.emz");
            using (FileStream oFs = File.Create(sEmz))
            using (GZipStream oGz = new GZipStream(oFs, CompressionMode.Compress))
                oGz.Write(PngBytes(5, 7), 0, PngBytes(5, 7).Length);
            // The .emz file is gzip-decompressed before encoding, so the result decodes to the 5x7
            // image inside it.
            Assert.Equal(1, moFm.GenerateBase64String(sEmz, ref sBase64, ref msErrors));
            using (Image oImg = Image.FromStream(new MemoryStream(Convert.FromBase64String(sBase64))))
                Assert.Equal(new Size(5, 7), oImg.Size);

            // A bare name is looked up in the temp folder. The file survived the earlier call with
            // false, so the true argument is what removes it after encoding.
            Assert.Equal(1, moFm.GenerateBase64String(sName, true, ref sBase64, ref msErrors));
            Assert.False(File.Exists(sPath));
            // Empty and blank input both fail with 2. The list holds just these two messages, so
            // every earlier call in this test succeeded without adding one.
            Assert.Equal(-1, moFm.GenerateBase64String("", false, ref sBase64, ref msErrors));
            Assert.Equal(-1, moFm.GenerateBase64String(" ", ref sBase64, ref msErrors));
            Assert.Equal(new[] { Msg(Modules.Wrench_FileManager, 2), Msg(Modules.Wrench_FileManager, 2) }, msErrors);
        }

        [Fact]
        public void ExtractCommentFromjson_KeepsCommentsWithContent()
        {
            string sName = "C_" + Guid.NewGuid().ToString("N") + ".json";
            string sPath = Path.Combine(moFm.GetTempFilePath(), sName);
            // Three comments: the middle one has empty Content, and the other two carry different
            // extra keys.
            File.WriteAllText(sPath, "[{\"Content\":\"first\",\"Page\":\"1\",\"CommentedBy\":\"ann\"},{\"Content\":\"\"},{\"Content\":\"second\",\"Type\":\"note\"}]");
            DataSet oDs = null;
            // The entry with empty Content is dropped, leaving 2 rows. One table still holds
            // columns from both objects' keys: CommentedBy from the first and Type from the third.
            Assert.Equal(1, moFm.ExtractCommentFromjson("", "http://srv/TEMP/" + sName, ref oDs, ref msErrors));
            DataTable oDt = oDs.Tables[0];
            Assert.Equal(2, oDt.Rows.Count);
            Assert.Equal("ann", oDt.Rows[0]["CommentedBy"]);
            Assert.Equal("note", oDt.Rows[1]["Type"]);

            File.WriteAllText(sPath, "{ broken");
            // Malformed JSON fails with -1 and one message; the bare name is found in the temp
            // folder, just as the URL was.
            Assert.Equal(-1, moFm.ExtractCommentFromjson("", sName, ref oDs, ref msErrors));
            Assert.Single(msErrors);
            File.Delete(sPath);
        }

        [Fact]
        public void ExtractCommentFromrxml_ReadsType9AndType10Entities()
        {
            string sName = "R_" + Guid.NewGuid().ToString("N") + ".rxml";
            string sPath = Path.Combine(moFm.GetTempFilePath(), sName);
            File.WriteAllText(sPath, "<Review><Entities><Entity><Type>9</Type><Text>Main</Text><View>0</View></Entity>" +
                "<Entity><Type>3</Type><Text>skip</Text><View>4</View></Entity>" +
                "<Entity><Type>10</Type><Text>Door</Text><View>2</View></Entity>" +
                "<Entity><Type>9</Type><Text /><View>1</View></Entity></Entities></Review>");
            // The caller supplies the target table and its three columns. The job must fill this
            // same table, because oDt is checked after the call without being read from oDs again.
            DataSet oDs = new DataSet();
            DataTable oDt = oDs.Tables.Add();
            oDt.Columns.Add("COMMENTS");
            oDt.Columns.Add("COMMENT_TYPE");
            oDt.Columns.Add("PAGE_NO");
            Assert.Equal(1, moFm.ExtractCommentFromrxml("", sName, ref oDs, ref msErrors));
            // Type 9 and type 10 entities are kept and the type 3 entity is skipped. Each row
            // holds the text, 1 for type 9 or 2 for type 10, and View plus one as the page: View 0
            // gives 1 and View 2 gives 3.
            Assert.Equal(3, oDt.Rows.Count);
            Assert.Equal(new object[] { "Main", "1", "1" }, oDt.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Door", "2", "3" }, oDt.Rows[1].ItemArray);
            // An entity without text carries none of the previous entity's text or class.
            Assert.Equal(new object[] { "", "-1", "2" }, oDt.Rows[2].ItemArray);

            File.WriteAllText(sPath, "<Review/>");
            // A file without Entities fails with -1 and one message.
            Assert.Equal(-1, moFm.ExtractCommentFromrxml("", sName, ref oDs, ref msErrors));
            Assert.Single(msErrors);
            File.Delete(sPath);
        }
    }
}

/*
 * Tests CFileManager's file copy in chunk-based and web request modes, its full-text search and
 * its drive-mapping calls. The copy tests run against a separate server process, which
 * SatelliteServerFixture starts once and shares across every test in the class. The fixture learns
 * the server's temp folder from the first line the process prints. Each test instance creates its
 * own scratch folder and records the files it places in the server's folder, and its Dispose
 * removes both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Wrench_MessageBank;
using Xunit;
using Modules = Wrench_Shared.CEnumerator.Modules;
using Mode = Wrench_FileManager.CFileManager.CEnumerator.TransportModeFiles;

namespace Wrench_FileManager.Tests
{
    /// <summary>Starts the satellite file server stand-in from the bin folder (mono SatelliteFileServer.exe port) on a free loopback port.</summary>
    public sealed class SatelliteServerFixture : IDisposable
    {
        public readonly Process oServer;
        public readonly string sUrl;
        public readonly string sTempDir;

        public SatelliteServerFixture()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped right after
            // so the server process can bind that number.
            TcpListener oProbe = new TcpListener(IPAddress.Loopback, 0);
            oProbe.Start();
            int iPort = ((IPEndPoint)oProbe.LocalEndpoint).Port;
            oProbe.Stop();
            string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SatelliteFileServer.exe");
            // The exe path is quoted so a base directory with spaces stays one argument.
            // UseShellExecute must be false for standard output to be redirected.
            oServer = Process.Start(new ProcessStartInfo("mono", "\"" + sExe + "\" " + iPort) { UseShellExecute = false, RedirectStandardOutput = true });
            // Once listening, the server prints its temp folder.
            sTempDir = oServer.StandardOutput.ReadLine();
            // ReadLine returns null if the process closes its output without printing a line,
            // which fails the fixture here rather than inside a test.
            Assert.NotNull(sTempDir);
            // The trailing slash lets tests append file names and the service path directly.
            sUrl = "http://127.0.0.1:" + iPort + "/";
        }

        public void Dispose()
        {
            // WaitForExit makes sure the process is gone before the run moves on.
            oServer.Kill();
            oServer.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test but passes the same fixture to all of them, so one
    /// server serves the whole class.
    /// </summary>
    public class TransferSearchJobTests : IClassFixture<SatelliteServerFixture>, IDisposable
    {
        private readonly Wrench_Shared.CBaton moBaton = new Wrench_Shared.CBaton();
        private readonly CFileManager moFm;
        private readonly string msUrl;
        private readonly string msServerTemp;
        /// <summary>
        /// A new GUID per instance keeps each test's scratch folder apart.
        /// </summary>
        private readonly string msDir = Path.Combine(Path.GetTempPath(), "wfm_transfer_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Files are deleted in Dispose even when a transfer has already removed them, since
        /// File.Delete does not throw on a missing file.
        /// </summary>
        private readonly List<string> msServerFiles = new List<string>();
        /// <summary>
        /// Not readonly because it is passed by ref to the methods under test.
        /// </summary>
        private List<string> msErrors = new List<string>();

        public TransferSearchJobTests(SatelliteServerFixture oServer)
        {
            Directory.CreateDirectory(msDir);
            moFm = new CFileManager(ref moBaton);
            msUrl = oServer.sUrl;
            msServerTemp = oServer.sTempDir;
        }

        public void Dispose()
        {
            Directory.Delete(msDir, true);
            foreach (string sPath in msServerFiles)
                File.Delete(sPath);
        }

        private static string Msg(int iCode) { return CMsgManager.GetMessage(Modules.WRENCH_FILE_MANAGER, iCode); }

        private string ServerFile(string sText)
        {
            // The folder and file name are joined without a separator, so this relies on the
            // printed temp path ending in one.
            string sPath = msServerTemp + "sat_" + Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllText(sPath, sText);
            msServerFiles.Add(sPath);
            return sPath;
        }

        [Fact]
        public void CopyFile_ChunkBased_FetchesAllChunksAndRemovesSourceOnServer()
        {
            string sText = "chunk based transfer across the satellite file server";
            string sSource = ServerFile(sText);
            string sTarget = Path.Combine(msDir, "chunked.txt");
            // An older file at the target is replaced, not appended to.
            File.WriteAllText(sTarget, "older content");

            // The server id is 1 and the chunk size is 5 against a 53-character text. The source
            // is addressed under TEMP/ on the server.
            int iRet = moFm.CopyFile(msUrl + "TEMP/" + Path.GetFileName(sSource), sTarget, Mode.ChunkBased, 1, msUrl + "WrenchENTService.asmx", 5, ref msErrors);

            Assert.Empty(msErrors);
            Assert.Equal(1, iRet);
            Assert.Equal(sText, File.ReadAllText(sTarget));
            // A successful chunk transfer also deletes the source file on the server.
            Assert.False(File.Exists(sSource));
        }

        [Fact]
        public void CopyFile_WebRequest_DownloadsSourceUrlAndRemovesSourceOnServer()
        {
            string sText = "downloaded through a plain web request";
            // Transfers one after another from the same server: each closes its response.
            foreach (Mode eMode in new[] { Mode.WebRequest, Mode.WebRequestPost })
            {
                string sSource = ServerFile(sText);
                // The mode name plus a GUID keeps the two target files apart.
                string sTarget = Path.Combine(msDir, eMode + Guid.NewGuid().ToString("N") + ".txt");

                // Web request modes take the file from the server root, without TEMP/.
                int iRet = moFm.CopyFile(msUrl + Path.GetFileName(sSource), sTarget, eMode, 1, msUrl + "WrenchENTService.asmx", 4, ref msErrors);

                Assert.Empty(msErrors);
                Assert.Equal(1, iRet);
                Assert.Equal(sText, File.ReadAllText(sTarget));
                Assert.False(File.Exists(sSource));
            }
        }

        [Fact]
        public void CopyFile_Transfer_RejectsMissingInputsAndReportsServerErrors()
        {
            string sService = msUrl + "WrenchENTService.asmx";
            string sTarget = Path.Combine(msDir, "none.txt");

            // Chunk size 0 and, for chunk transfers, a server id below 1 are missing input.
            Assert.Equal(-1, moFm.CopyFile(msUrl + "TEMP/a.txt", sTarget, Mode.ChunkBased, 1, sService, 0, ref msErrors));
            Assert.Equal(-1, moFm.CopyFile(msUrl + "TEMP/a.txt", sTarget, Mode.ChunkBased, 0, sService, 5, ref msErrors));
            // Both calls add the same message, and the list keeps growing across calls, which is
            // why it is cleared before the next block.
            Assert.Equal(new[] { Msg(2), Msg(2) }, msErrors);

            // A file missing on the server: its GetFileChunks error, and the web request's 404.
            msErrors.Clear();
            Assert.Equal(-1, moFm.CopyFile(msUrl + "TEMP/missing.txt", sTarget, Mode.ChunkBased, 1, sService, 5, ref msErrors));
            Assert.Equal(-1, moFm.CopyFile(msUrl + "missing.txt", sTarget, Mode.WebRequestPost, 1, sService, 5, ref msErrors));
            Assert.Equal(2, msErrors.Count);
            // The first error is message 1 with message 80 passed in as its parameter.
            Assert.Equal(CMsgManager.GetMessage(Modules.WRENCH_FILE_MANAGER, 1, new List<string> { Msg(80) }), msErrors[0]);
            // Only the HTTP status is checked, not the full wording.
            Assert.Contains("404", msErrors[1]);
        }

        [Fact]
        public void DtSearch_ListsDocumentsHoldingAllWords_AndReportsMissingIndex()
        {
            string sEngine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dtSearchNetApi.dll");
            File.WriteAllText(Path.Combine(msDir, "one.txt"), "The quarterly Budget review is due.");
            File.WriteAllText(Path.Combine(msDir, "two.txt"), "budget notes for the quarterly meeting");
            File.WriteAllText(Path.Combine(msDir, "three.txt"), "the budget alone");
            DataSet oDs = null;

            // three.txt lacks "quarterly", so it is left out. one.txt matches despite "Budget"
            // being capitalised, so the match ignores case.
            Assert.Equal(1, moFm.DtSearch("quarterly budget", 10, sEngine, msDir, ref oDs, ref msErrors));
            Assert.Empty(msErrors);
            // ITEM_PATH holds a path, so only the file name is compared, sorted so result order
            // does not matter.
            Assert.Equal(new[] { "one.txt", "two.txt" }, oDs.Tables[0].Rows.Cast<DataRow>().Select(o => Path.GetFileName((string)o["ITEM_PATH"])).OrderBy(s => s));

            // An engine error still returns 1 but replaces sError and leaves no rows.
            Assert.Equal(1, moFm.DtSearch("budget", 10, sEngine, Path.Combine(msDir, "noindex"), ref oDs, ref msErrors));
            // One message here and again below, even though the list is never cleared, shows
            // DtSearch replaces the list rather than adding to it.
            Assert.Single(msErrors);
            Assert.Contains("noindex", msErrors[0]);
            // The DataSet still comes back with a table, just an empty one.
            Assert.Empty(oDs.Tables[0].Rows);

            // An engine assembly that cannot be loaded ends in the catch.
            Assert.Equal(-1, moFm.DtSearch("budget", 10, Path.Combine(msDir, "none.dll"), msDir, ref oDs, ref msErrors));
            Assert.Single(msErrors);
        }

        [Fact]
        public void DriveMapping_WindowsOnlyCallsEndInTheirOwnCatch()
        {
            // mpr.dll is missing here: each call ends in its catch, the disconnect with -1.
            Assert.Equal(-1, CFileManager.DisconnectNetworkDrive("Z", true));
            Assert.Equal(-1, CFileManager.DisconnectNetworkDrive("Z", false));
            // No result is checked; the call only has to return without throwing.
            CFileManager.MapNetworkDrive("\\\\server\\vault", "user", "secret");
            Wrench_Shared.CBaton oBaton = moBaton;
            // The constructor that maps a share still completes when the mapping fails.
            Assert.NotNull(new CFileManager(ref oBaton, "\\\\server\\vault", "user", "secret"));
        }
    }
}

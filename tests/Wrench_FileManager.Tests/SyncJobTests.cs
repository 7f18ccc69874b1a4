/*
 * Runs the folder sync classes and the server-list jobs of CFileManager against real folders under
 * a GUID-named temp root. The constructor saves the ServerDetails.xml beside the test binaries and
 * replaces its content with three test servers, and Dispose writes the saved text back, so that
 * file is state shared by every test of the class. Files get chosen last-write times so that which
 * side is newer is fixed. Results are checked through file contents and through the daily log
 * files the jobs write. Each job takes a one-row INPUT_DIRECTORY table naming a file on a share,
 * plus a comma-separated list of server ids.
 */
using System;
using System.Data;
using System.IO;
using Wrench_FileManager;
using Xunit;
using static Wrench_Shared.CEnumerator;

namespace Wrench_FileManager.Tests
{
    // Folder sync jobs: cSynchronize / cPullDelta and the four ServerDetails.xml jobs of CFileManager.
    public class SyncJobTests : IDisposable
    {
        /// <summary>
        /// The folder of the test binaries, where ServerDetails.xml and the job logs are expected.
        /// </summary>
        private static readonly string msBase = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string msServerXml = Path.Combine(msBase, "ServerDetails.xml");
        private readonly string msRoot = Path.Combine(Path.GetTempPath(), "SyncJobTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The file's text from before the constructor overwrote it, restored in Dispose.
        /// </summary>
        private readonly string msShippedXml;

        public SyncJobTests()
        {
            // Read before rewriting; if the file is missing the constructor throws and no test in
            // the class runs.
            msShippedXml = File.ReadAllText(msServerXml);
            // Server 4: an IPADDRESS naming no folder, without credentials; server 7: a folder of this
            // machine (no IP) with credentials; server 8: no credentials.
            Rewrite(msServerXml, "<ServerDetails>" +
                "<Server><SERVER_ID>4</SERVER_ID><SERVERNAME>REMOTE</SERVERNAME><IPADDRESS>nowhere</IPADDRESS>" +
                "<UserName></UserName><Password></Password><Domain></Domain></Server>" +
                "<Server><SERVER_ID>7</SERVER_ID><SERVERNAME>LOCAL</SERVERNAME><IPADDRESS></IPADDRESS>" +
                "<UserName>user</UserName><Password>secret</Password><Domain>DOM</Domain></Server>" +
                "<Server><SERVER_ID>8</SERVER_ID><SERVERNAME>NOCRED</SERVERNAME><IPADDRESS></IPADDRESS>" +
                "<UserName></UserName><Password></Password><Domain></Domain></Server></ServerDetails>");
        }

        public void Dispose()
        {
            Rewrite(msServerXml, msShippedXml);
            if (Directory.Exists(msRoot)) Directory.Delete(msRoot, true);
        }

        /// <summary>
        /// Creates the folder and any parents under the root, then returns its path so a test can
        /// write into it at once.
        /// </summary>
        private string Dir(params string[] asParts)
        {
            string sPath = Path.Combine(msRoot, Path.Combine(asParts));
            Directory.CreateDirectory(sPath);
            return sPath;
        }

        /// <summary>
        /// Backdates the modification time by the given minutes, so a larger number means an older
        /// copy: 10 loses to 1.
        /// </summary>
        private static void Write(string sPath, string sText, int iMinutesAgo)
        {
            File.WriteAllText(sPath, sText);
            File.SetLastWriteTimeUtc(sPath, DateTime.UtcNow.AddMinutes(-iMinutesAgo));
        }

        // MONO_IOMAP=all creates new files under the base folder in its upper-case twin when that
        // exists (GetTempFilePath makes it), while an existing file is opened where it is: so the
        // shipped ServerDetails.xml is rewritten in place, and a log is read from both folders.
        private static void Rewrite(string sPath, string sText)
        {
            // FileMode.Truncate fails when the file does not exist instead of creating it, and it
            // empties an existing file before writing.
            using (var oWriter = new StreamWriter(new FileStream(sPath, FileMode.Truncate))) oWriter.Write(sText);
        }

        /// <summary>
        /// The file name is the prefix plus the local date in yyyy_MMM_dd form. Text from both
        /// folders is concatenated, and a folder without the file is skipped because the catch
        /// takes any IOException, including file-not-found.
        /// </summary>
        private static string Log(string sName)
        {
            string sText = "";
            foreach (string sDir in new[] { msBase, msBase.ToUpperInvariant() })
            {
                try
                {
                    // FileShare.ReadWrite lets the read open a log that a writer still holds open.
                    using (var oReader = new StreamReader(new FileStream(Path.Combine(sDir, sName + DateTime.Now.ToString("yyyy_MMM_dd") + ".txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        sText += oReader.ReadToEnd();
                }
                catch (IOException) { }
            }
            return sText;
        }

        /// <summary>
        /// A single INPUT_DIRECTORY table with one DIRECTORY_PATH row holding a file path; the jobs
        /// act in that file's folder.
        /// </summary>
        private static DataSet Input(string sFilePath)
        {
            var oDs = new DataSet();
            oDs.Tables.Add("INPUT_DIRECTORY").Columns.Add("DIRECTORY_PATH");
            oDs.Tables[0].Rows.Add(sFilePath);
            return oDs;
        }

        /// <summary>
        /// Each job gets a fresh manager and baton, so no state carries over between calls.
        /// </summary>
        private static CFileManager NewManager()
        {
            var oBaton = new Wrench_Shared.CBaton();
            return new CFileManager(ref oBaton);
        }

        [Fact]
        public void Synchronize_DeltaSync_CarriesNewerChangesBothWaysAndTheBackupFolder()
        {
            string sA = Dir("a"), sB = Dir("b"), sErr = "";
            // Plan.rvt and its Plan_backup folder belong to the sync, while Other.txt in the same
            // folder must not travel.
            Write(Path.Combine(sA, "Plan.rvt"), "v1", 10);
            Write(Path.Combine(sA, "Other.txt"), "other", 10);
            Write(Path.Combine(Dir("a", "Plan_backup"), "Plan.0001.rvt"), "b1", 10);

            // The first sync copies the file and its backup folder into the empty destination.
            Assert.Equal(1, new cSynchronize().DeltaSync("Plan.rvt", sA, sB, ref sErr, 0));
            Assert.Equal("v1", File.ReadAllText(Path.Combine(sB, "Plan.rvt")));
            Assert.False(File.Exists(Path.Combine(sB, "Other.txt")));
            Assert.Equal("b1", File.ReadAllText(Path.Combine(sB, "Plan_backup", "Plan.0001.rvt")));
            Assert.Contains("sSourcefileName = Plan.rvt", Log("RevitSyncLog"));

            // Changed on both sides: the newer content wins either way; equal content is left alone.
            Write(Path.Combine(sB, "Plan.rvt"), "v2", 1);
            // b2 (1 minute old) at the source is newer than b0 (5 minutes) at the destination, so
            // b2 wins; Plan.0002 exists only at the destination and is copied back.
            Write(Path.Combine(sA, "Plan_backup", "Plan.0001.rvt"), "b2", 1);
            Write(Path.Combine(sB, "Plan_backup", "Plan.0001.rvt"), "b0", 5);
            Write(Path.Combine(sB, "Plan_backup", "Plan.0002.rvt"), "n", 5);
            Assert.Equal(1, new cSynchronize().DeltaSync("Plan.rvt", sA, sB, ref sErr, 0));
            // v2 at the destination is newer than v1 at the source, so it flows back.
            Assert.Equal("v2", File.ReadAllText(Path.Combine(sA, "Plan.rvt")));
            Assert.Equal("b2", File.ReadAllText(Path.Combine(sB, "Plan_backup", "Plan.0001.rvt")));
            Assert.Equal("n", File.ReadAllText(Path.Combine(sA, "Plan_backup", "Plan.0002.rvt")));
            // The replica id files stay each side's own.
            Assert.NotEqual(File.ReadAllText(Path.Combine(sA, "filesync.id")), File.ReadAllText(Path.Combine(sB, "filesync.id")));

            // A destination that cannot be reached fails the sync.
            Assert.Equal(-1, new cSynchronize().DeltaSync("Plan.rvt", sA, Path.Combine(msRoot, "gone"), ref sErr, 0));
        }

        [Fact]
        public void PullDelta_DeltaSync_KeepsSubfoldersAndNonDeltaBackupFilesOut()
        {
            string sA = Dir("a"), sB = Dir("b"), sErr = "";
            // A unique name keeps this run's entries in the shared daily log apart from those of
            // earlier runs.
            string sName = "Pull" + Guid.NewGuid().ToString("N") + ".rvt";
            string sBackup = Path.GetFileNameWithoutExtension(sName) + "_backup";
            Write(Path.Combine(sB, sName), "v2", 1);
            Write(Path.Combine(sA, sName), "v1", 10);
            // A file of the same name in a subfolder must not be carried over.
            Write(Path.Combine(Dir("a", "Sub"), sName), "sub", 10);
            // Backup folder rule checked below: .deltas and .users files are copied both ways,
            // while note.txt, though newer at the source, keeps its old text at the destination.
            Write(Path.Combine(Dir("a", sBackup), "a.deltas"), "d", 10);
            Write(Path.Combine(sA, sBackup, "note.txt"), "new note", 1);
            Write(Path.Combine(Dir("b", sBackup), "b.users"), "u", 10);
            Write(Path.Combine(sB, sBackup, "note.txt"), "old note", 10);

            // Unlike cSynchronize, this DeltaSync takes no trailing numeric argument.
            Assert.Equal(1, new cPullDelta().DeltaSync(sName, sA, sB, ref sErr));
            Assert.Equal("v2", File.ReadAllText(Path.Combine(sA, sName)));
            Assert.False(Directory.Exists(Path.Combine(sB, "Sub")));
            Assert.Equal("d", File.ReadAllText(Path.Combine(sB, sBackup, "a.deltas")));
            Assert.Equal("u", File.ReadAllText(Path.Combine(sA, sBackup, "b.users")));
            Assert.Equal("old note", File.ReadAllText(Path.Combine(sB, sBackup, "note.txt")));
            Assert.Contains(sName, Log("RevitSynchronizedFilesUtility"));

            // A backup folder on the source side only is made at the destination and filled.
            Write(Path.Combine(sA, "Solo.rvt"), "s", 1);
            Write(Path.Combine(Dir("a", "Solo_backup"), "s.deltas"), "d", 1);
            Assert.Equal(1, new cPullDelta().DeltaSync("Solo.rvt", sA, sB, ref sErr));
            Assert.Equal("d", File.ReadAllText(Path.Combine(sB, "Solo_backup", "s.deltas")));

            // A destination that cannot be reached fails the sync.
            Assert.Equal(-1, new cPullDelta().DeltaSync(sName, sA, Path.Combine(msRoot, "gone"), ref sErr));

            // Called alone without the receiving backup folder, the backup sync fails and copies nothing.
            string sLone = Dir("c", "Lone_backup");
            Write(Path.Combine(sLone, "x.deltas"), "d", 1);
            // Checking msRoot/d shows that the failing call creates no part of the destination
            // path.
            Assert.Equal(-1, new cPullDelta().DeltaSyncBackUpFolder(sLone, Path.Combine(msRoot, "d", "Lone_backup")));
            Assert.False(Directory.Exists(Path.Combine(msRoot, "d")));
        }

        [Fact]
        public void PushRevitSecurityToremoteServer_SyncsOnTheServersShare()
        {
            // Server 7 has an empty IPADDRESS and credentials, so the share path is used as given
            // on this machine.
            string sShare = Dir("security");
            Write(Path.Combine(sShare, "Plan.rvt"), "v1", 1);
            Assert.Equal(ReturnCode.SuccessCode, NewManager().PushRevitSecurityToremoteServer(Input(Path.Combine(sShare, "Plan.rvt")), "", "7"));
            // A filesync.id in the share shows that the sync ran there.
            Assert.True(File.Exists(Path.Combine(sShare, "filesync.id")));
            Assert.Contains("sDestPath = " + sShare, Log("RevitSyncLog"));
        }

        [Fact]
        public void SyncCentralFiles_PullsOnTheServersShare()
        {
            string sShare = Dir("central");
            // A unique name keeps this test's entry distinguishable in the shared daily log.
            string sName = "Central" + Guid.NewGuid().ToString("N") + ".rvt";
            Write(Path.Combine(sShare, sName), "v1", 1);
            Assert.Equal(ReturnCode.SuccessCode, NewManager().SyncCentralFiles(Input(Path.Combine(sShare, sName)), "", "7"));
            Assert.Contains("sSourcePath = " + sShare, Log("RevitSyncLogUtility"));
            Assert.Contains(sName, Log("RevitSynchronizedFilesUtility"));
        }

        [Fact]
        public void PushRevitFilesToremoteServer_SyncsOnTheServersShare()
        {
            string sShare = Dir("files");
            Write(Path.Combine(sShare, "Plan.rvt"), "v1", 1);
            Assert.Equal(ReturnCode.SuccessCode, NewManager().PushRevitFilesToremoteServer(Input(Path.Combine(sShare, "Plan.rvt")), "", "7"));
            Assert.True(File.Exists(Path.Combine(sShare, "filesync.id")));
            Assert.Contains("sDestPath = " + sShare, Log("RevitSyncLog"));
        }

        [Fact]
        public void CheckVPNConnection_OpensTestFileOnTheServersShare()
        {
            string sShare = Dir("vpn");
            // Only the input's folder is used: Plan.rvt is never created, yet testConn.txt must
            // appear beside it.
            Assert.Equal(ReturnCode.SuccessCode, NewManager().CheckVPNConnection(Input(Path.Combine(sShare, "Plan.rvt")), "", "7"));
            Assert.True(File.Exists(Path.Combine(sShare, "testConn.txt")));
        }

        [Fact]
        public void CheckVPNConnection_EachServerStartsFromTheInputsFolder()
        {
            // A UNC-shaped path whose host is this test's first folder; server 4 rewrites its host.
            string sShare = Dir("vpn2");
            // Drops the leading slashes and switches the separators, turning
            // /tmp/SyncJobTests_x/vpn2 into \\tmp\SyncJobTests_x\vpn2, so the first folder reads
            // as the host.
            string sUnc = "\\\\" + sShare.TrimStart('/').Replace('/', '\\');
            // Server 4 runs first with a host that names no folder. The file still appears for
            // server 7, so each server is expected to start from the original input rather than
            // from the previous server's rewrite.
            Assert.Equal(ReturnCode.SuccessCode, NewManager().CheckVPNConnection(Input(sUnc + "\\Plan.rvt"), "", "4,7"));
            Assert.True(File.Exists(Path.Combine(sShare, "testConn.txt")));
        }

        [Fact]
        public void Jobs_DoNothingForAnUnlistedServerOrARowWithoutCredentials()
        {
            string sShare = Dir("none");
            Write(Path.Combine(sShare, "Plan.rvt"), "v1", 1);
            DataSet oDs = Input(Path.Combine(sShare, "Plan.rvt"));
            // Server 9 is not listed and server 8 has no credentials; each job must still return
            // SuccessCode.
            foreach (string sIds in new[] { "9", "8" })
            {
                Assert.Equal(ReturnCode.SuccessCode, NewManager().CheckVPNConnection(oDs, "", sIds));
                Assert.Equal(ReturnCode.SuccessCode, NewManager().PushRevitSecurityToremoteServer(oDs, "", sIds));
                Assert.Equal(ReturnCode.SuccessCode, NewManager().SyncCentralFiles(oDs, "", sIds));
            }
            // Only the original file remains, so no job wrote filesync.id or testConn.txt.
            Assert.Equal(new[] { Path.Combine(sShare, "Plan.rvt") }, Directory.GetFiles(sShare));
        }
    }
}

// Stand-in for Microsoft Sync Framework (Microsoft.Synchronization, .Files): a folder-to-folder file copy.
// No change metadata is kept: a pass copies each in-scope file the receiver lacks, or holds older and different.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Synchronization.Files;

namespace Microsoft.Synchronization
{
    /// <summary>
    /// Only two orders exist here, while Sync Framework also offers UploadAndDownload and
    /// DownloadAndUpload.
    /// </summary>
    public enum SyncDirectionOrder { Upload, Download }

    public class SyncOrchestrator
    {
        public FileSyncProvider LocalProvider { get; set; }
        public FileSyncProvider RemoteProvider { get; set; }
        public SyncDirectionOrder Direction { get; set; }

        // Upload sends Local to Remote, Download sends Remote to Local.
        public void Synchronize()
        {
            FileSyncProvider oFrom = Direction == SyncDirectionOrder.Upload ? LocalProvider : RemoteProvider;
            FileSyncProvider oTo = Direction == SyncDirectionOrder.Upload ? RemoteProvider : LocalProvider;
            // A file deleted from the sender stays on the receiver here, while Sync Framework
            // passes deletions on through the metadata it keeps in each replica.
            foreach (string sRelative in oFrom.GetFilesInScope())
            {
                FileInfo oSource = new FileInfo(Path.Combine(oFrom.RootDirectoryPath, sRelative));
                FileInfo oTarget = new FileInfo(Path.Combine(oTo.RootDirectoryPath, sRelative));
                if (oTarget.Exists && (oTarget.LastWriteTimeUtc >= oSource.LastWriteTimeUtc || !oFrom.IsDifferent(oSource, oTarget)))
                    continue;
                Directory.CreateDirectory(oTarget.DirectoryName);
                oSource.CopyTo(oTarget.FullName, true);
                File.SetLastWriteTimeUtc(oTarget.FullName, oSource.LastWriteTimeUtc);
            }
        }
    }
}

namespace Microsoft.Synchronization.Files
{
    [Flags]
    public enum FileSyncOptions { CompareFileStreams = 1 }

    public class FileSyncScopeFilter
    {
        public List<string> FileNameIncludes { get; } = new List<string>();
        public List<string> FileNameExcludes { get; } = new List<string>();
        // Paths relative to the replica root.
        public List<string> SubdirectoryExcludes { get; } = new List<string>();
    }

    public class FileSyncProvider : IDisposable
    {
        private readonly FileSyncScopeFilter moFilter;
        private readonly FileSyncOptions meOptions;

        public FileSyncProvider(Guid oReplicaId, string sRootDirectoryPath, FileSyncScopeFilter oFilter, FileSyncOptions eOptions)
        {
            if (!Directory.Exists(sRootDirectoryPath)) throw new DirectoryNotFoundException("Replica root not found: " + sRootDirectoryPath);
            RootDirectoryPath = sRootDirectoryPath;
            moFilter = oFilter ?? new FileSyncScopeFilter();
            meOptions = eOptions;
        }

        public string RootDirectoryPath { get; }

        // Changes are found by comparing the folders when Synchronize runs, so nothing is recorded here.
        public void DetectChanges() { }

        public void Dispose() { }

        internal bool IsDifferent(FileInfo oA, FileInfo oB)
        {
            if (oA.Length != oB.Length) return true;
            if ((meOptions & FileSyncOptions.CompareFileStreams) == 0) return oA.LastWriteTimeUtc != oB.LastWriteTimeUtc;
            return !File.ReadAllBytes(oA.FullName).SequenceEqual(File.ReadAllBytes(oB.FullName));
        }

        // Paths, relative to the root, of the files in scope: followed subfolders, names by the include and exclude lists.
        internal List<string> GetFilesInScope()
        {
            List<string> lstFiles = new List<string>();
            AddFiles(new DirectoryInfo(RootDirectoryPath), "", lstFiles);
            return lstFiles;
        }

        private void AddFiles(DirectoryInfo oDir, string sRelative, List<string> lstFiles)
        {
            foreach (FileInfo oFile in oDir.GetFiles())
            {
                // Names are matched whole and without case here, while Sync Framework's include
                // and exclude lists also take wildcards such as *.txt.
                if (moFilter.FileNameIncludes.Count > 0 && !moFilter.FileNameIncludes.Contains(oFile.Name, StringComparer.OrdinalIgnoreCase)) continue;
                if (moFilter.FileNameExcludes.Contains(oFile.Name, StringComparer.OrdinalIgnoreCase)) continue;
                lstFiles.Add(Path.Combine(sRelative, oFile.Name));
            }
            foreach (DirectoryInfo oSub in oDir.GetDirectories())
            {
                string sSubRelative = Path.Combine(sRelative, oSub.Name);
                if (moFilter.SubdirectoryExcludes.Contains(sSubRelative, StringComparer.OrdinalIgnoreCase)) continue;
                AddFiles(oSub, sSubRelative, lstFiles);
            }
        }
    }
}

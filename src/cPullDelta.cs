/*
 * Synchronises one named file between two folder roots in both directions with the Microsoft Sync
 * Framework file provider, then does the same for a matching backup folder if one exists.
 * DeltaSync first gets or creates a replica id for each root from a "filesync.id" file. It then
 * builds one scope filter that admits just the named file and keeps out the id file and every
 * source subfolder. With that filter it runs change detection on both roots and then two one-way
 * passes with the roles swapped. Results go to date-stamped text files in the application base
 * directory.
 */
using System;
using Wrench_Shared;

namespace Wrench_FileManager
{
    /// <summary>
    /// Instance members carry the logging state; the sync and replica-id helpers are static and log
    /// through a new cSynchronize instead.
    /// </summary>
    public class cPullDelta
    {
        /// <summary>
        /// Passed by ref to every CFileManager this class creates, so whatever a constructor leaves
        /// in it is what the next logging call receives.
        /// </summary>
        private CBaton moBaton;

        /// <summary>
        /// Returns 1 on success and -1 when an exception reaches the outer catch, including a
        /// failed detect or sync pass, which the helpers log and rethrow. sErr is never written.
        /// </summary>
        public int DeltaSync(string sSourcefileName, string sSourcePath, string sDestPath, ref string sErr)
        {
            WriteLog("DeltaSync() Start");
            System.Guid sourceReplicaId;
            System.Guid destinationReplicaId;
            //string as source path
            string sourcePath = sSourcePath;
            // string as destination path
            string destinationPath = sDestPath;
            //Synchronization metadata filename.
            string metadataFilename = "filesync.id";

            WriteLog("sSourcePath = " + sSourcePath);
            WriteLog("sDestPath = " + sDestPath);
            WriteLog("sSourcefileName = " + sSourcefileName);

            // GetReplicaId catches its own exceptions, so these calls outside the try never end
            // DeltaSync early. A root without an id file gets one written here before any sync
            // runs.
            sourceReplicaId = GetReplicaId(System.IO.Path.Combine(sSourcePath, metadataFilename));
            destinationReplicaId = GetReplicaId(System.IO.Path.Combine(sDestPath, metadataFilename));

            try
            {
                string fileNameToExclude = string.Empty;
                Microsoft.Synchronization.Files.FileSyncOptions fileSyncOption;
                Microsoft.Synchronization.Files.FileSyncScopeFilter filter;


                // CompareFileStreams makes the provider compare file contents when looking for
                // changes, not only file metadata.
                fileSyncOption =  Microsoft.Synchronization.Files.FileSyncOptions.CompareFileStreams;

                filter = new Microsoft.Synchronization.Files.FileSyncScopeFilter();
                // The id file sits in each replica root, so it is excluded to keep every root's
                // own id out of the copy.
                filter.FileNameExcludes.Add(metadataFilename);
                
                //only synchronize the specified file
                filter.FileNameIncludes.Add(sSourcefileName);

                try
                {
                    string SubFolderName = string.Empty;
                    // Only the source root's immediate subfolders are read, and each one's name
                    // becomes a subdirectory exclude. The sync therefore stays at the root level,
                    // and a backup folder there is handled later by DeltaSyncBackUpFolder. An IO
                    // error here is rethrown into the outer catch, which returns -1.
                    string[] SubFolderArray = System.IO.Directory.GetDirectories(sSourcePath);
                    if (SubFolderArray != null && SubFolderArray.Length > 0)
                    {
                        for (int subfolderIndex = 0; subfolderIndex < SubFolderArray.Length; subfolderIndex++)
                        {
                            filter.SubdirectoryExcludes.Add(System.IO.Path.GetFileName(SubFolderArray[subfolderIndex]));
                        }
                    }
                }
                catch (Exception e)
                {

                    throw e;
                }


                //for update 2-way        
                DetectChangesOnFileSystemReplica(sourceReplicaId, sourcePath, filter, fileSyncOption);
                // Both roots are scanned before either sync pass, so each pass starts from change
                // metadata refreshed with the same filter.
                DetectChangesOnFileSystemReplica(destinationReplicaId, destinationPath, filter, fileSyncOption);

                // The second call swaps the source and destination ids and paths, so each side
                // gets one pass as source. If the first pass throws, the second does not run.
                SyncFileSystemReplicasOneWay(sourceReplicaId, destinationReplicaId, sourcePath, destinationPath, filter, fileSyncOption);
                SyncFileSystemReplicasOneWay(destinationReplicaId, sourceReplicaId, destinationPath, sourcePath, filter, fileSyncOption);


                string SourceBackUpLocation, DestinationBackUpLocation;
                string FILEBACKUP = "_backup";
                // The backup folder name is the file name without its extension plus "_backup",
                // under each root. For example, "Model.rvt" gives "Model_backup" in both sDestPath
                // and sSourcePath.
                DestinationBackUpLocation = System.IO.Path.Combine(sDestPath, System.IO.Path.GetFileNameWithoutExtension(sSourcefileName) + FILEBACKUP);
                SourceBackUpLocation = System.IO.Path.Combine(sSourcePath, System.IO.Path.GetFileNameWithoutExtension(sSourcefileName) + FILEBACKUP);

                // The backup sync runs if either side has the folder; the missing side is created
                // first. Its result is ignored, so a failed backup sync does not change the return
                // value.
                if (System.IO.Directory.Exists(DestinationBackUpLocation) || System.IO.Directory.Exists(SourceBackUpLocation))
                {
                    System.IO.Directory.CreateDirectory(SourceBackUpLocation);
                    System.IO.Directory.CreateDirectory(DestinationBackUpLocation);
                    DeltaSyncBackUpFolder(SourceBackUpLocation, DestinationBackUpLocation);
                }

                // The file name is logged as synchronised once both passes have run without error.
                WriteFileName(sSourcefileName);
                WriteLog("DeltaSync() End");

                return 1;
            }
            catch (Exception e)
            {
                // A failure writes a marker line and then the file name to the same list that
                // WriteFileName uses, so failed names sit among synchronised ones. The full
                // exception goes to the separate log.
                WriteFailedFileName("Failed To Sync File");
                WriteLog("Exception from DeltaSync() :: " + e.ToString());
                WriteFailedFileName(sSourcefileName);
                return -1;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Syncs two backup folders both ways. The destination's existing top-level files are
        /// excluded, except names that match the kept patterns below. Returns 1 when all four
        /// detect and sync calls finish and -1 if any throws, with the exception logged.
        /// </summary>
        public int DeltaSyncBackUpFolder(String sSourcePath, String sDestPath)
        {
            WriteLog("Start DeltaSyncBackUpFolder");
            string sourcePath = sSourcePath;
            string destinationPath = sDestPath;
            //Synchronization metadata filename.
            string metadataFilename = "filesync.id";

            System.Guid sourceReplicaId = GetReplicaId(System.IO.Path.Combine(sSourcePath, metadataFilename));
            System.Guid destinationReplicaId = GetReplicaId(System.IO.Path.Combine(sDestPath, metadataFilename));

            WriteLog("sSourcePath = " + sSourcePath);
            WriteLog("sDestPath = " + sDestPath);

            try
            {
                Microsoft.Synchronization.Files.FileSyncOptions fileSyncOption;
                Microsoft.Synchronization.Files.FileSyncScopeFilter filter;

                fileSyncOption = Microsoft.Synchronization.Files.FileSyncOptions.CompareFileStreams;
                filter = new Microsoft.Synchronization.Files.FileSyncScopeFilter();
                filter.FileNameExcludes.Add(metadataFilename);
                // Only the destination folder is listed, so exclusions come from what already
                // exists there. Files present only on the source side stay in scope.
                System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(sDestPath);
                System.IO.FileInfo[] allFilesArray = directoryInfo.GetFiles();
                string fileName = string.Empty;
                foreach (System.IO.FileInfo item in allFilesArray)
                {
                    fileName = item.Name;
                    // Matching is a case-insensitive substring test on the whole name.
                    // "Project_Deltas.dat" and "USERS.xml" stay in scope even when the destination
                    // already has them.
                    if (fileName.ToLower().Contains("deltas")) continue;
                    if (fileName.ToLower().Contains("eperms")) continue;
                    if (fileName.ToLower().Contains("wperms")) continue;
                    if (fileName.ToLower().Contains("users")) continue;
                    if (fileName.ToLower().Contains("requests")) continue;
                    // For this rule only the extension is tested, so any file whose extension
                    // contains "slog" is kept in scope.
                    if (System.IO.Path.GetExtension(fileName).ToLower().Contains("slog")) continue;
                    // Every other destination file is excluded by name. For example, with "a.rvt"
                    // and "a_deltas.dat" in the destination, "a.rvt" is excluded and
                    // "a_deltas.dat" still syncs.
                    if (fileName != null && !string.IsNullOrWhiteSpace(fileName)) filter.FileNameExcludes.Add(fileName);
                }

                //for update 2-way        
                DetectChangesOnFileSystemReplica(sourceReplicaId, sourcePath, filter, fileSyncOption);
                DetectChangesOnFileSystemReplica(destinationReplicaId, destinationPath, filter, fileSyncOption);

                // The same filter and options go to both passes and both detect calls, so the
                // scope stays the same across the folder pair.
                SyncFileSystemReplicasOneWay(sourceReplicaId, destinationReplicaId, sourcePath, destinationPath, filter, fileSyncOption);
                SyncFileSystemReplicasOneWay(destinationReplicaId, sourceReplicaId, destinationPath, sourcePath, filter, fileSyncOption);

                WriteLog("End  DeltaSyncBackUpFolder");

                return 1;
            }
            catch (Exception e)
            {
                WriteLog("Exception from DeltaSyncBackUpFolder() ::: " + e.ToString());
                return -1;
            }
            finally
            {
            }
        }
        /// <summary>
        /// Builds a provider for one replica root and refreshes its change metadata. Exceptions are
        /// logged and rethrown, and the provider is always disposed.
        /// </summary>
        public static void DetectChangesOnFileSystemReplica(Guid replicaId, string replicaRootPath,
            Microsoft.Synchronization.Files.FileSyncScopeFilter filter, Microsoft.Synchronization.Files.FileSyncOptions options)
        {
            Microsoft.Synchronization.Files.FileSyncProvider fileSyncProvider = null;
            cSynchronize objectCSynch = new cSynchronize();
            try
            {
                // Logging here goes through a new cSynchronize, so these lines land in that
                // class's "RevitSyncLog" file, not this class's log.
                objectCSynch.WriteLog("Star SyncFileSystemReplicasOneWay");
                // Create the file sync provider for the file system replica.
                fileSyncProvider = new Microsoft.Synchronization.Files.FileSyncProvider(replicaId, replicaRootPath, filter, options);

                // Instruct the provider to detect changes.
                fileSyncProvider.DetectChanges();
                objectCSynch.WriteLog("End SyncFileSystemReplicasOneWay");
            }
            catch (Exception ex)
            {
                objectCSynch.WriteLog("Exception from DetectChangesOnFileSystemReplica() ::: " + ex.ToString());
                // A bare rethrow sends the exception to DeltaSync's outer catch, and the finally
                // still disposes the provider.
                throw;
            }
            finally
            {
                if (fileSyncProvider != null)
                    fileSyncProvider.Dispose();
            }
        }

        /// <summary>
        /// Copies changes from one replica to the other with a fresh provider pair. Exceptions are
        /// logged and rethrown to the caller.
        /// </summary>
        public static void SyncFileSystemReplicasOneWay(Guid sourceReplicaId, Guid destinationReplicaId,
            string sourceReplicaRootPath, string destinationReplicaRootPath, Microsoft.Synchronization.Files.FileSyncScopeFilter filter,
            Microsoft.Synchronization.Files.FileSyncOptions options)
        {
            Microsoft.Synchronization.Files.FileSyncProvider sourceProvider = null;
            Microsoft.Synchronization.Files.FileSyncProvider destinationProvider = null;
            cSynchronize obj = new cSynchronize();
            try
            {
                obj.WriteLog("Start SyncFileSystemReplicasOneWay");
                // Create the source and destination providers with their respective
                // filter and options.
                sourceProvider = new Microsoft.Synchronization.Files.FileSyncProvider(sourceReplicaId,
                    sourceReplicaRootPath, filter, options);
                // Each call builds a fresh pair of providers over the same roots and filter, so no
                // provider state is reused between the two passes of a DeltaSync.
                destinationProvider = new Microsoft.Synchronization.Files.FileSyncProvider(destinationReplicaId,
                    destinationReplicaRootPath, filter, options);

                // Create the synchronization agent and set the source and destination providers.  
                Microsoft.Synchronization.SyncOrchestrator agent = new Microsoft.Synchronization.SyncOrchestrator();
                agent.LocalProvider = sourceProvider;
                agent.RemoteProvider = destinationProvider;
                // Download is set here, whereas cSynchronize sets Upload. Because callers run this
                // twice with the roles swapped, either setting gives one pass in each direction
                // across the pair.
                agent.Direction = Microsoft.Synchronization.SyncDirectionOrder.Download;

                // Synchronize the changes from source to destination.
                obj.WriteLog("Synchronizing changes to replica: " + destinationProvider.RootDirectoryPath);
                agent.Synchronize();
                obj.WriteLog("End SyncFileSystemReplicasOneWay");
            }
            catch (Exception ex)
            {
                obj.WriteLog("Exception from SyncFileSystemReplicasOneWay() ::: " + ex.ToString());
                throw;
            }
            finally
            {
                if (sourceProvider != null) sourceProvider.Dispose();
                if (destinationProvider != null) destinationProvider.Dispose();
            }
        }

        /// <summary>
        /// Reads a replica id from the first line of the file, or writes a new one when the file is
        /// missing or its first line is empty. Any exception is logged and not rethrown. The value
        /// returned is then whatever replicaId held at that point, which is Guid.Empty if parsing
        /// failed.
        /// </summary>
        public static Guid GetReplicaId(string idFilePath)
        {
            Guid replicaId = Guid.Empty;
            cSynchronize objC = new cSynchronize();
            try
            {
                if (System.IO.File.Exists(idFilePath))
                {
                    using (System.IO.StreamReader sr = System.IO.File.OpenText(idFilePath))
                    {
                        string idString = sr.ReadLine();
                        if (!string.IsNullOrEmpty(idString))
                        {
                            // A first line that is not a Guid makes this constructor throw.
                            // Control goes to the catch, and nothing is written to the file.
                            replicaId = new Guid(idString);
                        }
                    }
                }
                if (replicaId == Guid.Empty)
                {
                    // OpenOrCreate covers both a missing file and an existing one whose first line
                    // was empty. The new id is written from the start of the file in "D" format,
                    // the form read back on the next call.
                    using (System.IO.FileStream fs = System.IO.File.Open(idFilePath, System.IO.FileMode.OpenOrCreate,
                        System.IO.FileAccess.ReadWrite))
                    {
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs))
                        {
                            replicaId = Guid.NewGuid();
                            sw.WriteLine(replicaId.ToString("D"));
                        }
                    }
                }
                return replicaId;
            }
            catch (Exception ex)
            {
                objC.WriteLog("Exception from GetReplicaId() ::: " + ex.ToString());
            }
            finally { }
            return replicaId;
        }

        /// <summary>
        /// Appends one line, made of a timestamp, a tab and the message, to "RevitSyncLogUtility"
        /// followed by the date in yyyy_MMM_dd form and ".txt" under the application base
        /// directory, so a new file starts each day. Any failure is swallowed, so logging never
        /// affects a sync result.
        /// </summary>
        public void WriteLog(string vsMsg)
        {
            CFileManager objWriteFile = null;
            try
            {
                objWriteFile = new CFileManager(ref moBaton);
                objWriteFile.AppendAllTextIntoFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RevitSyncLogUtility" + System.DateTime.Now.ToString("yyyy_MMM_dd") + ".txt"),
                System.DateTime.Now.ToString("dd-MMM-yyyy HH:mm") + "\t" + vsMsg + System.Environment.NewLine);
            }
            catch (Exception)
            {
            }
            finally
            {
                objWriteFile = null;
            }
        }

        /// <summary>
        /// Writes the message with a timestamp to the daily "RevitSynchronizedFilesUtility" file,
        /// which records file names after a successful DeltaSync. Errors are ignored.
        /// </summary>
        public void WriteFileName(string vsMsg)
        {
            CFileManager objWriteFile = null;
            try
            {
                objWriteFile = new CFileManager(ref moBaton);
                objWriteFile.AppendAllTextIntoFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RevitSynchronizedFilesUtility" + System.DateTime.Now.ToString("yyyy_MMM_dd") + ".txt"),
                System.DateTime.Now.ToString("dd-MMM-yyyy HH:mm") + "\t" + vsMsg + System.Environment.NewLine);
            }
            catch (Exception)
            {
            }
            finally
            {
                objWriteFile = null;
            }
        }

        /// <summary>
        /// Writes to the same daily file as WriteFileName, so success and failure lines are told
        /// apart only by the marker line DeltaSync writes before a failed name.
        /// </summary>
        public void WriteFailedFileName(string vsMsg)
        {
            CFileManager objWriteFile = null;
            try
            {
                objWriteFile = new CFileManager(ref moBaton);
                objWriteFile.AppendAllTextIntoFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RevitSynchronizedFilesUtility" + System.DateTime.Now.ToString("yyyy_MMM_dd") + ".txt"),
                System.DateTime.Now.ToString("dd-MMM-yyyy HH:mm") + "\t" + vsMsg + System.Environment.NewLine);
            }
            catch (Exception)
            {
            }
            finally
            {
                objWriteFile = null;
            }
        }
    }
}

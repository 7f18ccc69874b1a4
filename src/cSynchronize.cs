/*
 * Provides the same bidirectional Sync Framework file sync as cPullDelta, with a plainer filter.
 * DeltaSync limits scope to the named file and the excluded id file, but does not exclude
 * subfolders. It gets replica ids from "filesync.id" in each root, detects changes on both, and
 * runs one-way passes in both directions. A backup folder named after the file is then synced
 * whole if either root has it. The static helpers log through a new instance of this class into
 * the daily "RevitSyncLog" file, which cPullDelta's helpers also use.
 */
using System;
using Wrench_Shared;
using System.IO;

namespace Wrench_FileManager
{
    /// <summary>
    /// Instances carry only the logging state, and every sync helper is static.
    /// </summary>
    public class cSynchronize 
    {
        #region Variables
        /// <summary>
        /// Passed by ref to each CFileManager created for logging; what a constructor stores here
        /// is kept for later calls on the same instance.
        /// </summary>
        private CBaton moBaton;
        #endregion

        #region Logging
        /// <summary>
        /// Appends a timestamped line to the daily "RevitSyncLog" file under the application base
        /// directory and swallows any error.
        /// </summary>
        public void WriteLog(string vsMsg)
        {
            CFileManager objWriteFile = null;
            try
            {
                objWriteFile = new CFileManager(ref moBaton);
                objWriteFile.AppendAllTextIntoFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RevitSyncLog" + System.DateTime.Now.ToString("yyyy_MMM_dd") + ".txt"),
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
        #endregion

        #region Sync Methods

        /// <summary>
        /// Returns 1 when both detect calls and both sync passes finish and -1 if any throws. sErr
        /// is never written, and the backup sync's own result does not change the return value.
        /// </summary>
        public int DeltaSync(string sSourcefileName, string sSourcePath, string sDestPath, ref string sErr, int iFileServerID)
        {
            WriteLog("DeltaSync() Start");

            WriteLog("sSourcePath = " + sSourcePath);
            WriteLog("sDestPath = " + sDestPath);
            WriteLog("sSourcefileName = " + sSourcefileName);

            //string as source path
            string sourcePath = sSourcePath;
            // string as destination path
            string destinationPath = sDestPath;
            //Synchronization metadata filename.
            string metadataFilename = "filesync.id";
            string SourceBackUpLocation, DestinationBackUpLocation;

            // Run before the try, but GetReplicaId logs and absorbs its own errors, so a bad id
            // file does not end this method at this point.
            System.Guid sourceReplicaId = GetReplicaId(System.IO.Path.Combine(sSourcePath, metadataFilename));
            System.Guid destinationReplicaId = GetReplicaId(System.IO.Path.Combine(sDestPath, metadataFilename));

            Microsoft.Synchronization.Files.FileSyncScopeFilter filter = new Microsoft.Synchronization.Files.FileSyncScopeFilter();
            try
            {
                Microsoft.Synchronization.Files.FileSyncOptions fileSyncOption = Microsoft.Synchronization.Files.FileSyncOptions.CompareFileStreams;
                // Excluding the id file and including only the named file leaves, unlike
                // cPullDelta, matching files inside subfolders still in scope.
                filter.FileNameExcludes.Add(metadataFilename);
                //only synchronize the specified file
                filter.FileNameIncludes.Add(sSourcefileName);

                //for update 2-way        
                DetectChangesOnFileSystemReplica(sourceReplicaId, sourcePath, filter, fileSyncOption);
                DetectChangesOnFileSystemReplica(destinationReplicaId, destinationPath, filter, fileSyncOption);

                // The reverse pass swaps the ids and paths, so changes made on either side reach
                // the other. Detection has already run on both roots, so each pass works from
                // current metadata.
                SyncFileSystemReplicasOneWay(sourceReplicaId, destinationReplicaId, sourcePath, destinationPath, filter, fileSyncOption);
                SyncFileSystemReplicasOneWay(destinationReplicaId, sourceReplicaId, destinationPath, sourcePath, filter, fileSyncOption);

                // The backup folder is the file's base name plus "_backup" in each root. For
                // example, "Plan.rvt" maps to "Plan_backup" on both sides.
                DestinationBackUpLocation = System.IO.Path.Combine(sDestPath, System.IO.Path.GetFileNameWithoutExtension(sSourcefileName) + "_backup");
                SourceBackUpLocation = System.IO.Path.Combine(sSourcePath, System.IO.Path.GetFileNameWithoutExtension(sSourcefileName) + "_backup");

                // The backup folder is synced when it exists on either side; the missing side is
                // created first. The result is ignored.
                if (System.IO.Directory.Exists(DestinationBackUpLocation) || System.IO.Directory.Exists(SourceBackUpLocation))
                {
                    System.IO.Directory.CreateDirectory(SourceBackUpLocation);
                    System.IO.Directory.CreateDirectory(DestinationBackUpLocation);
                    DeltaSyncBackUpFolder(SourceBackUpLocation, DestinationBackUpLocation);
                }
                WriteLog("DeltaSync() End");
                return 1;
            }
            catch (Exception e)
            {
                WriteLog("Exception from DeltaSync() :: " + e.ToString());
                // The exception text goes only to the log. Callers see -1 and an unchanged sErr.
                return -1;
            }
            finally
            {
                filter = null;
            }

        }

        /// <summary>
        /// Runs DeltaSync for the remote-server pushes (cDeltaSecurity, cAddDocumentToRemoteServers).
        /// </summary>
        public int DeltaSyncThread(string sSourcefileName, string sSourcePath, string sDestPath, ref string sErr)
        {
            return DeltaSync(sSourcefileName, sSourcePath, sDestPath, ref sErr, 0);
        }

        /// <summary>
        /// Syncs two backup folders in both directions with only the id file excluded, so every
        /// file in either folder is in scope. Returns 1 on success and -1 after logging any
        /// exception from the four calls.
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
            Microsoft.Synchronization.Files.FileSyncOptions fileSyncOption = Microsoft.Synchronization.Files.FileSyncOptions.CompareFileStreams;

            try
            {
                Microsoft.Synchronization.Files.FileSyncScopeFilter filter = new Microsoft.Synchronization.Files.FileSyncScopeFilter();
                filter.FileNameExcludes.Add(metadataFilename);

                //for update 2-way        
                DetectChangesOnFileSystemReplica(sourceReplicaId, sourcePath, filter, fileSyncOption);
                DetectChangesOnFileSystemReplica(destinationReplicaId, destinationPath, filter, fileSyncOption);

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
        /// Opens a provider on one root, refreshes its change metadata, and disposes it in finally
        /// even on failure. Exceptions are logged and rethrown to the calling sync method.
        /// </summary>
        public static void DetectChangesOnFileSystemReplica(Guid replicaId, string replicaRootPath,
            Microsoft.Synchronization.Files.FileSyncScopeFilter filter, Microsoft.Synchronization.Files.FileSyncOptions options)
        {
            Microsoft.Synchronization.Files.FileSyncProvider fileSyncProvider = null;
            cSynchronize objectCSynch = new cSynchronize();
            try
            {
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
                throw;
            }
            finally
            {
                if (fileSyncProvider != null)
                    fileSyncProvider.Dispose();
                objectCSynch = null;
            }
        }

        /// <summary>
        /// Builds a fresh source and destination provider for each call and disposes both in
        /// finally. Exceptions are logged and rethrown, so the caller's second pass is skipped if
        /// this one fails.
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
                destinationProvider = new Microsoft.Synchronization.Files.FileSyncProvider(destinationReplicaId,
                    destinationReplicaRootPath, filter, options);

                // Create the synchronization agent and set the source and destination providers.  
                Microsoft.Synchronization.SyncOrchestrator agent = new Microsoft.Synchronization.SyncOrchestrator();
                agent.LocalProvider = sourceProvider;
                agent.RemoteProvider = destinationProvider;
                // Upload is used here, where cPullDelta uses Download. Each caller runs both
                // swapped passes, so the folder pair is covered in both directions either way.
                agent.Direction = Microsoft.Synchronization.SyncDirectionOrder.Upload;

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
                obj = null;
            }
        }

        /// <summary>
        /// Gets the replica id stored as the first line of idFilePath, creating the file with a new
        /// id when it is missing or its first line is empty. Errors are logged, not thrown.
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
                            // An unparseable first line throws here and skips the write below. The
                            // catch then logs it and the method returns Guid.Empty.
                            replicaId = new Guid(idString);
                        }
                    }
                }
                if (replicaId == Guid.Empty)
                {
                    // OpenOrCreate with ReadWrite lets one path handle both a new file and an
                    // existing file with an empty first line. The id is written in "D" format,
                    // which the read above parses.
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
                // The catch exists so that a replica-id failure is only logged. The caller still
                // goes on to build providers with the value returned.
                objC.WriteLog("Exception from GetReplicaId() ::: " + ex.ToString());
            }
            finally { }
            return replicaId;
        }
        #endregion
    }
}

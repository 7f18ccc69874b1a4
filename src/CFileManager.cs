/*
 * Moves, deletes and inspects files for the Wrench services, and runs content searches against the
 * Windows Search index. Local operations such as copy, delete, existence check, file info, chunk
 * reads and chunk appends work directly through System.IO. The transport overload of CopyFile
 * pulls a file from another server, either chunk by chunk through the satellite FileManager web
 * service or as one HTTP stream. GetFileChunks and PutFile are the two ends of a chunked transfer:
 * the caller keeps the position, size and completion flag between calls and appends each returned
 * buffer. Every public method reports problems by adding Wrench_MessageBank text to the caller's
 * sError list rather than throwing, and most return an int result code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using ExcelDataReader;
using System.Data.Sql;
using System.Runtime.ConstrainedExecution;
using Microsoft.Exchange.WebServices.Data;

namespace Wrench_FileManager
{
	public partial class CFileManager
    {
        //reference variable for CommonBaton.
        private Wrench_Shared.CBaton moBaton;

        #region Impersonation Declarations

        /// <summary>
        /// Credentials supplied to the four-argument constructor and passed to MapNetworkDrive;
        /// they stay empty when the one-argument constructor is used.
        /// </summary>
        private string sImpersonateUser = string.Empty, sImpersonatePassword = string.Empty;
        /// <summary>
        /// Shared location handed to MapNetworkDrive at construction, together with the credentials
        /// above.
        /// </summary>
        private string sSharedVault = string.Empty;
        #endregion

        #region dbAutoTrack Declarations

        //Add your license key below. 
        public string sdbAutoTrackLicense = "YOUR_DBAUTOTRACK_LICENSE_KEY";

        #endregion

        #region DLLImport

        /// <summary>
        /// Win32 call from mpr.dll that connects to a network resource using the given password and
        /// user name. It reports its outcome as an int status code rather than by throwing.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);
        /// <summary>
        /// Win32 call that removes a network connection by name. iForce decides whether the
        /// connection is dropped even while files on it are open.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2")]
        private static extern int WNetCancelConnection2(string sLocalName, uint iFlags, int iForce);


        #endregion

        #region Constructor
        /// <summary>
        /// Keeps the caller's baton. Its msToken is passed by ref to every web-service call made by
        /// the transport overload of CopyFile.
        /// </summary>
        public CFileManager(ref Wrench_Shared.CBaton roBaton)
        {
            moBaton = roBaton;
        }
        /// <summary>
        /// Stores the vault path and credentials, then tries to map the vault immediately.
        /// </summary>
        public CFileManager(ref Wrench_Shared.CBaton roBaton, string SharedVault, string ImpersonateUser, string ImpersonatePassword)
        {
            moBaton = roBaton;

            sImpersonateUser = ImpersonateUser;
            sImpersonatePassword = ImpersonatePassword;
            sSharedVault = SharedVault;
            // Any exception from MapNetworkDrive is discarded, so construction still completes and
            // a mapping failure is not reported here.
            try
            {
                MapNetworkDrive(sSharedVault, sImpersonateUser, sImpersonatePassword);
            }
            catch
            {
            }
        }
        #endregion

        #region Copy Files

        /// <summary>
        /// This function copys a file from source to target directory. Works with in the same server.
        /// </summary>>
        /// <param name="sSourcePath">The current physical path of the file.</param>
        /// <param name="sTargetPath">The new physical path of the file.</param>
        /// <param name="sError">Collection for error messages.</param>
        /// <returns>Returns integer value, based on retrun codes.</returns>
        public int CopyFile(string sSourcePath, string sTargetPath, ref System.Collections.Generic.List<string> sError)
        {
            string sErrorMsg = string.Empty;
            string sDirPath = string.Empty;
            // sError is replaced with a fresh list, so any messages the caller already had in it
            // are dropped and only this call's messages come back.
            sError = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> sArrError = new System.Collections.Generic.List<string>();
            CEnumerator.ReturnCode @ReturnCode = CEnumerator.ReturnCode.Failure;
            try
            {
                // Message 2 is the parameter error used throughout this class. A null path throws
                // on .Length instead and ends up as message 1 through the catch block.
                if ((sSourcePath.Length <= 0) || (sTargetPath.Length <= 0))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 2, null)).ToString());
                    return (int)ReturnCode;
                }

                //'Check for source file.
                if (!(File.Exists(sSourcePath)))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 80, null)).ToString());
                    return (int)ReturnCode;
                }

                // Only the target's parent folder is checked. Unlike the other checks, this one
                // returns a literal -1, which the server-temp overload of CopyFile tests for.
                sDirPath = Path.GetDirectoryName(sTargetPath);
                if (!(Directory.Exists(sDirPath)))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 399, null)).ToString()); //'The given path, does not exists in server.
                    return -1;
                }

                // An existing target may be read-only. Resetting its attributes to Normal lets the
                // overwriting File.Copy below replace it.
                if (File.Exists(sTargetPath))
                    File.SetAttributes(sTargetPath, FileAttributes.Normal);

                File.Copy(sSourcePath, sTargetPath, true);
                ReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception exp)
            {
                // Any IO or access exception is reported as message 1 with the exception text as
                // its argument, and the method returns Failure.
                sArrError = new List<string>();
                sArrError.Add(exp.Message.ToString());
                sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrError)).ToString();
                sError.Add(sErrorMsg);
            }
            finally
            {
                sErrorMsg = null;
                sDirPath = null;
            }
            return (int)ReturnCode;
        }

        /// <summary>
        /// This function copys a file from source to server temp directory. Works with different servers.
        /// </summary>>
        /// <param name="sSourcePath">The current physical path of the file.</param>
        /// <param name="sServerURL">The server url, used to create a temp file name.</param>
        /// <param name="sFileURL">Server copied file URL.</param>
        /// <param name="sError">Collection for error messages.</param>
        /// <returns>Returns integer value, based on retrun codes.</returns>
        public int CopyFile(string sSourcePath, string sServerURL, ref string sFileURL, ref System.Collections.Generic.List<string> sError)
        {
            CEnumerator.ReturnCode @ReturnCode = CEnumerator.ReturnCode.Failure;
            System.Collections.Generic.List<string> sArrError = null;
            string sErrorMsg = string.Empty;
            string sMsg = string.Empty;
            string sTempDir = string.Empty;
            string sFileName = string.Empty;
            System.Collections.Generic.List<string> sArrMsgCodes = new System.Collections.Generic.List<string>();

            try
            {
                // Neither value is checked for existence here; the inner CopyFile call checks the
                // source. A null argument throws and is reported through the catch as message 1.
                if ((sSourcePath.Length <= 0) || (sServerURL.Length <= 0))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 2, null)).ToString());
                    return (int)ReturnCode;
                }

                //'Get the Temp File path, from server.
                sTempDir = GetTempFilePath();
                // GetTempFilePath has no catch of its own, so an exception from it, such as being
                // denied permission to create the folder, arrives in this method's catch as
                // message 1.
                if (!(sTempDir.Length > 0))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 400, null)).ToString());
                    return (int)ReturnCode;
                }

                // The temp name is the local time formatted as a two-digit year, month name, day
                // and 12-hour hhmmss, followed by a random file name and ".txt". The random part
                // makes two copies in the same second unlikely to collide. The source's own
                // extension is not kept.
                sFileName = Path.Combine(sTempDir, DateTime.Now.ToString("yy_MMMM_dd_hhmmss_") + Path.GetRandomFileName() + ".txt");


                sArrError = new System.Collections.Generic.List<string>();
                // Only a -1 result stops here, and that is what the first overload returns when
                // the target directory is missing. In that case the inner call's messages are
                // joined with commas into a single entry.
                if (CopyFile(sSourcePath, sFileName, ref sArrError) == -1)
                {
                    sMsg = string.Join(",", sArrError);
                    sError.Add(sMsg);
                    return (int)ReturnCode;
                }

                // 'Return the copied file's URL.
                sFileURL = System.IO.Path.Combine(sServerURL.Substring(0, sServerURL.Length - Path.GetFileName(sServerURL).Length), "TEMP//" + Path.GetFileName(sFileName));
                // sFileURL, set just above, is sServerURL with its last path segment cut off,
                // followed by "TEMP//" and the temp file name. For a server URL ending in
                // "/Service.asmx", everything up to and including that final slash is kept, so the
                // URL points at a TEMP folder beside the service page.
                ReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception exp)
            {
                sArrMsgCodes = new System.Collections.Generic.List<string>();
                sArrMsgCodes.Add(exp.Message.ToString());
                sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                sError.Add(sErrorMsg);
            }
            finally
            {
                sMsg = null;
                sErrorMsg = null;
                sArrError = null;
                sTempDir = null;
                sFileName = null;
            }
            return (int)ReturnCode;
        }

        /// <summary>
        /// This function copys a file from source to target directory, uses Generic File Transfer.
        /// </summary>>
        /// <param name="sSourceFileURL">The current physical path of the file.</param>
        /// <param name="sTargetPath">The new physical path of the file.</param>
        /// <param name="eTransportMode">The eTransportMode determines the transferring method. whether WebRequest or  Webservice method.</param>
        /// <param name="iTargetServerID">Target server id. used only in webservice based transfer.</param>
        /// <param name="sTargetServerURL">Target server url. used only in webservice based transfer.</param>
        /// <param name="iChunkSize">The number of bits to read from source. more bits read faster the transfer.</param>
        /// <param name="sError">Collection for error messages.</param>
        /// <param name="bRemoveSourceFile">Delete's Source File after transfer if the value is true.</param> 
        /// <returns>Returns integer value, based on retrun codes.</returns>
        public int CopyFile(string sSourceFileURL, string sTargetPath, CEnumerator.TransportModeFiles eTransportMode, int iTargetServerID, string sTargetServerURL, int iChunkSize, ref System.Collections.Generic.List<string> sError, bool bRemoveSourceFile = true)
        {
            CEnumerator.ReturnCode @ReturnCode = CEnumerator.ReturnCode.Failure;
            Wrench_FileManager.WrenchSatelliteFileServer.FileManager oFileManager = null;
            WebRequest oReq = null;
            WebResponse oRes = null;
            Stream oDataStream = null;
            Stream oTargetDataStream = null;
            FileStream fs = null;
            string sErrorMsg = null;
            string sTempDir = string.Empty;
            string sSourceFileNameWithPath = string.Empty;
            string sMsg = string.Empty;
            string[] ssErrorList = null;
            bool bDownLoadCompleted = false;
            byte[] rbFile = null;
            int riFilePosition = 0;
            int iBytesRead = 0;
            long iFileSize = 0;
            System.Collections.Generic.List<string> sArrMsgCodes = new System.Collections.Generic.List<string>();

            try
            {
                // The source URL, target path and target server URL must all be non-empty, and
                // iChunkSize must be positive, in every mode. In WebRequest mode the chunk size
                // only sets the size of the read buffer.
                if (!((sSourceFileURL != null && !string.IsNullOrEmpty(sSourceFileURL) && sSourceFileURL.Length > 0) && (sTargetPath != null && !string.IsNullOrEmpty(sTargetPath) && sTargetPath.Length > 0) && (sTargetServerURL != null && !string.IsNullOrEmpty(sTargetServerURL) && sTargetServerURL.Length > 0)) || !(iChunkSize > 0))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 2, null)).ToString());
                    return (int)ReturnCode;
                }

                if (eTransportMode == CEnumerator.TransportModeFiles.ChunkBased)
                {
                    //Initiate target server.
                    oFileManager = new Wrench_FileManager.WrenchSatelliteFileServer.FileManager();
                    // The proxy endpoint comes from the main service URL by swapping the page name
                    // "WrenchENTService.asmx" for "FileManager.asmx", ignoring case. A URL that
                    // does not contain that page name is used unchanged.
                    oFileManager.Url = Regex.Replace(sTargetServerURL, "WrenchENTService.asmx", "FileManager.asmx", RegexOptions.IgnoreCase); ;

                    // The target server id is validated only in chunk mode.
                    if (iTargetServerID < 1)
                    {
                        sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 2, null)).ToString());
                        return (int)ReturnCode;
                    }

                    //'Get the TEMP Directory path on destination.
                    sTempDir = oFileManager.GetTempFilePath(ref moBaton.msToken, ref ssErrorList);
                    // The remote temp directory is where the source file is expected to be. An
                    // empty answer turns the remote error list into an exception, so the catch
                    // reports it as message 1.
                    if (!(sTempDir.Length > 0))
                    {
                        sMsg = string.Join(",", ssErrorList);
                        throw new Exception(sMsg);
                    }
                    // The path is built by plain concatenation, so the remote temp path must
                    // already end with a separator. Only the file-name part of the source URL is
                    // used.
                    sSourceFileNameWithPath = sTempDir + Path.GetFileName(sSourceFileURL);
                    // Chunks are appended to the target, so any earlier target file is removed
                    // first. File.Delete does not throw when the file is simply absent.
                    File.Delete(sTargetPath);

                    // Each round asks the remote GetFileChunks for up to iChunkSize bytes, and the
                    // ref arguments carry position, size and completion state from one round to
                    // the next. The loop ends only when the remote call sets bDownLoadCompleted.
                    // Any result other than Failure counts as success, because ReturnCode still
                    // holds Failure at this point.
                    while (!(bDownLoadCompleted))
                    {
                        //'Get the chunk of bytes from Source Server.
                        if (oFileManager.GetFileChunks(ref moBaton.msToken, sSourceFileNameWithPath, ref rbFile, ref riFilePosition, iChunkSize, ref iFileSize, ref bDownLoadCompleted, ref ssErrorList) != (int)ReturnCode)
                        {
                            //'Write bytes into the target file path.
                            fs = new FileStream(sTargetPath, FileMode.Append);
                            // The target is reopened in Append mode for every chunk and closed
                            // again, so each chunk lands after the previous one on disk.
                            fs.Write(rbFile, 0, rbFile.Length);
                            fs.Close();
                        }
                        else
                        {
                            // A Failure result becomes an exception carrying the remote messages
                            // joined with commas.
                            sMsg = string.Join(",", ssErrorList);
                            throw new Exception(sMsg);
                        }
                    }
                }
                else if (eTransportMode == CEnumerator.TransportModeFiles.WebRequest || eTransportMode == CEnumerator.TransportModeFiles.WebRequestPost)
                {
                    //Get the file content from source server and save as target file.
                    oReq = WebRequest.Create(sSourceFileURL);
                    // Both WebRequest and WebRequestPost modes issue the same request built from
                    // sSourceFileURL. WebRequest.Create throws for an unsupported URI scheme, and
                    // the catch reports that.
                    if ((oReq != null))
                    {
                        oRes = oReq.GetResponse();
                        if ((oRes != null))
                        {
                            oDataStream = oRes.GetResponseStream();
                            //Write response stream as target file.
                            oTargetDataStream = File.Create(sTargetPath);
                            // The response is copied through a buffer of iChunkSize bytes until
                            // Read returns 0 at the end of the stream. For example, a 10,000-byte
                            // response with iChunkSize 4096 can be written as 4096, 4096 and 1808
                            // bytes.
                            rbFile = new byte[iChunkSize];
                            while ((iBytesRead = oDataStream.Read(rbFile, 0, rbFile.Length)) > 0)
                                oTargetDataStream.Write(rbFile, 0, iBytesRead);

                            if (!((oTargetDataStream == null)))
                            {
                                oTargetDataStream.Flush();
                                oTargetDataStream.Close();
                            }

                            //Delete file on the source server, if required..                            
                            oFileManager = new Wrench_FileManager.WrenchSatelliteFileServer.FileManager();
                            // After the download, a FileManager proxy is created only to find
                            // where the source copy sits in the remote temp directory. The
                            // deletion step below uses that location.
                            oFileManager.Url = Regex.Replace(sTargetServerURL, "WrenchENTService.asmx", "FileManager.asmx", RegexOptions.IgnoreCase); ;
                            //'Get the TEMP Directory path on destination.
                            sTempDir = oFileManager.GetTempFilePath(ref moBaton.msToken, ref ssErrorList);
                            if (!(sTempDir.Length > 0))
                            {
                                sMsg = string.Join(",", ssErrorList);
                                throw new Exception(sMsg);
                            }

                            // Uses the same naming rule as chunk mode: remote temp path plus the
                            // source URL's file name.
                            sSourceFileNameWithPath = sTempDir + Path.GetFileName(sSourceFileURL);
                        }
                        else
                        {
                            sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 401, null)).ToString());
                            return (int)ReturnCode;
                        }
                    }
                    else
                    {
                        sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 402, null)).ToString());
                        return (int)ReturnCode;
                    }
                }
                //'Delete file from source server if user asked for a move

                if (bRemoveSourceFile == true)
                {
                    // The remote DeleteFile must return exactly 1. Any other result adds message 1
                    // with the joined remote messages and returns Failure, even though the target
                    // file has already been fully written.
                    if (!(oFileManager.DeleteFile(ref moBaton.msToken, sSourceFileNameWithPath, ref ssErrorList) == 1))
                    {
                        sMsg = string.Join(",", ssErrorList);
                        sArrMsgCodes = new System.Collections.Generic.List<string>();
                        sArrMsgCodes.Add(sMsg);

                        sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                        sError.Add(sErrorMsg);

                        return (int)ReturnCode;
                    }
                }

                ReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception exp)
            {
                sArrMsgCodes = new System.Collections.Generic.List<string>();
                sArrMsgCodes.Add(exp.Message.ToString());

                sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                sError.Add(sErrorMsg);
            }
            finally
            {
                sErrorMsg = null;
                sMsg = null;
                ssErrorList = null;
                oDataStream = null;
                // The target stream, the response and the chunk stream are closed here as well, so
                // an exception in mid-transfer does not leave them open. Closing a stream that is
                // already closed has no effect.
                if (oTargetDataStream != null) oTargetDataStream.Close();
                oTargetDataStream = null;
                oReq = null;
                if (oRes != null) oRes.Close();
                oRes = null;
                rbFile = null;
                if (fs != null) fs.Close();
                fs = null;
            }
            return (int)ReturnCode;
        }
        #endregion

        #region Delete Files

        /// <summary>
        /// This function deletes a file from the server.
        /// </summary>>
        /// <param name="sFilePath">Variable to hold path of the file</param>
        /// <param name="sError">Collection for error messages.</param>
        /// <returns>Returns integer value, based on retrun codes.</returns>
        public int DeleteFile(string sFilePath, ref System.Collections.Generic.List<string> sError)
        {
            CEnumerator.ReturnCode @ReturnCode = CEnumerator.ReturnCode.Failure;
            System.Collections.Generic.List<string> sArrMsgCodes = new System.Collections.Generic.List<string>();
            string sErrorMsg = null;
            try
            {
                //validate method params...
                if (!((sFilePath != null & !string.IsNullOrEmpty(sFilePath)) && sFilePath.Length > 0))
                {
                    // The non-short-circuit & still calls IsNullOrEmpty, which accepts null, so a
                    // null path produces message 2 instead of an exception.
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 2, null)).ToString());
                    return (int)ReturnCode;
                }

                if (!(File.Exists(sFilePath)))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 80, null)).ToString());
                    return (int)ReturnCode;
                }

                // Clears read-only and other attributes so that File.Delete can also remove a
                // read-only file.
                File.SetAttributes(sFilePath, FileAttributes.Normal);
                File.Delete(sFilePath);
                ReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception exp)
            {
                sArrMsgCodes = new System.Collections.Generic.List<string>();
                sArrMsgCodes.Add(exp.Message.ToString());
                sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                sError.Add(sErrorMsg);
            }
            finally
            {
                sErrorMsg = null;
                sArrMsgCodes = null;
            }
            return (int)ReturnCode;
        }

        /// <summary>
        /// This function checks whether the file exists.
        /// </summary>>
        /// <param name="sFilePath">Variable to hold path of the file</param>
        /// <param name="sError">Collection for error messages.</param>
        /// <returns>Returns boolean value.</returns>
        public bool IsFileExists(string sFilePath, ref System.Collections.Generic.List<string> sError)
        {
            // Returns true only for an existing file. A missing file returns false and also adds
            // message 80, so sError gains an entry even when false is the expected answer. A
            // directory path counts as missing, because File.Exists is false for directories.
            bool @ReturnCode = false;
            string sErrorMsg = null;
            System.Collections.Generic.List<string> sArrMsgCodes = new System.Collections.Generic.List<string>();
            try
            {
                //validate method params...
                if (!((sFilePath != null & !string.IsNullOrEmpty(sFilePath)) && sFilePath.Length > 0))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 2, null)).ToString());
                    return ReturnCode;
                }

                if (!(File.Exists(sFilePath)))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 80, null)).ToString());
                    return ReturnCode;
                }
                ReturnCode = true;
            }
            catch (Exception exp)
            {
                sArrMsgCodes = new System.Collections.Generic.List<string>();
                sArrMsgCodes.Add(exp.Message.ToString());
                sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                sError.Add(sErrorMsg);
            }
            finally
            {
                sErrorMsg = null;
                sArrMsgCodes = null;
            }
            return ReturnCode;
        }
        #endregion

        #region Get Temp file path

        /// <summary>
        /// This function gets the server temp folder path.
        /// </summary>
        /// <returns>Returns path String.</returns>
        public string GetTempFilePath()
        {
            string sTempDir = "";

            int iBinFolderIndex;

            // There is no catch, so errors from CreateDirectory propagate to the caller.
            try
            {
                // Worked example: a base directory of C:\App\bin\ is upper-cased to C:\APP\BIN\.
                // Trimming the trailing backslash gives C:\APP\BIN, whose last backslash is at
                // index 6. Substring(0, 7) then gives C:\APP\, and the result is C:\APP\TEMP\.
                sTempDir = AppDomain.CurrentDomain.BaseDirectory;
                sTempDir = sTempDir.ToUpper();

                // "BIN" is matched anywhere in the upper-cased path, not only as the last folder.
                // When it is present, the last folder is dropped and TEMP is placed in its parent;
                // otherwise TEMP is created under the base directory itself. If no backslash is
                // found, the path is returned without TEMP.
                if (sTempDir.Contains("BIN"))
                {
                    iBinFolderIndex = sTempDir.TrimEnd('\\').LastIndexOf("\\");

                    if (iBinFolderIndex > 0)
                    {
                        sTempDir = sTempDir.Substring(0, iBinFolderIndex + 1);
                        sTempDir = Path.Combine(sTempDir, "TEMP\\");
                    }
                }
                else
                    sTempDir = Path.Combine(sTempDir, "TEMP\\");

                //'Create the directory if it doesn't exist.
                if (!(Directory.Exists(sTempDir)))
                {
                    // Creating the folder on demand lets callers write into it at once.
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(sTempDir);
                }
            }
            finally
            {
            }
            // The returned path is upper-cased and, on both TEMP branches, ends with a backslash,
            // so a file name can be appended directly.
            return sTempDir;
        }

        #endregion

        #region Utility Function

        #region Get Chunks

        /// <summary>
        /// This function gets file based on the given chunk size.
        /// </summary>
        /// <param name="sSourcePath">The current physical path of the file.</param>
        /// <param name="rbFile">The byte array in which the chunk file contents are stored.</param>
        /// <param name="riPosition">Reference variable for the file Position.</param>
        /// <param name="iChunkSize">The number of bits to read from source. more bits read faster the transfer.</param>
        /// <param name="iFileSize">The reference variable for source file size. Will be initialized on first time.</param>
        /// <param name="bDownLoadCompleted">Reference variable for checking whether file is completely transferred or not.</param>
        /// <param name="sError">Collection for error messages.</param>
        /// <returns>Returns integer value, based on retrun codes.</returns>
        public int GetFileChunks(string sSourcePath, ref byte[] rbFile, ref int riPosition, int iChunkSize, ref long iFileSize, ref bool bDownLoadCompleted, ref System.Collections.Generic.List<string> sError)
        {
            // Serves one chunk per call, with riPosition, iFileSize and bDownLoadCompleted kept by
            // the caller between calls. Example with a 10-byte file and iChunkSize 4: position 0
            // reads 4 bytes and moves to 4, then position 4 reads 4 bytes and moves to 8. At
            // position 8, 8 + 4 is not below 10, so the last 2 bytes are read, the flag is set and
            // the position becomes 10.
            CEnumerator.ReturnCode @ReturnCode = CEnumerator.ReturnCode.Failure;
            string sErrorMsg = string.Empty;
            int i = 0;
            int iSetBits = -1;
            System.Collections.Generic.List<string> sArrMsgCodes = new System.Collections.Generic.List<string>();
            try
            {
                //'Validate the input parameters.
                if (!((sSourcePath != null && !string.IsNullOrEmpty(sSourcePath) && sSourcePath.Length > 0)) || !(iChunkSize > 0))
                {
                    // A null path, an empty path or a chunk size of zero or less gives message 2,
                    // and nothing is read.
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 2, null)).ToString());
                    return (int)ReturnCode;
                }

                //Check for source file.
                if (!(File.Exists(sSourcePath)))
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 80, null)).ToString());
                    return (int)ReturnCode;
                }

                // The file is opened read-only on each call and closed before a normal return, so
                // no handle is held between chunks.
                FileStream fs = File.OpenRead(sSourcePath);
                // iFileSize is filled from the file only when the caller passes 0 or less, so the
                // size recorded on the first call is kept for later calls.
                if (!(iFileSize > 0))
                    iFileSize = fs.Length;

                // When riPosition is already at or past the end, nothing is read, rbFile and
                // bDownLoadCompleted keep their previous values, and Success is still returned.
                if (riPosition < fs.Length)
                {

                    // The comparison is strict, so a chunk that ends exactly at the end of the
                    // file is treated as the last one. For an 8-byte file with iChunkSize 4, the
                    // read at position 4 sets the completion flag.
                    if (riPosition + iChunkSize < fs.Length)
                    {
                        iSetBits = iChunkSize;
                    }
                    else
                    {
                        // The file length is cast to int, so positions and chunk sizes must stay
                        // within the int range.
                        iSetBits = (int)fs.Length - riPosition;
                        bDownLoadCompleted = true;
                    }

                    rbFile = null;
                    // A new buffer sized to exactly this chunk is allocated on each call, so
                    // callers can write rbFile.Length bytes as they are.
                    rbFile = new byte[iSetBits];

                    //Move the coursor if required, to given position.
                    i = (int)fs.Seek(riPosition, SeekOrigin.Begin);

                    // riPosition advances by the byte count Read actually reports, not by the
                    // requested count.
                    i = fs.Read(rbFile, 0, iSetBits);

                    riPosition = riPosition + i;
                }
                fs.Close();
                ReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception exp)
            {
                sArrMsgCodes = new System.Collections.Generic.List<string>();
                sArrMsgCodes.Add(exp.Message.ToString());

                sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                sError.Add(sErrorMsg);
            }
            finally
            {
                sErrorMsg = null;
            }
            return (int)ReturnCode;
        }
        #endregion

        #region Put File

        /// <summary>
        /// This function put's the passed file bytes in the destination.
        /// </summary>
        /// <param name="sTargetPath">The physical path of the target file where the bytes need to be written.</param>
        /// <param name="bFile">The byte array, which need to be written into the file.</param>
        /// <param name="IsLastAttempt">Boolen flag, which indicates whether the given file is the last attempt or not.</param>
        /// <param name="iFileSizeOnClient">The source file size.</param>
        /// <param name="sError">Collection for error messages.</param>
        /// <returns>Returns integer value, based on retrun codes.</returns>
        public int PutFile(string sTargetPath, byte[] bFile, bool IsLastAttempt, Int64 iFileSizeOnClient, ref System.Collections.Generic.List<string> sError)
        {
            // Receiving end of a chunked upload: each call appends bFile to sTargetPath, and the
            // last call compares the final length with the client's size. Example: chunks of 4, 4
            // and 2 bytes with iFileSizeOnClient 10 end at length 10 and pass. If a chunk were
            // sent twice, the length would be 14 and message 395 would be reported.
            CEnumerator.ReturnCode @ReturnCode = CEnumerator.ReturnCode.Failure;
            FileStream fs = null;
            string sErrorMsg = string.Empty;
            Int64 iFileSizeOnServer;
            System.Collections.Generic.List<string> sArrMsgCodes = new System.Collections.Generic.List<string>();
            try
            {
                // FileMode.Append opens at the end of the file and creates it when absent. The
                // length is read after the write, so it includes this chunk.
                using (fs = new FileStream(sTargetPath, FileMode.Append))
                {
                    fs.Write(bFile, 0, bFile.Length);
                    iFileSizeOnServer = fs.Length;
                    fs.Close();
                }

                // A size mismatch is raised as an exception, so the catch reports message 1
                // wrapping message 395. The bytes already appended stay on disk.
                if (IsLastAttempt)
                {
                    //'check for the migration status, if file size and position is matching.
                    if (!(iFileSizeOnServer == iFileSizeOnClient))
                        throw new Exception((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 395, null)).ToString());
                }

                ReturnCode = CEnumerator.ReturnCode.Success;
            }
            catch (Exception exp)
            {
                sArrMsgCodes = new System.Collections.Generic.List<string>();
                sArrMsgCodes.Add(exp.Message.ToString());

                sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                sError.Add(sErrorMsg);
            }
            finally
            {
                fs = null;
                sArrMsgCodes = null;
            }
            return (int)ReturnCode;
        }
        #endregion

        #region Get File Information

        /// <summary>
        /// Fills the ref outputs only when the file exists. Otherwise they keep the caller's
        /// values, message 80 is added and Failure is returned.
        /// </summary>
        public int GetFileInfo(string sFilePath, ref string rsCreatedOn, ref string rsLastModifiedOn, ref Int64 riFileSize, ref System.Collections.Generic.List<string> sError)
        {
            CEnumerator.ReturnCode @ReturnCode = CEnumerator.ReturnCode.Failure;
            string sErrorMsg = string.Empty;
            System.Collections.Generic.List<string> sArrMsgCodes = new System.Collections.Generic.List<string>();

            try
            {
                if (File.Exists(sFilePath))
                {
                    FileInfo oFileInfo = new FileInfo(sFilePath);
                    riFileSize = oFileInfo.Length;

                    // Both times are local times turned into text with the current culture's
                    // default format, so the layout of the string depends on the server's culture
                    // settings.
                    rsCreatedOn = Convert.ToString(oFileInfo.CreationTime);
                    rsLastModifiedOn = Convert.ToString(oFileInfo.LastWriteTime);

                    oFileInfo = null;
                    ReturnCode = CEnumerator.ReturnCode.Success;
                }
                else
                {
                    sError.Add((Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 80, null)).ToString());
                    return (int)ReturnCode;
                }
            }
            catch (Exception exp)
            {
                sArrMsgCodes = new System.Collections.Generic.List<string>();
                sArrMsgCodes.Add(exp.Message.ToString());

                sErrorMsg = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                sError.Add(sErrorMsg);
            }
            finally
            {
            }
            return (int)ReturnCode;
        }



        #endregion


        /// <summary>
        /// Queries the Windows Search index through the Search.CollatorDSO OLE DB provider for
        /// items under sPath whose contents match sSearchCriteria as a prefix term. The matching
        /// display paths are returned in the single ITEM_PATH column of a new DataSet. It returns 1
        /// on success and -1 on any error, adding one message to sError in the error case.
        /// </summary>
        public int DesktopSearch(string sSearchCriteria, int iRowCount, string sPath, ref DataSet oDsFileInfo, ref System.Collections.Generic.List<string> sError)
        {
            int @ReturnCode = -1;
            DataTable dt = null;
            DataRow dr = null;

            string sSearchString = string.Empty;
            string sSQLQueryString = string.Empty;
            string sMessage = string.Empty;
            string sConnectionString = "Provider=Search.CollatorDSO;" + "Extended Properties=" + "\"" + "Application=Windows" + "\"";
            System.Collections.Generic.List<string> sArrMsgCodes = new System.Collections.Generic.List<string>();
            string sComputerName = string.Empty;
            string sScopePath = string.Empty;

            try
            {
                // The caller's DataSet is replaced at the start of every call, so after a failure
                // it holds an empty table or whatever rows were read before the error.
                oDsFileInfo = null;
                oDsFileInfo = new DataSet();
                dt = new DataTable();
                dt.Columns.Add("ITEM_PATH", typeof(string));
                oDsFileInfo.Tables.Add(dt);

                //Get the computer name from a UNC path, to query its search index.
                if (sPath.StartsWith("\\"))
                {
                    // Example: the UNC path \\srv\docs becomes \srv\docs after the double
                    // backslash is collapsed. Splitting on backslashes gives "", "srv" and "docs",
                    // so the computer name is "srv". A local path leaves the computer name empty.
                    string[] sPathParts = sPath.Replace("\\\\", "\\").Split(new char[] { '\\' });
                    if (sPathParts.Length > 1)
                        sComputerName = sPathParts[1];
                }

                // Single quotes are doubled so the path stays inside the SCOPE string literal of
                // the query.
                sScopePath = sPath.Replace("'", "''");

                // Brackets, underscores and @ are wrapped in square brackets. "[" is handled
                // first, so the brackets added for the other two characters are not wrapped again.
                // Quotes are then doubled and surrounding spaces trimmed.
                sSearchCriteria = sSearchCriteria.Replace("[", "[[]").Replace("_", "[_]").Replace("@", "[@]");
                sSearchCriteria = sSearchCriteria.Replace("'", "''").Trim().ToString();

                // The criteria become a quoted prefix term; for the input report the term is
                // "report*".
                sSearchString = "\"" + sSearchCriteria + "*\"";

                if (sComputerName.Length > 0)
                    sSQLQueryString = string.Format("SELECT SYSTEM.ITEMPATHDISPLAY FROM \"{2}\".SYSTEMINDEX WHERE  (FREETEXT(Contents, '{0}') OR CONTAINS(Contents, '{0}') ) AND SCOPE='file:{1}'", sSearchString, "///" + sScopePath, sComputerName);
                else
                    sSQLQueryString = string.Format("SELECT SYSTEM.ITEMPATHDISPLAY FROM SYSTEMINDEX WHERE  (FREETEXT(Contents, '{0}') OR CONTAINS(Contents, '{0}') ) AND SCOPE='file:{1}'", sSearchString, sScopePath);

                using (OleDbConnection objConnection = new OleDbConnection(sConnectionString))
                {
                    // Open throws when the provider is not registered. The outer catch recognises
                    // that case by its message text.
                    objConnection.Open();

                    using (OleDbCommand objCommand = new OleDbCommand(sSQLQueryString, objConnection))
                    {
                        // If the combined FREETEXT/CONTAINS query fails for any reason, a second
                        // query using only FREETEXT runs on the same open connection.
                        try
                        {
                            using (OleDbDataReader dr1 = objCommand.ExecuteReader())
                            {

                                while (dr1.Read())
                                {
                                    dr = oDsFileInfo.Tables[0].NewRow();
                                    dr["ITEM_PATH"] = dr1.GetString(0);
                                    oDsFileInfo.Tables[0].Rows.Add(dr);
                                }
                            }

                            // AcceptChanges marks the added rows as unchanged, so the returned
                            // DataSet reports no pending changes.
                            oDsFileInfo.AcceptChanges();
                        }
                        catch
                        {
                            //Retry with a simpler query.
                            if (sComputerName.Length > 0)
                                sSQLQueryString = string.Format("SELECT SYSTEM.ITEMPATHDISPLAY FROM \"{2}\".SYSTEMINDEX WHERE  (FREETEXT(Contents, '{0}')) AND SCOPE='file:{1}'", sSearchString, "///" + sScopePath, sComputerName);
                            else
                                sSQLQueryString = string.Format("SELECT SYSTEM.ITEMPATHDISPLAY FROM SYSTEMINDEX WHERE  (FREETEXT(Contents, '{0}')) AND SCOPE='file:{1}'", sSearchString, sScopePath);

                            // Rows added before the first query failed stay in the table, and the
                            // retry appends its own rows after them.
                            using (OleDbCommand objRetryCommand = new OleDbCommand(sSQLQueryString, objConnection))
                            {
                                try
                                {
                                    using (OleDbDataReader dr2 = objRetryCommand.ExecuteReader())
                                    {
                                        while (dr2.Read())
                                        {
                                            dr = oDsFileInfo.Tables[0].NewRow();
                                            dr["ITEM_PATH"] = dr2.GetString(0);
                                            oDsFileInfo.Tables[0].Rows.Add(dr);
                                        }
                                    }

                                    oDsFileInfo.AcceptChanges();
                                }
                                catch
                                {
                                    // A failure of the retry is passed on to the outer catch,
                                    // which turns it into a message and leaves the result at -1.
                                    throw;
                                }
                            }
                        }
                    }


                }
                // This method uses a plain int rather than a CEnumerator value: 1 for success and
                // -1 for failure.
                ReturnCode = 1;
            }
            catch (Exception exp)
            {
                // A missing provider is detected by comparing message text, so mapping it to
                // message 396 depends on the exception text matching this exact English wording.
                // Every other error is wrapped in message 1 with the exception text.
                if (exp.Message.Contains("The 'Search.CollatorDSO' provider is not registered on the local machine."))
                    sMessage = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 396, null)).ToString();
                else
                {
                    sArrMsgCodes = new System.Collections.Generic.List<string>();
                    sArrMsgCodes.Add(exp.Message.ToString());

                    sMessage = (Wrench_MessageBank.CMsgManager.GetMessage(Wrench_Shared.CEnumerator.Modules.WRENCH_FILE_MANAGER, 1, sArrMsgCodes)).ToString();
                }

                sError.Add(sMessage);
            }
            finally
            {
                dt = null;
                dr = null;
            }

            return ReturnCode;
        }

        #endregion
    }
}

/*
 * Gives the module names whose enum text keys message lookups in CMsgManager, and the integer
 * codes the jobs return.
 */
namespace Wrench_Shared
{
    /// <summary>
    /// Enumerations shared by the server's modules.
    /// </summary>
    public class CEnumerator
    {
        public enum Modules
        {
            WRENCH_FILE_MANAGER,
            FILE_MANAGER,
            FILEMANAGER,
            Wrench_FileManager,
            COMMON,
            COMM,
            FMGT,
            Wrench_Correspondence
        }

        /// <summary>
        /// Success and SuccessCode are both 1, and Failure and GeneralFailureCode are both -1, so
        /// each pair compares equal.
        /// </summary>
        public enum ReturnCode
        {
            Success = 1,
            Failure = -1,
            SuccessCode = 1,
            GeneralFailureCode = -1
        }

        public enum ErrorType
        {
            Error = 1
        }
    }
}

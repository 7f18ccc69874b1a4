namespace Wrench_FileManager
{
    /// <summary>
    /// Pushes the Revit security files to a remote server: the cSynchronize sync and log, with the
    /// credentials of the server being processed.
    /// </summary>
    public class cDeltaSecurity : cSynchronize
    {
        #region Variables
        public static string UserName = string.Empty;
        public static string Password = string.Empty;
        public static string Domain = string.Empty;
        public static string SourceIP = string.Empty;
        #endregion
    }
}

namespace Wrench_FileManager
{
    /// <summary>
    /// Pushes Revit files to a remote server with the cSynchronize sync and log.
    /// </summary>
    public class cAddDocumentToRemoteServers : cSynchronize
    {
    }
}

// Stand-in for FolderSharing.NetworkConnection, which connects to a Windows network share through mpr.dll.
// No share is connected here: the path is used as given, with the caller's own file access.
using System;
using System.Net;

namespace FolderSharing
{
    public class NetworkConnection : IDisposable
    {
        public NetworkConnection(string sNetworkName, NetworkCredential oCredentials) { }

        public void Dispose() { }

        public static void DisconnectNetwork(string sPath) { }
    }
}

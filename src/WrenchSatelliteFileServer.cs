/*
 * SOAP client proxy. Each method passes all its arguments to Invoke under the operation name and
 * copies the response back. Invoke's result array holds the return value first, then the ref
 * values in declaration order. That is why index 0 is returned and indexes 1 onward overwrite
 * sToken, the byte buffer, the position and the rest. The token and error array go out and come
 * back on every call, so a token the server sends back replaces the caller's.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Wrench_FileManager.WrenchSatelliteFileServer
{
    /// <summary>
    /// Web reference to the satellite file server's FileManager.asmx: a SOAP client for the
    /// operations the file transfer calls. Ref parameters travel both ways.
    /// </summary>
    [WebServiceBinding(Name = "FileManagerSoap", Namespace = "http://tempuri.org/")]
    public class FileManager : SoapHttpClientProtocol
    {
        #region Web Methods

        [SoapDocumentMethod("http://tempuri.org/GetTempFilePath", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public string GetTempFilePath(ref string sToken, ref string[] sError)
        {
            // Invoke sends the request synchronously. A SOAP fault from the server surfaces as a
            // SoapException, with no ref value changed.
            object[] oResults = Invoke("GetTempFilePath", new object[] { sToken, sError });
            sToken = (string)oResults[1];
            sError = (string[])oResults[2];
            return (string)oResults[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetFileChunks", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public int GetFileChunks(ref string sToken, string sSourcePath, ref byte[] rbFile, ref int riPosition, int iChunkSize, ref long iFileSize, ref bool bDownLoadCompleted, ref string[] sError)
        {
            // sSourcePath and iChunkSize are sent only. The buffer, position, file size and
            // completion flag come back from the server and replace the caller's values, and a
            // response of another type makes the casts throw InvalidCastException.
            object[] oResults = Invoke("GetFileChunks", new object[] { sToken, sSourcePath, rbFile, riPosition, iChunkSize, iFileSize, bDownLoadCompleted, sError });
            sToken = (string)oResults[1];
            rbFile = (byte[])oResults[2];
            riPosition = (int)oResults[3];
            iFileSize = (long)oResults[4];
            bDownLoadCompleted = (bool)oResults[5];
            sError = (string[])oResults[6];
            return (int)oResults[0];
        }

        [SoapDocumentMethod("http://tempuri.org/DeleteFile", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/")]
        public int DeleteFile(ref string sToken, string sFilePath, ref string[] sError)
        {
            object[] oResults = Invoke("DeleteFile", new object[] { sToken, sFilePath, sError });
            sToken = (string)oResults[1];
            sError = (string[])oResults[2];
            return (int)oResults[0];
        }

        #endregion
    }
}

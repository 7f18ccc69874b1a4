// Stands in for the satellite file server (FileManager.asmx of the same product): answers the SOAP operations
// GetTempFilePath, GetFileChunks and DeleteFile through CFileManager, and GET for files in its temp folder.
// Usage: mono SatelliteFileServer.exe <port>; listens on http://127.0.0.1:<port>/ only, then prints its temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Wrench_FileManager;

namespace SatelliteFileServer
{
    public static class Program
    {
        private static readonly XNamespace xSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace xNs = "http://tempuri.org/";

        public static void Main(string[] args)
        {
            Wrench_Shared.CBaton oBaton = new Wrench_Shared.CBaton();
            CFileManager oFm = new CFileManager(ref oBaton);
            HttpListener oListener = new HttpListener();
            oListener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            oListener.Start();
            Console.WriteLine(oFm.GetTempFilePath());
            while (true)
            {
                HttpListenerContext oCtx = oListener.GetContext();
                try
                {
                    if (oCtx.Request.HttpMethod == "GET")
                        ServeFile(oFm, oCtx);
                    else
                        Answer(oFm, oCtx);
                }
                catch (Exception exp)
                {
                    oCtx.Response.StatusCode = 500;
                    Console.Error.WriteLine(exp);
                }
                finally
                {
                    oCtx.Response.Close();
                }
            }
        }

        private static void ServeFile(CFileManager oFm, HttpListenerContext oCtx)
        {
            string sPath = oFm.GetTempFilePath() + Path.GetFileName(oCtx.Request.Url.LocalPath);
            if (!File.Exists(sPath))
            {
                oCtx.Response.StatusCode = 404;
                return;
            }
            byte[] bFile = File.ReadAllBytes(sPath);
            oCtx.Response.ContentLength64 = bFile.Length;
            oCtx.Response.OutputStream.Write(bFile, 0, bFile.Length);
        }

        private static void Answer(CFileManager oFm, HttpListenerContext oCtx)
        {
            XElement oCall = XDocument.Load(oCtx.Request.InputStream).Root.Element(xSoap + "Body").Elements().First();
            Func<string, string> In = s => (string)oCall.Element(xNs + s);
            List<string> sError = oCall.Element(xNs + "sError")?.Elements().Select(o => o.Value).ToList() ?? new List<string>();
            string sName = oCall.Name.LocalName;
            List<object> oOut = new List<object>();
            object oResult;

            if (sName == "GetTempFilePath")
                oResult = oFm.GetTempFilePath();
            else if (sName == "GetFileChunks")
            {
                byte[] rbFile = In("rbFile") == null ? null : Convert.FromBase64String(In("rbFile"));
                int riPosition = (int)oCall.Element(xNs + "riPosition");
                long iFileSize = (long)oCall.Element(xNs + "iFileSize");
                bool bDone = (bool)oCall.Element(xNs + "bDownLoadCompleted");
                oResult = oFm.GetFileChunks(In("sSourcePath"), ref rbFile, ref riPosition, (int)oCall.Element(xNs + "iChunkSize"), ref iFileSize, ref bDone, ref sError);
                oOut.Add(rbFile == null ? null : new XElement(xNs + "rbFile", Convert.ToBase64String(rbFile)));
                oOut.Add(new XElement(xNs + "riPosition", riPosition));
                oOut.Add(new XElement(xNs + "iFileSize", iFileSize));
                oOut.Add(new XElement(xNs + "bDownLoadCompleted", bDone));
            }
            else if (sName == "DeleteFile")
                oResult = oFm.DeleteFile(In("sFilePath"), ref sError);
            else
                throw new NotSupportedException(sName);

            XElement oResponse = new XElement(xNs + (sName + "Response"),
                new XElement(xNs + (sName + "Result"), oResult),
                In("sToken") == null ? null : new XElement(xNs + "sToken", In("sToken")),
                oOut,
                new XElement(xNs + "sError", sError.Select(s => new XElement(xNs + "string", s))));
            oCtx.Response.ContentType = "text/xml; charset=utf-8";
            new XDocument(new XElement(xSoap + "Envelope", new XElement(xSoap + "Body", oResponse))).Save(oCtx.Response.OutputStream);
        }
    }
}

/*
 * Makes a temporary folder holding a small order text file, then drives CFileManager through five
 * jobs on it and prints each job's integer result. The jobs are a copy, a file-info read on the
 * copy, extraction of the text between id markers, a copy of a file that does not exist and a Word
 * read with an empty path. Errors go into a shared list, and baton messages are printed at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Wrench_FileManager;

namespace Example
{
    /// <summary>
    /// Calls a few file jobs the way the document server does, on files made here.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Wrench_Shared.CBaton oBaton = new Wrench_Shared.CBaton();
            // The baton goes in by ref, so oBaton afterwards refers to whatever baton the
            // constructor left, and that object's Messages are printed at the end.
            CFileManager oFileManager = new CFileManager(ref oBaton);
            List<string> sErrors = new List<string>();
            string sDir = Path.Combine(Path.GetTempPath(), "wrench_example");
            Directory.CreateDirectory(sDir);
            string sSource = Path.Combine(sDir, "order.txt");
            // Two <id>...</id> pairs, 4711 and 4712, give the extraction call two spans to find.
            File.WriteAllText(sSource, "Order <id>4711</id> for <id>4712</id>");

            int iResult = oFileManager.CopyFile(sSource, Path.Combine(sDir, "copy.txt"), ref sErrors);
            Console.WriteLine("CopyFile: " + iResult + " " + string.Join("; ", sErrors));

            string sCreated = null, sModified = null;
            long iSize = 0;
            iResult = oFileManager.GetFileInfo(Path.Combine(sDir, "copy.txt"), ref sCreated, ref sModified, ref iSize, ref sErrors);
            Console.WriteLine("GetFileInfo: " + iResult + " size " + iSize + " modified " + sModified);

            List<string> sIds = null;
            // sIds starts as null and must come back filled through the ref parameter, because
            // string.Join on the next line throws on a null collection.
            iResult = oFileManager.ExtractContentBetweenStrings(File.ReadAllText(sSource), ref sIds, "<id>", "</id>");
            Console.WriteLine("ExtractContentBetweenStrings: " + iResult + " " + string.Join(", ", sIds));

            // The error list passed here is the one the first copy already used.
            iResult = oFileManager.CopyFile(Path.Combine(sDir, "missing.txt"), Path.Combine(sDir, "x.txt"), ref sErrors);
            Console.WriteLine("CopyFile of a missing file: " + iResult + " " + string.Join("; ", sErrors));

            System.Data.DataSet oDs = null;
            iResult = oFileManager.ReadFromWord("", ref oDs);
            Console.WriteLine("ReadFromWord without a path: " + iResult);
            Console.WriteLine("Messages: " + string.Join("; ", oBaton.Messages));
        }
    }
}

// Stand-in for dbAutoTrack PDFWriter's PDFEditor, PdfComparer and PDF object model (licensed).
// The licence check always refuses: every document call throws LicenseException, so nothing behind it runs.
using System;
using System.Collections.Generic;
using System.IO;

namespace dbAutoTrack.PDFWriter
{
    public class LicenseException : Exception
    {
        public LicenseException() : base("dbAutoTrack PDFWriter: the licence key is not valid; the PDF editor is not licensed.") { }
    }

    public class ReadError
    {
        public string ErrorDescription { get; set; } = string.Empty;
    }

    public class Page
    {
        public bool IsModified { get; set; }
    }

    public class PdfData
    {
        public object RawData { get; set; }
    }

    public class PdfString : PdfData { }

    public class PDFEditor
    {
        public string LicenseKey { get; set; }
        public ReadError ReadErrors { get; private set; }

        // No key is accepted by the stand-in.
        internal static LicenseException CheckLicense() => new LicenseException();

        public void CreateNewDocument() => throw CheckLicense();
        public void ReadPdf(Stream oStream) => throw CheckLicense();
        public List<Page> Pages => throw CheckLicense();
        public int PageCount => throw CheckLicense();
        public Page GetPage(int iPage) => throw CheckLicense();
        public void SavePDF(Stream oStream) => throw CheckLicense();
        public static List<Element.PdfObject> GetPageAnnots(Page oPage) => throw CheckLicense();
        public static void MergeAnnots(Page oSource, Page oTarget, PDFEditor oTargetDoc) => throw CheckLicense();
    }

    public class PdfComparer
    {
        public PdfComparer(PDFEditor oOriginal, PDFEditor oModified, PDFEditor oResult) => throw PDFEditor.CheckLicense();
        public void Compare(int iPage1, int iPage2) => throw PDFEditor.CheckLicense();
    }
}

namespace dbAutoTrack.PDFWriter.Element
{
    public class PdfObject
    {
        public PdfData GetDictionaryItem(string sKey) => throw PDFEditor.CheckLicense();
        public void SetDictionaryItem(string sKey, PdfData oData) => throw PDFEditor.CheckLicense();
    }
}

// Stand-in for DevExpress.XtraRichEdit's RichEditDocumentServer: the text of a .docx is read through DocumentFormat.OpenXml.
// Limit: a Word 97 .doc has no served reader, so its PDF page names only the source file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.XtraPrinting;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DevExpress.XtraRichEdit
{
    public enum DocumentFormat { Undefined, Doc, OpenXml }

    public class RichEditDocumentServer : System.IDisposable
    {
        private List<string> msParagraphs = new List<string>();

        // Nothing is held open between calls.
        public void Dispose() { }

        public void LoadDocument(string sPath, DocumentFormat eFormat)
        {
            if (eFormat == DocumentFormat.Doc)
            {
                msParagraphs = new List<string> { File.Exists(sPath) ? Path.GetFileName(sPath) : throw new FileNotFoundException(sPath) };
                return;
            }
            using (WordprocessingDocument oDoc = WordprocessingDocument.Open(sPath, false))
                msParagraphs = oDoc.MainDocumentPart.Document.Body.Descendants<W.Paragraph>().Select(oPara => oPara.InnerText).ToList();
        }

        public void ExportToPdf(Stream oStream, PdfExportOptions oOptions) =>
            PdfTextWriter.Write(oStream, msParagraphs, oOptions.DocumentOptions.Author);
    }
}

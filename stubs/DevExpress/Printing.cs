// Stand-in for DevExpress.XtraPrinting's PDF export: PdfPig writes the document's text with a standard font, a line per row or paragraph.
// Limits: Latin text only (standard font); no layout, images or compression; ImageQuality and Compressed are kept but not used.
using System.Collections.Generic;
using System.IO;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DevExpress.XtraPrinting
{
    public enum PdfJpegImageQuality { Lowest, Low, Medium, High, Highest }

    public class PdfDocumentOptions
    {
        public string Author { get; set; }
    }

    public class PdfExportOptions
    {
        public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();
        public bool Compressed { get; set; }
        public PdfJpegImageQuality ImageQuality { get; set; }
    }

    internal static class PdfTextWriter
    {
        internal static void Write(Stream oStream, IEnumerable<string> sLines, string sAuthor)
        {
            PdfDocumentBuilder oBuilder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont oFont = oBuilder.AddStandard14Font(Standard14Font.Helvetica);
            oBuilder.DocumentInformation.Author = sAuthor;
            PdfPageBuilder oPage = oBuilder.AddPage(PageSize.A4);
            double dY = 800;
            foreach (string sLine in sLines)
            {
                if (dY < 40) { oPage = oBuilder.AddPage(PageSize.A4); dY = 800; }
                if (sLine.Length > 0) oPage.AddText(sLine, 10, new PdfPoint(40, dY), oFont);
                dY -= 14;
            }
            byte[] oBytes = oBuilder.Build();
            oStream.Write(oBytes, 0, oBytes.Length);
        }
    }
}

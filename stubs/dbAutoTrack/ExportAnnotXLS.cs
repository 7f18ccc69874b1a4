// Stand-in for dbAutoTrack PDFWriter's annotation export to .xlsx: reads the annotations with PdfPig and
// writes the sheet with DocumentFormat.OpenXml (one header row, then a row per annotation, pages in order).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Tokens;

namespace dbAutoTrack.PDFWriter
{
    public class XlsAnnotKey
    {
        public string Key { get; }
        public string Header { get; }
        public float Width { get; }

        public XlsAnnotKey(string sKey, string sHeader, float fWidth)
        {
            Key = sKey; Header = sHeader; Width = fWidth;
        }
    }

    public class ExportAnnotXLS
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string DateFormat { get; set; }

        /// <summary>Writes the annotations of the PDF in oPdf to sXlsxPath; the key "P" gives the page number.</summary>
        public bool Export(Stream oPdf, string sPassword, string sXlsxPath, List<XlsAnnotKey> oKeys)
        {
            var oOptions = new ParsingOptions();
            if (sPassword != null) oOptions.Password = sPassword;
            var oRows = new List<string[]>();
            oRows.Add(oKeys.Select(k => k.Header).ToArray());
            using (PdfDocument oDoc = PdfDocument.Open(oPdf, oOptions))
            {
                foreach (var oPage in oDoc.GetPages())
                    foreach (var oAnnot in oPage.GetAnnotations())
                        oRows.Add(oKeys.Select(k => k.Key == "P" ? oPage.Number.ToString()
                            : oAnnot.AnnotationDictionary.TryGet(NameToken.Create(k.Key), out IToken oTok) ? Text(oDoc, oTok) : string.Empty).ToArray());
            }

            using (var oXlsx = SpreadsheetDocument.Create(sXlsxPath, SpreadsheetDocumentType.Workbook))
            {
                oXlsx.PackageProperties.Title = Title;
                oXlsx.PackageProperties.Subject = Subject;
                WorkbookPart oBook = oXlsx.AddWorkbookPart();
                oBook.Workbook = new Workbook();
                WorksheetPart oSheetPart = oBook.AddNewPart<WorksheetPart>();
                var oCols = new Columns(oKeys.Select((k, i) => new Column
                { Min = (uint)i + 1, Max = (uint)i + 1, Width = k.Width * 12, CustomWidth = true }));
                var oData = new SheetData(oRows.Select(r => new Row(r.Select(s =>
                    new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(s)) }))));
                oSheetPart.Worksheet = new Worksheet(oCols, oData);
                oBook.Workbook.AppendChild(new Sheets(new Sheet
                { Id = oBook.GetIdOfPart(oSheetPart), SheetId = 1, Name = "Annotations" }));
            }
            return true;
        }

        // Value of one dictionary entry as text; PDF dates ("D:YYYYMMDDHHmmSS...") take DateFormat.
        private string Text(PdfDocument oDoc, IToken oTok)
        {
            if (oTok is IndirectReferenceToken oRef) oTok = oDoc.Structure.GetObject(oRef.Data).Data;
            switch (oTok)
            {
                case NameToken n: return n.Data;
                case NumericToken d: return d.Data.ToString(CultureInfo.InvariantCulture);
                case BooleanToken b: return b.Data ? "true" : "false";
                case DictionaryToken f: return f.TryGet(NameToken.F, out IToken oF) ? Text(oDoc, oF) : string.Empty;
                case ArrayToken a: return string.Join(" ", a.Data.Select(t => Text(oDoc, t)));
                case IDataToken<string> s:
                    DateTime dt;
                    if (DateFormat != null && s.Data.StartsWith("D:") && s.Data.Length >= 16 &&
                        DateTime.TryParseExact(s.Data.Substring(2, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        return dt.ToString(DateFormat, CultureInfo.InvariantCulture);
                    return s.Data;
                default: return oTok.ToString();
            }
        }
    }
}

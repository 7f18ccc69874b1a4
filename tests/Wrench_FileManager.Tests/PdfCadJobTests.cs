/*
 * Exercises the PDF and drawing jobs of CFileManager on inputs written by hand. The PDFs are
 * minimal one-page files assembled as text with a cross-reference table, and the drawing is tagged
 * text saved under a .dwg name. Each instance owns a GUID-named folder. Files that the jobs must
 * find in the manager's temp folder are tracked as wildcard patterns in moTempFiles and deleted in
 * Dispose after the folder itself. Every test builds its own manager whose baton login name is
 * pdfcad, and the jobs that depend on a licence are checked only up to the licence error they are
 * expected to report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using Wrench_FileManager;
using Xunit;

namespace Wrench_FileManager.Tests
{
    public class PdfCadJobTests : IDisposable
    {
        private readonly string msDir = Path.Combine(Path.GetTempPath(), "pdfcad_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Wildcard paths in the manager's temp folder, such as &lt;temp&gt;/&lt;id&gt;*, for files
        /// that live outside msDir.
        /// </summary>
        private readonly List<string> moTempFiles = new List<string>();

        public PdfCadJobTests() { Directory.CreateDirectory(msDir); }

        public void Dispose()
        {
            Directory.Delete(msDir, true);
            // Each pattern is split into a folder and a name mask so that Directory.GetFiles can
            // expand the wildcard. This also removes outputs the jobs wrote beside the inputs,
            // such as the exported .xlsx.
            foreach (string sPattern in moTempFiles)
                foreach (string sFile in Directory.GetFiles(Path.GetDirectoryName(sPattern), Path.GetFileName(sPattern)))
                    File.Delete(sFile);
        }

        private static CFileManager NewFm(out Wrench_Shared.CBaton oBaton)
        {
            // The login name pdfcad appears in the consolidated file name that
            // CommentConsolidation is expected to produce.
            oBaton = new Wrench_Shared.CBaton { msLoginName = "pdfcad" };
            return new CFileManager(ref oBaton);
        }

        // A one-page PDF written by hand: objects 1 catalog, 2 pages, 3 page, then the extra objects.
        private static byte[] Pdf(string sCatalogExtra, string sAnnots, params string[] sObjects)
        {
            // Object numbers are list position + 1, so the first extra object is 4 0 R; this is
            // why callers pass "4 0 R 5 0 R" as the page's annotations.
            var oObjs = new List<string> { "<< /Type /Catalog /Pages 2 0 R " + sCatalogExtra + ">>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [" + sAnnots + "] >>" };
            oObjs.AddRange(sObjects);
            var oSb = new StringBuilder("%PDF-1.4\n");
            var oOffsets = new List<int>();
            // Offsets are taken from the string length before each object. These equal byte
            // offsets only because all the content is ASCII, as encoded at the end.
            for (int i = 0; i < oObjs.Count; i++) { oOffsets.Add(oSb.Length); oSb.Append(i + 1).Append(" 0 obj\n").Append(oObjs[i]).Append("\nendobj\n"); }
            int iXref = oSb.Length;
            // The xref begins with the free entry for object 0, so the section count and the
            // trailer Size are the object count + 1. Each entry holds a ten-digit offset; object 1
            // gets 0000000009, right after the 9-character header.
            oSb.Append("xref\n0 ").Append(oObjs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int iOff in oOffsets) oSb.Append(iOff.ToString("D10")).Append(" 00000 n \n");
            oSb.Append("trailer\n<< /Size ").Append(oObjs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(iXref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(oSb.ToString());
        }

        /// <summary>
        /// Two annotations on the single page: a text note with a title, a subject and a creation
        /// date, and a square that lacks a subject, a date and /P.
        /// </summary>
        private static byte[] NotesPdf() => Pdf("", "4 0 R 5 0 R",
            "<< /Type /Annot /Subtype /Text /Rect [10 10 30 30] /Contents (First note) /T (alice) /Subj (Comment) /CreationDate (D:20240102030405) /P 3 0 R >>",
            "<< /Type /Annot /Subtype /Square /Rect [50 50 90 90] /Contents (Second) /T (bob) /IT /SquareCloud >>");

        // A drawing in DXF text form: two model lines, a named and an anonymous block insert with
        // attributes, one line on Layout1 and an empty Layout2; its header also holds a code-2 $DIMSTYLE.
        private static string Dxf(bool bPaper) => string.Join("\n", new[] {
            "0","SECTION","2","HEADER","9","$TILEMODE","70", bPaper ? "0" : "1","9","$DIMSTYLE","2","STANDARD","0","ENDSEC",
            "0","SECTION","2","BLOCKS","0","BLOCK","2","TITLE","70","2","0","ENDBLK",
            "0","BLOCK","2","*U1","70","1","1001","WRENCH","1000","SHEET_INFO","0","ENDBLK","0","ENDSEC",
            "0","SECTION","2","ENTITIES",
            "0","LINE","10","0","20","0","30","0","11","100","21","50","31","0",
            "0","LINE","10","0","20","50","30","0","11","100","21","0","31","0",
            "0","INSERT","2","TITLE","66","1","0","ATTRIB","2","DRAWN_BY","1","Alice","0","SEQEND",
            "0","INSERT","2","*U1","66","1","0","ATTRIB","2","SHEET","1","A-101","0","SEQEND",
            "0","LINE","67","1","410","Layout1","10","0","20","0","30","0","11","10","21","10","31","0","0","ENDSEC",
            "0","SECTION","2","OBJECTS","0","LAYOUT","1","Model","0","LAYOUT","1","Layout1","0","LAYOUT","1","Layout2","0","ENDSEC","0","EOF" });

        /// <summary>
        /// The columns are CONTAINER, LOCATION and VALUE, and each row string is split on '|', so
        /// "name||" gives CONTAINER "name" with an empty LOCATION and VALUE.
        /// </summary>
        private static DataSet Rows(params string[] sRows)
        {
            var oDs = new DataSet();
            DataTable oDt = oDs.Tables.Add();
            foreach (string sCol in new[] { "CONTAINER", "LOCATION", "VALUE" }) oDt.Columns.Add(sCol);
            foreach (string sRow in sRows) oDt.Rows.Add(sRow.Split('|'));
            return oDs;
        }

        [Fact]
        public void ReadFromPDF_FillsMatchingFieldsCaseInsensitively()
        {
            string sPdf = Path.Combine(msDir, "form.pdf");
            // The AcroForm lists both widgets as fields, and the page's Annots refer to the same
            // objects 4 and 5.
            File.WriteAllBytes(sPdf, Pdf("/AcroForm << /Fields [4 0 R 5 0 R] >> ", "4 0 R 5 0 R",
                "<< /Type /Annot /Subtype /Widget /FT /Tx /T (Name) /V (John) /Rect [10 10 100 30] /P 3 0 R >>",
                "<< /Type /Annot /Subtype /Widget /FT /Tx /T (City) /V (Paris) /Rect [10 40 100 60] /P 3 0 R >>"));
            var oFm = NewFm(out var oBaton);
            // CONTAINER carries the field name: "name" should match field Name despite the case,
            // while "Nothing" matches no field, so its VALUE stays "keep".
            DataSet oDs = Rows("name||", "City||", "Nothing||keep");

            Assert.Equal(1, oFm.ReadFromPDF(sPdf, ref oDs));
            Assert.Equal(new object[] { "John", "Paris", "keep" }, oDs.Tables[0].Rows.Cast<DataRow>().Select(r => r["VALUE"]).ToArray());
            // Every row must be Unchanged afterwards, so the job is expected to accept its edits
            // rather than leave them pending.
            Assert.All(oDs.Tables[0].Rows.Cast<DataRow>(), r => Assert.Equal(DataRowState.Unchanged, r.RowState));

            // A missing PDF returns -1 and adds one message to this test's baton; the DataSet is
            // reused as it stands.
            Assert.Equal(-1, oFm.ReadFromPDF(Path.Combine(msDir, "missing.pdf"), ref oDs));
            Assert.Single(oBaton.Messages);
        }

        [Fact]
        public void ExtractPdfComment_ExportsOneRowPerAnnotation_AndReportsMissingFile()
        {
            var oFm = NewFm(out _);
            string sName = "pdfcad_" + Guid.NewGuid().ToString("N");
            // Only the source URL's file name is used, and it is resolved in the manager's temp
            // folder, so the PDF is written there rather than in msDir.
            string sTemp = oFm.GetTempFilePath();
            moTempFiles.Add(Path.Combine(sTemp, sName + ".*"));
            File.WriteAllBytes(Path.Combine(sTemp, sName + ".pdf"), NotesPdf());
            string sUrl = string.Empty;
            DataSet oDs = null;
            var sError = new List<string>();

            // The expected URL is the page URL's folder plus TEMP and the source name with .xlsx;
            // the doubled slash is part of the expected string.
            Assert.Equal(1, oFm.ExtractPdfComment("http://srv/app/page.aspx", "http://srv/files/" + sName + ".pdf", ref sUrl, ref oDs, ref sError));
            Assert.Empty(sError);
            Assert.Equal("http://srv/app/TEMP//" + sName + ".xlsx", sUrl);
            DataTable oDt = oDs.Tables[0];
            // One row per annotation in page order, with Title taken from /T and Type from
            // /Subtype.
            Assert.Equal(new[] { "alice", "bob" }, oDt.Rows.Cast<DataRow>().Select(r => r["Title"].ToString()).ToArray());
            Assert.Equal(new[] { "Text", "Square" }, oDt.Rows.Cast<DataRow>().Select(r => r["Type"].ToString()).ToArray());
            // The PDF date string is expected as year/month/day hour:minute, with the seconds
            // dropped.
            Assert.Equal("2024/01/02 03:04", oDt.Rows[0]["CreationDate"].ToString());
            // The square lacks /P and still reports page 1, so the page is expected to come from
            // the page that lists the annotation.
            Assert.Equal("1", oDt.Rows[1]["Page"].ToString());

            sUrl = string.Empty;
            // A source name with no file behind it returns -1 with one error and leaves sUrl
            // empty.
            Assert.Equal(-1, oFm.ExtractPdfComment("http://srv/app/page.aspx", "http://srv/files/" + sName + "_none.pdf", ref sUrl, ref oDs, ref sError));
            Assert.Single(sError);
            Assert.Equal(string.Empty, sUrl);
        }

        [Fact]
        public void ComparePDFUsingdbAutoTrack_EndsAtLicenceRefusal()
        {
            var oFm = NewFm(out _);
            var oDs = new DataSet();
            DataTable oDt = oDs.Tables.Add();
            // The named files are never created; the test expects only -1, a single error
            // mentioning the licence, and no URL.
            foreach (string sCol in new[] { "FILE_ID_1", "FILE_URL_1", "FILE_ID_2", "FILE_URL_2" }) oDt.Columns.Add(sCol);
            oDt.Rows.Add("1", "a.pdf", "2", "b.pdf");
            string sUrl = string.Empty;
            var sError = new List<string>();

            Assert.Equal(-1, oFm.ComparePDFUsingdbAutoTrack("http://srv/app/page.aspx", oDs, ref sUrl, ref sError));
            Assert.Contains("licence", Assert.Single(sError));
            Assert.Equal(string.Empty, sUrl);
        }

        private DataSet Consolidation(CFileManager oFm, string sId, bool bReviewer)
        {
            var oDs = new DataSet();
            DataTable oDt = oDs.Tables.Add();
            // MAIN_COMMENT is typed int: 0 marks the base document and 1 a reviewer copy, as the
            // rows below set.
            foreach (string sCol in new[] { "FILE_ID", "FILE_URL", "MAIN_COMMENT", "ORIGINAL_F_NAME", "USER_NAME", "REV_NO_VALUE", "VERSION_NO" }) oDt.Columns.Add(sCol);
            oDt.Columns["MAIN_COMMENT"].DataType = typeof(int);
            string sTemp = oFm.GetTempFilePath();
            // The base and reviewer files share the id prefix, so one pattern covers both.
            moTempFiles.Add(Path.Combine(sTemp, sId + "*"));
            File.WriteAllBytes(Path.Combine(sTemp, sId + "0.pdf"), NotesPdf());
            // The base row has an empty USER_NAME. Its ORIGINAL_F_NAME, REV_NO_VALUE and
            // VERSION_NO feed the consolidated name Plan_CONSOLIDATED_pdfcad_B_3.pdf.
            oDt.Rows.Add(sId + "0", "http://srv/files/" + sId + "0.pdf", 0, "Plan.pdf", "", "B", "3");
            if (bReviewer)
            {
                File.WriteAllBytes(Path.Combine(sTemp, sId + "1.pdf"), NotesPdf());
                oDt.Rows.Add(sId + "1", "http://srv/files/" + sId + "1.pdf", 1, "Plan.pdf", "bob", "B", "3");
            }
            return oDs;
        }

        [Fact]
        public void CommentConsolidation_EndsAtLicenceRefusal_OrCopiesTheBaseWithoutReviewers()
        {
            var oFm = NewFm(out _);
            string sUrl = string.Empty;
            var sError = new List<string>();

            // With a reviewer row present, the job is expected to stop at the licence error with
            // one message and no URL.
            Assert.Equal(-1, oFm.CommentConsolidation("http://srv/app/page.aspx", Consolidation(oFm, "96201", true), ref sUrl, ref sError));
            Assert.Contains("licence", Assert.Single(sError));
            Assert.Equal(string.Empty, sUrl);

            // sError still holds the first call's message yet must be empty afterwards, so each
            // call is expected to clear the list before it runs.
            Assert.Equal(1, oFm.CommentConsolidation("http://srv/app/page.aspx", Consolidation(oFm, "96202", false), ref sUrl, ref sError));
            Assert.Empty(sError);
            // The name joins the original name without its extension, CONSOLIDATED, the login
            // name, the revision and the version with underscores.
            Assert.Equal("http://srv/app/TEMP//Plan_CONSOLIDATED_pdfcad_B_3.pdf", sUrl);
            // With no reviewer, the consolidated file is the base document.
            string sConsolidated = Path.Combine(oFm.GetTempFilePath(), "Plan_CONSOLIDATED_pdfcad_B_3.pdf");
            // Tracked so Dispose deletes the output from the temp folder.
            moTempFiles.Add(sConsolidated);
            Assert.Equal(NotesPdf(), File.ReadAllBytes(sConsolidated));

            // No base row (MAIN_COMMENT = 0): the failure is reported, not thrown.
            DataSet oDs = Consolidation(oFm, "96203", true);
            // Rows.Add leaves the row in the Added state, so Delete removes it outright and only
            // the reviewer row remains.
            oDs.Tables[0].Rows[0].Delete();
            // Without a base row the call returns -1, and the error list, cleared by the call,
            // ends up with exactly one entry.
            Assert.Equal(-1, oFm.CommentConsolidation("http://srv/app/page.aspx", oDs, ref sUrl, ref sError));
            Assert.Single(sError);
        }

        [Fact]
        public void ReadFromAutocad_FillsFromNamedAndAnonymousBlocks()
        {
            string sDwg = Path.Combine(msDir, "title.dwg");
            // The drawing text is written under a .dwg name, and the test expects the job to read
            // it in that form.
            File.WriteAllText(sDwg, Dxf(false));
            var oFm = NewFm(out var oBaton);
            // CONTAINER is the attribute tag and LOCATION the block name, matched ignoring case.
            // The anonymous *U1 block carries SHEET_INFO as extended data, so "sheet_info" finds
            // its SHEET attribute, while OTHER and NONE match nothing and keep "keep".
            DataSet oDs = Rows("drawn_by|title|", "SHEET|sheet_info|", "SHEET|OTHER|keep", "NONE|TITLE|keep");

            Assert.Equal(1, oFm.ReadFromAutocad(sDwg, ref oDs));
            Assert.Equal(new object[] { "Alice", "A-101", "keep", "keep" }, oDs.Tables[0].Rows.Cast<DataRow>().Select(r => r["VALUE"]).ToArray());

            // A missing drawing returns -1 and adds one baton message.
            Assert.Equal(-1, oFm.ReadFromAutocad(Path.Combine(msDir, "missing.dwg"), ref oDs));
            Assert.Single(oBaton.Messages);
        }

        [Fact]
        public void CreatePDF_ReportsADrawingThatCannotBeRead()
        {
            string sDwg = Path.Combine(msDir, "empty.dwg");
            string sPdf = Path.Combine(msDir, "empty.pdf");
            // An empty file cannot be read as a drawing; the test expects -1 and one message
            // rather than an exception.
            File.WriteAllText(sDwg, "");
            var oFm = NewFm(out var oBaton);

            Assert.Equal(-1, oFm.CreatePDF(sDwg, ref sPdf));
            Assert.Single(oBaton.Messages);
        }

        /// <summary>
        /// Each case lists the number of vector paths per page, with one entry per expected page.
        /// </summary>
        [Theory]
        [InlineData(false, new[] { 2 })]    // model space: one page with the two model lines
        [InlineData(true, new[] { 2, 1 })]  // paper layout: Model and Layout1 pages; empty Layout2 skipped
        public void CreatePDF_DrawsModelOrEachNonEmptyLayout(bool bPaper, int[] iLinesPerPage)
        {
            string sDwg = Path.Combine(msDir, "plan.dwg");
            string sPdf = Path.Combine(msDir, "plan.pdf");
            // $TILEMODE 0 selects the paper layouts, while 1 keeps model space only.
            File.WriteAllText(sDwg, Dxf(bPaper));
            var oFm = NewFm(out var oBaton);

            Assert.Equal(1, oFm.CreatePDF(sDwg, ref sPdf));
            Assert.Empty(oBaton.Messages);
            using (PdfDocument oDoc = PdfDocument.Open(sPdf))
            {
                // Each line entity is expected to become one path on its page, so the counts equal
                // the lines drawn there.
                Assert.Equal(iLinesPerPage, oDoc.GetPages().Select(p => p.ExperimentalAccess.Paths.Count).ToArray());
                // Every page is expected to be 612 by 792 points, whatever the drawing's extent.
                Assert.All(oDoc.GetPages(), p => Assert.Equal(new[] { 612d, 792d }, new[] { p.Width, p.Height }));
            }
        }
    }
}

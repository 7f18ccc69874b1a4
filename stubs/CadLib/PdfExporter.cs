// Stand-in for CadLib's PDF export (PdfExporter, GraphicsConfig, BoundsCalculator, DxfUtil, PaperSizes):
// writes with PdfPig one page of the paper size per DrawPage holding the drawing's LINEs placed by the
// transform; text, blocks' geometry, layers and fonts are not drawn.
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Objects;
using WW.Drawing;
using WW.Math;

namespace WW.Cad.Drawing
{
    public class GraphicsConfig
    {
        public static GraphicsConfig AcadLikeWithWhiteBackground => new GraphicsConfig((ArgbColor)System.Drawing.Color.White);
        public GraphicsConfig(ArgbColor oBackColor) { }
        public short DefaultLineWeight { get; set; }
        public ArgbColor? FixedForegroundColor { get; set; }
        public bool TryDrawingTextAsText { get; set; }
        public object Clone() => MemberwiseClone();
    }

    public class BoundsCalculator
    {
        public Bounds3D Bounds { get; } = new Bounds3D();
        public void GetBounds(DxfModel oModel) => Add(oModel.Entities);
        public void GetBounds(DxfModel oModel, DxfLayout oLayout) => Add(oLayout.Entities);

        private void Add(IEnumerable<DxfEntity> oEntities)
        {
            foreach (var oLine in oEntities.OfType<DxfLine>()) { Bounds.Update(oLine.Start); Bounds.Update(oLine.End); }
        }
    }
}

namespace WW.Cad.Base
{
    public static class DxfUtil
    {
        /// <summary>Largest uniform scale that fits from1-from2 into to1-to2, mapping fromRef onto toRef.</summary>
        public static Matrix4D GetScaleTransform(Point3D from1, Point3D from2, Point3D fromRef, Point3D to1, Point3D to2, Point3D toRef, out double dScale)
        {
            dScale = System.Math.Min(System.Math.Abs((to2.X - to1.X) / (from2.X - from1.X)), System.Math.Abs((to2.Y - to1.Y) / (from2.Y - from1.Y)));
            return new Matrix4D { From = fromRef, To = toRef, Scale = dScale };
        }
    }

    public static class PaperSizes
    {
        public static PaperSize GetPaperSize(PaperKind eKind)
        {
            switch (eKind)
            {
                case PaperKind.Letter: return new PaperSize("Letter", 850, 1100);
                default: throw new System.NotSupportedException("Paper size " + eKind + " is not known to the CadLib stand-in.");
            }
        }
    }
}

namespace WW.Cad.IO
{
    using WW.Cad.Drawing;

    public class PdfExporter
    {
        private readonly Stream moStream;
        private readonly PdfDocumentBuilder moBuilder = new PdfDocumentBuilder();

        public PdfExporter(Stream oStream) { moStream = oStream; }
        public bool ExportLayers { get; set; }
        public bool UseMultipleLayers { get; set; }
        public bool EmbedFonts { get; set; }

        public void DrawPage(DxfModel oModel, GraphicsConfig oConfig, Matrix4D oTransform, PaperSize oPaper)
            => DrawPage(oModel, oConfig, oTransform, 1d, null, null, oPaper);

        /// <summary>Adds a page (paper size in 1/100 inch) with the model's, or the layout's, lines.</summary>
        public void DrawPage(DxfModel oModel, GraphicsConfig oConfig, Matrix4D oTransform, double dZoom, DxfLayout oLayout, ICollection<DxfViewport> oViewports, PaperSize oPaper)
        {
            PdfPageBuilder oPage = moBuilder.AddPage(oPaper.Width * 0.72, oPaper.Height * 0.72);
            ArgbColor oColor = oConfig.FixedForegroundColor ?? (ArgbColor)System.Drawing.Color.Black;
            oPage.SetStrokeColor(oColor.R, oColor.G, oColor.B);
            double dWidth = System.Math.Max(oConfig.DefaultLineWeight * 72.0 / 2540, 0.25); // 1/100 mm to points
            foreach (var oLine in (oLayout == null ? oModel.Entities : oLayout.Entities).OfType<DxfLine>())
            {
                Point3D a = oTransform.Transform(oLine.Start), b = oTransform.Transform(oLine.End);
                oPage.DrawLine(new PdfPoint(a.X, a.Y), new PdfPoint(b.X, b.Y), dWidth);
            }
        }

        /// <summary>Writes the document to the stream and flushes it; the stream stays open.</summary>
        public void EndDocument()
        {
            byte[] bPdf = moBuilder.Build();
            moStream.Write(bPdf, 0, bPdf.Length);
            moStream.Flush();
        }
    }
}

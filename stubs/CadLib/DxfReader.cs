// Stand-in for CadLib's DwgReader and DxfReader: both read the drawing's DXF TEXT form only; a binary DWG
// (or binary DXF) is beyond the stand-in and is refused. Read: $TILEMODE, BLOCKs (name, anonymous flag, XDATA),
// LINE, INSERT with its ATTRIBs, paper-space entities (67/410) and LAYOUT objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Objects;
using WW.Cad.Model.Tables;
using WW.Math;

namespace WW.Cad.IO
{
    public static class DwgReader
    {
        public static DxfModel Read(string sPath) => DxfReader.Read(sPath);
    }

    public static class DxfReader
    {
        public static DxfModel Read(string sPath)
        {
            string[] sLines = File.ReadAllLines(sPath);
            if (sLines.Length == 0 || sLines[0].StartsWith("AC10") || sLines[0].StartsWith("AutoCAD Binary DXF"))
                throw new NotSupportedException("Binary DWG/DXF is not supported by the CadLib stand-in; save the drawing as text DXF: " + sPath);

            // Objects: the group code 0 type with the code/value pairs that follow it.
            var oObjects = new List<KeyValuePair<string, List<KeyValuePair<int, string>>>>();
            for (int i = 0; i + 1 < sLines.Length; i += 2)
            {
                int iCode = int.Parse(sLines[i].Trim(), CultureInfo.InvariantCulture);
                string sValue = sLines[i + 1].Trim();
                if (iCode == 0) oObjects.Add(new KeyValuePair<string, List<KeyValuePair<int, string>>>(sValue, new List<KeyValuePair<int, string>>()));
                else if (oObjects.Count > 0) oObjects[oObjects.Count - 1].Value.Add(new KeyValuePair<int, string>(iCode, sValue));
            }

            var oModel = new DxfModel();
            var oPaper = new List<KeyValuePair<string, DxfEntity>>();
            string sSection = string.Empty;
            DxfInsert oInsert = null;
            foreach (var oObj in oObjects)
            {
                var p = oObj.Value;
                string Get(int iCode) => p.Where(x => x.Key == iCode).Select(x => x.Value).LastOrDefault();
                double D(int iCode) => double.Parse(Get(iCode) ?? "0", CultureInfo.InvariantCulture);
                if (oObj.Key == "SECTION")
                {
                    sSection = p.FirstOrDefault(x => x.Key == 2).Value;
                    int iTile = p.FindIndex(x => x.Key == 9 && x.Value == "$TILEMODE");
                    if (sSection == "HEADER" && iTile >= 0 && iTile + 1 < p.Count)
                        oModel.Header.ShowModelSpace = p[iTile + 1].Value == "1";
                    continue;
                }
                if (sSection == "BLOCKS" && oObj.Key == "BLOCK")
                {
                    var oBlock = Block(oModel, Get(2));
                    foreach (var x in p.Where(x => x.Key >= 1000))
                    {
                        if (x.Key == 1001) oBlock.ExtendedDataCollection.Add(new DxfExtendedData());
                        else if (oBlock.ExtendedDataCollection.Count > 0) oBlock.ExtendedDataCollection.Last().Values.Add(x.Value);
                    }
                    if ((int.Parse(Get(70) ?? "0") & 1) != 0) oModel.AnonymousBlocks.Add(oBlock);
                }
                else if (sSection == "OBJECTS" && oObj.Key == "LAYOUT")
                    oModel.Layouts.Add(new DxfLayout { Name = Get(1) });
                else if (sSection == "ENTITIES")
                {
                    DxfEntity oEnt = null;
                    if (oObj.Key == "LINE")
                        oEnt = new DxfLine { Start = new Point3D(D(10), D(20), D(30)), End = new Point3D(D(11), D(21), D(31)) };
                    else if (oObj.Key == "INSERT")
                        oEnt = oInsert = new DxfInsert { Block = Block(oModel, Get(2)) };
                    else if (oObj.Key == "ATTRIB" && oInsert != null)
                        oInsert.Attributes.Add(new DxfAttribute { TagString = Get(2) ?? string.Empty, Text = Get(1) ?? string.Empty });
                    // Any entity type other than LINE and INSERT is skipped, such as circles,
                    // polylines or text, so it is absent from Entities and layouts. CadLib's
                    // reader loads those types.
                    if (oEnt == null) continue;
                    if (Get(67) == "1") oPaper.Add(new KeyValuePair<string, DxfEntity>(Get(410), oEnt));
                    else oModel.Entities.Add(oEnt);
                }
            }

            // The first paper layout stands for the active one; paper entities without a layout name go there.
            oModel.ActiveLayout = oModel.Layouts.FirstOrDefault(l => l.Name != "Model");
            foreach (var oEnt in oPaper)
                (oModel.Layouts.FirstOrDefault(l => l.Name == oEnt.Key) ?? oModel.ActiveLayout)?.Entities.Add(oEnt.Value);
            return oModel;
        }

        private static DxfBlock Block(DxfModel oModel, string sName)
        {
            var oBlock = oModel.Blocks.FirstOrDefault(b => b.Name == sName);
            if (oBlock == null) oModel.Blocks.Add(oBlock = new DxfBlock { Name = sName });
            return oBlock;
        }
    }
}

// Stand-in for CadLib's drawing model and maths (WW.Cad.Model.*, WW.Math, WW.Drawing), only the members the
// code calls: lines, block inserts with attributes, blocks with extended data, layouts and the header's TILEMODE.
using System.Collections.Generic;

namespace WW.Math
{
    public struct Vector3D
    {
        public double X, Y, Z;
        public static readonly Vector3D Zero = new Vector3D(0, 0, 0);
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3D operator *(Vector3D v, double d) => new Vector3D(v.X * d, v.Y * d, v.Z * d);
    }

    public struct Point3D
    {
        public double X, Y, Z;
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3D(Vector3D v) : this(v.X, v.Y, v.Z) { }
    }

    public class Bounds3D
    {
        public bool Initialized { get; private set; }
        public Point3D Corner1 { get; private set; }
        public Point3D Corner2 { get; private set; }
        public Point3D Center => new Point3D((Corner1.X + Corner2.X) / 2, (Corner1.Y + Corner2.Y) / 2, (Corner1.Z + Corner2.Z) / 2);
        public Vector3D Delta => new Vector3D(Corner2.X - Corner1.X, Corner2.Y - Corner1.Y, Corner2.Z - Corner1.Z);

        internal void Update(Point3D p)
        {
            Corner1 = Initialized ? new Point3D(System.Math.Min(Corner1.X, p.X), System.Math.Min(Corner1.Y, p.Y), System.Math.Min(Corner1.Z, p.Z)) : p;
            Corner2 = Initialized ? new Point3D(System.Math.Max(Corner2.X, p.X), System.Math.Max(Corner2.Y, p.Y), System.Math.Max(Corner2.Z, p.Z)) : p;
            Initialized = true;
        }
    }

    /// <summary>Uniform scale about a reference point, then a move: p' = to + (p - from) * scale.</summary>
    public class Matrix4D
    {
        /// <summary>
        /// Holds only a reference point, a target and one scale. CadLib's Matrix4D is a full 4×4
        /// matrix, so rotations, shears and unequal axis scales cannot be carried by this stub.
        /// </summary>
        internal Point3D From, To;
        internal double Scale;
        internal Point3D Transform(Point3D p) => new Point3D(To.X + (p.X - From.X) * Scale, To.Y + (p.Y - From.Y) * Scale, To.Z + (p.Z - From.Z) * Scale);
    }
}

namespace WW.Drawing
{
    public struct ArgbColor
    {
        internal byte R, G, B;
        public static explicit operator ArgbColor(System.Drawing.Color c) => new ArgbColor { R = c.R, G = c.G, B = c.B };
    }
}

namespace WW.Cad.Model
{
    using WW.Cad.Model.Entities;
    using WW.Cad.Model.Objects;
    using WW.Cad.Model.Tables;

    public class DxfHeader
    {
        public bool ShowModelSpace { get; set; } = true;
    }

    public class DxfExtendedData
    {
        public List<object> Values { get; } = new List<object>();
    }

    public class DxfModel
    {
        public DxfHeader Header { get; } = new DxfHeader();
        public List<DxfEntity> Entities { get; } = new List<DxfEntity>();
        public List<DxfLayout> Layouts { get; } = new List<DxfLayout>();
        public DxfLayout ActiveLayout { get; internal set; }
        public List<DxfBlock> AnonymousBlocks { get; } = new List<DxfBlock>();
        internal List<DxfBlock> Blocks { get; } = new List<DxfBlock>();
    }
}

namespace WW.Cad.Model.Tables
{
    public class DxfBlock
    {
        public string Name { get; internal set; }
        public List<WW.Cad.Model.DxfExtendedData> ExtendedDataCollection { get; } = new List<WW.Cad.Model.DxfExtendedData>();
    }
}

namespace WW.Cad.Model.Objects
{
    public class DxfLayout
    {
        public string Name { get; internal set; }
        internal List<WW.Cad.Model.Entities.DxfEntity> Entities { get; } = new List<WW.Cad.Model.Entities.DxfEntity>();
    }
}

namespace WW.Cad.Model.Entities
{
    using WW.Math;

    public abstract class DxfEntity { }

    internal class DxfLine : DxfEntity
    {
        internal Point3D Start, End;
    }

    public class DxfInsert : DxfEntity
    {
        public WW.Cad.Model.Tables.DxfBlock Block { get; internal set; }
        public List<DxfAttribute> Attributes { get; } = new List<DxfAttribute>();
    }

    public class DxfAttribute : DxfEntity
    {
        public string TagString { get; internal set; } = string.Empty;
        internal string Text { get; set; } = string.Empty;
        public override string ToString() => Text;
    }

    public class DxfViewport : DxfEntity { }
}

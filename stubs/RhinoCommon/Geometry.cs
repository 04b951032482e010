// Stand-in for the CAD host's geometry API (RhinoCommon's Rhino.Geometry and Rhino.Runtime):
// plain geometry that holds points, with the stand-in's own JSON. Not the host's kernel.
using System.Text.Json.Nodes;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// Each coordinate is rounded to three decimals, so 1.23456 prints as 1.235, whereas
        /// RhinoCommon prints the coordinates without this rounding.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public static BoundingBox Empty => new(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public override string ToString() => $"{Min} .. {Max}";
    }

    /// <summary>A 4x4 matrix, row-major names M00..M33.</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new() { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        public Point3d Apply(Point3d p)
        {
            var w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
            if (w == 0) w = 1;
            return new Point3d(
                (M00 * p.X + M01 * p.Y + M02 * p.Z + M03) / w,
                (M10 * p.X + M11 * p.Y + M12 * p.Z + M13) / w,
                (M20 * p.X + M21 * p.Y + M22 * p.Z + M23) / w);
        }
    }

    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        protected GeometryBase(IEnumerable<Point3d> points) { Points = points.ToList(); }

        /// <summary>The stand-in's whole geometry: a list of points.</summary>
        public List<Point3d> Points { get; }

        public GeometryBase Duplicate() => Create(GetType().Name, Points)!;

        public bool Transform(Transform xform)
        {
            for (var i = 0; i < Points.Count; i++) Points[i] = xform.Apply(Points[i]);
            return true;
        }

        /// <summary>
        /// The accurate flag is ignored and the box is always the exact extent of the points; a
        /// geometry with no points keeps Empty, which is not valid, where the host chooses between
        /// a tight box and a quicker, looser one.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var p in Points) box.Union(new BoundingBox(p, p));
            return box;
        }

        internal static GeometryBase Create(string type, IEnumerable<Point3d> points) => type switch
        {
            nameof(Curve) => new Curve(points),
            nameof(Brep) => new Brep(points),
            nameof(Mesh) => new Mesh(points),
            nameof(Extrusion) => new Extrusion(points),
            nameof(SubD) => new SubD(points),
            nameof(Surface) => new Surface(points),
            _ => null,
        };
    }

    public class Curve : GeometryBase { public Curve(IEnumerable<Point3d> points) : base(points) { } }
    public class Brep : GeometryBase { public Brep(IEnumerable<Point3d> points) : base(points) { } }
    public class Mesh : GeometryBase { public Mesh(IEnumerable<Point3d> points) : base(points) { } }
    public class SubD : GeometryBase { public SubD(IEnumerable<Point3d> points) : base(points) { } }
    public class Surface : GeometryBase { public Surface(IEnumerable<Point3d> points) : base(points) { } }
    public class Extrusion : Surface { public Extrusion(IEnumerable<Point3d> points) : base(points) { } }
}

namespace Rhino.Runtime
{
    using Rhino.Geometry;

    public abstract class CommonObject
    {
        /// <summary>The stand-in's own JSON: {"type": "Curve", "points": [[x, y, z], ...]}.</summary>
        public string ToJSON(object options)
        {
            var geometry = (GeometryBase)this;
            var points = new JsonArray();
            foreach (var p in geometry.Points) points.Add(new JsonArray(p.X, p.Y, p.Z));
            return new JsonObject { ["type"] = GetType().Name, ["points"] = points }.ToJsonString();
        }

        public static CommonObject FromJSON(string json)
        {
            var node = JsonNode.Parse(json)!;
            var points = node["points"]!.AsArray()
                .Select(p => new Point3d((double)p![0]!, (double)p[1]!, (double)p[2]!));
            return GeometryBase.Create((string)node["type"]!, points);
        }
    }
}

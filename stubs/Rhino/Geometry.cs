// Stand-in for Rhino (RhinoCommon): plain geometry. Breps are made of planar polygon faces and are
// meshed by splitting those polygons; there are no NURBS.
using System.Text.Json;

namespace Rhino.Geometry;

public struct Point3d
{
  public Point3d(double x, double y, double z)
  {
    X = x;
    Y = y;
    Z = z;
  }
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }
  /// <summary>
  /// Unset is made of NaN here; in RhinoCommon it uses RhinoMath.UnsetValue, a large negative
  /// finite number, so a check with double.IsNaN or IsFinite tells unset points apart only with
  /// this stub.
  /// </summary>
  public static Point3d Unset => new(double.NaN, double.NaN, double.NaN);
  public bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
  public double DistanceToSquared(Point3d other) => (this - other).SquareLength;
  public double DistanceTo(Point3d other) => (this - other).Length;
  public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Point3d operator +(Point3d a, Vector3d v) => new(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
  public static Point3d operator -(Point3d a, Vector3d v) => new(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
  public override string ToString() => $"{X},{Y},{Z}";
}

public struct Vector3d
{
  public Vector3d(double x, double y, double z)
  {
    X = x;
    Y = y;
    Z = z;
  }
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }
  public double SquareLength => X * X + Y * Y + Z * Z;
  public double Length => Math.Sqrt(SquareLength);
  public static Vector3d operator *(Vector3d v, double f) => new(v.X * f, v.Y * f, v.Z * f);
}

public struct BoundingBox
{
  public BoundingBox(Point3d min, Point3d max)
  {
    Min = min;
    Max = max;
  }
  public Point3d Min { get; set; }
  public Point3d Max { get; set; }
  public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);
  public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
  public Vector3d Diagonal => Max - Min;
  public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

  public void Union(Point3d point)
  {
    if (!IsValid)
    {
      Min = Max = point;
      return;
    }
    Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
    Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
  }

  public void Union(BoundingBox other)
  {
    if (!other.IsValid) return;
    Union(other.Min);
    Union(other.Max);
  }

  public void Inflate(double amount)
  {
    var v = new Vector3d(amount, amount, amount);
    Min -= v;
    Max += v;
  }
}

public struct Line
{
  public Line(Point3d from, Point3d to)
  {
    From = from;
    To = to;
  }
  public Point3d From { get; set; }
  public Point3d To { get; set; }
  public double Length => From.DistanceTo(To);
  public BoundingBox BoundingBox
  {
    get
    {
      var box = BoundingBox.Unset;
      box.Union(From);
      box.Union(To);
      return box;
    }
  }
}

/// <summary>How geometry is kept in the stand-in's files: points, index faces or polygons.</summary>
internal sealed class GeometryRecord
{
  public string Kind { get; set; } = "";
  public List<double[]>? Vertices { get; set; }
  public List<int[]>? Faces { get; set; }
  public List<List<double[]>>? Polygons { get; set; }

  public static double[] Of(Point3d p) => [p.X, p.Y, p.Z];
  public static Point3d ToPoint(double[] c) => new(c[0], c[1], c[2]);
}

public abstract class GeometryBase
{
  public virtual bool IsValid => true;

  public GeometryBase Duplicate() => FromRecord(ToRecord());

  /// <summary>A CRC-32 of the geometry's data, so any change of a coordinate changes it.</summary>
  public uint DataCRC(uint currentRemainder)
  {
    uint crc = ~currentRemainder;
    foreach (byte b in JsonSerializer.SerializeToUtf8Bytes(ToRecord()))
    {
      crc ^= b;
      for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    }
    return ~crc;
  }

  /// <summary>
  /// The accurate flag is ignored and the box is always that of the stored points; for polygon
  /// faces this is already the tight box, unlike Rhino, where false may give a looser one.
  /// </summary>
  public BoundingBox GetBoundingBox(bool accurate)
  {
    var box = BoundingBox.Unset;
    var record = ToRecord();
    foreach (var v in record.Vertices ?? []) box.Union(GeometryRecord.ToPoint(v));
    foreach (var v in (record.Polygons ?? []).SelectMany(p => p)) box.Union(GeometryRecord.ToPoint(v));
    return box;
  }

  internal abstract GeometryRecord ToRecord();
  internal abstract void Scale(double factor);

  internal static GeometryBase FromRecord(GeometryRecord r)
  {
    var polygons = (r.Polygons ?? []).Select(p => p.Select(GeometryRecord.ToPoint).ToList()).ToList();
    switch (r.Kind)
    {
      case "mesh":
      case "subd":
        var mesh = new Mesh();
        foreach (var v in r.Vertices ?? []) mesh.Vertices.Add(v[0], v[1], v[2]);
        foreach (var f in r.Faces ?? []) mesh.Faces.AddFace(f[0], f[1], f[2], f[3]);
        return r.Kind == "mesh" ? mesh : SubD.CreateFromMesh(mesh);
      case "brep":
        return new Brep(polygons);
      case "extrusion":
        return new Extrusion(polygons[0]);
      case "surface":
        return new Surface(polygons[0]);
      default:
        throw new InvalidDataException("Unknown geometry kind " + r.Kind);
    }
  }
}

public struct MeshFace
{
  public MeshFace(int a, int b, int c, int d)
  {
    A = a;
    B = b;
    C = c;
    D = d;
  }
  public int A { get; }
  public int B { get; }
  public int C { get; }
  public int D { get; }
  public bool IsQuad => C != D;
}

public class MeshVertexList : List<Point3d>
{
  public new int Add(Point3d point)
  {
    base.Add(point);
    return Count - 1;
  }

  public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
}

public class MeshFaceList : List<MeshFace>
{
  public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);

  public int AddFace(int a, int b, int c, int d)
  {
    Add(new MeshFace(a, b, c, d));
    return Count - 1;
  }
}

public class Mesh : GeometryBase
{
  public MeshVertexList Vertices { get; } = new();
  public MeshFaceList Faces { get; } = new();

  public override bool IsValid => Faces.Count > 0 && Vertices.All(v => v.IsValid)
    && Faces.All(f => new[] { f.A, f.B, f.C, f.D }.All(i => i >= 0 && i < Vertices.Count));

  public void Append(Mesh other)
  {
    int offset = Vertices.Count;
    Vertices.AddRange(other.Vertices);
    foreach (var f in other.Faces) Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
  }

  /// <summary>One mesh per face: a quad face stays a quad, other polygons are split into a fan of triangles.</summary>
  public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
  {
    var meshes = new List<Mesh>();
    foreach (var face in brep.Faces)
    {
      var mesh = new Mesh();
      foreach (var p in face.Points) mesh.Vertices.Add(p);
      if (face.Points.Count == 4) mesh.Faces.AddFace(0, 1, 2, 3);
      else
        for (int i = 1; i + 1 < face.Points.Count; i++) mesh.Faces.AddFace(0, i, i + 1);
      if (mesh.Faces.Count > 0) meshes.Add(mesh);
    }
    return meshes.ToArray();
  }

  /// <summary>The control net as a mesh; density is not used, as the stand-in does not subdivide.</summary>
  public static Mesh? CreateFromSubD(SubD subd, int displayDensity) => (Mesh)subd.ControlNet.Duplicate();

  internal override GeometryRecord ToRecord() => new()
  {
    Kind = "mesh",
    Vertices = Vertices.Select(GeometryRecord.Of).ToList(),
    Faces = Faces.Select(f => new[] { f.A, f.B, f.C, f.D }).ToList()
  };

  internal override void Scale(double factor)
  {
    for (int i = 0; i < Vertices.Count; i++)
      Vertices[i] = new Point3d(Vertices[i].X * factor, Vertices[i].Y * factor, Vertices[i].Z * factor);
  }
}

public class BrepFace
{
  internal BrepFace(List<Point3d> points) => Points = points;

  /// <summary>The face's corner points, in order around it.</summary>
  public List<Point3d> Points { get; }

  internal bool IsValid => Points.Count >= 3 && Points.All(p => p.IsValid)
    && Points.Select((p, i) => p.DistanceTo(Points[(i + 1) % Points.Count])).All(d => d > 0);

  /// <summary>Merges corners closer than the tolerance, which removes zero-length edges.</summary>
  public bool RebuildEdges(double tolerance, bool rebuildSharedEdges, bool rebuildVertices)
  {
    for (int i = Points.Count - 1; i >= 0 && Points.Count > 1; i--)
      if (Points[i].DistanceTo(Points[(i + 1) % Points.Count]) <= tolerance) Points.RemoveAt(i);
    return true;
  }
}

public class Brep : GeometryBase
{
  internal Brep(IEnumerable<List<Point3d>> faces) => Faces = faces.Select(f => new BrepFace(f)).ToList();

  public List<BrepFace> Faces { get; }

  public override bool IsValid => Faces.Count > 0 && Faces.All(f => f.IsValid);

  public static Brep CreateFromBox(BoundingBox box)
  {
    Point3d P(int i) => new((i & 1) == 0 ? box.Min.X : box.Max.X, (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 4) == 0 ? box.Min.Z : box.Max.Z);
    int[][] quads = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
    return new Brep(quads.Select(q => q.Select(P).ToList()));
  }

  /// <summary>
  /// The tolerance is ignored and a brep is always returned; Rhino's method returns null when the
  /// four points cannot make a face.
  /// </summary>
  public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance) =>
    new([new List<Point3d> { a, b, c, d }]);

  public bool Repair(double tolerance)
  {
    foreach (var face in Faces) face.RebuildEdges(tolerance, true, true);
    return IsValid;
  }

  /// <summary>Drops faces left with fewer than three corners.</summary>
  public void Compact() => Faces.RemoveAll(f => f.Points.Count < 3);

  internal override GeometryRecord ToRecord() => new()
  {
    Kind = "brep",
    Polygons = Faces.Select(f => f.Points.Select(GeometryRecord.Of).ToList()).ToList()
  };

  internal override void Scale(double factor)
  {
    foreach (var face in Faces)
      for (int i = 0; i < face.Points.Count; i++)
        face.Points[i] = new Point3d(face.Points[i].X * factor, face.Points[i].Y * factor, face.Points[i].Z * factor);
  }
}

/// <summary>A planar surface bounded by a polygon.</summary>
public class Surface : GeometryBase
{
  internal Surface(List<Point3d> outline) => Outline = outline;

  internal List<Point3d> Outline { get; }

  public Brep? ToBrep() => Outline.Count >= 3 ? new Brep([Outline.ToList()]) : null;

  internal override GeometryRecord ToRecord() => new()
  {
    Kind = this is Extrusion ? "extrusion" : "surface",
    Polygons = [Outline.Select(GeometryRecord.Of).ToList()]
  };

  internal override void Scale(double factor)
  {
    for (int i = 0; i < Outline.Count; i++)
      Outline[i] = new Point3d(Outline[i].X * factor, Outline[i].Y * factor, Outline[i].Z * factor);
  }
}

public class Extrusion : Surface
{
  internal Extrusion(List<Point3d> outline) : base(outline) { }
}

public class SubD : GeometryBase
{
  SubD(Mesh controlNet) => ControlNet = controlNet;

  internal Mesh ControlNet { get; }

  public override bool IsValid => ControlNet.IsValid;

  public static SubD CreateFromMesh(Mesh mesh) => new((Mesh)mesh.Duplicate());

  internal override GeometryRecord ToRecord()
  {
    var record = ControlNet.ToRecord();
    record.Kind = "subd";
    return record;
  }

  internal override void Scale(double factor) => ControlNet.Scale(factor);
}

public class MeshingParameters
{
  public MeshingParameters() { }
  public MeshingParameters(double density) => Density = density;
  public static MeshingParameters FastRenderMesh => new(0);
  public double Density { get; }
  public double MinimumEdgeLength { get; set; }
  public double GridAngle { get; set; }
  public double GridAspectRatio { get; set; }
  public bool SimplePlanes { get; set; }
}

public class MeshCheckParameters
{
  public int NonManifoldEdgeCount { get; set; }
  public int DegenerateFaceCount { get; set; }
  public int DisjointMeshCount { get; set; }
  public int DuplicateFaceCount { get; set; }
  public int ExtremelyShortEdgeCount { get; set; }
  public int InvalidNgonCount { get; set; }
  public int NakedEdgeCount { get; set; }
  public int NonUnitVectorNormalCount { get; set; }
  public int RandomFaceNormalCount { get; set; }
  public int SelfIntersectingPairsCount { get; set; }
  public int UnusedVertexCount { get; set; }
  public int VertexFaceNormalsDifferCount { get; set; }
  public int ZeroLengthNormalCount { get; set; }
}

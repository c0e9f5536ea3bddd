// Stand-in for RhinoCommon (not the real SDK): meshes, and Breps / Surfaces / Extrusions whose
// faces are planar polygons, meshed by Mesh.CreateFromBrep. Only what the Orca plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        /// <summary>The points the bounding box is taken over.</summary>
        internal abstract IEnumerable<Point3d> Points { get; }

        /// <summary>Coordinates and topology in a fixed order, compared by GeometryEquals.</summary>
        internal abstract IEnumerable<double> Shape { get; }

        /// <summary>
        /// The accurate flag is ignored and the box always spans the stored points, whereas in
        /// RhinoCommon a box with accurate false can be looser than the geometry.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);

        /// <summary>Breps, surfaces and curves are never changed in place here, so a shallow copy is a copy.</summary>
        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();

        public static bool GeometryEquals(GeometryBase first, GeometryBase second)
            => first != null && second != null && first.GetType() == second.GetType() && first.Shape.SequenceEqual(second.Shape);

        internal static IEnumerable<double> PolygonShape(IEnumerable<Point3d[]> polygons)
        {
            foreach (var poly in polygons)
            {
                yield return poly.Length;
                foreach (var p in poly) { yield return p.X; yield return p.Y; yield return p.Z; }
            }
        }
    }

    public abstract class Curve : GeometryBase { }

    public class PolylineCurve : Curve
    {
        readonly Point3d[] _points;
        public PolylineCurve(IEnumerable<Point3d> points) { _points = points.ToArray(); }
        internal override IEnumerable<Point3d> Points => _points;
        internal override IEnumerable<double> Shape => PolygonShape(new[] { _points });
    }

    /// <summary>A planar polygon here (an Extrusion: several); Brep.CreateFromSurface takes its polygons.</summary>
    public abstract class Surface : GeometryBase
    {
        internal abstract List<Point3d[]> Polygons();
        internal override IEnumerable<Point3d> Points => Polygons().SelectMany(p => p);
        internal override IEnumerable<double> Shape => PolygonShape(Polygons());
    }

    public class PlaneSurface : Surface
    {
        readonly Point3d[] _corners;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            _corners = new[]
            {
                plane.PointAt(xExtents.T0, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T0),
                plane.PointAt(xExtents.T1, yExtents.T1), plane.PointAt(xExtents.T0, yExtents.T1),
            };
        }

        internal override List<Point3d[]> Polygons() => new List<Point3d[]> { _corners };
    }

    /// <summary>A closed planar polyline profile swept along its normal (Newell), with optional caps.</summary>
    public class Extrusion : Surface
    {
        readonly Point3d[] _profile;
        readonly Vector3d _direction;
        readonly bool _cap;

        Extrusion(Point3d[] profile, Vector3d direction, bool cap) { _profile = profile; _direction = direction; _cap = cap; }

        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            var pts = (planarCurve as PolylineCurve)?.Points.ToArray();
            // Only a closed PolylineCurve with at least four points, whose first and last points
            // are equal, is extruded; any other curve gives null, whereas RhinoCommon also
            // extrudes closed planar curves of other kinds.
            if (pts == null || pts.Length < 4 || pts[0] != pts[pts.Length - 1]) return null;
            var profile = pts.Take(pts.Length - 1).ToArray();
            return new Extrusion(profile, Mesh.PolygonNormal(profile).Unit() * height, cap);
        }

        internal override List<Point3d[]> Polygons()
        {
            int n = _profile.Length;
            var top = _profile.Select(p => p + _direction).ToArray();
            var faces = new List<Point3d[]>();
            for (int i = 0; i < n; i++)
                faces.Add(new[] { _profile[i], _profile[(i + 1) % n], top[(i + 1) % n], top[i] });
            // A positive height points the profile's normal at the top cap, so the base is reversed to face outward.
            if (_cap) { faces.Add(_profile.Reverse().ToArray()); faces.Add(top); }
            return faces;
        }

        public Brep ToBrep() => Brep.CreateFromSurface(this);
    }

    public class Brep : GeometryBase
    {
        /// <summary>
        /// Stored as bare point polygons, while RhinoCommon's Brep keeps faces, edges and vertices
        /// as topology objects with underlying surfaces and trims.
        /// </summary>
        readonly List<Point3d[]> _faces;

        internal Brep(IEnumerable<Point3d[]> faces) { _faces = faces.ToList(); }

        /// <summary>Each face is a planar polygon; counter-clockwise seen from outside.</summary>
        public IReadOnlyList<Point3d[]> Faces => _faces;
        public IReadOnlyList<Point3d> Vertices => _faces.SelectMany(f => f).Distinct().ToList();
        public IReadOnlyList<Point3d[]> Edges
            => _faces.SelectMany(f => f.Select((p, i) => new[] { p, f[(i + 1) % f.Length] })).Distinct(EdgeComparer.Instance).ToList();

        internal override IEnumerable<Point3d> Points => _faces.SelectMany(f => f);
        internal override IEnumerable<double> Shape => PolygonShape(_faces);

        public static Brep CreateFromSurface(Surface surface) => surface == null ? null : new Brep(surface.Polygons());

        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d P(int i, int j, int k) => new Point3d(i == 0 ? box.Min.X : box.Max.X, j == 0 ? box.Min.Y : box.Max.Y, k == 0 ? box.Min.Z : box.Max.Z);
            return new Brep(new[]
            {
                new[] { P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0) }, new[] { P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1) },
                new[] { P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1) }, new[] { P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0) },
                new[] { P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0) }, new[] { P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1) },
            });
        }

        sealed class EdgeComparer : IEqualityComparer<Point3d[]>
        {
            public static readonly EdgeComparer Instance = new EdgeComparer();
            public bool Equals(Point3d[] a, Point3d[] b) => (a[0] == b[0] && a[1] == b[1]) || (a[0] == b[1] && a[1] == b[0]);
            public int GetHashCode(Point3d[] e) => e[0].GetHashCode() ^ e[1].GetHashCode();
        }
    }

    /// <summary>Only MaximumEdgeLength shapes the stand-in's meshes; the other settings are kept and ignored.</summary>
    public class MeshingParameters
    {
        public MeshingParameters() { }
        public MeshingParameters(double density) { Density = density; }

        public double Density { get; set; }
        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; }
        public double GridAngle { get; set; }
        public double RefineAngle { get; set; }
        public bool RefineGrid { get; set; }
        public bool JaggedSeams { get; set; }
        public bool SimplePlanes { get; set; }
        public bool ClosedObjectPostProcess { get; set; }
        public double Tolerance { get; set; }
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsQuad => C != D;
    }

    public sealed class MeshVertexList : IEnumerable<Point3d>
    {
        internal readonly List<Point3d> Items = new List<Point3d>();
        public int Count => Items.Count;
        public Point3d this[int index] => Items[index];
        public int Add(Point3d vertex) { Items.Add(vertex); return Items.Count - 1; }
        public Point3d[] ToPoint3dArray() => Items.ToArray();
        public IEnumerator<Point3d> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> Items = new List<MeshFace>();
        public int Count => Items.Count;
        public MeshFace this[int index] => Items[index];
        public int AddFace(int a, int b, int c) { Items.Add(new MeshFace(a, b, c)); return Items.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { Items.Add(new MeshFace(a, b, c, d)); return Items.Count - 1; }
        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MeshVertexNormalList
    {
        readonly Mesh _mesh;
        internal readonly List<Vector3d> Items = new List<Vector3d>();
        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }
        public int Count => Items.Count;
        public Vector3d this[int index] => Items[index];

        /// <summary>Each vertex normal is the unitized sum of its faces' area-weighted normals.</summary>
        public bool ComputeNormals()
        {
            var sum = new Vector3d[_mesh.Vertices.Count];
            var v = _mesh.Vertices.Items;
            foreach (var f in _mesh.Faces)
            {
                int[] idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                var n = Mesh.PolygonNormal(idx.Select(i => v[i]).ToArray());
                foreach (int i in idx) sum[i] += n;
            }
            Items.Clear();
            Items.AddRange(sum.Select(n => n.Unit()));
            return true;
        }
    }

    public sealed class MeshVertexColorList
    {
        internal readonly List<Color> Items = new List<Color>();
        public int Count => Items.Count;
        public Color this[int index] => Items[index];
        public int Add(Color color) { Items.Add(color); return Items.Count - 1; }

        public bool SetColors(Color[] colors)
        {
            Items.Clear();
            Items.AddRange(colors);
            return true;
        }
    }

    public sealed class MeshNgonList
    {
        /// <summary>
        /// Always 0, since this stub keeps no n-gons, unlike a RhinoCommon mesh, which can carry
        /// them.
        /// </summary>
        public int Count => 0;
    }

    public class Mesh : GeometryBase
    {
        public Mesh() { Normals = new MeshVertexNormalList(this); }

        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; }
        public MeshVertexColorList VertexColors { get; } = new MeshVertexColorList();
        public MeshNgonList Ngons { get; } = new MeshNgonList();

        internal override IEnumerable<Point3d> Points => Vertices.Items;
        internal override IEnumerable<double> Shape
            => Vertices.Items.SelectMany(p => new[] { p.X, p.Y, p.Z })
                .Concat(Faces.Items.SelectMany(f => new double[] { f.A, f.B, f.C, f.D }));

        public override GeometryBase Duplicate() => DuplicateMesh();

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Append(this);
            return m;
        }

        /// <summary>Normals and colours survive only when both meshes carry one per vertex.</summary>
        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            bool normals = Normals.Count == offset && other.Normals.Count == other.Vertices.Count;
            bool colors = VertexColors.Count == offset && other.VertexColors.Count == other.Vertices.Count;
            Vertices.Items.AddRange(other.Vertices.Items);
            foreach (var f in other.Faces)
                Faces.Items.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            if (normals) Normals.Items.AddRange(other.Normals.Items); else Normals.Items.Clear();
            if (colors) VertexColors.Items.AddRange(other.VertexColors.Items); else VertexColors.Items.Clear();
        }

        /// <summary>Removes vertices no face uses, with their normals and colours.</summary>
        public bool Compact()
        {
            var map = Enumerable.Repeat(-1, Vertices.Count).ToArray();
            var keep = new List<int>();
            foreach (var f in Faces)
                foreach (int i in new[] { f.A, f.B, f.C, f.D })
                    if (map[i] < 0) { map[i] = keep.Count; keep.Add(i); }
            for (int k = 0; k < Faces.Count; k++)
            {
                var f = Faces.Items[k];
                Faces.Items[k] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            Reorder(Vertices.Items, keep);
            if (Normals.Count > 0) Reorder(Normals.Items, keep);
            if (VertexColors.Count > 0) Reorder(VertexColors.Items, keep);
            return true;
        }

        static void Reorder<T>(List<T> items, List<int> keep)
        {
            var kept = keep.Select(i => items[i]).ToList();
            items.Clear();
            items.AddRange(kept);
        }

        /// <summary>
        /// 0 when the mesh is open, else the sign of its enclosed volume: 1 outward, -1 inward. Vertices at
        /// the same place count as one, so unwelded meshes (such as meshed Breps) can be closed.
        /// </summary>
        public int SolidOrientation()
        {
            var topo = new Dictionary<Point3d, int>();
            int Topo(int i) { var p = Vertices[i]; if (!topo.TryGetValue(p, out int t)) topo[p] = t = topo.Count; return t; }
            var edges = new Dictionary<(int, int), int>();
            double volume = 0;
            foreach (var f in Faces)
            {
                int[] idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                for (int k = 0; k < idx.Length; k++)
                {
                    int a = Topo(idx[k]), b = Topo(idx[(k + 1) % idx.Length]);
                    var key = a < b ? (a, b) : (b, a);
                    edges.TryGetValue(key, out int n);
                    edges[key] = n + 1;
                }
                for (int k = 1; k + 1 < idx.Length; k++)
                {
                    Point3d p0 = Vertices[idx[0]], p1 = Vertices[idx[k]], p2 = Vertices[idx[k + 1]];
                    volume += Vector3d.Dot(new Vector3d(p0.X, p0.Y, p0.Z),
                        Vector3d.CrossProduct(new Vector3d(p1.X, p1.Y, p1.Z), new Vector3d(p2.X, p2.Y, p2.Z)));
                }
            }
            if (Faces.Count == 0 || edges.Values.Any(n => n != 2)) return 0;
            return volume > 0 ? 1 : volume < 0 ? -1 : 0;
        }

        /// <summary>A UV sphere: one vertex at each pole, quads between the rings, triangles at the caps.</summary>
        public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
        {
            int nx = Math.Max(3, xCount), ny = Math.Max(2, yCount);
            var m = new Mesh();
            var c = sphere.Center;
            double r = sphere.Radius;
            m.Vertices.Add(c + new Vector3d(0, 0, r));
            for (int j = 1; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    double t = Math.PI * j / ny, p = 2 * Math.PI * i / nx;
                    m.Vertices.Add(c + new Vector3d(Math.Sin(t) * Math.Cos(p), Math.Sin(t) * Math.Sin(p), Math.Cos(t)) * r);
                }
            int south = m.Vertices.Add(c + new Vector3d(0, 0, -r));
            int R(int j, int i) => 1 + (j - 1) * nx + i % nx;
            for (int i = 0; i < nx; i++)
            {
                m.Faces.AddFace(0, R(1, i), R(1, i + 1));
                for (int j = 1; j < ny - 1; j++) m.Faces.AddFace(R(j, i), R(j + 1, i), R(j + 1, i + 1), R(j, i + 1));
                m.Faces.AddFace(south, R(ny - 1, i + 1), R(ny - 1, i));
            }
            m.Normals.Items.AddRange(m.Vertices.Items.Select(v => (v - c).Unit()));
            return m;
        }

        /// <summary>
        /// One mesh per face. A four-sided face becomes a grid of quads, any other polygon is ear-clipped
        /// into triangles; both are divided so that no edge exceeds MaximumEdgeLength (when it is set).
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            double maxEdge = meshingParameters?.MaximumEdgeLength ?? 0;
            int Divisions(double length) => maxEdge > 0 ? Math.Max(1, (int)Math.Ceiling(length / maxEdge)) : 1;
            var result = new List<Mesh>();
            foreach (var poly in brep.Faces)
            {
                var m = new Mesh();
                if (poly.Length == 4)
                {
                    int nu = Divisions(Math.Max(poly[0].DistanceTo(poly[1]), poly[3].DistanceTo(poly[2])));
                    int nv = Divisions(Math.Max(poly[0].DistanceTo(poly[3]), poly[1].DistanceTo(poly[2])));
                    for (int j = 0; j <= nv; j++)
                        for (int i = 0; i <= nu; i++)
                            m.Vertices.Add(Lerp(Lerp(poly[0], poly[1], (double)i / nu), Lerp(poly[3], poly[2], (double)i / nu), (double)j / nv));
                    for (int j = 0; j < nv; j++)
                        for (int i = 0; i < nu; i++)
                        {
                            int a = j * (nu + 1) + i;
                            m.Faces.AddFace(a, a + 1, a + nu + 2, a + nu + 1);
                        }
                }
                else
                {
                    foreach (var (a, b, c) in EarClip(poly))
                    {
                        int k = Divisions(Math.Max(a.DistanceTo(b), Math.Max(b.DistanceTo(c), c.DistanceTo(a))));
                        int baseIndex = m.Vertices.Count;
                        int Index(int i, int j) => baseIndex + j * (k + 1) - j * (j - 1) / 2 + i;
                        for (int j = 0; j <= k; j++)
                            for (int i = 0; i + j <= k; i++)
                                m.Vertices.Add(a + (b - a) * ((double)i / k) + (c - a) * ((double)j / k));
                        for (int j = 0; j < k; j++)
                            for (int i = 0; i + j < k; i++)
                            {
                                m.Faces.AddFace(Index(i, j), Index(i + 1, j), Index(i, j + 1));
                                if (i + j + 1 < k) m.Faces.AddFace(Index(i + 1, j), Index(i + 1, j + 1), Index(i, j + 1));
                            }
                    }
                }
                if (m.Faces.Count == 0) continue;
                m.Normals.ComputeNormals();
                result.Add(m);
            }
            return result.ToArray();
        }

        static Point3d Lerp(Point3d a, Point3d b, double t) => a + (b - a) * t;

        internal static Vector3d PolygonNormal(Point3d[] poly)
        {
            var n = new Vector3d();
            for (int i = 0; i < poly.Length; i++)
            {
                Point3d p = poly[i], q = poly[(i + 1) % poly.Length];
                n += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
            }
            return n;
        }

        /// <summary>Ear clipping of a simple planar polygon, keeping its winding.</summary>
        static List<(Point3d, Point3d, Point3d)> EarClip(Point3d[] poly)
        {
            var normal = PolygonNormal(poly);
            var idx = Enumerable.Range(0, poly.Length).ToList();
            var tris = new List<(Point3d, Point3d, Point3d)>();
            bool Left(Point3d a, Point3d b, Point3d p) => Vector3d.Dot(Vector3d.CrossProduct(b - a, p - a), normal) >= 0;
            while (idx.Count > 3)
            {
                int n = idx.Count, ear = -1;
                for (int i = 0; i < n && ear < 0; i++)
                {
                    Point3d a = poly[idx[(i + n - 1) % n]], b = poly[idx[i]], c = poly[idx[(i + 1) % n]];
                    if (Vector3d.Dot(Vector3d.CrossProduct(b - a, c - b), normal) <= 0) continue;
                    bool empty = true;
                    for (int k = 0; k < n && empty; k++)
                    {
                        var p = poly[idx[k]];
                        if (p != a && p != b && p != c && Left(a, b, p) && Left(b, c, p) && Left(c, a, p)) empty = false;
                    }
                    if (empty) ear = i;
                }
                if (ear < 0) break;
                tris.Add((poly[idx[(ear + n - 1) % n]], poly[idx[ear]], poly[idx[(ear + 1) % n]]));
                idx.RemoveAt(ear);
            }
            if (idx.Count == 3) tris.Add((poly[idx[0]], poly[idx[1]], poly[idx[2]]));
            return tris;
        }
    }
}

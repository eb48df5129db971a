// Stand-in for Revit's geometry classes (stubs/RevitAPI, Revit can't be had here): solids, faces, geometry elements.
using System.Collections;
using ArgumentsInconsistentException = Autodesk.Revit.Exceptions.ArgumentsInconsistentException;

namespace Autodesk.Revit.DB
{
    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;

        public GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Solids, faces, curves and nested instances moved by the transform; anything else is kept as it is.
        internal GeometryElement TransformedBy(Transform transform)
        {
            return new GeometryElement(objects.Select<GeometryObject, GeometryObject>(o => o switch
            {
                Solid s => SolidUtils.CreateTransformed(s, transform),
                Curve c => c.TransformedBy(transform),
                PlanarFace f => f.TransformedBy(transform),
                GeometryInstance g => g.TransformedBy(transform),
                _ => o,
            }));
        }
    }

    public partial class GeometryInstance : GeometryObject
    {
        readonly GeometryElement symbolGeometry;
        readonly Transform transform;

        public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            this.symbolGeometry = symbolGeometry;
            this.transform = transform.Copy();
        }

        public Transform Transform => transform.Copy();

        public GeometryElement GetInstanceGeometry() => symbolGeometry.TransformedBy(transform);

        internal GeometryInstance TransformedBy(Transform outer) => new GeometryInstance(symbolGeometry, Transform.Compose(outer, transform));
    }

    public abstract partial class Face : GeometryObject
    {
        public abstract double Area { get; }
    }

    // A flat face: an outer loop and holes (closed polygons, last point not repeated), with its outward normal.
    public partial class PlanarFace : Face
    {
        internal readonly List<List<XYZ>> loops;

        internal PlanarFace(List<List<XYZ>> loops, XYZ normal)
        {
            this.loops = loops;
            FaceNormal = normal;
        }

        public XYZ FaceNormal { get; }

        public XYZ Origin => loops[0][0];

        public override double Area
        {
            get
            {
                double area = Math.Abs(PolygonMath.SignedArea(loops[0], FaceNormal));
                for (int i = 1; i < loops.Count; i++) area -= Math.Abs(PolygonMath.SignedArea(loops[i], FaceNormal));
                return area;
            }
        }

        internal PlanarFace TransformedBy(Transform t)
        {
            XYZ normal = t.OfVector(FaceNormal).Normalize();
            return new PlanarFace(loops.Select(l => l.Select(t.OfPoint).ToList()).ToList(), normal);
        }
    }

    // A straight extrusion: a planar profile (first loop the outer boundary, further loops holes; arcs
    // tessellated) swept along the vector extrusion.
    public partial class Solid : GeometryObject
    {
        const double Eps = 1.0e-7;   // feet: a point this near a face is on it, not inside

        internal readonly List<List<XYZ>> profile;
        internal readonly XYZ extrusion;
        readonly XYZ origin, normal, u, v;         // the profile plane and its in-plane axes
        readonly List<List<(double U, double V)>> flat;   // the profile in (u, v)

        internal Solid(List<List<XYZ>> profile, XYZ extrusion)
        {
            this.profile = profile;
            this.extrusion = extrusion;
            origin = profile[0][0];
            normal = PolygonMath.Normal(profile[0]);
            if (normal.DotProduct(extrusion) < 0) normal = normal.Negate();   // the normal points along the extrusion
            u = (profile[0].FirstOrDefault(p => p.DistanceTo(origin) > 1.0e-9) ?? profile[0][1]) - origin;
            u = (u - normal * u.DotProduct(normal)).Normalize();
            v = normal.CrossProduct(u);
            flat = profile.Select(l => l.Select(p => ((p - origin).DotProduct(u), (p - origin).DotProduct(v))).ToList()).ToList();
        }

        double Height => extrusion.DotProduct(normal);

        public double Volume
        {
            get
            {
                double area = Math.Abs(PolygonMath.SignedArea(profile[0], normal));
                for (int i = 1; i < profile.Count; i++) area -= Math.Abs(PolygonMath.SignedArea(profile[i], normal));
                return area * Height;
            }
        }

        // Box in model coordinates (identity transform).
        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = profile.SelectMany(l => l).SelectMany(p => new[] { p, p + extrusion }).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        // Bottom, top, then one side per profile edge; normals point outwards.
        internal IList<PlanarFace> GetPlanarFaces()
        {
            var faces = new List<PlanarFace>
            {
                new PlanarFace(profile.Select(l => l.ToList()).ToList(), normal.Negate()),
                new PlanarFace(profile.Select(l => l.Select(p => p + extrusion).ToList()).ToList(), normal),
            };
            for (int i = 0; i < profile.Count; i++)
            {
                List<XYZ> loop = profile[i];
                // The solid lies left of an edge (seen from the normal) when the outer loop runs counter-clockwise.
                bool leftInside = PolygonMath.SignedArea(loop, normal) > 0 == (i == 0);
                for (int j = 0; j < loop.Count; j++)
                {
                    XYZ a = loop[j], b = loop[(j + 1) % loop.Count];
                    XYZ n = (b - a).CrossProduct(extrusion).Normalize();   // points right of the edge
                    faces.Add(new PlanarFace(new List<List<XYZ>> { new List<XYZ> { a, b, b + extrusion, a + extrusion } },
                                             leftInside ? n : n.Negate()));
                }
            }
            return faces;
        }

        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            if (curve is not Line line) throw new NotSupportedException("The stand-in intersects solids with lines only.");
            bool inside = options == null || options.ResultType == SolidCurveIntersectionMode.CurveSegmentsInside;
            XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);

            // Along the line t = 0..1: height over the profile plane h(t) (0..Height inside) and the
            // point pushed back along the extrusion onto the profile plane, q(t) in (u, v). Both are linear in t.
            double height = Height, ha = (a - origin).DotProduct(normal), hb = (b - origin).DotProduct(normal);
            (double U, double V) Flat(XYZ p)
            {
                XYZ q = p - extrusion * ((p - origin).DotProduct(normal) / height) - origin;
                return (q.DotProduct(u), q.DotProduct(v));
            }
            var qa = Flat(a);
            var qb = Flat(b);

            var breaks = new List<double> { 0, 1 };
            if (Math.Abs(hb - ha) > 1.0e-12)
            {
                breaks.Add(-ha / (hb - ha));
                breaks.Add((height - ha) / (hb - ha));
            }
            foreach (var loop in flat)
                for (int j = 0; j < loop.Count; j++)
                    PolygonMath.Crossings(qa, qb, loop[j], loop[(j + 1) % loop.Count], breaks);

            double length = line.Length, tTol = 1.0e-9 / length;
            var ts = new List<double>();
            foreach (double t in breaks.Where(t => t >= 0 && t <= 1).OrderBy(t => t))
                if (ts.Count == 0 || t - ts[^1] > tTol) ts.Add(t);
            if (ts[^1] < 1) ts[^1] = 1;
            var spans = new List<(double T0, double T1)>();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                double tm = (ts[i] + ts[i + 1]) / 2, hm = ha + (hb - ha) * tm;
                bool isIn = hm > Eps && hm < height - Eps
                    && PolygonMath.StrictlyInside((qa.U + (qb.U - qa.U) * tm, qa.V + (qb.V - qa.V) * tm), flat, Eps);
                if (isIn != inside) continue;
                if (spans.Count > 0 && spans[^1].T1 == ts[i]) spans[^1] = (spans[^1].T0, ts[i + 1]);
                else spans.Add((ts[i], ts[i + 1]));
            }

            var segments = new List<Curve>();
            foreach (var (t0, t1) in spans)
            {
                XYZ p0 = a + (b - a) * t0, p1 = a + (b - a) * t1;
                if (p0.DistanceTo(p1) >= Curve.ShortCurveTolerance) segments.Add(Line.CreateBound(p0, p1));
            }
            return new SolidCurveIntersection(segments);
        }
    }

    public partial class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionOptions()
        {
            ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
        }

        public SolidCurveIntersectionMode ResultType { get; set; }
    }

    // The pieces of the curve, in order along it.
    public partial class SolidCurveIntersection
    {
        readonly List<Curve> segments;

        internal SolidCurveIntersection(List<Curve> segments)
        {
            this.segments = segments;
        }

        public int SegmentCount => segments.Count;

        public Curve GetCurveSegment(int index)
        {
            if (index < 0 || index >= segments.Count) throw new ArgumentOutOfRangeException(nameof(index));
            return segments[index];
        }
    }

    public static partial class GeometryCreationUtilities
    {
        // The loops must be closed and lie in one plane; the direction is used as a unit vector.
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new ArgumentsInconsistentException("No profile loops.");
            if (!(extrusionDist > 0)) throw new ArgumentsInconsistentException("The extrusion distance must be positive.");
            if (extrusionDir.GetLength() < 1.0e-9) throw new ArgumentsInconsistentException("The extrusion direction is zero.");

            var profile = new List<List<XYZ>>();
            foreach (CurveLoop loop in profileLoops)
            {
                if (!loop.IsClosed) throw new ArgumentsInconsistentException("The profile loop is not closed.");
                var points = new List<XYZ>();
                foreach (Curve c in loop)
                {
                    IList<XYZ> pts = c.Tessellate();
                    for (int i = 0; i + 1 < pts.Count; i++) points.Add(pts[i]);   // the end is the next curve's start
                }
                if (points.Count < 3) throw new ArgumentsInconsistentException("The profile loop does not enclose an area.");
                profile.Add(points);
            }

            XYZ normal = PolygonMath.Normal(profile[0]);
            if (normal.IsZeroLength()) throw new ArgumentsInconsistentException("The profile loop does not enclose an area.");
            XYZ o = profile[0][0];
            if (profile.SelectMany(l => l).Any(p => Math.Abs((p - o).DotProduct(normal)) > Curve.JoinTolerance))
                throw new ArgumentsInconsistentException("The profile loops are not in one plane.");
            XYZ dir = extrusionDir.Normalize();
            if (Math.Abs(dir.DotProduct(normal)) < 1.0e-6)
                throw new ArgumentsInconsistentException("The extrusion direction lies in the profile plane.");
            return new Solid(profile, dir * extrusionDist);
        }
    }

    public static partial class SolidUtils
    {
        // Revit takes conformal transforms only: perpendicular axes of one length (mirroring allowed).
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            XYZ x = transform.BasisX, y = transform.BasisY, z = transform.BasisZ;
            double s = x.GetLength(), tol = 1.0e-9 * Math.Max(1, s);
            if (s < 1.0e-12 || Math.Abs(y.GetLength() - s) > tol || Math.Abs(z.GetLength() - s) > tol
                || Math.Abs(x.DotProduct(y)) > tol * s || Math.Abs(y.DotProduct(z)) > tol * s || Math.Abs(z.DotProduct(x)) > tol * s)
                throw new ArgumentsInconsistentException("The transform is not conformal.");
            return new Solid(solid.profile.Select(l => l.Select(transform.OfPoint).ToList()).ToList(), transform.OfVector(solid.extrusion));
        }
    }

    // Plane polygon helpers (closed polygons, last point not repeated).
    static class PolygonMath
    {
        // Newell's normal, unit; zero for a degenerate polygon.
        internal static XYZ Normal(List<XYZ> loop)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < loop.Count; i++) sum += (loop[i] - loop[0]).CrossProduct(loop[(i + 1) % loop.Count] - loop[0]);
            return sum.GetLength() < 1.0e-12 ? XYZ.Zero : sum.Normalize();
        }

        // Positive when the loop runs counter-clockwise seen from the normal's tip.
        internal static double SignedArea(List<XYZ> loop, XYZ normal)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < loop.Count; i++) sum += (loop[i] - loop[0]).CrossProduct(loop[(i + 1) % loop.Count] - loop[0]);
            return sum.DotProduct(normal) / 2;
        }

        // Adds the parameters t of the segment p(t) = a + t (b - a) where it meets the edge c-d
        // (both ends of the overlap when they run along each other).
        internal static void Crossings((double U, double V) a, (double U, double V) b, (double U, double V) c, (double U, double V) d, List<double> ts)
        {
            double ru = b.U - a.U, rv = b.V - a.V, su = d.U - c.U, sv = d.V - c.V;
            double denom = ru * sv - rv * su, wu = c.U - a.U, wv = c.V - a.V;
            double rr = ru * ru + rv * rv;
            if (rr < 1.0e-24) return;   // the line runs along the extrusion: it meets no side edge
            if (Math.Abs(denom) > 1.0e-12 * Math.Sqrt(rr * (su * su + sv * sv)))
            {
                double t = (wu * sv - wv * su) / denom, s = (wu * rv - wv * ru) / denom;
                if (s >= -1.0e-9 && s <= 1 + 1.0e-9) ts.Add(t);
            }
            else if (Math.Abs(wu * rv - wv * ru) / Math.Sqrt(rr) < 1.0e-9)   // on one line: the edge's ends
            {
                ts.Add((wu * ru + wv * rv) / rr);
                ts.Add(((d.U - a.U) * ru + (d.V - a.V) * rv) / rr);
            }
        }

        // Inside the region (even-odd over all loops) and farther than eps from every edge.
        internal static bool StrictlyInside((double U, double V) p, List<List<(double U, double V)>> loops, double eps)
        {
            bool inside = false;
            foreach (var loop in loops)
                for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
                {
                    var (ci, cj) = (loop[i], loop[j]);
                    if (DistanceToSegment(p, cj, ci) <= eps) return false;
                    if ((ci.V > p.V) != (cj.V > p.V) && p.U < (cj.U - ci.U) * (p.V - ci.V) / (cj.V - ci.V) + ci.U) inside = !inside;
                }
            return inside;
        }

        static double DistanceToSegment((double U, double V) p, (double U, double V) a, (double U, double V) b)
        {
            double du = b.U - a.U, dv = b.V - a.V, ll = du * du + dv * dv;
            double t = ll == 0 ? 0 : Math.Clamp(((p.U - a.U) * du + (p.V - a.V) * dv) / ll, 0, 1);
            double eu = p.U - (a.U + t * du), ev = p.V - (a.V + t * dv);
            return Math.Sqrt(eu * eu + ev * ev);
        }
    }
}

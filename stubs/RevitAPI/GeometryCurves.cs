// Stand-in for Revit's geometry classes (stubs/RevitAPI, Revit can't be had here): curves, planes, curve loops.
using System.Collections;
using ArgumentsInconsistentException = Autodesk.Revit.Exceptions.ArgumentsInconsistentException;

namespace Autodesk.Revit.DB
{
    public partial class GeometryObject
    {
    }

    // A bound curve between the raw parameters param0 and param1 (a line: 0 to its length; an arc: its angles).
    public abstract partial class Curve : GeometryObject
    {
        internal const double ShortCurveTolerance = 1.0 / 256;   // Revit refuses curves shorter than this (feet)
        internal const double JoinTolerance = 0.0005;            // end points closer than this are one vertex (feet)

        internal double param0, param1;

        /// <summary>
        /// Every curve here is bound, because no unbound line or arc can be made. Revit also has
        /// unbound curves, such as those from Line.CreateUnbound, for which IsBound is false.
        /// </summary>
        public bool IsBound => true;

        public abstract double Length { get; }

        internal abstract XYZ PointAt(double raw);
        internal abstract XYZ FirstDerivative(double raw);
        internal abstract XYZ SecondDerivative(double raw);
        internal abstract double ClosestParameter(XYZ point);   // raw, clamped to the bounds
        internal abstract Curve TransformedBy(Transform transform);

        public XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index), "The index must be 0 or 1.");
            return PointAt(index == 0 ? param0 : param1);
        }

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(Raw(parameter, normalized));

        // Origin: the point; BasisX: first derivative; BasisY: second derivative; BasisZ: unit bi-normal (zero for a line).
        // Derivatives are taken with respect to the parameter as given (raw or normalized).
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double raw = Raw(parameter, normalized);
            double scale = normalized ? param1 - param0 : 1;
            XYZ d1 = FirstDerivative(raw) * scale, d2 = SecondDerivative(raw) * (scale * scale);
            XYZ binormal = d1.CrossProduct(d2);
            binormal = binormal.GetLength() < 1.0e-12 ? XYZ.Zero : binormal.Normalize();
            return new Transform(PointAt(raw), d1, d2, binormal);
        }

        public IntersectionResult Project(XYZ point)
        {
            double raw = ClosestParameter(point);
            XYZ onCurve = PointAt(raw);
            return new IntersectionResult(onCurve, raw, onCurve.DistanceTo(point));
        }

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        double Raw(double parameter, bool normalized) => normalized ? param0 + parameter * (param1 - param0) : parameter;
    }

    public partial class Line : Curve
    {
        internal readonly XYZ start, end;

        Line(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
            param0 = 0;
            param1 = start.DistanceTo(end);
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
                throw new ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Direction => (end - start).Normalize();

        public override double Length => param1;

        internal override XYZ PointAt(double raw) => start + Direction * raw;
        internal override XYZ FirstDerivative(double raw) => Direction;
        internal override XYZ SecondDerivative(double raw) => XYZ.Zero;

        internal override double ClosestParameter(XYZ point)
        {
            return Math.Clamp((point - start).DotProduct(Direction), 0, param1);
        }

        internal override Curve TransformedBy(Transform transform)
        {
            return new Line(transform.OfPoint(start), transform.OfPoint(end));
        }
    }

    // Points center + radius * (cos a * xDir + sin a * yDir) for a from param0 to param1 (radians).
    public partial class Arc : Curve
    {
        internal const double TessellationStep = Math.PI / 72;   // 2.5 degrees

        internal readonly XYZ center, xDir, yDir;
        internal readonly double radius;

        Arc(XYZ center, double radius, XYZ xDir, XYZ yDir, double startAngle, double endAngle)
        {
            this.center = center;
            this.radius = radius;
            this.xDir = xDir;
            this.yDir = yDir;
            param0 = startAngle;
            param1 = endAngle;
        }

        // Angles from the plane's XVec towards its YVec.
        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
        {
            if (!(radius > 0)) throw new ArgumentsInconsistentException("The radius must be positive.");
            double sweep = endAngle - startAngle;
            if (!(sweep > 0) || sweep > 2 * Math.PI + 1.0e-9)
                throw new ArgumentsInconsistentException("The end angle must be greater than the start angle, by at most 2 pi.");
            if (radius * sweep < ShortCurveTolerance)
                throw new ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Arc(plane.Origin, radius, plane.XVec, plane.YVec, startAngle, endAngle);
        }

        public override double Length => radius * (param1 - param0);

        internal override XYZ PointAt(double raw) => center + (xDir * Math.Cos(raw) + yDir * Math.Sin(raw)) * radius;
        internal override XYZ FirstDerivative(double raw) => (yDir * Math.Cos(raw) - xDir * Math.Sin(raw)) * radius;
        internal override XYZ SecondDerivative(double raw) => (xDir * Math.Cos(raw) + yDir * Math.Sin(raw)) * -radius;

        internal override double ClosestParameter(XYZ point)
        {
            XYZ w = point - center;
            double u = w.DotProduct(xDir), v = w.DotProduct(yDir);
            if (Math.Abs(u) < 1.0e-12 && Math.Abs(v) < 1.0e-12) return param0;   // on the axis: every point is as near
            double a = Math.Atan2(v, u);
            a = param0 + ((a - param0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
            if (a <= param1) return a;
            return point.DistanceTo(PointAt(param0)) <= point.DistanceTo(PointAt(param1)) ? param0 : param1;
        }

        internal override Curve TransformedBy(Transform transform)
        {
            XYZ x = transform.OfVector(xDir);
            return new Arc(transform.OfPoint(center), radius * x.GetLength(), x.Normalize(), transform.OfVector(yDir).Normalize(), param0, param1);
        }

        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(1, (int)Math.Ceiling((param1 - param0) / TessellationStep - 1.0e-9));
            var points = new List<XYZ>(n + 1);
            for (int i = 0; i <= n; i++) points.Add(PointAt(i == n ? param1 : param0 + (param1 - param0) * i / n));
            return points;
        }
    }

    public abstract partial class Surface : GeometryObject
    {
    }

    public partial class Plane : Surface
    {
        Plane(XYZ origin, XYZ xVec, XYZ yVec)
        {
            Origin = origin;
            XVec = xVec;
            YVec = yVec;
            Normal = xVec.CrossProduct(yVec).Normalize();
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            if (Math.Abs(basisX.GetLength() - 1) > 1.0e-6 || Math.Abs(basisY.GetLength() - 1) > 1.0e-6)
                throw new ArgumentsInconsistentException("The basis vectors must be normalized.");
            if (Math.Abs(basisX.DotProduct(basisY)) > 1.0e-6)
                throw new ArgumentsInconsistentException("The basis vectors must be orthogonal.");
            return new Plane(origin, basisX, basisY);
        }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.GetLength() < 1.0e-9) throw new ArgumentsInconsistentException("The normal must not be zero.");
            XYZ n = normal.Normalize();
            XYZ seed = Math.Abs(n.X) < 0.9 ? XYZ.BasisX : XYZ.BasisY;
            XYZ x = (seed - n * seed.DotProduct(n)).Normalize();
            return new Plane(origin, x, n.CrossProduct(x));
        }
    }

    // Curves joined end to start, in order.
    public partial class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();

        public CurveLoop()
        {
        }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }

        public void Append(Curve curve)
        {
            if (curves.Count > 0 && curves[^1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > Curve.JoinTolerance)
                throw new ArgumentsInconsistentException("The added curve is not contiguous with the existing curves.");
            curves.Add(curve);
        }

        internal bool IsClosed => curves.Count > 0 && curves[^1].GetEndPoint(1).DistanceTo(curves[0].GetEndPoint(0)) <= Curve.JoinTolerance;

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double parameter, double distance)
        {
            XYZPoint = point;
            Parameter = parameter;
            Distance = distance;
        }

        public XYZ XYZPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
    }
}

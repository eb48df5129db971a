/*
 * Snaps a section line to straight runs that the caller stores in Runs, working in a 2D (u, v)
 * plane. Align keeps a drawn line's start point and length and turns it along or square to the
 * best run it crosses or passes near, ranked by kind. If no run qualifies, it falls back to the
 * view axes. Through instead builds a cut centred on the nearest point of one run and square to
 * it, sized from the run's half width. Both return a Result in which Ok says a line exists and
 * Snapped says its direction or position was set by a run or axis.
 */
using System;
using System.Collections.Generic;

namespace MEPFilterManager
{
    /// <summary>
    /// Snaps the line being drawn so a section cuts along or across the
    /// straight runs (MEP, walls, grids) collected from the view.
    /// </summary>
    internal sealed class SectionAligner
    {
        /// <summary>
        /// Run kinds. Align ranks candidates by kind, and Through skips Grid runs.
        /// </summary>
        public const int Mep = 0, Wall = 1, Grid = 2;

        /// <summary>How far a run that the line does not cross may lie
        /// from the line's midpoint and still be snapped to.</summary>
        public const double Near = 9.842519685000001;
        public const double Tiny = 0.01;

        internal struct Run
        {
            /// <summary>
            /// HalfWidth is used only by Through, to measure a miss from the run's edge and to size
            /// the cut.
            /// </summary>
            public double U1, V1, U2, V2, HalfWidth;
            public int Kind;
            public bool Straight;
            public string Name;
            public int Owner;
            public double Length
            {
                get { double dx = U2 - U1, dv = V2 - V1; return Math.Sqrt(dx * dx + dv * dv); }
            }
        }

        internal struct Result
        {
            public bool Ok;
            public double U1, V1, U2, V2;
            public string Label;
            public bool Snapped;
        }

        public readonly List<Run> Runs = new List<Run>();
        public bool Snap = true;

        /// <summary>
        /// Cos45 decides along versus square. Cos10 lets a line within 10 degrees of an axis snap
        /// to the view when no run qualifies.
        /// </summary>
        private static readonly double Cos45 = Math.Cos(Math.PI / 4.0);
        private static readonly double Cos10 = Math.Cos(Math.PI / 18.0);

        /// <summary>Snap a freshly drawn line onto whatever it crosses or
        /// follows.</summary>
        public Result Align(double u1, double v1, double u2, double v2)
        {
            var r = new Result { U1 = u1, V1 = v1, U2 = u2, V2 = v2 };
            double du = u2 - u1, dv = v2 - v1;
            double blen = Math.Sqrt(du * du + dv * dv);
            // A line shorter than 1e-9 has no direction, so the result keeps Ok false and the
            // original points.
            if (blen < 1e-9) return r;
            r.Ok = true;
            if (!Snap) { r.Label = "Free line"; return r; }
            du /= blen; dv /= blen;
            double mu = (u1 + u2) / 2.0, mv = (v1 + v2) / 2.0;

            // Tiers rank candidates: 0 MEP crossed, 1 wall crossed, 2 MEP near, 3 wall near, 4
            // grid crossed, 5 grid near, with any other kind treated as grid. A lower tier always
            // wins; distance only breaks ties.
            int bestTier = int.MaxValue;
            double bestDist = double.MaxValue;
            double bdu = 0, bdv = 0;
            string bestName = null;
            for (int i = 0; i < Runs.Count; i++)
            {
                Run rn = Runs[i];
                if (!rn.Straight) continue;
                double rlen = rn.Length;
                if (rlen < Tiny) continue;
                double hu, hv;
                bool cross = Crosses(u1, v1, u2, v2, rn, out hu, out hv);
                // For a crossed run, the distance is from the crossing to the line's midpoint.
                // Otherwise it is from the midpoint to the run's closest point, and uncrossed runs
                // farther than Near are dropped.
                double dist = cross
                    ? Math.Sqrt((hu - mu) * (hu - mu) + (hv - mv) * (hv - mv))
                    : DistanceToRun(mu, mv, rn, out hu, out hv);
                if (!cross && dist > Near) continue;

                int tier = rn.Kind == Mep ? (cross ? 0 : 2)
                         : rn.Kind == Wall ? (cross ? 1 : 3)
                         : (cross ? 4 : 5);
                if (tier < bestTier || (tier == bestTier && dist < bestDist))
                {
                    bestTier = tier; bestDist = dist;
                    bdu = (rn.U2 - rn.U1) / rlen;
                    bdv = (rn.V2 - rn.V1) / rlen;
                    bestName = rn.Name;
                }
            }

            double nu, nv;
            if (bestName != null)
            {
                // The line counts as along the run within 45 degrees either way, because the
                // absolute dot product ignores which way the run points.
                bool along = Math.Abs(du * bdu + dv * bdv) > Cos45;
                nu = along ? bdu : -bdv;       // perpendicular is the 90 deg rotation
                nv = along ? bdv : bdu;
                r.Label = (along ? "Along the " : "Square to the ") + bestName;
            }
            else if (Math.Abs(du) >= Cos10)
            {
                nu = 1; nv = 0; r.Label = "Square to the view";
            }
            else if (Math.Abs(dv) >= Cos10)
            {
                nu = 0; nv = 1; r.Label = "Square to the view";
            }
            else
            {
                r.Label = "Free line - nothing to square to";
                return r;
            }

            // Keep the user's chosen length; only the direction is corrected.
            double len = ((u2 - u1) * nu + (v2 - v1) * nv) < 0 ? -blen : blen;
            // The start point stays fixed, and len takes the sign of the drawn vector's
            // projection, so the end stays on the drawn side. Example: run along (1,0), line (0,0)
            // to (-4,-3). The dot product 0.8 means along, and the projection -4 gives len -5 and
            // an end at (-5,0).
            r.U2 = u1 + nu * len;
            r.V2 = v1 + nv * len;
            r.Snapped = true;
            return r;
        }

        /// <summary>A section cut square through the run nearest (u, v).
        /// owner = -1 for any run within tolerance, or an index to take
        /// only that owner's runs.</summary>
        public Result Through(double u, double v, double tolerance,
                              double margin, double minHalf, bool flip, int owner)
        {
            var none = new Result();
            int best = -1;
            double bestMiss = Double.MaxValue, bestWidth = Double.MaxValue, bestDist = Double.MaxValue;
            double qu = 0, qv = 0;
            for (int i = 0; i < Runs.Count; i++)
            {
                Run r = Runs[i];
                if (r.Kind == Grid) continue;
                if (owner >= 0 && r.Owner != owner) continue;
                double nearU, nearV;
                double dist = DistanceToRun(u, v, r, out nearU, out nearV);
                double miss = Math.Max(0.0, dist - r.HalfWidth);
                // With owner -1, a run qualifies when the point lies within tolerance of its edge;
                // miss is zero anywhere inside the half width. Runs are ranked by smallest miss,
                // then narrower run, then nearest centreline. With an owner index, only centreline
                // distance counts and no tolerance applies.
                if (owner < 0 && miss > tolerance) continue;
                if (owner >= 0 ? dist >= bestDist
                    : Math.Abs(miss - bestMiss) > 1e-9 ? miss >= bestMiss
                    : Math.Abs(r.HalfWidth - bestWidth) > 1e-9 ? r.HalfWidth >= bestWidth
                    : dist >= bestDist)
                    continue;
                best = i; bestMiss = miss; bestWidth = r.HalfWidth; bestDist = dist;
                qu = nearU; qv = nearV;
            }
            if (best < 0) return none;
            Run hit = Runs[best];

            // Along the run, its own way; square lies off it to the left.
            double du = 0, dv = 1;
            double rlen = hit.Length;
            if (rlen >= Tiny)
            {
                du = (hit.U2 - hit.U1) / rlen;
                dv = (hit.V2 - hit.V1) / rlen;
                // The direction is normalised toward +v, or toward +u when the run is nearly
                // level, so a run gives the same cut whichever end it was recorded from. The flip
                // argument then reverses it.
                if (dv < -0.01 || (Math.Abs(dv) <= Tiny && du < 0)) { du = -du; dv = -dv; }
            }
            if (flip) { du = -du; dv = -dv; }
            // The cut spans half each side of the nearest point q. Example: run (0,0)-(0,10),
            // HalfWidth 0.5, margin 1, minHalf 1, point (2,4). This gives q (0,4), n (1,0), half
            // 1.5, and a cut from (-1.5,4) to (1.5,4).
            double nu = dv, nv = -du;
            double half = Math.Max(minHalf, hit.HalfWidth + margin);
            return new Result
            {
                Ok = true, Snapped = true,
                U1 = qu - nu * half, V1 = qv - nv * half,
                U2 = qu + nu * half, V2 = qv + nv * half,
                Label = "Section through the " + hit.Name
            };
        }

        private static bool Crosses(double au, double av, double bu, double bv,
                                    Run run, out double hu, out double hv)
        {
            hu = 0; hv = 0;
            double ex = bu - au, ev = bv - av;
            double fx = run.U2 - run.U1, fv = run.V2 - run.V1;
            // Solves a + t·e = r1 + s·f with both parameters in [0,1], so touching an endpoint
            // counts as a crossing. Parallel and collinear runs never cross.
            double denom = ex * fv - ev * fx;
            if (Math.Abs(denom) < 1e-12) return false; // parallel
            double t = ((run.U1 - au) * fv - (run.V1 - av) * fx) / denom;
            double s = ((run.U1 - au) * ev - (run.V1 - av) * ex) / denom;
            if (t < 0 || t > 1 || s < 0 || s > 1) return false;
            hu = au + t * ex; hv = av + t * ev;
            return true;
        }

        private static double DistanceToRun(double u, double v, Run run,
                                            out double fu, out double fv)
        {
            double dx = run.U2 - run.U1, dy = run.V2 - run.V1;
            double len2 = dx * dx + dy * dy;
            // The projection is clamped onto the segment, and a zero-length run is measured to its
            // start point.
            double s = len2 < 1e-18 ? 0.0 : Math.Max(0.0, Math.Min(1.0,
                ((u - run.U1) * dx + (v - run.V1) * dy) / len2));
            fu = run.U1 + dx * s; fv = run.V1 + dy * s;
            return Math.Sqrt((u - fu) * (u - fu) + (v - fv) * (v - fv));
        }
    }

    /// <summary>Where a drawn section would land, in screen pixels, with
    /// its depth.</summary>
    public sealed class SectionPreview
    {
        public int Left, Top, Width, Height;
        public bool HasLine;
        public double X1, Y1, X2, Y2;
        public double DepthPx;
        public string Label;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;

namespace Elderix.Engines
{
    internal static class GeometryCleaner
    {
        /// <summary>
        /// Floors both coordinates to integer cell indices and packs them into one key, with the x
        /// cell in the high 32 bits and the low 32 bits of the y cell below it. For example,
        /// x=0.25, y=1.3 and inv=10 give cells 2 and 13. The key packing inside findNear must stay
        /// identical to this.
        /// </summary>
        private static long GridKey(double x, double y, double inv)
        {
            long cx = (long)Math.Floor(x * inv);
            long cy = (long)Math.Floor(y * inv);
            return ((cx << 32) ^ (cy & 0xffffffffL));
        }

        /// <summary>Remove lines with essentially identical geometry (O(n)).</summary>
        public static void RemoveDuplicateLines(GeometryDocument doc, double tol)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<GeomLine>(doc.Lines.Count);
            // The page width is divided by 1190.55 and clamped to at least 0.0001, so a page width
            // of exactly 1190.55 gives a scale of 1 and tolerances grow in proportion to the page.
            double pageScale = Math.Max(0.0001, doc.PageWidthWorld / 1190.55);
            // The caller's tolerance is capped at 0.02 page units. With pageScale 1 and tol 0.05,
            // effTol becomes 0.02 and inv becomes 50.
            double effTol = Math.Min(tol, 0.02 * pageScale);
            double inv = 1.0 / Math.Max(1e-6, effTol);

            foreach (GeomLine l in doc.Lines)
            {
                // Lines of length 1e-5 or less are dropped outright and never reach the result.
                if (l.Length() <= 1e-5)
                    continue;
                // Endpoints are snapped by rounding to multiples of effTol, so two lines match
                // only when all four rounded integers agree.
                long x1 = (long)Math.Round(l.X1 * inv);
                long y1 = (long)Math.Round(l.Y1 * inv);
                long x2 = (long)Math.Round(l.X2 * inv);
                long y2 = (long)Math.Round(l.Y2 * inv);
                string key;
                // Endpoints are ordered lexicographically before building the key, so (0,0)-(1,0)
                // and (1,0)-(0,0) produce the same key.
                if (x1 < x2 || (x1 == x2 && y1 <= y2))
                    key = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2},{3}:{4},{5}", l.Layer, l.ColorAci, x1, y1, x2, y2);
                else
                    key = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2},{3}:{4},{5}", l.Layer, l.ColorAci, x2, y2, x1, y1);
                // HashSet.Add returns false for a repeat key, so the first line in document order
                // survives and later copies are skipped.
                if (!seen.Add(key))
                    continue;
                result.Add(l);
            }
            doc.Lines = result;
        }

        /// <summary>
        /// Merge collinear segments into polylines; optionally detect closed shapes.
        /// Hard caps on chain length to avoid runaway CPU.
        /// </summary>
        public static void ChainAndMergeLines(GeometryDocument doc, bool mergeCollinear, bool detectClosed, bool simplify)
        {
            if (doc.Lines.Count == 0 && doc.Polylines.Count == 0)
                return;

            double pageScale = Math.Max(0.0001, doc.PageWidthWorld / 1190.55);
            // Deduplication runs first with tolerance 0.02*pageScale, which equals the cap inside
            // RemoveDuplicateLines, so that cap has no further effect here.
            RemoveDuplicateLines(doc, 0.02 * pageScale);
            // The grid cell is twice endTol wide. Any endpoint within endTol of a query point
            // therefore lies in the query's cell or one of its eight neighbours.
            double endTol = 0.08 * pageScale;
            double invCell = 1.0 / Math.Max(1e-5, endTol * 2.0);
            // Each seed line can be extended at most 500 times, so a chain holds at most 502
            // points.
            const int maxExtendSteps = 500;

            if (detectClosed || mergeCollinear)
            {
                // ===== Grid-based spatial index for endpoint lookup (O(1) avg vs O(n) scan) =====
                // Key: quantized grid cell derived from endpoint coordinates.
                // Each cell stores a list of line indices with an endpoint in that cell.
                int n = doc.Lines.Count;
                // Marks lines already consumed by a chain, including each seed, so no line lands
                // in two outputs.
                bool[] used = new bool[n];
                var result = new List<GeomLine>();

                // Each line is registered under both endpoints. A short line whose ends fall in
                // one cell appears twice in that cell's list.
                var epBuckets = new Dictionary<long, List<int>>(n * 2);
                Action<double, double, int> addEndpoint = (px, py, idx) =>
                {
                    long key = GridKey(px, py, invCell);
                    List<int> lst;
                    if (!epBuckets.TryGetValue(key, out lst))
                    {
                        lst = new List<int>(4);
                        epBuckets[key] = lst;
                    }
                    lst.Add(idx);
                };
                for (int i = 0; i < n; i++)
                {
                    addEndpoint(doc.Lines[i].X1, doc.Lines[i].Y1, i);
                    addEndpoint(doc.Lines[i].X2, doc.Lines[i].Y2, i);
                }

                // Lookup line near a point within endTol using a 3x3 neighborhood of grid cells.
                Func<GeomPoint, string, int, int, int> findNear = (pt, layer, gid, aci) =>
                {
                    long gx = (long)Math.Floor(pt.X * invCell);
                    long gy = (long)Math.Floor(pt.Y * invCell);
                    for (long ddx = -1; ddx <= 1; ddx++)
                        for (long ddy = -1; ddy <= 1; ddy++)
                        {
                            long k = ((gx + ddx) << 32) ^ ((gy + ddy) & 0xffffffffL);
                            List<int> lst;
                            if (!epBuckets.TryGetValue(k, out lst))
                                continue;
                            for (int t = 0; t < lst.Count; t++)
                            {
                                int j = lst[t];
                                if (used[j]) continue;
                                if (doc.Lines[j].Layer != layer) continue;
                                if (doc.Lines[j].GroupId != gid || doc.Lines[j].ColorAci != aci) continue;
                                GeomLine o = doc.Lines[j];
                                if (pt.DistTo(new GeomPoint(o.X1, o.Y1)) <= endTol ||
                                    pt.DistTo(new GeomPoint(o.X2, o.Y2)) <= endTol)
                                    return j;
                            }
                        }
                    return -1;
                };

                // Each line still unused seeds a new chain starting from its own two endpoints.
                for (int i = 0; i < n; i++)
                {
                    if (used[i])
                        continue;
                    used[i] = true;
                    GeomLine start = doc.Lines[i];
                    List<GeomPoint> chain = new List<GeomPoint>
                    {
                        new GeomPoint(start.X1, start.Y1),
                        new GeomPoint(start.X2, start.Y2)
                    };

                    int steps = 0;
                    // Each pass adds one point. The tail is extended while a match exists, and the
                    // head is tried only when the tail finds none; the loop stops when both fail.
                    while (steps < maxExtendSteps)
                    {
                        GeomPoint tail = chain[chain.Count - 1];
                        int fwd = findNear(tail, start.Layer, start.GroupId, start.ColorAci);
                        if (fwd >= 0)
                        {
                            used[fwd] = true;
                            GeomLine o = doc.Lines[fwd];
                            GeomPoint a = new GeomPoint(o.X1, o.Y1);
                            GeomPoint b = new GeomPoint(o.X2, o.Y2);
                            // Appends the far endpoint of the matched line: if the tail is near a,
                            // b is added, otherwise a. When both ends are near the tail, b is
                            // chosen.
                            GeomPoint next = tail.DistTo(a) <= endTol ? b : a;
                            chain.Add(next);
                            steps++;
                            continue;
                        }

                        GeomPoint head = chain[0];
                        int back = findNear(head, start.Layer, start.GroupId, start.ColorAci);
                        if (back < 0)
                            break;
                        used[back] = true;
                        GeomLine o2 = doc.Lines[back];
                        GeomPoint a2 = new GeomPoint(o2.X1, o2.Y1);
                        GeomPoint b2 = new GeomPoint(o2.X2, o2.Y2);
                        // Mirrors the forward step: if the head is near b2, a2 is prepended,
                        // otherwise b2.
                        GeomPoint prev = head.DistTo(b2) <= endTol ? a2 : b2;
                        chain.Insert(0, prev);
                        steps++;
                    }

                    // Closure needs at least four points (three segments) with the ends within
                    // endTol. The duplicate last point is then removed, so a triangle chain of 4
                    // points becomes 3 points marked IsClosed.
                    bool closed = detectClosed && chain.Count >= 4
                        && chain[0].DistTo(chain[chain.Count - 1]) <= endTol;
                    if (closed)
                        chain.RemoveAt(chain.Count - 1);

                    // Chains of three or more points become new polylines appended after any
                    // existing ones. A two-point chain is an unextended seed and is re-emitted as
                    // a line.
                    if (chain.Count >= 3 || closed)
                    {
                        var pl = new GeomPolyline(start.Layer, start.ColorAci, start.LineweightMm, start.GroupId);
                        pl.Points = chain;
                        pl.IsClosed = closed;
                        doc.Polylines.Add(pl);
                    }
                    else if (chain.Count == 2)
                    {
                        result.Add(new GeomLine(chain[0].X, chain[0].Y, chain[1].X, chain[1].Y,
                            start.Layer, start.ColorAci, start.LineweightMm, start.GroupId));
                    }
                }

                // After chaining, only seeds that found no neighbour remain as lines. When neither
                // flag is set, the lines are only deduplicated.
                doc.Lines = result;
            }

            if (mergeCollinear || simplify)
            {
                // Simplification covers every polyline, both pre-existing ones and those just
                // built.
                foreach (GeomPolyline pl in doc.Polylines)
                    SimplifyCollinear(pl);
            }
        }

        /// <summary>
        /// Removes at most one vertex per pass and rescans from the start after each removal, until
        /// a full pass changes nothing or fewer than three points remain. Open polylines always
        /// keep their endpoints.
        /// </summary>
        private static void SimplifyCollinear(GeomPolyline pl)
        {
            if (pl.Points.Count < 3)
                return;
            bool changed = true;
            while (changed && pl.Points.Count >= 3)
            {
                changed = false;
                int n = pl.Points.Count;
                for (int i = 0; i < n; i++)
                {
                    if (!pl.IsClosed && (i == 0 || i == n - 1))
                        continue;
                    // Indices wrap modulo n, which matters only for closed polylines because open
                    // ones skip i=0 and i=n-1.
                    GeomPoint a = pl.Points[(i - 1 + n) % n];
                    GeomPoint b = pl.Points[i];
                    GeomPoint c = pl.Points[(i + 1) % n];
                    double ux = b.X - a.X, uy = b.Y - a.Y;
                    double vx = c.X - b.X, vy = c.Y - b.Y;
                    double lu = Math.Sqrt(ux * ux + uy * uy);
                    double lv = Math.Sqrt(vx * vx + vy * vy);
                    // A vertex adjacent to a segment shorter than 1e-4 is treated as a duplicate
                    // and removed.
                    if (lu < 1e-4 || lv < 1e-4)
                    {
                        pl.Points.RemoveAt(i);
                        changed = true;
                        break;
                    }
                    // After dividing by both lengths, cross is the absolute sine and dot is the
                    // cosine of the turn angle. For a=(0,0), b=(1,0.001), c=(2,0): cross≈0.002 and
                    // dot≈0.999998, so b is removed. A reversal, with dot near -1, is kept.
                    double cross = Math.Abs(ux * vy - uy * vx) / (lu * lv);
                    double dot = (ux * vx + uy * vy) / (lu * lv);
                    if (cross < 5e-3 && dot > 0.99)
                    {
                        pl.Points.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each open polyline with at least five points is tested against the circle through its
        /// first, middle and last points. If every point fits, the polyline is replaced by an arc;
        /// otherwise it is kept unchanged.
        /// </summary>
        public static void ReconstructCircularArcs(GeometryDocument doc)
        {
            var keep = new List<GeomPolyline>(doc.Polylines.Count);
            foreach (GeomPolyline pl in doc.Polylines)
            {
                if (pl.IsClosed || pl.Points.Count < 5)
                {
                    keep.Add(pl);
                    continue;
                }
                GeomPoint p1 = pl.Points[0];
                GeomPoint p2 = pl.Points[pl.Points.Count / 2];
                GeomPoint p3 = pl.Points[pl.Points.Count - 1];
                // det is four times the signed area of triangle p1-p2-p3. A value near zero means
                // the points are nearly collinear and have no finite circumcircle.
                double det = 2.0 * (p1.X * (p2.Y - p3.Y) + p2.X * (p3.Y - p1.Y) + p3.X * (p1.Y - p2.Y));
                if (Math.Abs(det) < 1e-6)
                {
                    keep.Add(pl);
                    continue;
                }
                double b1 = p1.X * p1.X + p1.Y * p1.Y;
                double b2 = p2.X * p2.X + p2.Y * p2.Y;
                double b3 = p3.X * p3.X + p3.Y * p3.Y;
                // Circumcenter from the standard three-point formula, using the squared norms
                // b1..b3 and the same det.
                double cx = (b1 * (p2.Y - p3.Y) + b2 * (p3.Y - p1.Y) + b3 * (p1.Y - p2.Y)) / det;
                double cy = (b1 * (p3.X - p2.X) + b2 * (p1.X - p3.X) + b3 * (p2.X - p1.X)) / det;
                double r = Math.Sqrt((p1.X - cx) * (p1.X - cx) + (p1.Y - cy) * (p1.Y - cy));
                // Rejects degenerate circles with radius 1e-3 or less and near-straight runs whose
                // radius exceeds 1e6.
                if (r <= 1e-3 || r > 1e6)
                {
                    keep.Add(pl);
                    continue;
                }
                bool ok = true;
                foreach (GeomPoint p in pl.Points)
                {
                    double dr = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
                    // Allows 0.5% relative deviation: with r=10, any point outside the 9.95 to
                    // 10.05 distance range rejects the fit.
                    if (Math.Abs(dr - r) / r > 5e-3)
                    {
                        ok = false;
                        break;
                    }
                }
                if (!ok)
                {
                    keep.Add(pl);
                    continue;
                }
                // Endpoint angles are converted to degrees and shifted into the range 0 to 360.
                double a1 = Math.Atan2(p1.Y - cy, p1.X - cx) * 180.0 / Math.PI;
                double a3 = Math.Atan2(p3.Y - cy, p3.X - cx) * 180.0 / Math.PI;
                if (a1 < 0) a1 += 360.0;
                if (a3 < 0) a3 += 360.0;
                // A non-negative cross means p1→p2→p3 turns left, so the arc runs from p1 to p3.
                // Otherwise start and end are swapped, so the sweep from s to e is always
                // counterclockwise in a y-up frame.
                double cross2 = (p2.X - p1.X) * (p3.Y - p2.Y) - (p2.Y - p1.Y) * (p3.X - p2.X);
                double s = cross2 >= 0 ? a1 : a3;
                double e = cross2 >= 0 ? a3 : a1;
                doc.Arcs.Add(new GeomArc(cx, cy, r, s, e, pl.Layer, pl.ColorAci, pl.LineweightMm));
            }
            // Polylines converted to arcs are dropped; all others keep their original order.
            doc.Polylines = keep;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Elderix.Engines
{
    /// <summary>
    /// Recognizes repeated geometric symbols in a (CAD) drawing and converts
    /// them into DXF INSERT references.
    ///
    /// Two complementary passes:
    ///   1. SYMBOL-BY-GROUP-ID: Re-assembles primitives that share a common source
    ///      entity id into symbols.
    ///   2. GEOMETRIC CONNECTIVITY: Traverses the adjacency of the remaining short
    ///      segments and forms clusters of connected polylines/lines.
    /// Each cluster is reduced to a scale- and rotation-invariant signature, so that
    /// recurring symbols collapse into shared BLOCK definitions referenced by INSERT
    /// entities. The source lines and polylines consumed by a symbol are removed
    /// from the document.
    /// </summary>
    internal static class BlockRecognizer
    {
        public static void RecognizeBlocks(ConversionContext ctx, GeometryDocument doc)
        {
            if (!ctx.BlockDetectRepeated) return;

            // 1. COLLECT CANDIDATE SEGMENTS.
            //    The tolerance is derived from the drawing scale (ctx.ScaleFactor), not from
            //    the drawing extents. Only polylines of at most 35 points whose bounding box
            //    fits into the maximum symbol size, and lines no longer than that size,
            //    become segment sources; larger geometry is left intact.
            var symbolTol = Math.Max(0.0001, (ctx.ScaleFactor > 0 ? ctx.ScaleFactor : 2540.0) / 72.0);
            // With symbolTol ≈ 35.28 the maximum symbol size is about 3175 units.
            var maxSymLen = 90.0 * symbolTol;
            var pool = new List<SourceSeg>();
            // The cap is checked once per polyline, so the last polyline's segments are all added
            // and the pool can slightly exceed 120,000.
            for (var pi = 0; pi < doc.Polylines.Count && pool.Count < 120_000; pi++) {
                var pl = doc.Polylines[pi];
                if (pl.Points.Count < 2 || pl.Points.Count > 35) continue;
		double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
		for (var k = 0; k < pl.Points.Count; k++) {
			if (pl.Points[k].X < minX) minX = pl.Points[k].X;
			if (pl.Points[k].Y < minY) minY = pl.Points[k].Y;
			if (pl.Points[k].X > maxX) maxX = pl.Points[k].X;
			if (pl.Points[k].Y > maxY) maxY = pl.Points[k].Y;
		}
		if (maxX - minX > maxSymLen || maxY - minY > maxSymLen) continue;
                for (var i = 0; i + 1 < pl.Points.Count; i++)
                        pool.Add(new SourceSeg {
                            Seg = new GeomLine(pl.Points[i].X, pl.Points[i].Y, pl.Points[i + 1].X, pl.Points[i + 1].Y, pl.Layer, pl.ColorAci, pl.LineweightMm, pl.GroupId),
                            LineIdx = -1,
                            PolyIdx = pi,
                            GroupId = pl.GroupId
                        });
                if (pl.IsClosed && pl.Points.Count >= 3) {
                    var a = pl.Points[pl.Points.Count - 1];
                    var b = pl.Points[0];
                    // A closed polyline that already repeats its first point would otherwise get a
                    // zero-length closing segment.
                    if (a.DistTo(b) > 1e-5)
                    pool.Add(new SourceSeg {
                            Seg = new GeomLine(a.X, a.Y, b.X, b.Y, pl.Layer, pl.ColorAci, pl.LineweightMm, pl.GroupId),
                            LineIdx = -1,
                            PolyIdx = pi,
                            GroupId = pl.GroupId
                        });
                }
            }
            for (var li = 0; li < doc.Lines.Count && pool.Count < 120_000; li++) {
                var len = doc.Lines[li].Length();
                // Lines shorter than 1e-3 are skipped. Lines longer than the symbol size are left
                // intact.
                if (len < 1e-3 || len > maxSymLen) continue;
                pool.Add(new SourceSeg {
                        Seg = doc.Lines[li],
                        LineIdx = li,
                        PolyIdx = -1,
                        GroupId = doc.Lines[li].GroupId
                    });
            }

            var count = pool.Count;
            // Every cluster needs at least three segments.
            if (count < 3) return;

            // 2. KEY SYMBOLS BY SOURCE ID (before any coordinate clustering).
            //    Segments carrying a source group id are grouped by that id; groups of
            //    3-80 primitives become symbol clusters. All grouped segments are marked
            //    as consumed and excluded from the geometric pass below.
            var visited = new bool[count];
            var symbolClusters = new List<Cluster>();
            var groupIndex = new Dictionary<int, List<int>>();
            for (var i = 0; i < count; i++) {
                var groupId = pool[i].GroupId;
                // A zero or negative id means no source group.
                if (groupId <= 0) continue;
                // Marked visited even if the group is later rejected by size, so grouped segments
                // never enter the geometric pass.
                visited[i] = true;
                if (!groupIndex.TryGetValue(groupId, out var groupMembers)) {
                    groupMembers = new List<int>(8);
                    groupIndex[groupId] = groupMembers;
                }
                groupMembers.Add(i);
            }
            foreach (var entry in groupIndex) {
                if (entry.Value.Count < 3 || entry.Value.Count > 80) continue;
                var groupCluster = BuildCluster(pool, entry.Value);
                if (groupCluster != null) symbolClusters.Add(groupCluster);
            }

            // 3. SPATIALLY HASH THE REMAINING (GEOMETRIC) SEGMENTS.
            //    Both endpoints of each segment are put into a uniform grid
            //    (cell size = 2 * touch tolerance), so that neighbours are only searched
            //    in the 3x3 cell neighbourhood of an endpoint.
            var cell = symbolTol * 0.25;
            // Grid cells are twice the touch tolerance wide. With ScaleFactor unset, symbolTol =
            // 2540/72 ≈ 35.28, the tolerance is ≈ 8.82 and cells are ≈ 17.64 wide. Any endpoint
            // within tolerance therefore lies in the same or an adjacent cell, and a 3x3 search
            // finds it.
            var invCell = 1.0 / Math.Max(1e-5, cell * 2.0);

            var cellBuckets = new Dictionary<long, List<int>>(count);
            Action<double, double, int> addToCell = (px, py, idx) => {
                // Floor rather than a cast, so -0.5 and 0.5 fall into different cells.
                var cx = (long)Math.Floor(px * invCell);
                var cy = (long)Math.Floor(py * invCell);
                // Packs the cell column into the high 32 bits and the row into the low 32. Masking
                // the row stops a negative row's sign bits from overwriting the column. The
                // neighbour lookup below must build its keys the same way.
                var key = (cx << 32) ^ (cy & 0xFFFFFFFFL);
                if (!cellBuckets.TryGetValue(key, out var bucket)) {
                    bucket = new List<int>(4);
                    cellBuckets[key] = bucket;
                }
                bucket.Add(idx);
            };
            var polyLineIndex = new Dictionary<int, List<int>>();
            for (var i = 0; i < count; i++) {
                if (visited[i]) continue;
                addToCell(pool[i].Seg.X1, pool[i].Seg.Y1, i);
                addToCell(pool[i].Seg.X2, pool[i].Seg.Y2, i);
                if (pool[i].PolyIdx >= 0) {
                    if (!polyLineIndex.TryGetValue(pool[i].PolyIdx, out var plBucket)) {
                        plBucket = new List<int>(8);
                        polyLineIndex[pool[i].PolyIdx] = plBucket;
                    }
                    plBucket.Add(i);
                }
            }

            // 4. CONNECTED-COMPONENT CLUSTERING.
            for (var start = 0; start < count; start++) {
                if (visited[start]) continue;
                var queue = new Queue<int>();
                var cluster = new List<int>();
                queue.Enqueue(start);
                visited[start] = true;
                while (queue.Count > 0) {
                    var idx = queue.Dequeue();
                    cluster.Add(idx);
                    // Segments already queued are still dequeued and counted, so a cluster can
                    // exceed 65 and is then dropped by the 60 limit below. Its segments stay
                    // visited and never join another cluster.
                    if (cluster.Count > 65) continue; // stop expanding oversized components
                    var ss = pool[idx];

                    // Segments of the same polyline always belong to the same cluster.
                    if (ss.PolyIdx >= 0 && polyLineIndex.TryGetValue(ss.PolyIdx, out var children)) {
                        for (var k = 0; k < children.Count; k++) {
                            var child = children[k];
                            if (visited[child]) continue;
                            visited[child] = true;
                            queue.Enqueue(child);
                        }
                    }

                    var coords = new[] { ss.Seg.X1, ss.Seg.Y1, ss.Seg.X2, ss.Seg.Y2 };
                    for (var e = 0; e < 4; e += 2) {
                        var cgx = (long)Math.Floor(coords[e] * invCell);
                        var cgy = (long)Math.Floor(coords[e + 1] * invCell);
                        for (long dx = -1; dx <= 1; dx++)
                        for (long dy = -1; dy <= 1; dy++) {
                            var key = ((cgx + dx) << 32) ^ ((cgy + dy) & 0xFFFFFFFFL);
                            if (!cellBuckets.TryGetValue(key, out var bucket)) continue;
                            for (var b = 0; b < bucket.Count; b++) {
                                var ni = bucket[b];
                                if (visited[ni]) continue;
                                if (!SegmentsTouch(ss.Seg, pool[ni].Seg, cell)) continue;
                                visited[ni] = true;
                                queue.Enqueue(ni);
                            }
                        }
                    }
                }

                // Only components of 3-60 primitives are symbol candidates.
                if (cluster.Count < 3 || cluster.Count > 60) continue;
                var cl = BuildCluster(pool, cluster);
                if (cl != null) symbolClusters.Add(cl);
            }

            // 5. Emit symbol DEFINITIONS + INSERTs for signatures that occur at least twice.
            {
                // Only signatures seen at least twice are kept, most frequent first and at most
                // 120. Symbol numbering follows this order, and ties keep GroupBy's first-seen
                // order because OrderByDescending is stable.
                var symbolGroups = symbolClusters
                    .GroupBy(c => c.Signature)
                    .Where(g => g.Count() >= 2)
                    .OrderByDescending(g => g.Count())
                    .Take(120)
                    .ToList();
                if (symbolGroups.Count == 0) return;
                var recognizedLineIndices = new HashSet<int>();
                var recognizedPolylineIndices = new HashSet<int>();
                var symbolNumber = 1;
                foreach (var grp in symbolGroups) {
                    var members = grp.ToList();
                    // The first member's geometry, at its own size, becomes the definition, centred
                    // and unrotated. Its insert therefore gets scale 1 and rotation equal to its
                    // reference angle. A member with Scale 20 against rep.Scale 10 gets scale 2.
                    var rep = members[0];
                    var symbolName = string.Format(CultureInfo.InvariantCulture, "ELDERIX_SYM_{0:000}", symbolNumber++);
                    // With BlockCreateAuto off, nothing is emitted or removed, though symbol
                    // numbers still advance.
                    if (ctx.BlockCreateAuto) {
                        var def = new GeomBlockDef(symbolName);
                        // Keeps the first member's size: shift to the centre, then rotate by
                        // minus the reference angle.
                        var cosInv = Math.Cos(-rep.RefAngleRad);
                        var sinInv = Math.Sin(-rep.RefAngleRad);
                        foreach (var seg in rep.Segs) {
                            var x1 = seg.X1 - rep.Cx;
                            var y1 = seg.Y1 - rep.Cy;
                            var x2 = seg.X2 - rep.Cx;
                            var y2 = seg.Y2 - rep.Cy;
                            var nx1 = x1 * cosInv - y1 * sinInv;
                            var ny1 = x1 * sinInv + y1 * cosInv;
                            var nx2 = x2 * cosInv - y2 * sinInv;
                            var ny2 = x2 * sinInv + y2 * cosInv;
                            // Definition lines go on layer "0" with group id 0. Each insert
                            // carries its member's own layer and colour.
                            def.Lines.Add(new GeomLine(nx1, ny1, nx2, ny2, "0",
                                seg.ColorAci, seg.LineweightMm, 0));
                        }
                        doc.Blocks.Add(def);
                        foreach (var m in members) {
                            var scaleMul = m.Scale / Math.Max(1e-6, rep.Scale);
                            var rotDeg = m.RefAngleRad * 180.0 / Math.PI;
                            doc.Inserts.Add(new GeomInsert(symbolName, m.Cx, m.Cy, scaleMul, rotDeg,
                                m.Layer, m.PrimaryAci));
                            // A polyline is removed whole once any member consumed it.
                            foreach (var li in m.LineIndices) recognizedLineIndices.Add(li);
                            foreach (var pi in m.PolyIndices) recognizedPolylineIndices.Add(pi);
                            ctx.BlockInstances++;
                        }
                        ctx.BlocksCreated++;
                    }
                }

                // 6. Remove the consumed source geometry from the document.
                if (ctx.BlockCreateAuto && (recognizedLineIndices.Count > 0 || recognizedPolylineIndices.Count > 0)) {
                    // The lists are rebuilt rather than edited in place, so the recorded indices
                    // stay valid while filtering.
                    var newLines = new List<GeomLine>();
                    for (var i = 0; i < doc.Lines.Count; i++)
                        if (!recognizedLineIndices.Contains(i)) newLines.Add(doc.Lines[i]);
                    doc.Lines = newLines;
                    var newPolys = new List<GeomPolyline>();
                    for (var i = 0; i < doc.Polylines.Count; i++)
                        if (!recognizedPolylineIndices.Contains(i)) newPolys.Add(doc.Polylines[i]);
                    doc.Polylines = newPolys;
                }
            }
        }

        /// <summary>
        /// Two segments touch when an endpoint of one lies within tol of an endpoint of the other.
        /// An endpoint resting on the middle of a segment does not count.
        /// </summary>
        private static bool SegmentsTouch(GeomLine a, GeomLine b, double tol)
        {
            var ax1 = new GeomPoint(a.X1, a.Y1);
            var ax2 = new GeomPoint(a.X2, a.Y2);
            var bx1 = new GeomPoint(b.X1, b.Y1);
            var bx2 = new GeomPoint(b.X2, b.Y2);
            return ax1.DistTo(bx1) <= tol || ax1.DistTo(bx2) <= tol
                || ax2.DistTo(bx1) <= tol || ax2.DistTo(bx2) <= tol;
        }

        /// <summary>
        /// Returns null when every segment is shorter than 1e-4. Otherwise it sets the centroid,
        /// the scale (longest segment), the reference angle and the signature.
        /// </summary>
        private static Cluster BuildCluster(List<SourceSeg> pool, List<int> idxs)
        {
            var c = new Cluster();
            var sx = 0.0;
            var sy = 0.0;
            var n = 0;
            var maxLen = 0.0;
            foreach (var i in idxs) {
                var ss = pool[i];
                var seg = ss.Seg;
                c.Segs.Add(seg);
                if (ss.LineIdx >= 0) c.LineIndices.Add(ss.LineIdx);
                if (ss.PolyIdx >= 0) c.PolyIndices.Add(ss.PolyIdx);
                sx += seg.X1 + seg.X2;
                sy += seg.Y1 + seg.Y2;
                n += 2;
                var len = seg.Length();
                if (len > maxLen) maxLen = len;
            }
            // If every segment is shorter than 1e-4 there is no usable scale. Such clusters are
            // dropped, which keeps Scale at or above 1e-4 for the divisions later.
            if (maxLen < 1e-4) return null;
            // This is the average of all endpoints, so a vertex shared by two segments is counted
            // twice.
            c.Cx = sx / n;
            c.Cy = sy / n;
            c.Scale = maxLen;
            c.Layer = c.Segs[0].Layer;
            c.PrimaryAci = c.Segs[0].ColorAci;

            // Rotation-invariance: the directions of the longest segment(s), in both
            // orientations, are candidate reference angles; the candidate giving the
            // ordinally smallest signature is chosen.
            var refAngles = new List<double>();
            foreach (var s in c.Segs) {
                // Every segment within 1% of the longest contributes two candidates a half-turn
                // apart, so a square gives eight.
                if (s.Length() >= maxLen * 0.99) {
                    refAngles.Add(Math.Atan2(s.Y2 - s.Y1, s.X2 - s.X1));
                    refAngles.Add(Math.Atan2(s.Y1 - s.Y2, s.X1 - s.X2));
                }
            }
            string bestSig = null;
            var bestRef = 0.0;
            var invScale = 1.0 / maxLen;
            foreach (var refAng in refAngles) {
                var ca = Math.Cos(-refAng);
                var sa = Math.Sin(-refAng);
                var normSegs = new List<string>(c.Segs.Count);
                foreach (var s in c.Segs) {
                    var x1 = (s.X1 - c.Cx) * invScale;
                    var y1 = (s.Y1 - c.Cy) * invScale;
                    var x2 = (s.X2 - c.Cx) * invScale;
                    var y2 = (s.Y2 - c.Cy) * invScale;
                    // Coordinates are quantized to 1/20 of the longest segment, e.g. a normalized
                    // 0.52 becomes 10. Small differences between copies usually round to the same
                    // value.
                    var nx1 = (int)Math.Round((x1 * ca - y1 * sa) * 20.0);
                    var ny1 = (int)Math.Round((x1 * sa + y1 * ca) * 20.0);
                    var nx2 = (int)Math.Round((x2 * ca - y2 * sa) * 20.0);
                    var ny2 = (int)Math.Round((x2 * sa + y2 * ca) * 20.0);
                    // Sort each segment's endpoints lexicographically (direction-free)
                    // so signature matches independent of drawing start-point choice.
                    string seg;
                    if (nx1 > nx2 || (nx1 == nx2 && ny1 > ny2))
                        seg = string.Format(CultureInfo.InvariantCulture, "{0}:{1},{2}:{3},{4}", s.ColorAci, nx2, ny2, nx1, ny1);
                    else
                        seg = string.Format(CultureInfo.InvariantCulture, "{0}:{1},{2}:{3},{4}", s.ColorAci, nx1, ny1, nx2, ny2);
                    normSegs.Add(seg);
                }
                normSegs.Sort(StringComparer.Ordinal);
                var sig = c.Segs.Count.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(";", normSegs);
                // Keeping the ordinally smallest signature over all candidate angles makes the
                // chosen reference direction independent of the shape's rotation. On a tie the
                // first candidate wins.
                if (bestSig == null || string.CompareOrdinal(sig, bestSig) < 0) {
                    bestSig = sig;
                    bestRef = refAng;
                }
            }
            c.RefAngleRad = bestRef;
            c.Signature = bestSig;
            return c;
        }

        /// <summary>
        /// Exactly one of LineIdx and PolyIdx is non-negative; the other is -1.
        /// </summary>
        private class SourceSeg
        {
            public GeomLine Seg;
            public int LineIdx;
            public int PolyIdx;
            public int GroupId;
        }

        private class Cluster
        {
            public double Cx;
            public double Cy;
            public double Scale;
            public double RefAngleRad;
            public string Signature;
            public string Layer;
            public int PrimaryAci;
            public List<GeomLine> Segs = new List<GeomLine>();
            public HashSet<int> LineIndices = new HashSet<int>();
            public HashSet<int> PolyIndices = new HashSet<int>();
        }
    }
}

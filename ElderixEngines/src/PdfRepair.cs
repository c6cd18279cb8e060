/*
 * Rewrites the content stream of one page of a PDF and appends the result to the file as an
 * incremental revision. Tokenize splits the content into operators, each with the byte span that
 * covers its operands. Interpret replays those operators once with a small graphics-state model
 * and turns every paint into an event with its page-space box, colour, clip chain and opacity.
 * TryRepairPage runs four passes over the events and schedules replacements or deletions by event
 * index. The scheduled edits are spliced into the original bytes in start order, and
 * WriteIncremental writes a new content object, a rewritten page object and a cross-reference
 * section after the untouched original bytes. RevealInvisibleText and StripOcrGlyphs use the same
 * tokenizer, splicing and writer for two narrower edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Elderix.Engines
{
    /// <summary>
    /// Structural post-repair for vector pages. Parses the delivered PDF's own content stream,
    /// rebuilds it with measured defects fixed, and appends a fresh incremental revision:
    ///   1. Grey rectangles covered by a white image mask are removed, or replaced by a plain white rectangle.
    ///   2. Strokes hidden beneath opaque white rectangles are cut where the rectangle covers them.
    ///   3. Fills over curves are flattened, and open subpaths get explicit closure edges.
    ///   4. Rectangular fills under a smaller real clip region are replaced by the clip shape itself.
    /// </summary>
    public static class PdfRepair
    {
        public const string Version = "2";

        // Slot stride: one cut list per path segment, with headroom for curve flattening
        // (a curve is split into at most 64 pieces, starting at slot offset 10). Collision would split the wrong segment.
        private const long SlotStride = 100;

        // ------------------------------------------------------------------ tokenizer

        internal static List<COp> Tokenize(byte[] data, out bool unmeasuredImage)
        {
            // Returns one COp per operator keyword. Each record holds the operator name, the
            // operands collected since the previous operator, and a byte span that starts at the
            // first operand (or at the keyword when there are none) and ends just past the
            // keyword. The repair routines splice whole spans, so a replacement always removes an
            // operator together with its operands. unmeasuredImage reports that an inline image
            // body could not be measured, and every caller then leaves the page unchanged.
            unmeasuredImage = false;
            var list = new List<COp>();
            var lx = new PdfLexer(data, 0, data.Length);
            lx.AllowRefs = false;
            var operands = new List<object>();
            int opStart = -1;
            while (true)
            {
                lx.SkipWs();
                // The position is taken after whitespace is skipped, so a span always starts on
                // the first byte of a real token.
                int tokPos = lx.Pos;
                object t = lx.Read();
                if (t == PdfLexer.Eof) break;
                var kw = t as PdfKeyword;
                if (kw == null)
                {
                    // A stray closing bracket or '>>' is discarded here, so it never reaches the
                    // operand list of the next operator.
                    if (t == PdfLexer.ArrEnd || t == PdfLexer.DictEnd) continue;
                    // Only the first operand sets opStart, so the span stretches back over every
                    // operand of the coming operator.
                    if (opStart < 0) opStart = tokPos;
                    operands.Add(t);
                    continue;
                }
                // An operator with no operands has a span that starts at the keyword itself.
                var op = new COp { Op = kw.V, S = opStart >= 0 ? opStart : tokPos, A = operands };
                // An inline image is BI, key/value pairs, ID and then raw sample bytes. The sample
                // bytes cannot be lexed as tokens, so they are skipped by length instead.
                if (kw.V == "BI")
                {
                    // L stays -1 when the dictionary gives no numeric length, and it is passed to
                    // SkipInlineImage as -1.
                    int L = -1;
                    var dict = new Dictionary<string, object>();
                    while (true)
                    {
                        // Keys and values are read in pairs until the ID keyword or the end of the
                        // data.
                        object k = lx.Read();
                        if (k == PdfLexer.Eof) break;
                        var kk = k as PdfKeyword;
                        if (kk != null && kk.V == "ID") break;
                        object v = lx.Read();
                        var nm = k as PdfName;
                        // Only keys that are names are stored. A key that is not a name still uses
                        // up its value, so the pairing of keys and values stays aligned.
                        if (nm != null) dict[nm.V] = v;
                    }
                    // Both /L and /Length are accepted as the sample byte count. Only a numeric
                    // value is used.
                    object lv; if ((dict.TryGetValue("L", out lv) || dict.TryGetValue("Length", out lv)) && lv is double) L = (int)(double)lv;
                    lx.SkipInlineImage(L);
                    // InlineMeasured is read right after the skip. When it is false, the position
                    // after the image cannot be relied on, and the flag is passed to the caller.
                    if (!lx.InlineMeasured) unmeasuredImage = true;
                    // The image dictionary was used up by the loop above, so the BI record carries
                    // no operands. Its span runs from BI through the end of the image data.
                    op.A = new List<object>();
                }
                op.E = lx.Pos;
                list.Add(op);
                // A fresh list is needed because the finished COp keeps a reference to the old
                // one.
                operands = new List<object>();
                opStart = -1;
            }
            return list;
        }

        // ------------------------------------------------------------------ matrices

        // PDF row-vector convention: p' = p . M. Concatenation: (a . b) = a applied first, then b.
        internal static double[] Mul(double[] a, double[] b)
        {
            // Standard 2x3 affine product in row-vector form. Example: a = translate(10,0) =
            // [1,0,0,1,10,0] and b = scale 2 = [2,0,0,2,0,0] give [2,0,0,2,20,0]. The point is
            // moved first and then scaled, so the offset doubles from 10 to 20.
            return new[] {
                a[0]*b[0] + a[1]*b[2], a[0]*b[1] + a[1]*b[3],
                a[2]*b[0] + a[3]*b[2], a[2]*b[1] + a[3]*b[3],
                a[4]*b[0] + a[5]*b[2] + b[4], a[4]*b[1] + a[5]*b[3] + b[5] };
        }

        // A form's /Matrix applied before ctm; ctm alone when the form has none.
        internal static double[] FormCtm(PdfFile pdf, PdfStreamObj xs, double[] ctm)
        {
            // The form matrix is the left factor because it maps form space into the user space in
            // force at the Do, and ctm then maps that space to the page.
            var fm = pdf.ResolveArr(xs.Dict.ContainsKey("Matrix") ? xs.Dict["Matrix"] : null);
            // A missing /Matrix, or one with fewer than six entries, is treated as the identity.
            if (fm == null || fm.Count < 6) return ctm;
            return Mul(new[] { pdf.ToNum(fm[0]), pdf.ToNum(fm[1]), pdf.ToNum(fm[2]), pdf.ToNum(fm[3]), pdf.ToNum(fm[4]), pdf.ToNum(fm[5]) }, ctm);
        }

        /// <summary>
        /// Inverts an affine matrix in the same row-vector layout. It returns null when the linear
        /// part is nearly singular (|det| &lt; 1e-18), and callers take null to mean that page
        /// coordinates cannot be mapped back to user space.
        /// </summary>
        private static double[] Inv(double[] m)
        {
            double det = m[0]*m[3] - m[1]*m[2];
            if (Math.Abs(det) < 1e-18) return null;
            double a=m[3]/det, b=-m[1]/det, c=-m[2]/det, d=m[0]/det;
            // The translation of the inverse is -(e,f) multiplied by the inverted linear part, so
            // Tp(Inv(m), Tp(m, p)) gives back p.
            return new[] { a, b, c, d, -(m[4]*a + m[5]*c), -(m[4]*b + m[5]*d) };
        }

        /// <summary>
        /// Maps point (x,y) through m in the row-vector convention: x' = a x + c y + e and y' = b x
        /// + d y + f.
        /// </summary>
        private static void Tp(double[] m, double x, double y, out double ox, out double oy)
        {
            ox = m[0]*x + m[2]*y + m[4];
            oy = m[1]*x + m[3]*y + m[5];
        }

        /// <summary>
        /// Geometric-mean scale of the linear part, sqrt|det|. A CTM of [2,0,0,3,…] gives sqrt 6 ≈
        /// 2.449. Every page-space tolerance in this class is divided by this value to get a
        /// user-space tolerance.
        /// </summary>
        private static double Scale(double[] m) { return Math.Sqrt(Math.Abs(m[0]*m[3] - m[1]*m[2])); }

        /// <summary>
        /// Operands that are not numbers, such as names, arrays or strings, read as 0 instead of
        /// throwing.
        /// </summary>
        private static double D(object o) { return (o is double) ? (double)o : 0; }

        /// <summary>
        /// Formats a number for content output in invariant culture, with at most dec fraction
        /// digits and no trailing zeros. F(1.23456, 3) gives "1.235" and F(2.5, 4) gives "2.5". Any
        /// value that rounds to zero, including -0.0001 at 3 places, prints as "0", so "-0" is
        /// never written.
        /// </summary>
        private static string F(double v, int dec)
        {
            double r = Math.Round(v, dec);
            if (r == 0) return "0";
            string fmt = "0." + new string('#', dec);
            return r.ToString(fmt, CultureInfo.InvariantCulture);
        }

        // Flatness budget is 0.05 device units; coordinates are written about 20x finer than the flatness they serve.
        private static int DecFor(double userTol)
        {
            // A tolerance that is not positive or is NaN, for example one derived from a
            // degenerate CTM, falls back to 4 decimals.
            if (userTol <= 0 || double.IsNaN(userTol)) return 4;
            // Example: userTol = 0.05 (CTM scale 1) gives -log10(0.0025) ≈ 2.6, so 3 decimals. A
            // CTM scale of 100 gives userTol 0.0005, -log10(0.000025) ≈ 4.6, so 5 decimals. The
            // result is always clamped to the range 2..6.
            int d = (int)Math.Ceiling(-Math.Log10(userTol / 20.0));
            return Math.Max(2, Math.Min(6, d));
        }

        // ------------------------------------------------------------------ geometry

        private sealed class PSeg
        {
            /// <summary>
            /// One path construction step in user space. K is 'm', 'l', 'c' (v and y are stored as
            /// c), 'r' for re with x, y, w, h, or 'h' with a null P.
            /// </summary>
            public char K; public double[] P; public PSeg(char k, double[] p) { K = k; P = p; }
        }

        private sealed class ClipNode
        {
            /// <summary>
            /// One clip pushed by W/W* or by clipping text, linked through Parent to the clip it
            /// narrows, so the clip in force is the intersection of the whole chain. Flat caches
            /// the page-space polygon that ClipFlat builds on first use. BBox is the page-space box
            /// of the path's control points and is null for text clips.
            /// </summary>
            public ClipNode Parent;
            public List<PSeg> Segs;
            public double[] Ctm;
            public bool EO;
            public double[] BBox;
            public List<List<double[]>> Flat;
        }

        internal sealed class COp
        {
            /// <summary>
            /// Op is the keyword. S..E is a half-open byte span in the content buffer, and the
            /// splice code copies content up to S and resumes at E. A holds the operands in order.
            /// </summary>
            public string Op;
            public int S;
            public int E;
            public List<object> A;
        }

        /// <summary>
        /// The operators allowed between the start of a path and its painting operator. Any other
        /// operator seen while a path is open marks the resulting event Unsafe, and every repair
        /// pass skips such events.
        /// </summary>
        private static readonly HashSet<string> PathOps = new HashSet<string>
        {
            "m","l","c","v","y","re","h","W","W*","f","F","f*","B","B*","b","b*","S","s","n"
        };

        // ------------------------------------------------------------------ path sampling

        // Flatten in the user space the path was defined in. `h` adds the closing edge when the subpath is open.
        private static List<List<double[]>> FlattenSubpaths(List<PSeg> segs, double tol)
        {
            // Turns segments into polylines in user space, one list per subpath. Curves are
            // replaced by Bez samples at tolerance tol, and each re becomes its own closed loop of
            // five points.
            var subs = new List<List<double[]>>();
            List<double[]> cur = null;
            double cx = 0, cy = 0, sx = 0, sy = 0;
            foreach (PSeg s in segs)
            {
                switch (s.K)
                {
                    case 'm':
                        cur = new List<double[]>();
                        subs.Add(cur);
                        cx = sx = s.P[0]; cy = sy = s.P[1];
                        cur.Add(new[] { cx, cy });
                        break;
                    case 'l':
                        // A line with no preceding m starts an implicit subpath at the current
                        // point, which is (0,0) before any move, instead of failing.
                        if (cur == null) { cur = new List<double[]>(); subs.Add(cur); cur.Add(new[] { cx, cy }); }
                        cx = s.P[0]; cy = s.P[1];
                        cur.Add(new[] { cx, cy });
                        break;
                    case 'r':
                    {
                        double x = s.P[0], y = s.P[1], w = s.P[2], h = s.P[3];
                        // The rectangle loop repeats its first corner so that it is explicitly
                        // closed. Its origin becomes both the current point and the subpath start,
                        // as with the PDF re operator.
                        subs.Add(new List<double[]> { new[] { x, y }, new[] { x + w, y }, new[] { x + w, y + h }, new[] { x, y + h }, new[] { x, y } });
                        cx = sx = x; cy = sy = y;
                        // With cur cleared, a following l or c opens a new subpath instead of
                        // extending the rectangle loop.
                        cur = null;
                        break;
                    }
                    case 'c':
                        if (cur == null) { cur = new List<double[]>(); subs.Add(cur); cur.Add(new[] { cx, cy }); }
                        // Bez returns only the points after the start, so appending them continues
                        // the polyline without repeating the current point.
                        cur.AddRange(Bez(cx, cy, s.P[0], s.P[1], s.P[2], s.P[3], s.P[4], s.P[5], tol));
                        cx = s.P[4]; cy = s.P[5];
                        break;
                    case 'h':
                        if (cur != null)
                        {
                            // The start point is only added back when the current point is more
                            // than 1e-9 away from it, so a subpath that is already closed does not
                            // get a doubled point.
                            if (Math.Abs(cx - sx) > 1e-9 || Math.Abs(cy - sy) > 1e-9) cur.Add(new[] { sx, sy });
                            cx = sx; cy = sy;
                        }
                        break;
                }
            }
            return subs;
        }

        /// <summary>
        /// Samples a cubic Bézier at n even parameter steps t = 1/n..1, leaving out t = 0. dd is 6
        /// times the longer of the two control-polygon second differences, and ceil(sqrt(dd/(8
        /// tol))) pieces keep the chord error within tol. Example: control points (0,0), (0,10),
        /// (10,10), (10,0) with tol 0.05 give second differences of length sqrt(200) ≈ 14.14, so dd
        /// ≈ 84.85 and n = ceil(sqrt(212.1)) = 15.
        /// </summary>
        private static List<double[]> Bez(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, double tol)
        {
            double dd = 6.0 * Math.Max(Math.Sqrt(Sq(x0 - 2*x1 + x2) + Sq(y0 - 2*y1 + y2)), Math.Sqrt(Sq(x1 - 2*x2 + x3) + Sq(y1 - 2*y2 + y3)));
            int n = dd > 0 ? (int)Math.Ceiling(Math.Sqrt(dd / (8.0 * tol))) : 1;
            // At least 2 pieces, so a curve never collapses to a single chord. At most 64, which
            // matches the slot range reserved per curve in the cut bookkeeping: offsets 10..73
            // inside a stride of 100.
            n = Math.Max(2, Math.Min(64, n));
            var pts = new List<double[]>(n);
            for (int i = 1; i <= n; i++)
            {
                double t = (double)i / n, u = 1.0 - t;
                double b0 = u*u*u, b1 = 3*u*u*t, b2 = 3*u*t*t, b3 = t*t*t;
                pts.Add(new[] { b0*x0 + b1*x1 + b2*x2 + b3*x3, b0*y0 + b1*y1 + b2*y2 + b3*y3 });
            }
            return pts;
        }

        private static double Sq(double v) { return v * v; }

        /// <summary>
        /// Page-space box of every point and control point after mapping through ctm. A Bézier lies
        /// inside its control hull, so the box always contains the painted curve, though it can be
        /// larger. For a rectangle all four corners are mapped, because a rotated CTM can send any
        /// of them to an extreme.
        /// </summary>
        private static double[] PageBBox(List<PSeg> segs, double[] ctm)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            Action<double, double> add = (x, y) =>
            {
                double px, py;
                Tp(ctm, x, y, out px, out py);
                if (px < x0) x0 = px;
                if (px > x1) x1 = px;
                if (py < y0) y0 = py;
                if (py > y1) y1 = py;
            };
            foreach (PSeg s in segs)
            {
                if (s.K == 'm' || s.K == 'l') add(s.P[0], s.P[1]);
                else if (s.K == 'c') { add(s.P[0], s.P[1]); add(s.P[2], s.P[3]); add(s.P[4], s.P[5]); }
                else if (s.K == 'r')
                {
                    add(s.P[0], s.P[1]);
                    add(s.P[0] + s.P[2], s.P[1]);
                    add(s.P[0], s.P[1] + s.P[3]);
                    add(s.P[0] + s.P[2], s.P[1] + s.P[3]);
                }
            }
            // x0 > x1 only when no coordinate was seen, for example for a lone h or for the empty
            // path of a bare paint operator.
            if (x0 > x1) return null;
            return new[] { x0, y0, x1, y1 };
        }

        // Page-space box of a path that is exactly an axis-aligned rectangle, else null.
        private static double[] RectOf(List<PSeg> segs, double[] ctm)
        {
            // Two shapes qualify: a single re, or an m followed only by l segments with at most
            // one h, which must come last. After dropping a final point that repeats the start,
            // exactly four corners must remain. The corners are mapped to page space, and every
            // side must be vertical or horizontal, so a rotated or sheared rectangle gives null.
            var pts = new List<double[]>();
            if (segs.Count == 1 && segs[0].K == 'r')
            {
                double[] p = segs[0].P;
                pts.Add(new[] { p[0], p[1] });
                pts.Add(new[] { p[0] + p[2], p[1] });
                pts.Add(new[] { p[0] + p[2], p[1] + p[3] });
                pts.Add(new[] { p[0], p[1] + p[3] });
            }
            else
            {
                if (segs.Count < 4 || segs[0].K != 'm') return null;
                for (int i = 0; i < segs.Count; i++)
                {
                    PSeg s = segs[i];
                    if (s.K == 'h')
                    {
                        if (i != segs.Count - 1) return null;
                        continue;
                    }
                    if (!(s.K == 'm' && i == 0) && s.K != 'l') return null;
                    pts.Add(new[] { s.P[0], s.P[1] });
                }
                // A closing l back to the first point, within 1e-6, is removed, so m plus four l
                // counts as four corners.
                if (pts.Count == 5 && Math.Abs(pts[4][0] - pts[0][0]) < 1e-6 && Math.Abs(pts[4][1] - pts[0][1]) < 1e-6) pts.RemoveAt(4);
                if (pts.Count != 4) return null;
            }
            var dev = new List<double[]>();
            foreach (double[] pt in pts)
            {
                double x, y;
                Tp(ctm, pt[0], pt[1], out x, out y);
                dev.Add(new[] { x, y });
            }
            double x0 = dev.Min(q => q[0]), x1 = dev.Max(q => q[0]);
            double y0 = dev.Min(q => q[1]), y1 = dev.Max(q => q[1]);
            // The tolerance scales with the size of the box and is at least 0.001 units. A box 500
            // units wide allows 0.05 of slack on x.
            double ex = Math.Max(0.001, (x1 - x0) * 0.0001);
            double ey = Math.Max(0.001, (y1 - y0) * 0.0001);
            for (int i = 0; i < 4; i++)
            {
                double[] a = dev[i], b = dev[(i + 1) % 4];
                bool vert = Math.Abs(a[0] - b[0]) < ex;
                bool horiz = Math.Abs(a[1] - b[1]) < ey;
                // A side that is neither vertical nor horizontal means the shape is not
                // axis-aligned in page space.
                if (!vert && !horiz) return null;
                bool onX = Math.Abs(a[0] - x0) < ex || Math.Abs(a[0] - x1) < ex;
                bool onY = Math.Abs(a[1] - y0) < ey || Math.Abs(a[1] - y1) < ey;
                // Every corner must also lie on one of the box's vertical edges and one of its
                // horizontal edges.
                if (!onX || !onY) return null;
            }
            return new[] { x0, y0, x1, y1 };
        }

        /// <summary>
        /// Matches one specific grey level in the gray or rgb kind, within 0.003 on each channel.
        /// CMYK and other kinds never match, and neither does a null colour.
        /// </summary>
        private static bool IsGrey50(double[] c, string kind)
        {
            if (c == null) return false;
            if (kind == "gray" && c.Length == 1) return Math.Abs(c[0] - 0.50196) < 0.003;
            return kind == "rgb" && c.Length == 3 && Math.Abs(c[0] - 0.50196) < 0.003 && Math.Abs(c[1] - 0.50196) < 0.003 && Math.Abs(c[2] - 0.50196) < 0.003;
        }

        /// <summary>
        /// White means every channel above 0.999 for gray and rgb, or every ink below 0.001 for
        /// CMYK. A null colour, which is what pattern and unrecognised spaces produce, is never
        /// white.
        /// </summary>
        private static bool IsWhite(double[] c, string kind)
        {
            if (c == null) return false;
            if (kind == "gray" && c.Length == 1) return c[0] > 0.999;
            if (kind == "rgb" && c.Length == 3) return c[0] > 0.999 && c[1] > 0.999 && c[2] > 0.999;
            return kind == "cmyk" && c.Length == 4 && c[0] < 0.001 && c[1] < 0.001 && c[2] < 0.001 && c[3] < 0.001;
        }

        // ------------------------------------------------------------------ graphics state

        private sealed class Gs
        {
            /// <summary>
            /// The tracked part of the graphics state. Interpret keeps the current state in one
            /// instance, and q pushes a copy of it.
            /// </summary>
            public double[] Ctm;
            public double[] Fill;
            public string FillKind;
            public double[] Stroke;
            public string StrokeKind;
            public double Lw;
            public ClipNode Clip;
            public bool Dashed;
            public double FillAlpha = 1.0;   // ca
            public bool BmNormal = true;     // BM Normal or Compatible
            public bool NoSMask = true;      // SMask None
            public Gs() { }
            /// <summary>
            /// Every setter assigns a new array or node and never writes into the old one. A
            /// shallow copy made by q and the live state therefore never see each other's colour,
            /// matrix or clip changes.
            /// </summary>
            public Gs Copy() { return (Gs)MemberwiseClone(); }
            /// <summary>
            /// A white fill hides what lies under it only when the fill alpha is near 1, the blend
            /// mode is Normal or Compatible, and there is no soft mask. Pass 2 depends on this
            /// property.
            /// </summary>
            public bool FillOpaque { get { return FillAlpha > 0.999 && BmNormal && NoSMask; } }
            /// <summary>
            /// Modes 4 and above also add text to the clip, and Interpret uses that to push a text
            /// clip at ET.
            /// </summary>
            public int Tr;   // text render mode (3 = invisible)
        }

        // One emitted event. `Kind` 1 = path paint/clip, 2 = image XObject, 3 = other painting
        // (text, shading, inline image, form).
        private sealed class PEvt
        {
            public int Kind;       // 1 path, 2 image, 3 other
            /// <summary>
            /// An inclusive range of token indices. For a path it runs from the first construction
            /// operator (or from W or the paint itself when there is none) to the paint operator,
            /// so replacing ops[OpFirst].S..ops[OpLast].E rewrites the whole path including its
            /// operands.
            /// </summary>
            public int OpFirst, OpLast; // index into the token list
            public string Paint;   // f, F, f*, B, B*, b, b*, S, s, n
            /// <summary>
            /// This list is the path list Interpret was building. It is not modified after the
            /// paint is emitted, and a clip node created by the same paint shares it.
            /// </summary>
            public List<PSeg> Segs;
            public double[] Ctm;
            public double[] Fill;
            public string FillKind;
            public double Lw;
            public ClipNode Clip;
            public bool FillOpaque;
            public bool ClipHere;  // W/W* before this paint
            public bool ClipEO;
            public bool Unsafe;    // contains an op whose interaction we don't model
            /// <summary>
            /// Null for text, shading and inline-image events and for paths without coordinates.
            /// Passes that need geometry skip such events.
            /// </summary>
            public double[] BBox;  // page space
            public string XName;
            public bool IsMask;    // image mask whose stencil paints every sample
            /// <summary>
            /// Holds only the linear part a, b, c, d of the CTM. Pass 1 reads it to check that an
            /// image is placed without rotation or shear.
            /// </summary>
            public double[] Quad;  // unit -> page space
            public bool Dashed;
            public bool Hidden;    // inside optional content that is off by default
        }

        // ------------------------------------------------------------------ interpreter

        private static List<PEvt> Interpret(PdfFile pdf, List<COp> ops, Dictionary<string, object> res,
            out Dictionary<string, bool> maskCache, out int maskPlacements, out int finalDepth, out List<int> unmatchedQ)
        {
            // Walks the operators once, in order, and snapshots the state into a PEvt at every
            // paint. maskCache maps image XObject names to whether their stencil paints every
            // sample. maskPlacements counts image-mask Do calls. finalDepth is the number of q
            // levels still open at the end. unmatchedQ lists the token indices of Q operators that
            // had nothing to pop.
            var evts = new List<PEvt>();
            Dictionary<string, object> xobjs = pdf.RDict(res != null && res.ContainsKey("XObject") ? res["XObject"] : null);
            Dictionary<string, object> extg = pdf.RDict(res != null && res.ContainsKey("ExtGState") ? res["ExtGState"] : null);
            Dictionary<string, object> csRes = pdf.RDict(res != null && res.ContainsKey("ColorSpace") ? res["ColorSpace"] : null);
            var masks = new Dictionary<string, bool>();
            int placements = 0;
            // The starting state follows the PDF defaults: identity CTM, black gray fill and
            // stroke, and line width 1.
            var gs = new Gs { Ctm = new double[] { 1, 0, 0, 1, 0, 0 }, Fill = new double[1], FillKind = "gray", Stroke = new double[1], StrokeKind = "gray", Lw = 1 };
            var unmatched = new List<int>();
            // Set by a text show in a clipping render mode. The clip is pushed at the next ET,
            // because a text clip takes effect at the end of its text object.
            bool textClip = false;
            var stack = new Stack<Gs>();
            List<PSeg> path = null;
            int pathStart = -1;
            bool unsafeOp = false, clipHere = false, clipEO = false;
            double cx = 0, cy = 0, sx = 0, sy = 0;

            // Optional content groups that are off in the default configuration.
            var offOcgs = new HashSet<int>();
            // Reads /Root /OCProperties /D /OFF to find the optional content groups that start
            // hidden. Any failure while resolving leaves the set empty, and all marked content is
            // then treated as visible.
            try
            {
                var root = pdf.RDict(pdf.Trailer != null && pdf.Trailer.ContainsKey("Root") ? pdf.Trailer["Root"] : null);
                var ocp = root != null ? pdf.RDict(root.ContainsKey("OCProperties") ? root["OCProperties"] : null) : null;
                var dflt = ocp != null ? pdf.RDict(ocp.ContainsKey("D") ? ocp["D"] : null) : null;
                var off = dflt != null ? pdf.ResolveArr(dflt.ContainsKey("OFF") ? dflt["OFF"] : null) : null;
                if (off != null)
                    foreach (object item in off)
                    {
                        var ocRef = item as PdfRef;
                        // Groups are matched by object number only. Entries in the OFF array that
                        // are not references are ignored.
                        if (ocRef != null) offOcgs.Add(ocRef.Num);
                    }
            }
            catch { }
            // Property resources are only looked up when some group is off.
            var props = offOcgs.Count > 0 ? pdf.RDict(res != null && res.ContainsKey("Properties") ? res["Properties"] : null) : null;
            // One entry per open BMC/BDC section. An entry is true when that section or any
            // enclosing section is hidden.
            var hiddenStack = new Stack<bool>();

            for (int i = 0; i < ops.Count; i++)
            {
                COp op = ops[i];
                List<object> a = op.A;
                string o = op.Op;
                int n = a.Count;
                int evtStart = evts.Count;

                if (o == "BDC" || o == "BMC")
                {
                    // Hidden is inherited: every section nested inside a hidden one is hidden,
                    // whatever its own tag says.
                    bool hidden = hiddenStack.Count > 0 && hiddenStack.Peek();
                    // Only /OC tags whose property operand is a name found in the page's
                    // /Properties are checked. An inline property dictionary leaves the section
                    // visible.
                    if (!hidden && o == "BDC" && n >= 2 && props != null)
                    {
                        var tag = a[n - 2] as PdfName;
                        var prop = a[n - 1] as PdfName;
                        if (tag != null && tag.V == "OC" && prop != null && props.ContainsKey(prop.V))
                        {
                            var ocRef = props[prop.V] as PdfRef;
                            hidden = ocRef != null && offOcgs.Contains(ocRef.Num);
                        }
                    }
                    hiddenStack.Push(hidden);
                }
                else if (o == "EMC" && hiddenStack.Count > 0) hiddenStack.Pop();

                // This check runs before the switch, so any operator outside PathOps that appears
                // inside a path taints that path, even one the switch handles, such as cm.
                if (path != null && !PathOps.Contains(o)) unsafeOp = true;

                switch (o)
                {
                    case "m": case "l": case "c": case "v": case "y": case "re": case "h":
                        // The first construction operator opens a path, and its token index
                        // becomes OpFirst of the eventual event. unsafeOp is reset so that
                        // operators from before the path do not count against it.
                        if (path == null) { path = new List<PSeg>(); pathStart = i; unsafeOp = false; }
                        if (o == "m" && n >= 2)
                        {
                            // Operands are read from the end of the list, so extra leading
                            // operands are ignored.
                            cx = sx = D(a[n - 2]); cy = sy = D(a[n - 1]);
                            path.Add(new PSeg('m', new[] { cx, cy }));
                        }
                        else if (o == "l" && n >= 2)
                        {
                            cx = D(a[n - 2]); cy = D(a[n - 1]);
                            path.Add(new PSeg('l', new[] { cx, cy }));
                        }
                        else if (o == "c" && n >= 6)
                        {
                            path.Add(new PSeg('c', new[] { D(a[n - 6]), D(a[n - 5]), D(a[n - 4]), D(a[n - 3]), D(a[n - 2]), D(a[n - 1]) }));
                            cx = D(a[n - 2]); cy = D(a[n - 1]);
                        }
                        else if (o == "v" && n >= 4)
                        {
                            // 'v': current point replicated.
                            path.Add(new PSeg('c', new[] { cx, cy, D(a[n - 4]), D(a[n - 3]), D(a[n - 2]), D(a[n - 1]) }));
                            cx = D(a[n - 2]); cy = D(a[n - 1]);
                        }
                        else if (o == "y" && n >= 4)
                        {
                            // 'y': final control point replicated.
                            path.Add(new PSeg('c', new[] { D(a[n - 4]), D(a[n - 3]), D(a[n - 2]), D(a[n - 1]), D(a[n - 2]), D(a[n - 1]) }));
                            cx = D(a[n - 2]); cy = D(a[n - 1]);
                        }
                        else if (o == "re" && n >= 4)
                        {
                            path.Add(new PSeg('r', new[] { D(a[n - 4]), D(a[n - 3]), D(a[n - 2]), D(a[n - 1]) }));
                            cx = sx = D(a[n - 4]); cy = sy = D(a[n - 3]);
                        }
                        else if (o == "h")
                        {
                            path.Add(new PSeg('h', null));
                            cx = sx; cy = sy;
                        }
                        else unsafeOp = true;
                        break;
                    case "W": case "W*":
                        // W can come before any construction operator. An empty path is opened
                        // then, so the event still gets a start index.
                        if (path == null) { path = new List<PSeg>(); pathStart = i; }
                        clipHere = true;
                        // When both W and W* appear before a paint, the later one decides the
                        // rule.
                        clipEO = o == "W*";
                        break;
                    case "f": case "F": case "f*": case "B": case "B*": case "b": case "b*": case "S": case "s": case "n":
                    {
                        // A paint with no path, such as a lone n, still produces an event, with an
                        // empty segment list and a null BBox.
                        if (path == null) { path = new List<PSeg>(); pathStart = i; }
                        var pe = new PEvt
                        {
                            Kind = 1, OpFirst = pathStart, OpLast = i, Paint = o, Segs = path, Ctm = gs.Ctm, Fill = gs.Fill, FillKind = gs.FillKind,
                            Lw = gs.Lw, Clip = gs.Clip, FillOpaque = gs.FillOpaque, ClipHere = clipHere, ClipEO = clipEO, Unsafe = unsafeOp, Dashed = gs.Dashed
                        };
                        pe.BBox = PageBBox(path, gs.Ctm);
                        evts.Add(pe);
                        // The clip node is pushed after the event is built, so the event's own
                        // Clip is the clip in force before this W, and ClipHere records that the
                        // paint also clips. A path with no segments pushes no clip node.
                        if (clipHere && path.Count > 0)
                            gs.Clip = new ClipNode { Parent = gs.Clip, Segs = path, Ctm = gs.Ctm, EO = clipEO, BBox = pe.BBox };
                        path = null;
                        clipHere = false;
                        clipEO = false;
                        unsafeOp = false;
                        break;
                    }
                    case "q":
                        // Copy is shallow, so the clip chain and arrays are shared until a later
                        // operator replaces them.
                        stack.Push(gs.Copy());
                        break;
                    case "Q":
                        // Q with nothing to pop is recorded and leaves the state unchanged.
                        // TryRepairPage deletes these operators when it wraps the page in an extra
                        // q for markups.
                        if (stack.Count > 0) gs = stack.Pop();
                        else unmatched.Add(i);
                        break;
                    case "d":
                        if (n >= 2)
                        {
                            var dash = a[n - 2] as List<object>;
                            // An empty dash array means a solid line. Any entries make the line
                            // dashed, which keeps it out of stroke cutting.
                            gs.Dashed = dash != null && dash.Count > 0;
                        }
                        break;
                    case "Tr":
                        // The mode is truncated to an integer. Non-numeric operands read as 0.
                        if (n >= 1) gs.Tr = (int)D(a[n - 1]);
                        break;
                    case "ET":
                        if (textClip)
                        {
                            // A text clip is pushed with no segments and no box. ClipsKeepRect
                            // fails on a null BBox, and ClipIsRealRegion rejects an empty polygon,
                            // so content under a text clip is never treated as fully covered or
                            // copyable.
                            gs.Clip = new ClipNode { Parent = gs.Clip, Segs = new List<PSeg>(), Ctm = gs.Ctm, BBox = null };
                            textClip = false;
                        }
                        break;
                    case "cm":
                        // The cm matrix is the left factor: its transform applies before the
                        // existing CTM, as PDF requires.
                        if (n >= 6) gs.Ctm = Mul(new[] { D(a[n - 6]), D(a[n - 5]), D(a[n - 4]), D(a[n - 3]), D(a[n - 2]), D(a[n - 1]) }, gs.Ctm);
                        break;
                    case "w":
                        if (n >= 1) gs.Lw = D(a[n - 1]);
                        break;
                    case "g":
                        // The colour operators read components from the front of the operand list,
                        // unlike the path operators.
                        if (n >= 1) { gs.Fill = new[] { D(a[0]) }; gs.FillKind = "gray"; }
                        break;
                    case "G":
                        if (n >= 1) { gs.Stroke = new[] { D(a[0]) }; gs.StrokeKind = "gray"; }
                        break;
                    case "rg":
                        if (n >= 3) { gs.Fill = new[] { D(a[0]), D(a[1]), D(a[2]) }; gs.FillKind = "rgb"; }
                        break;
                    case "RG":
                        if (n >= 3) { gs.Stroke = new[] { D(a[0]), D(a[1]), D(a[2]) }; gs.StrokeKind = "rgb"; }
                        break;
                    case "k":
                        if (n >= 4) { gs.Fill = new[] { D(a[0]), D(a[1]), D(a[2]), D(a[3]) }; gs.FillKind = "cmyk"; }
                        break;
                    case "K":
                        if (n >= 4) { gs.Stroke = new[] { D(a[0]), D(a[1]), D(a[2]), D(a[3]) }; gs.StrokeKind = "cmyk"; }
                        break;
                    case "cs": case "CS":
                    {
                        // Setting a colour space resets the colour to that space's initial value:
                        // black for gray and rgb, 0 0 0 1 for cmyk, and null for anything else, so
                        // later white and grey tests fail for it.
                        string kind = "other";
                        var nm = n >= 1 ? a[n - 1] as PdfName : null;
                        if (nm != null) kind = ColorKind(pdf, nm.V, csRes);
                        double[] init = kind == "gray" ? new double[1]
                            : kind == "rgb" ? new double[3]
                            : kind == "cmyk" ? new double[] { 0, 0, 0, 1 }
                            : null;
                        if (o == "cs") { gs.FillKind = kind; gs.Fill = init; }
                        else { gs.StrokeKind = kind; gs.Stroke = init; }
                        break;
                    }
                    case "sc": case "scn": case "SC": case "SCN":
                    {
                        bool fill = o == "sc" || o == "scn";
                        string kind = fill ? gs.FillKind : gs.StrokeKind;
                        double[] v = null;
                        // A trailing name marks a pattern, and that leaves the colour null, as
                        // does any space of kind other. Otherwise every operand becomes a
                        // component, so the array length is whatever the stream supplied.
                        if (n >= 1 && !(a[n - 1] is PdfName) && kind != "other")
                        {
                            v = new double[n];
                            for (int j = 0; j < n; j++) v[j] = D(a[j]);
                        }
                        if (fill) gs.Fill = v;
                        else gs.Stroke = v;
                        break;
                    }
                    case "gs":
                    {
                        var nm = n >= 1 ? a[n - 1] as PdfName : null;
                        // Only ca, BM, SMask, LW and D of the named ExtGState are modelled. Other
                        // entries, stroke alpha among them, have no effect here.
                        var egs = nm != null && extg != null && extg.ContainsKey(nm.V) ? pdf.RDict(extg[nm.V]) : null;
                        if (egs == null) break;
                        object val;
                        if (egs.TryGetValue("ca", out val)) gs.FillAlpha = pdf.ToNum(val);
                        if (egs.TryGetValue("BM", out val))
                        {
                            object bm = pdf.R(val);
                            var bmArr = bm as List<object>;
                            // An array BM counts by its first entry.
                            var bmName = (bmArr != null && bmArr.Count > 0 ? pdf.R(bmArr[0]) : bm) as PdfName;
                            gs.BmNormal = bmName != null && (bmName.V == "Normal" || bmName.V == "Compatible");
                        }
                        if (egs.TryGetValue("SMask", out val))
                        {
                            var sm = pdf.R(val) as PdfName;
                            // An SMask entry other than the name /None counts as a soft mask and
                            // makes fills non-opaque.
                            gs.NoSMask = sm != null && sm.V == "None";
                        }
                        if (egs.TryGetValue("LW", out val)) gs.Lw = pdf.ToNum(val);
                        if (egs.TryGetValue("D", out val))
                        {
                            var dArr = pdf.R(val) as List<object>;
                            var dashArr = dArr != null && dArr.Count > 0 ? pdf.R(dArr[0]) as List<object> : null;
                            // D is [dashArray phase]. The dash array is tested the same way as for
                            // the d operator.
                            gs.Dashed = dashArr != null && dashArr.Count > 0;
                        }
                        break;
                    }
                    case "Do":
                    {
                        var nm = n >= 1 ? a[n - 1] as PdfName : null;
                        // An image maps the unit square, so BBox is the CTM image of (0,0)-(1,1)
                        // and Quad its linear part. A form covers its /BBox mapped by its /Matrix.
                        double[] box = { 0, 0, 1, 1 }, boxCtm = gs.Ctm;
                        // The event starts as Kind 3 and is upgraded to 2 only for images. Forms
                        // and names missing from the resources stay Kind 3, so they count as ink
                        // in pass 1.
                        var de = new PEvt { Kind = 3, OpFirst = i, OpLast = i, Ctm = gs.Ctm, Fill = gs.Fill, FillKind = gs.FillKind, Clip = gs.Clip, FillOpaque = gs.FillOpaque };
                        if (nm != null && xobjs != null && xobjs.ContainsKey(nm.V))
                        {
                            var xs = pdf.R(xobjs[nm.V]) as PdfStreamObj;
                            if (xs != null && pdf.NameOf(xs.Dict, "Subtype") == "Image")
                            {
                                de.Kind = 2;
                                de.XName = nm.V;
                                object im;
                                // Only stencil masks (/ImageMask true) are examined. Each distinct
                                // name is decoded once and then served from the masks cache.
                                if (xs.Dict.TryGetValue("ImageMask", out im) && pdf.R(im) is bool && (bool)pdf.R(im))
                                {
                                    placements++;
                                    bool paintsAll;
                                    // The cache is keyed by resource name, so repeated placements
                                    // of one mask cost a single decode.
                                    if (!masks.TryGetValue(nm.V, out paintsAll))
                                    {
                                        paintsAll = MaskPaintsAll(pdf, xs);
                                        masks[nm.V] = paintsAll;
                                    }
                                    de.IsMask = paintsAll;
                                }
                            }
                            else if (xs != null && pdf.NameOf(xs.Dict, "Subtype") == "Form")
                            {
                                var fb = pdf.ResolveArr(xs.Dict.ContainsKey("BBox") ? xs.Dict["BBox"] : null);
                                // The form /BBox is converted to x, y, w, h so that PageBBox can
                                // treat it as an 'r' segment.
                                if (fb != null && fb.Count >= 4)
                                    box = new[] { pdf.ToNum(fb[0]), pdf.ToNum(fb[1]), pdf.ToNum(fb[2]) - pdf.ToNum(fb[0]), pdf.ToNum(fb[3]) - pdf.ToNum(fb[1]) };
                                boxCtm = FormCtm(pdf, xs, gs.Ctm);
                            }
                        }
                        // For an image, box is the unit square under the CTM. For a form, box is
                        // its /BBox under the form matrix and the CTM.
                        de.BBox = PageBBox(new List<PSeg> { new PSeg('r', box) }, boxCtm);
                        // Quad is always taken from the CTM alone, even for forms.
                        de.Quad = new[] { gs.Ctm[0], gs.Ctm[1], gs.Ctm[2], gs.Ctm[3] };
                        evts.Add(de);
                        break;
                    }
                    case "BI": case "sh": case "Tj": case "TJ": case "'": case "\"":
                        // A text show in render mode 4 or above makes the text object clip at ET.
                        // Inline images and shadings never do.
                        if (o != "BI" && o != "sh" && gs.Tr >= 4) textClip = true;
                        // These events carry no BBox, so passes that need a box skip them and the
                        // ink grid never holds them.
                        evts.Add(new PEvt { Kind = 3, OpFirst = i, OpLast = i, Ctm = gs.Ctm, Clip = gs.Clip });
                        break;
                    default:
                        if (path != null) unsafeOp = true;
                        break;
                }

                // Every event emitted by this operator takes the hidden flag of the innermost open
                // section.
                if (hiddenStack.Count > 0 && hiddenStack.Peek())
                    for (int j = evtStart; j < evts.Count; j++) evts[j].Hidden = true;
            }
            maskCache = masks;
            maskPlacements = placements;
            // stack.Count is the number of q levels still open after the last operator.
            finalDepth = stack.Count;
            unmatchedQ = unmatched;
            return evts;
        }

        private static string ColorKind(PdfFile pdf, string name, Dictionary<string, object> csRes)
        {
            // Maps a colour space name to gray, rgb, cmyk or other. Names not handled here resolve
            // through the page's /ColorSpace resources, where the entry may be a name or an array
            // whose family is checked. ICCBased is classified by its stream's /N component count.
            // Families such as Indexed, Separation, DeviceN, Pattern and Lab all come out as
            // other.
            if (name == "DeviceGray" || name == "G" || name == "CalGray") return "gray";
            if (name == "DeviceRGB" || name == "RGB" || name == "CalRGB") return "rgb";
            if (name == "DeviceCMYK" || name == "CMYK") return "cmyk";
            if (csRes != null && csRes.ContainsKey(name))
            {
                object cs = pdf.R(csRes[name]);
                var arr = cs as List<object>;
                var nm = cs as PdfName;
                // The recursive call passes no resources, so a resource entry that is itself a
                // name resolves only one level deep.
                if (nm != null) return ColorKind(pdf, nm.V, null);
                if (arr != null && arr.Count >= 1)
                {
                    var family = pdf.R(arr[0]) as PdfName;
                    if (family == null) return "other";
                    if (family.V == "CalGray") return "gray";
                    if (family.V == "CalRGB") return "rgb";
                    if (family.V == "ICCBased" && arr.Count >= 2)
                    {
                        var icc = pdf.R(arr[1]) as PdfStreamObj;
                        switch (icc != null ? pdf.ToInt(icc.Dict, "N", 0) : 0)
                        {
                            case 4: return "cmyk";
                            case 3: return "rgb";
                            case 1: return "gray";
                        }
                        return "other";
                    }
                }
            }
            return "other";
        }

        // True when every sample of the stencil selects paint.
        private static bool MaskPaintsAll(PdfFile pdf, PdfStreamObj xs)
        {
            // Decodes the stencil and checks every sample. With the default Decode a 0 bit paints,
            // so every data bit must be 0. When the first Decode entry is above 0.5 a 1 bit
            // paints, so every bit must be 1. A missing size, undecodable or short data, or any
            // exception gives false.
            try
            {
                int w = pdf.ToInt(xs.Dict, "Width", 0);
                int h = pdf.ToInt(xs.Dict, "Height", 0);
                if (w <= 0 || h <= 0) return false;
                bool inverted = false;
                List<object> decode = pdf.ResolveArr(xs.Dict.ContainsKey("Decode") ? xs.Dict["Decode"] : null);
                if (decode != null && decode.Count >= 1 && pdf.ToNum(decode[0]) > 0.5) inverted = true;
                byte[] data = pdf.DecodeStream(xs);
                if (data == null) return false;
                // Rows are padded to whole bytes, so a width of 10 gives a stride of 2.
                int stride = (w + 7) / 8;
                if (data.Length < stride * h) return false;
                // With width 10, lastBits = 2 and lastMask = 0xC0 (11000000), so only the two real
                // samples in the last byte of each row are checked and the padding bits are
                // ignored. With a width that is a multiple of 8 the mask is 0xFF.
                int lastBits = w - 8 * (stride - 1);
                byte lastMask = (byte)((255 << (8 - lastBits)) & 255);
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < stride; x++)
                    {
                        byte mask = x == stride - 1 ? lastMask : (byte)255;
                        byte bits = (byte)(data[y * stride + x] & mask);
                        if (!inverted && bits != 0) return false;
                        if (inverted && bits != mask) return false;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ clip regions

        private static List<List<double[]>> ClipFlat(ClipNode c)
        {
            // Each node's polygon is built once and reused by every later test.
            if (c.Flat != null) return c.Flat;
            // A tolerance of 0.05 page units is converted into the clip's user space, and each
            // flattened point is then mapped to page space with the clip's own CTM.
            var user = FlattenSubpaths(c.Segs, 0.05 / Math.Max(1e-9, Scale(c.Ctm)));
            var flat = new List<List<double[]>>();
            foreach (List<double[]> sub in user)
            {
                var dev = new List<double[]>();
                foreach (double[] p in sub)
                {
                    double x, y;
                    Tp(c.Ctm, p[0], p[1], out x, out y);
                    dev.Add(new[] { x, y });
                }
                // A subpath with fewer than two points cannot enclose area and is dropped.
                if (dev.Count >= 2) flat.Add(dev);
            }
            c.Flat = flat;
            return flat;
        }

        /// <summary>
        /// Casts a ray toward +x from (px,py) and counts the edges it crosses. Each subpath is
        /// treated as closed by the wrap from its last point to its first. Even-odd uses the parity
        /// of the crossings. Nonzero uses the signed sum, with +1 for upward edges. The half-open
        /// test counts a vertex shared by two edges once and skips horizontal edges, so the
        /// division below never has b.y equal to a.y.
        /// </summary>
        private static bool InsideRegion(List<List<double[]>> subs, bool eo, double px, double py)
        {
            int winding = 0, crossings = 0;
            foreach (List<double[]> sub in subs)
            {
                int n = sub.Count;
                for (int i = 0; i < n; i++)
                {
                    double[] a = sub[i], b = sub[(i + 1) % n];
                    if ((a[1] <= py) != (b[1] <= py))
                    {
                        double x = a[0] + (py - a[1]) * (b[0] - a[0]) / (b[1] - a[1]);
                        if (x > px)
                        {
                            crossings++;
                            winding += b[1] > a[1] ? 1 : -1;
                        }
                    }
                }
            }
            return eo ? crossings % 2 == 1 : winding != 0;
        }

        /// <summary>
        /// True when a part of segment a–b with positive length lies inside r.
        /// </summary>
        private static bool SegHitsRect(double[] a, double[] b, double[] r)
        {
            double t0, t1;
            return Clip(a[0], a[1], b[0], b[1], r, out t0, out t1);
        }

        // Liang-Barsky: parameter range of the segment inside r.
        private static bool Clip(double x0, double y0, double x1, double y1, double[] r, out double t0, out double t1)
        {
            // Liang–Barsky clipping against r = x0, y0, x1, y1. p holds the direction along each
            // edge's inward normal and q the distance to that edge. A segment parallel to an edge
            // and outside it (p = 0, q < 0) is rejected. Example: from (-5,5) to (15,5) against
            // 0,0,10,10 gives t0 = 0.25 and t1 = 0.75.
            t0 = 0;
            t1 = 1;
            double dx = x1 - x0, dy = y1 - y0;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { x0 - r[0], r[2] - x0, y0 - r[1], r[3] - y0 };
            for (int i = 0; i < 4; i++)
            {
                if (Math.Abs(p[i]) < 1e-12)
                {
                    if (q[i] < 0) return false;
                }
                else
                {
                    double t = q[i] / p[i];
                    if (p[i] < 0) { if (t > t0) t0 = t; }
                    else if (t < t1) t1 = t;
                }
            }
            // A hit needs more than 1e-9 of parameter length, so a segment that meets r at a
            // single point does not count.
            return t1 - t0 > 1e-9;
        }

        // True when no clip in the chain cuts into the rectangle.
        private static bool ClipsKeepRect(ClipNode c, double[] r)
        {
            // Walks up to 64 clip nodes. For each node, the node's box must contain r, the centre
            // of r must lie inside the clip region, and no clip edge may cross the rectangle
            // shrunk by 2% of its shorter side. A chain deeper than 64 gives false because c is
            // not null when the loop stops. With no clip at all the result is true.
            int depth = 0;
            // Example: a 100×20 rectangle gets an inset of 0.4, so clip edges lying within 0.4 of
            // its border are tolerated.
            double inset = Math.Min(r[2] - r[0], r[3] - r[1]) * 0.02;
            double[] inner = { r[0] + inset, r[1] + inset, r[2] - inset, r[3] - inset };
            for (; c != null && depth++ < 64; c = c.Parent)
            {
                if (!(c.BBox != null && c.BBox[0] <= r[0] && c.BBox[1] <= r[1] && c.BBox[2] >= r[2] && c.BBox[3] >= r[3])) return false;
                var subs = ClipFlat(c);
                if (!InsideRegion(subs, c.EO, (r[0] + r[2]) / 2.0, (r[1] + r[3]) / 2.0)) return false;
                foreach (List<double[]> sub in subs)
                    for (int k = 0; k < sub.Count; k++)
                        if (SegHitsRect(sub[k], sub[(k + 1) % sub.Count], inner)) return false;
            }
            return c == null;
        }

        // ------------------------------------------------------------------ repair

        public static bool TryRepairPage(string srcPdf, int pageNum, string dstPdf, bool flattenMarkups, out string note)
        {
            // Returns true only when a repaired file has been written to dstPdf. note describes
            // the outcome: the skip reason, "none", the counts per pass, or the exception type. It
            // stays empty when the source file is missing. On an exception any partial output file
            // is deleted.
            note = "";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (string.IsNullOrEmpty(srcPdf) || !File.Exists(srcPdf)) return false;
                PdfFile pdf = PdfFile.Open(srcPdf);
                // Encrypted files are skipped before any page is read.
                if (pdf.Encrypted) { note = "repair=skipped(encrypted)"; return false; }
                var pages = pdf.Pages();
                if (pageNum < 1 || pageNum > pages.Count) { note = "repair=skipped(page)"; return false; }
                PdfFile.PageInfo page = pages[pageNum - 1];
                // A page without an object number (Num < 0) cannot be rewritten, because the
                // writer replaces the page under its own object number.
                if (page.Num < 0) { note = "repair=skipped(direct page)"; return false; }

                byte[] content = pdf.PageContent(page);
                if (content == null) { note = "repair=skipped(contents)"; return false; }
                bool unmeasuredImage;
                List<COp> ops = Tokenize(content, out unmeasuredImage);
                // After an unmeasured inline image the token spans cannot be trusted, so the page
                // is left unchanged.
                if (unmeasuredImage) { note = "repair=skipped(inline image)"; return false; }

                Dictionary<string, bool> maskCache; int maskPlacements; int finalDepth; List<int> unmatchedQ;
                List<PEvt> evts = Interpret(pdf, ops, page.Resources, out maskCache, out maskPlacements, out finalDepth, out unmatchedQ);

                // An empty string means delete. whiteRects can later turn an empty replacement
                // into a white rectangle.
                var replace = new Dictionary<int, string>();  // event index -> replacement op string
                // Pairs of token indices [first, last] removed outright. Pass 1 uses them for mask
                // images whose grey fill is also removed.
                var drop = new List<int[]>();                 // token ranges only
                int nCurves = 0, nClosures = 0, nWipes = 0, nMasks = 0, nCut = 0, nClips = 0;

                // ---- pass 1: grey rectangle covered by a white image mask ----------------------------
                var wipeAreas = new List<double[]>();
                // wipeAreas, wipeCuts, wipeEmpty and wipeIdx are parallel lists indexed by
                // wipe-out number, in event order.
                var wipeCuts = new List<bool>();
                var wipeEmpty = new List<bool>();
                var wipeIdx = new List<int>();
                // Pass 1 needs a grey fill immediately followed by a white stencil image. The fill
                // must be a plain f, f* or F that does not clip, is not Unsafe and is visible. The
                // mask must paint every sample, be visible and have a page box.
                for (int i = 0; i + 1 < evts.Count; i++)
                {
                    PEvt e = evts[i], next = evts[i + 1];
                    if (e.Kind != 1) continue;
                    if (e.Paint != "f" && e.Paint != "f*" && e.Paint != "F") continue;
                    if (e.ClipHere || e.Unsafe || e.BBox == null || e.Hidden || !IsGrey50(e.Fill, e.FillKind)) continue;
                    if (next.Kind != 2 || !next.IsMask || !IsWhite(next.Fill, next.FillKind) || next.BBox == null || next.Hidden) continue;
                    // Either the CTM has no cross terms (b = c = 0) or it swaps axes (a = d = 0).
                    // In both cases the image's page box is exactly the area it paints.
                    bool axisAligned = (Math.Abs(next.Quad[1]) < 1e-9 && Math.Abs(next.Quad[2]) < 1e-9)
                        || (Math.Abs(next.Quad[0]) < 1e-9 && Math.Abs(next.Quad[3]) < 1e-9);
                    if (!axisAligned) continue;
                    // The fill's box may extend past the mask's box by up to 0.2 units on each
                    // side and still count as covered.
                    double slack = 0.2;
                    if (e.BBox[0] < next.BBox[0] - slack || e.BBox[1] < next.BBox[1] - slack
                        || e.BBox[2] > next.BBox[2] + slack || e.BBox[3] > next.BBox[3] + slack) continue;

                    // The area in page units separates empty wipe-outs, whose grey fill encloses
                    // no area, from real ones.
                    double area = Area(e.Segs, e.Ctm);
                    // Both the grey fill and the mask image are removed.
                    replace[i] = "";
                    drop.Add(new[] { next.OpFirst, next.OpLast });
                    double[] visible = next.BBox;
                    // The visible area is the mask box trimmed by every rectangular clip in its
                    // chain. A non-rectangular clip that cuts into the current area, or a
                    // rectangle that leaves nothing, makes the area unknown, and then no strokes
                    // are cut under this wipe-out.
                    for (ClipNode c = next.Clip; c != null && visible != null; c = c.Parent)
                    {
                        double[] cr = RectOf(c.Segs, c.Ctm);
                        if (cr != null) visible = Intersect(visible, cr);
                        else if (!ClipsKeepRect(c, visible)) visible = null;
                    }
                    // When the area is unknown, the full mask box is still recorded for the ink
                    // test and for the white rectangle.
                    wipeAreas.Add(visible ?? next.BBox);
                    // Strokes are cut only under wipe-outs that have a known area and a grey fill
                    // that encloses area.
                    wipeCuts.Add(visible != null && area > 1e-6);
                    wipeEmpty.Add(area <= 1e-6);
                    wipeIdx.Add(i);
                    nWipes++;
                }

                // The strokes pass 2 may cut: solid, unclipped and safe. A dashed stroke is not cut,
                // because its rebuilt pieces would restart the dash pattern.
                Func<PEvt, bool> cuttable = e => e.Kind == 1 && (e.Paint == "S" || e.Paint == "s") && !e.ClipHere && !e.Unsafe && !e.Dashed && e.BBox != null;

                // Wipe-outs over earlier ink keep a white rectangle; runs of stacked empty ones merge into one.
                var whiteRects = new Dictionary<int, double[]>();
                if (wipeIdx.Count > 0)
                {
                    // Ink is any earlier paint with a box: non-white fills, strokes, non-mask
                    // images, and other events that have a box. Text events carry no box and never
                    // count. Grey fills already scheduled for removal are left out.
                    var inkGrid = new SpatialGrid(25);
                    for (int j = 0; j < evts.Count; j++)
                    {
                        PEvt e = evts[j];
                        if (e.BBox == null || replace.ContainsKey(j)) continue;
                        // Painting with n draws nothing. A path fill counts as ink unless it is
                        // white, and a stroke always counts.
                        bool ink = (e.Kind == 1 && e.Paint != "n" && (e.Paint == "S" || e.Paint == "s" || !IsWhite(e.Fill, e.FillKind)))
                            || (e.Kind == 2 && !e.IsMask) || e.Kind == 3;
                        if (ink) inkGrid.Add(j, e.BBox);
                    }
                    // runOwner is the event whose white rectangle is being grown. runLast is the
                    // wipe-out number merged last, and runRect is the merged box so far.
                    int runOwner = -1, runLast = -2;
                    double[] runRect = null;
                    for (int k = 0; k < wipeIdx.Count; k++)
                    {
                        int idx = wipeIdx[k];
                        double[] wr = wipeAreas[k];
                        // Only events earlier in paint order (id < idx) can lie under this
                        // wipe-out.
                        bool coversInk = false;
                        // A stroke that pass 2 cuts under this wipe-out is not ink here.
                        foreach (int id in inkGrid.Query(wr)) if (id < idx && !(wipeCuts[k] && cuttable(evts[id]))) { coversInk = true; break; }
                        // A wipe-out over no ink gets no white rectangle and ends any run, so its
                        // empty replacement stands and it simply disappears.
                        if (!coversInk) runOwner = -1;
                        else if (wipeEmpty[k] && runOwner >= 0 && runLast == k - 1 && wipeIdx[k] == wipeIdx[k - 1] + 2
                            && Math.Abs(wr[0] - runRect[0]) < 0.05 && Math.Abs(wr[2] - runRect[2]) < 0.05
                            && wr[1] <= runRect[3] + 0.05 && wr[3] >= runRect[1] - 0.05)
                        {
                            // An empty wipe-out merges into the current run when it is the next
                            // wipe-out in order and two events later (grey fill, mask, next fill),
                            // its left and right edges match within 0.05, and it touches or
                            // overlaps vertically. Example: boxes 10,0,50,12 and 10,12,50,24 merge
                            // into 10,0,50,24, which is stored on the first fill, and the second
                            // fill keeps its empty replacement.
                            runRect = new[] { runRect[0], Math.Min(runRect[1], wr[1]), runRect[2], Math.Max(runRect[3], wr[3]) };
                            whiteRects[runOwner] = runRect;
                            runLast = k;
                        }
                        else
                        {
                            // Otherwise this wipe-out gets its own white rectangle. An empty one
                            // starts a new run, and a non-empty one ends the run.
                            whiteRects[idx] = wr;
                            if (wipeEmpty[k]) { runOwner = idx; runRect = wr; runLast = k; }
                            else runOwner = -1;
                        }
                    }
                }

                // ---- pass 2: strokes covered by opaque rectangles -----------------------------------
                var strokeGrid = new SpatialGrid(25);
                for (int j = 0; j < evts.Count; j++)
                {
                    PEvt e = evts[j];
                    // Stroke boxes are grown by the full line width in page units so that wide
                    // strokes are found near their painted edges.
                    if (cuttable(e)) strokeGrid.Add(j, Inflate(e.BBox, e.Lw * Scale(e.Ctm)));
                }

                // Maps an event index to slots, and each slot to a list of [t0, t1] parameter
                // intervals to remove. A slot is the segment index times SlotStride plus a
                // sub-index.
                var cuts = new Dictionary<int, Dictionary<long, List<double[]>>>();
                int cutTotal = 0;
                // Cuts every cuttable stroke painted before limit whose box overlaps r. r is
                // shrunk by half the line width (at least 0.02) to decide whether a segment runs
                // well inside it, and the cut interval itself is measured against the whole of r.
                Action<int, double[]> cutStrokes = (limit, r) =>
                {
                    foreach (int si in strokeGrid.Query(r))
                    {
                        if (si >= limit) continue;
                        PEvt e = evts[si];
                        // Example: line width 2 at CTM scale 1 gives a pad of 1, so a 100-unit
                        // rectangle is tested as 98 units wide.
                        double pad = Math.Max(e.Lw * Scale(e.Ctm) / 2.0, 0.02);
                        double[] rin = { r[0] + pad, r[1] + pad, r[2] - pad, r[3] - pad };
                        // A rectangle too thin to survive the shrink leaves this stroke uncut.
                        if (rin[2] - rin[0] <= 0.01 || rin[3] - rin[1] <= 0.01) continue;
                        // Must match the tolerance RebuildStroke uses, so that curve samples and
                        // slot numbers line up when the stroke is rebuilt.
                        double tol = 0.05 / Math.Max(1e-9, Scale(e.Ctm));
                        Action<double, double, double, double, long> seg = (x0, y0, x1, y1, slot) =>
                        {
                            double ax, ay, bx, by;
                            Tp(e.Ctm, x0, y0, out ax, out ay);
                            Tp(e.Ctm, x1, y1, out bx, out by);
                            double t0, t1;
                            // A segment must run more than 0.01 page units inside the shrunk
                            // rectangle to be cut at all.
                            if (!Clip(ax, ay, bx, by, rin, out t0, out t1) || (t1 - t0) * Math.Sqrt(Sq(bx - ax) + Sq(by - ay)) <= 0.01) return;
                            // The interval is then taken against the full rectangle, so the
                            // remaining pieces end at its border.
                            if (!Clip(ax, ay, bx, by, r, out t0, out t1)) return;
                            AddCut(cuts, si, slot, t0, t1);
                            cutTotal++;
                        };
                        double px = 0, py = 0, sx = 0, sy = 0;
                        for (int k = 0; k < e.Segs.Count; k++)
                        {
                            PSeg s = e.Segs[k];
                            // Each segment owns SlotStride slots starting at this base.
                            long baseSlot = k * SlotStride;
                            if (s.K == 'm')
                            {
                                px = sx = s.P[0]; py = sy = s.P[1];
                            }
                            else if (s.K == 'r')
                            {
                                double rx = s.P[0], ry = s.P[1], rw = s.P[2], rh = s.P[3];
                                // The four sides of a rectangle take slots base+0 to base+3, in
                                // corner order.
                                double[][] corners = { new[] { rx, ry }, new[] { rx + rw, ry }, new[] { rx + rw, ry + rh }, new[] { rx, ry + rh } };
                                for (int q = 0; q < 4; q++)
                                    seg(corners[q][0], corners[q][1], corners[(q + 1) % 4][0], corners[(q + 1) % 4][1], baseSlot + q);
                                px = sx = rx; py = sy = ry;
                            }
                            else if (s.K == 'c')
                            {
                                double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
                                double[] ctl = { px, py, s.P[0], s.P[1], s.P[2], s.P[3], s.P[4], s.P[5] };
                                for (int q = 0; q < 8; q += 2)
                                {
                                    double tx, ty;
                                    Tp(e.Ctm, ctl[q], ctl[q + 1], out tx, out ty);
                                    bx0 = Math.Min(bx0, tx); bx1 = Math.Max(bx1, tx);
                                    by0 = Math.Min(by0, ty); by1 = Math.Max(by1, ty);
                                }
                                // A curve whose control box misses the shrunk rectangle is skipped
                                // without sampling.
                                if (!(bx1 < rin[0] || bx0 > rin[2] || by1 < rin[1] || by0 > rin[3]))
                                {
                                    List<double[]> pts = Bez(px, py, s.P[0], s.P[1], s.P[2], s.P[3], s.P[4], s.P[5], tol);
                                    double lx = px, ly = py;
                                    for (int q = 0; q < pts.Count; q++)
                                    {
                                        // Curve samples take slots base+10 upward, one per sampled
                                        // piece.
                                        seg(lx, ly, pts[q][0], pts[q][1], baseSlot + 10 + q);
                                        lx = pts[q][0]; ly = pts[q][1];
                                    }
                                }
                                px = s.P[4]; py = s.P[5];
                            }
                            else if (s.K == 'l' || s.K == 'h')
                            {
                                // h is cut as the closing line back to the subpath start, under
                                // its own slot.
                                double nx = s.K == 'l' ? s.P[0] : sx;
                                double ny = s.K == 'l' ? s.P[1] : sy;
                                seg(px, py, nx, ny, baseSlot);
                                px = nx; py = ny;
                            }
                        }
                        // For s, the implied closing edge takes the slot just past the last
                        // segment.
                        if (e.Paint == "s") seg(px, py, sx, sy, e.Segs.Count * SlotStride);
                    }
                };

                // A wipe-out cuts only strokes painted before its grey fill, and only when its
                // area is known.
                for (int k = 0; k < wipeIdx.Count; k++)
                    if (wipeCuts[k]) cutStrokes(wipeIdx[k], wipeAreas[k]);

                // Opaque white rectangles also cut earlier strokes.
                for (int j = 0; j < evts.Count; j++)
                {
                    PEvt e = evts[j];
                    if (e.Kind != 1 || (e.Paint != "f" && e.Paint != "f*")) continue;
                    // The fill must be a plain f or f* that does not clip, is not Unsafe, is
                    // visible, not already scheduled, opaque and white.
                    if (e.ClipHere || e.Unsafe || e.Hidden || replace.ContainsKey(j) || !e.FillOpaque || !IsWhite(e.Fill, e.FillKind)) continue;
                    double[] quad = RectOf(e.Segs, e.Ctm);
                    // The fill must be an axis-aligned rectangle at least 0.5 units in each
                    // direction.
                    if (quad == null || quad[2] - quad[0] < 0.5 || quad[3] - quad[1] < 0.5) continue;
                    // The check for an earlier stroke in the grid is cheap and runs before the
                    // clip-chain geometry test.
                    if (!strokeGrid.Any(quad, j) || !ClipsKeepRect(e.Clip, quad)) continue;
                    int before = cutTotal;
                    cutStrokes(j, quad);
                    // nMasks counts white rectangles that actually cut something.
                    if (cutTotal > before) nMasks++;
                }

                foreach (var kv in cuts)
                {
                    // An event already in replace keeps the edit scheduled first.
                    if (replace.ContainsKey(kv.Key)) continue;
                    replace[kv.Key] = RebuildStroke(evts[kv.Key], kv.Value);
                    // nCut counts removed intervals, not strokes.
                    foreach (List<double[]> list in kv.Value.Values) nCut += list.Count;
                }

                // ---- pass 3: rectangular fills under a smaller real clip region ---------------------
                for (int j = 0; j < evts.Count; j++)
                {
                    // Pass 3: a plain rectangle fill whose clip chain holds a smaller real clip,
                    // one that is not the same rectangle, is redrawn as that clip's outline filled
                    // directly, so the painted shape no longer comes from the clip.
                    PEvt e = evts[j];
                    if (e.Kind != 1 || (e.Paint != "f" && e.Paint != "f*")) continue;
                    if (e.ClipHere || e.Unsafe || replace.ContainsKey(j) || e.Clip == null) continue;
                    double[] rect = RectOf(e.Segs, e.Ctm);
                    if (rect == null) continue;
                    ClipNode shape = null;
                    int depth = 0;
                    // Up to 8 clip levels are searched. The first real clip whose box fits inside
                    // the rectangle, with 0.5 units of slack, and that is not the same rectangle
                    // is taken.
                    for (ClipNode c = e.Clip; c != null && depth++ < 8; c = c.Parent)
                    {
                        if (!ClipIsRealRegion(c)) continue;
                        double[] cb = FlatBBox(ClipFlat(c));
                        if (cb != null && cb[0] >= rect[0] - 0.5 && cb[1] >= rect[1] - 0.5 && cb[2] <= rect[2] + 0.5 && cb[3] <= rect[3] + 0.5)
                        {
                            double[] cr = RectOf(c.Segs, c.Ctm);
                            bool sameRect = cr != null && Math.Abs(cr[0] - rect[0]) < 0.5 && Math.Abs(cr[1] - rect[1]) < 0.5
                                && Math.Abs(cr[2] - rect[2]) < 0.5 && Math.Abs(cr[3] - rect[3]) < 0.5;
                            if (!sameRect) { shape = c; break; }
                        }
                    }
                    if (shape == null) continue;
                    double[] inv = Inv(e.Ctm);
                    if (inv == null) continue;
                    // toUser maps the clip's user space to the fill's user space: the clip's CTM
                    // to the page, then the inverse of the fill's CTM. The outline is written in
                    // the fill's space because it replaces operators that run under the fill's
                    // CTM.
                    double[] toUser = Mul(shape.Ctm, inv);
                    // Decimals follow the fill's scale, since the numbers are written in the
                    // fill's space.
                    int dec = DecFor(0.05 / Math.Max(1e-9, Scale(e.Ctm)));
                    List<List<double[]>> subs = FlattenSubpaths(shape.Segs, 0.05 / Math.Max(1e-9, Scale(shape.Ctm)));
                    var sb = new StringBuilder();
                    foreach (List<double[]> sub in subs)
                    {
                        // Subpaths with fewer than three points enclose no area and are left out.
                        if (sub.Count < 3) continue;
                        for (int k = 0; k < sub.Count; k++)
                        {
                            double ux, uy;
                            Tp(toUser, sub[k][0], sub[k][1], out ux, out uy);
                            sb.Append(F(ux, dec)).Append(' ').Append(F(uy, dec)).Append(k == 0 ? " m\n" : " l\n");
                        }
                        sb.Append("h\n");
                    }
                    if (sb.Length == 0) continue;
                    // The clip's fill rule is kept. The fill colour is unchanged because only the
                    // path and paint operators are replaced.
                    sb.Append(shape.EO ? "f*" : "f");
                    replace[j] = sb.ToString();
                    nClips++;
                }

                // ---- pass 4: curve flattening and closure edges -------------------------------------
                for (int j = 0; j < evts.Count; j++)
                {
                    // Pass 4 rewrites the remaining fills (strokes and n are excluded). Curves are
                    // flattened unless the path is a lone circle, and open subpaths closed by h, b
                    // or b* get an explicit closing line.
                    PEvt e = evts[j];
                    if (e.Kind != 1 || e.ClipHere || e.Unsafe || replace.ContainsKey(j)) continue;
                    string p = e.Paint;
                    if (p != "f" && p != "F" && p != "f*" && p != "B" && p != "B*" && p != "b" && p != "b*") continue;
                    bool hasCurve = e.Segs.Any(s => s.K == 'c');
                    bool flatten = hasCurve && !IsLoneCircle(e.Segs, e.Ctm);
                    int closures;
                    string body = RebuildFill(e, flatten, out closures);
                    // null means neither flattening nor a closure was needed, so the original
                    // bytes stay.
                    if (body == null) continue;
                    replace[j] = body;
                    if (flatten) nCurves++;
                    nClosures += closures;
                }

                var annNames = new List<string>();
                var annOps = new StringBuilder();
                var annRefs = new List<object>();
                var annAlpha = new List<KeyValuePair<string, double>>();
                if (flattenMarkups) CollectAnnotations(pdf, page, annNames, annRefs, annOps, annAlpha);

                // With no edits and no markups, no file is written.
                if (replace.Count == 0 && drop.Count == 0 && annNames.Count == 0)
                {
                    note = string.Format(CultureInfo.InvariantCulture, "repair=none({0:0.0}s)", sw.Elapsed.TotalSeconds);
                    return false;
                }

                List<Tuple<int, int, string>> repairs = new List<Tuple<int, int, string>>();
                foreach (var kv in replace)
                {
                    PEvt e = evts[kv.Key];
                    string body = kv.Value;
                    double[] area;
                    // An empty replacement that owns a white rectangle becomes a white re fill
                    // drawn in the removed paint's user space.
                    if (body.Length == 0 && whiteRects.TryGetValue(kv.Key, out area)) body = WhiteRect(area, e.Ctm);
                    // The replacement covers the full byte span of the event, from its first
                    // operand to its paint operator.
                    repairs.Add(Tuple.Create(ops[e.OpFirst].S, ops[e.OpLast].E, body));
                }
                // Dropped mask images are removed with their operands.
                foreach (int[] d2 in drop) repairs.Add(Tuple.Create(ops[d2[0]].S, ops[d2[1]].E, ""));
                // With markups the content gains a leading q and trailing Q operators. A stray Q
                // would end that wrapper early, so unmatched Q operators are deleted.
                if (annNames.Count > 0)
                    foreach (int mi in unmatchedQ) repairs.Add(Tuple.Create(ops[mi].S, ops[mi].E, ""));
                // Sorted by start byte so that all edits can be spliced in one forward pass.
                repairs.Sort(delegate(Tuple<int,int,string> x, Tuple<int,int,string> y) { return x.Item1.CompareTo(y.Item1); });

                byte[] rebuilt;
                using (var ms = new MemoryStream(content.Length + content.Length / 2))
                {
                    Encoding latin = Encoding.GetEncoding(28591);
                    if (annNames.Count > 0) ms.Write(new byte[] { 113, 10 }, 0, 2); // 'q\n' balance guard
                    int cursor = 0;
                    foreach (Tuple<int, int, string> r in repairs)
                    {
                        // An edit that starts inside the span of an earlier edit is skipped, so
                        // the first edit in byte order wins.
                        if (r.Item1 < cursor) continue;
                        ms.Write(content, cursor, r.Item1 - cursor);
                        byte[] rb = latin.GetBytes(r.Item3);    // Latin-1: ASCII in ASCII out
                        // Newlines on both sides keep the replacement from fusing with
                        // neighbouring tokens.
                        ms.WriteByte(10);
                        ms.Write(rb, 0, rb.Length);
                        ms.WriteByte(10);
                        cursor = r.Item2;
                    }
                    ms.Write(content, cursor, content.Length - cursor);

                    if (annNames.Count > 0)
                    {
                        // Close every level left open by the page plus the guard, then paint the markups.
                        var tail = new StringBuilder("\n");
                        // Runs finalDepth + 1 times, closing every level the page left open plus
                        // the guard, so the markups are painted in the page's starting state.
                        // Example: a page that ends with two open q gets three Q.
                        for (int k = 0; k <= finalDepth; k++) tail.Append("Q\n");
                        byte[] tb = latin.GetBytes(tail.ToString() + annOps.ToString());
                        ms.Write(tb, 0, tb.Length);
                    }
                    rebuilt = ms.ToArray();
                }

                WriteIncremental(pdf, page, rebuilt, annNames, annRefs, annAlpha, dstPdf);

                var parts = new List<string>();
                if (nCurves > 0) parts.Add("curves=" + nCurves);
                if (nClosures > 0) parts.Add("closures=" + nClosures);
                if (nWipes > 0) parts.Add("wipeouts=" + nWipes + (whiteRects.Count > 0 ? "(" + whiteRects.Count + " white)" : ""));
                if (nMasks > 0) parts.Add("masks=" + nMasks);
                if (nCut > 0) parts.Add("cut=" + nCut);
                if (nClips > 0) parts.Add("clips=" + nClips);
                if (annNames.Count > 0) parts.Add("markups=" + annNames.Count);
                note = "repair=" + string.Join(",", parts) + string.Format(CultureInfo.InvariantCulture, "({0:0.0}s)", sw.Elapsed.TotalSeconds);
                return true;
            }
            catch (Exception ex) { note = "repair=failed(" + ex.GetType().Name + ")"; try { if (File.Exists(dstPdf)) File.Delete(dstPdf); } catch { } return false; }
        }

        // Switches invisible text (render mode 3 or 7) to a visible mode. Returns the number of hidden text shows.
        public static int RevealInvisibleText(string srcPdf, int pageNum, string dstPdf, out string note)
        {
            // Rewrites Tr operators that set mode 3 or 7: mode 3 becomes 0 (fill) and mode 7
            // becomes 4 (fill and clip), so the text keeps its clipping role. Returns the number
            // of text shows made while mode 3 or 7 was in force, or 0 when no file was written.
            note = "";
            try
            {
                if (string.IsNullOrEmpty(srcPdf) || !File.Exists(srcPdf)) return 0;
                PdfFile pdf = PdfFile.Open(srcPdf);
                if (pdf.Encrypted) return 0;
                var pages = pdf.Pages();
                if (pageNum < 1 || pageNum > pages.Count) return 0;
                PdfFile.PageInfo page = pages[pageNum - 1];
                byte[] content = pdf.PageContent(page);
                // A quick byte scan avoids tokenizing pages that contain no Tr at all.
                if (content == null || content.Length == 0 || !HasTrOperator(content)) return 0;
                bool unmeasuredImage;
                List<COp> ops = Tokenize(content, out unmeasuredImage);
                var edits = new List<Tuple<int, int, string>>();
                // The render mode is part of the graphics state, so it is saved and restored with
                // q and Q.
                var saved = new Stack<int>();
                int tr = 0, hiddenShows = 0;
                foreach (COp op in ops)
                {
                    switch (op.Op)
                    {
                        case "q":
                            saved.Push(tr);
                            break;
                        case "Q":
                            if (saved.Count > 0) tr = saved.Pop();
                            break;
                        case "Tr":
                            // A Tr whose last operand is not a number is ignored and leaves the
                            // tracked mode unchanged.
                            if (op.A.Count < 1 || !(op.A[op.A.Count - 1] is double)) break;
                            tr = (int)(double)op.A[op.A.Count - 1];
                            // Only a Tr with exactly one operand is edited. Its whole span,
                            // operand included, is replaced.
                            if ((tr == 3 || tr == 7) && op.A.Count == 1)
                                edits.Add(Tuple.Create(op.S, op.E, tr == 3 ? "0 Tr" : "4 Tr"));
                            break;
                        case "Tj": case "TJ": case "'": case "\"":
                            if (tr == 3 || tr == 7) hiddenShows++;
                            break;
                    }
                }
                // The skip checks come after counting, so a note is only set when there was text
                // to reveal.
                if (hiddenShows == 0 || edits.Count == 0) return 0;
                if (unmeasuredImage) { note = "ocr=layer-skipped(inline image)"; return 0; }
                if (page.Num < 0) { note = "ocr=layer-skipped(direct page)"; return 0; }

                using (var ms = new MemoryStream(content.Length + 16))
                {
                    Encoding latin = Encoding.GetEncoding(28591);
                    int cursor = 0;
                    // The edits are already in stream order, because they were collected in one
                    // forward pass. No newlines are added because each replacement is a complete
                    // operator.
                    foreach (Tuple<int, int, string> ed in edits)
                    {
                        if (ed.Item1 < cursor) continue;
                        ms.Write(content, cursor, ed.Item1 - cursor);
                        byte[] rb = latin.GetBytes(ed.Item3);
                        ms.Write(rb, 0, rb.Length);
                        cursor = ed.Item2;
                    }
                    ms.Write(content, cursor, content.Length - cursor);
                    WriteIncremental(pdf, page, ms.ToArray(), new List<string>(), new List<object>(), new List<KeyValuePair<string, double>>(), dstPdf);
                }
                return hiddenShows;
            }
            catch (Exception ex) { note = "ocr=layer-failed(" + ex.GetType().Name + ")"; try { if (File.Exists(dstPdf)) File.Delete(dstPdf); } catch { } return 0; }
        }

        // Removes filled vector glyphs that sit inside OCR word boxes. Returns the number of removed paints.
        public static int StripOcrGlyphs(string srcPdf, int pageNum, string dstPdf, OcrPage ocr, out string note)
        {
            // Deletes non-white filled paths that lie wholly inside a padded OCR word box, when
            // that word's paints look like its glyphs. Returns the number of deleted paint events.
            // On an exception any partial output file is deleted.
            note = "";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // !(x > 0) also rejects NaN sizes.
                if (ocr == null || ocr.Words.Count == 0 || !(ocr.ImageWidth > 0) || !(ocr.ImageHeight > 0)) return 0;
                if (string.IsNullOrEmpty(srcPdf) || !File.Exists(srcPdf)) return 0;
                PdfFile pdf = PdfFile.Open(srcPdf);
                if (pdf.Encrypted) return 0;
                var pages = pdf.Pages();
                if (pageNum < 1 || pageNum > pages.Count) return 0;
                PdfFile.PageInfo page = pages[pageNum - 1];
                if (page.Num < 0) return 0;
                byte[] content = pdf.PageContent(page);
                if (content == null || content.Length == 0) return 0;
                bool unmeasuredImage;
                List<COp> ops = Tokenize(content, out unmeasuredImage);
                if (unmeasuredImage) { note = "ocrstrip=skipped(inline image)"; return 0; }

                Dictionary<string, bool> maskCache; int maskPlacements; int finalDepth; List<int> unmatchedQ;
                List<PEvt> evts = Interpret(pdf, ops, page.Resources, out maskCache, out maskPlacements, out finalDepth, out unmatchedQ);

                int rot = page.Rotate;
                bool sideways = rot == 90 || rot == 270;
                double[] box = PdfTextFix.OcrRenderBox(page);
                // Page units per OCR image pixel, measured along the render box's width, or along
                // its height when the page is turned 90 or 270 degrees.
                double scale = (sideways ? box[3] - box[1] : box[2] - box[0]) / ocr.ImageWidth;

                // Word counts per OCR line, used below to drop single-character words that stand
                // alone on their line.
                var lineWords = new Dictionary<int, int>();
                foreach (OcrWord w in ocr.Words)
                {
                    int cnt;
                    lineWords.TryGetValue(w.Line, out cnt);
                    lineWords[w.Line] = cnt + 1;
                }

                // Per word: padded page box, height, width, text length.
                var words = new List<double[]>();
                var heights = new List<double>();
                foreach (OcrWord w in ocr.Words)
                {
                    int alnum = 0;
                    foreach (char ch in w.Text) if (char.IsLetterOrDigit(ch)) alnum++;
                    // Words with no letters or digits are ignored.
                    if (alnum == 0) continue;
                    // A word with fewer than two letters or digits only counts when its line holds
                    // other words.
                    if (alnum < 2 && lineWords[w.Line] < 2) continue;
                    double h = (w.Y1 - w.Y0) * scale;
                    if (!(h > 0)) continue;
                    double ax, ay, bx, by;
                    PdfTextFix.ImageToPage(w.X0, w.Y0, ocr, box, rot, out ax, out ay);
                    PdfTextFix.ImageToPage(w.X1, w.Y1, ocr, box, rot, out bx, out by);
                    // Each box is padded by a quarter of the word height on every side. Example: a
                    // word 40 px tall at scale 0.5 is 20 units high and gets 5 units of padding.
                    double pad = 0.25 * h;
                    // Entries 0–3 hold the padded box, 4 the height, 5 the width in page units,
                    // and 6 the text length.
                    words.Add(new double[] { Math.Min(ax, bx) - pad, Math.Min(ay, by) - pad, Math.Max(ax, bx) + pad, Math.Max(ay, by) + pad, h, (w.X1 - w.X0) * scale, w.Text.Length });
                    heights.Add(h);
                }
                if (words.Count == 0) return 0;
                heights.Sort();
                // The grid cell is four times the median word height, so a typical word touches
                // only a few cells.
                double cell = Math.Max(1e-6, heights[heights.Count / 2] * 4.0);

                var grid = new Dictionary<long, List<int>>();
                for (int wi = 0; wi < words.Count; wi++)
                {
                    double[] wb = words[wi];
                    int gx0 = (int)Math.Floor(wb[0] / cell), gx1 = (int)Math.Floor(wb[2] / cell);
                    int gy0 = (int)Math.Floor(wb[1] / cell), gy1 = (int)Math.Floor(wb[3] / cell);
                    // A word covering more than 10000 cells is left out of the grid.
                    if ((long)(gx1 - gx0 + 1) * (gy1 - gy0 + 1) > 10000) continue;
                    for (int gx = gx0; gx <= gx1; gx++)
                        for (int gy = gy0; gy <= gy1; gy++)
                        {
                            // Cell x goes in the high 32 bits and y in the low bits, the same
                            // packing SpatialGrid uses.
                            long key = ((long)gx << 32) ^ (uint)gy;
                            List<int> list;
                            if (!grid.TryGetValue(key, out list)) { list = new List<int>(); grid[key] = list; }
                            list.Add(wi);
                        }
                }

                var hits = new Dictionary<int, List<int>>();
                for (int ei = 0; ei < evts.Count; ei++)
                {
                    PEvt e = evts[ei];
                    // Only plain, visible fills with a box are candidates.
                    if (e.Kind != 1 || e.ClipHere || e.Unsafe || e.Hidden || e.BBox == null) continue;
                    string p = e.Paint;
                    if (p != "f" && p != "F" && p != "f*" && p != "B" && p != "B*" && p != "b" && p != "b*") continue;
                    // White fills are never treated as glyphs.
                    if (IsWhite(e.Fill, e.FillKind)) continue;
                    double mx = (e.BBox[0] + e.BBox[2]) / 2.0, my = (e.BBox[1] + e.BBox[3]) / 2.0;
                    List<int> cands;
                    // Only the cell under the centre of the paint is looked up. The words indexed
                    // there are tested for full containment, and the first word that contains the
                    // paint claims it.
                    if (!grid.TryGetValue(((long)(int)Math.Floor(mx / cell) << 32) ^ (uint)(int)Math.Floor(my / cell), out cands)) continue;
                    foreach (int wi in cands)
                    {
                        double[] wb = words[wi];
                        if (e.BBox[0] >= wb[0] && e.BBox[1] >= wb[1] && e.BBox[2] <= wb[2] && e.BBox[3] <= wb[3])
                        {
                            List<int> list;
                            if (!hits.TryGetValue(wi, out list)) { list = new List<int>(); hits[wi] = list; }
                            list.Add(ei);
                            break;
                        }
                    }
                }

                // A word's paints are glyphs only when they are few enough and span at least half its width.
                var strip = new HashSet<int>();
                foreach (var kv in hits)
                {
                    double[] wb = words[kv.Key];
                    // Too many paints for the word's length, more than 4 per character plus 2,
                    // means the paints are more than its glyphs. Example: a five-letter word
                    // allows up to 22 paints.
                    if (kv.Value.Count > 4.0 * wb[6] + 2.0) continue;
                    double lo = double.MaxValue, hi = double.MinValue;
                    foreach (int ei in kv.Value)
                    {
                        double[] bb = evts[ei].BBox;
                        // The reading axis is y on sideways pages and x otherwise.
                        double a0 = sideways ? bb[1] : bb[0], a1 = sideways ? bb[3] : bb[2];
                        if (a0 < lo) lo = a0;
                        if (a1 > hi) hi = a1;
                    }
                    // The paints must span at least half the word's width along the reading axis.
                    if (hi - lo < 0.5 * wb[5]) continue;
                    foreach (int ei in kv.Value) strip.Add(ei);
                }
                if (strip.Count == 0)
                {
                    note = string.Format(CultureInfo.InvariantCulture, "ocrstrip=0({0:0.0}s)", sw.Elapsed.TotalSeconds);
                    return 0;
                }

                var edits = new List<Tuple<int, int, string>>();
                // Each stripped paint's full path span is replaced by a single newline.
                foreach (int ei in strip) edits.Add(Tuple.Create(ops[evts[ei].OpFirst].S, ops[evts[ei].OpLast].E, ""));
                edits.Sort(delegate(Tuple<int,int,string> x, Tuple<int,int,string> y) { return x.Item1.CompareTo(y.Item1); });

                using (var ms = new MemoryStream(content.Length))
                {
                    int cursor = 0;
                    foreach (Tuple<int, int, string> ed in edits)
                    {
                        if (ed.Item1 < cursor) continue;
                        ms.Write(content, cursor, ed.Item1 - cursor);
                        ms.WriteByte(10);
                        cursor = ed.Item2;
                    }
                    ms.Write(content, cursor, content.Length - cursor);
                    WriteIncremental(pdf, page, ms.ToArray(), new List<string>(), new List<object>(), new List<KeyValuePair<string, double>>(), dstPdf);
                }
                note = string.Format(CultureInfo.InvariantCulture, "ocrstrip={0}({1:0.0}s)", strip.Count, sw.Elapsed.TotalSeconds);
                return strip.Count;
            }
            catch (Exception ex) { note = "ocrstrip=failed(" + ex.GetType().Name + ")"; try { if (File.Exists(dstPdf)) File.Delete(dstPdf); } catch { } return 0; }
        }

        private static bool HasTrOperator(byte[] d)
        {
            // Finds the bytes "Tr" with whitespace, a delimiter or a buffer end on each side. The
            // scan can also match inside strings or comments, and such a match only costs a full
            // tokenize.
            for (int i = 0; i + 1 < d.Length; i++)
            {
                if (d[i] != 84 || d[i + 1] != 114) continue;   // "Tr"
                bool before = i == 0 || PdfLexer.IsWs(d[i - 1]) || PdfLexer.IsDelim(d[i - 1]);
                bool after = i + 2 >= d.Length || PdfLexer.IsWs(d[i + 2]) || PdfLexer.IsDelim(d[i + 2]);
                if (before && after) return true;
            }
            return false;
        }

        private static double[] Intersect(double[] a, double[] b)
        {
            // Returns null when the boxes do not overlap with positive width and height. The
            // negated comparison also catches NaN.
            double[] c = { Math.Max(a[0], b[0]), Math.Max(a[1], b[1]), Math.Min(a[2], b[2]), Math.Min(a[3], b[3]) };
            if (!(c[2] > c[0]) || !(c[3] > c[1])) return null;
            return c;
        }

        private static void AddCut(Dictionary<int, Dictionary<long, List<double[]>>> cuts, int evt, long slot, double t0, double t1)
        {
            Dictionary<long, List<double[]>> slots;
            if (!cuts.TryGetValue(evt, out slots)) { slots = new Dictionary<long, List<double[]>>(); cuts[evt] = slots; }
            List<double[]> list;
            if (!slots.TryGetValue(slot, out list)) { list = new List<double[]>(); slots[slot] = list; }
            list.Add(new[] { t0, t1 });
        }

        private static double[] Inflate(double[] b, double d)
        {
            return new[] { b[0] - d, b[1] - d, b[2] + d, b[3] + d };
        }

        private static bool Overlap(double[] a, double[] b)
        {
            // Strict comparisons: boxes that only share an edge do not overlap.
            return a != null && b != null && a[0] < b[2] && a[2] > b[0] && a[1] < b[3] && a[3] > b[1];
        }

        // Page-space rectangle painted white, drawn in the paint's user space.
        private static string WhiteRect(double[] r, double[] ctm)
        {
            // The rectangle is given in page units, so it is drawn under the inverse of the
            // paint's CTM inside q…Q. That returns to page space, and the surrounding content
            // keeps its own state and fill colour. A singular CTM gives an empty string, so the
            // paint is simply deleted.
            double[] inv = Inv(ctm);
            if (inv == null) return "";
            var sb = new StringBuilder("q ");
            // The matrix gets eight decimals because any error in it is multiplied by page
            // coordinates.
            for (int i = 0; i < 6; i++) sb.Append(F(inv[i], 8)).Append(' ');
            sb.Append("cm 1 g ").Append(F(r[0], 4)).Append(' ').Append(F(r[1], 4)).Append(' ')
              .Append(F(r[2] - r[0], 4)).Append(' ').Append(F(r[3] - r[1], 4)).Append(" re f Q");
            return sb.ToString();
        }

        // Page-space area of the flattened path (sum of subpath areas).
        private static double Area(List<PSeg> segs, double[] ctm)
        {
            // Applies the shoelace formula to each flattened subpath in user space, adds up the
            // absolute values, and scales the sum by |det| to page units. Example: a 10×10 re
            // under a CTM scale of 2 gives 100 × 4 = 400. Holes add to the area rather than
            // subtract from it.
            double total = 0;
            foreach (List<double[]> sub in FlattenSubpaths(segs, 0.05 / Math.Max(1e-9, Scale(ctm))))
            {
                double s = 0;
                for (int i = 0; i < sub.Count; i++)
                {
                    double[] a = sub[i], b = sub[(i + 1) % sub.Count];
                    s += a[0] * b[1] - b[0] * a[1];
                }
                total += Math.Abs(s) / 2.0;
            }
            return total * Math.Abs(ctm[0] * ctm[3] - ctm[1] * ctm[2]);
        }

        private static double[] FlatBBox(List<List<double[]>> subs)
        {
            // Returns null when the subpaths hold no points.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (List<double[]> sub in subs)
                foreach (double[] p in sub)
                {
                    if (p[0] < x0) x0 = p[0];
                    if (p[0] > x1) x1 = p[0];
                    if (p[1] < y0) y0 = p[1];
                    if (p[1] > y1) y1 = p[1];
                }
            if (x0 > x1) return null;
            return new[] { x0, y0, x1, y1 };
        }

        // A clip worth copying: a few subpaths, none degenerate, at least 10 units each way.
        private static bool ClipIsRealRegion(ClipNode c)
        {
            // All tests are in page units, on the cached polygon.
            var subs = ClipFlat(c);
            // An empty clip, such as a text clip, or one with more than 32 subpaths is rejected.
            if (subs.Count == 0 || subs.Count > 32) return false;
            foreach (List<double[]> sub in subs)
            {
                double minX = sub.Min(p => p[0]), maxX = sub.Max(p => p[0]);
                double minY = sub.Min(p => p[1]), maxY = sub.Max(p => p[1]);
                // Any subpath less than 1 unit wide or high makes the clip unusable.
                if (maxX - minX < 1 || maxY - minY < 1) return false;
            }
            double[] bb = FlatBBox(subs);
            // The whole region must be at least 10 units in each direction.
            if (bb == null || bb[2] - bb[0] < 10 || bb[3] - bb[1] < 10) return false;
            return true;
        }

        // A single closed run of curves whose end points lie on one circle.
        private static bool IsLoneCircle(List<PSeg> segs, double[] ctm)
        {
            // Accepts only one leading m, c segments and an optional final h, with at least two
            // curves. The start point and the curve end points are mapped to page space. Their
            // centroid is the centre and their mean distance from it is the radius, and every
            // point must be within 1% of that radius. Paths that pass keep their curves in pass 4.
            int curves = 0;
            var pts = new List<double[]>();
            for (int i = 0; i < segs.Count; i++)
            {
                PSeg s = segs[i];
                if (s.K == 'm')
                {
                    if (i != 0) return false;
                    pts.Add(new[] { s.P[0], s.P[1] });
                }
                else if (s.K == 'c')
                {
                    curves++;
                    pts.Add(new[] { s.P[4], s.P[5] });
                }
                else if (s.K == 'h')
                {
                    if (i != segs.Count - 1) return false;
                }
                else return false;
            }
            if (curves < 2 || pts.Count < 3) return false;
            var dev = new List<double[]>();
            foreach (double[] p in pts)
            {
                double x, y;
                Tp(ctm, p[0], p[1], out x, out y);
                dev.Add(new[] { x, y });
            }
            double cx = 0, cy = 0;
            int n = dev.Count;
            // A final end point that repeats the start is left out of the centroid so it does not
            // carry double weight.
            if (Math.Abs(dev[0][0] - dev[n - 1][0]) < 1e-6 && Math.Abs(dev[0][1] - dev[n - 1][1]) < 1e-6) n--;
            for (int i = 0; i < n; i++) { cx += dev[i][0]; cy += dev[i][1]; }
            cx /= n;
            cy /= n;
            double rad = 0;
            for (int i = 0; i < n; i++) rad += Math.Sqrt(Sq(dev[i][0] - cx) + Sq(dev[i][1] - cy));
            rad /= n;
            if (rad < 1e-6) return false;
            for (int i = 0; i < dev.Count; i++)
                if (Math.Abs(Math.Sqrt(Sq(dev[i][0] - cx) + Sq(dev[i][1] - cy)) - rad) > 0.01 * rad) return false;
            return true;
        }

        // Rewrites a fill with curves flattened (when asked) and explicit closing edges. Null when nothing changes.
        private static string RebuildFill(PEvt e, bool flatten, out int closures)
        {
            // Writes the path again in the same user space, so the event's span can be replaced
            // without any matrix change. tol is 0.05 page units in user space, and the number of
            // decimals follows from it.
            closures = 0;
            double tol = 0.05 / Math.Max(1e-9, Scale(e.Ctm));
            int dec = DecFor(tol);
            var sb = new StringBuilder();
            double cx = 0, cy = 0, sx = 0, sy = 0;
            bool open = false;
            // Flattening alone already counts as a change.
            bool changed = flatten;
            // b and b* close the last subpath before painting, so an open last subpath needs an
            // explicit closing edge.
            bool closesAtEnd = e.Paint == "b" || e.Paint == "b*";
            foreach (PSeg s in e.Segs)
            {
                switch (s.K)
                {
                    case 'm':
                        cx = sx = s.P[0]; cy = sy = s.P[1];
                        sb.Append(F(cx, dec)).Append(' ').Append(F(cy, dec)).Append(" m\n");
                        open = true;
                        break;
                    case 'l':
                        cx = s.P[0]; cy = s.P[1];
                        sb.Append(F(cx, dec)).Append(' ').Append(F(cy, dec)).Append(" l\n");
                        break;
                    case 'r':
                        sb.Append(F(s.P[0], dec)).Append(' ').Append(F(s.P[1], dec)).Append(' ').Append(F(s.P[2], dec)).Append(' ').Append(F(s.P[3], dec)).Append(" re\n");
                        cx = sx = s.P[0]; cy = sy = s.P[1];
                        // A re is already closed, so a later h, b or b* adds no edge for it.
                        open = false;
                        break;
                    case 'c':
                        if (flatten)
                        {
                            // Bez leaves out t = 0, so its points follow the current point
                            // directly as line ends.
                            foreach (double[] p in Bez(cx, cy, s.P[0], s.P[1], s.P[2], s.P[3], s.P[4], s.P[5], tol))
                                sb.Append(F(p[0], dec)).Append(' ').Append(F(p[1], dec)).Append(" l\n");
                        }
                        else
                        {
                            sb.Append(F(s.P[0], dec)).Append(' ').Append(F(s.P[1], dec)).Append(' ').Append(F(s.P[2], dec)).Append(' ')
                              .Append(F(s.P[3], dec)).Append(' ').Append(F(s.P[4], dec)).Append(' ').Append(F(s.P[5], dec)).Append(" c\n");
                        }
                        cx = s.P[4]; cy = s.P[5];
                        break;
                    case 'h':
                        // A closing line is added before h only when an m opened the subpath and
                        // the current point is away from its start.
                        if (open && (Math.Abs(cx - sx) > 1e-9 || Math.Abs(cy - sy) > 1e-9))
                        {
                            sb.Append(F(sx, dec)).Append(' ').Append(F(sy, dec)).Append(" l\n");
                            closures++;
                            changed = true;
                        }
                        sb.Append("h\n");
                        cx = sx; cy = sy;
                        break;
                }
            }
            // Example: m 0 0, l 10 0, l 10 10 painted with b gets one more line, 0 0 l, before b,
            // and closures becomes 1.
            if (closesAtEnd && open && (Math.Abs(cx - sx) > 1e-9 || Math.Abs(cy - sy) > 1e-9))
            {
                sb.Append(F(sx, dec)).Append(' ').Append(F(sy, dec)).Append(" l\n");
                closures++;
                changed = true;
            }
            // null tells the caller to keep the original bytes.
            if (!changed) return null;
            sb.Append(e.Paint);
            return sb.ToString();
        }

        // Rewrites a stroke with the cut parameter intervals of each segment left out.
        private static string RebuildStroke(PEvt e, Dictionary<long, List<double[]>> segCuts)
        {
            // Uses the same tolerance as the stroke sampling in TryRepairPage, so a cut curve is
            // resampled into the same pieces its slots refer to.
            double tol = 0.05 / Math.Max(1e-9, Scale(e.Ctm));
            // Always at least 3 decimals.
            int dec = Math.Max(DecFor(tol), 3);
            var sb = new StringBuilder();
            double cx = 0, cy = 0, sx = 0, sy = 0;
            // Set once the current subpath has been broken into pieces, so that h can no longer
            // close it as a whole.
            bool split = false;
            Action<double, double> mv = (x, y) => sb.Append(F(x, dec)).Append(' ').Append(F(y, dec)).Append(" m\n");
            Action<double, double> ln = (x, y) => sb.Append(F(x, dec)).Append(' ').Append(F(y, dec)).Append(" l\n");
            // Draws the segment from (x0,y0) to (x1,y1) minus the intervals in ivs (parameters
            // 0..1, which may overlap), assuming the current point is at t = 0. Example: [0.3,0.5]
            // and [0.4,0.8] give a line to t = 0.3, a move to t = 0.8 and a line to the end.
            Action<double, double, double, double, List<double[]>> seg = (x0, y0, x1, y1, ivs) =>
            {
                // With no cuts the segment is a plain line.
                if (ivs == null) { ln(x1, y1); return; }
                // Sorting by start lets one sweep merge overlapping intervals through done.
                ivs.Sort((p, q) => p[0].CompareTo(q[0]));
                double done = 0;
                bool first = true;
                foreach (double[] iv in ivs)
                {
                    // A gap between the covered part so far and the next interval is drawn.
                    if (iv[0] > done + 1e-9)
                    {
                        // After the first interval the pen sits at the previous cut, so a move is
                        // needed before the gap is drawn.
                        if (!first) mv(x0 + (x1 - x0) * done, y0 + (y1 - y0) * done);
                        ln(x0 + (x1 - x0) * iv[0], y0 + (y1 - y0) * iv[0]);
                    }
                    if (iv[1] > done) done = iv[1];
                    first = false;
                }
                // Marks the subpath as broken. A later h then draws a line instead of closing.
                split = true;
                // When the cuts reach the end, the pen is still moved to the end point, so later
                // segments start where they expect.
                if (done < 0.999999999)
                {
                    mv(x0 + (x1 - x0) * done, y0 + (y1 - y0) * done);
                    ln(x1, y1);
                }
                else mv(x1, y1);
            };

            List<double[]> cutList;
            for (int k = 0; k < e.Segs.Count; k++)
            {
                PSeg s = e.Segs[k];
                long slot = k * SlotStride;
                switch (s.K)
                {
                    case 'm':
                        cx = sx = s.P[0]; cy = sy = s.P[1];
                        mv(cx, cy);
                        // Each m starts an unbroken subpath.
                        split = false;
                        break;
                    case 'l':
                        segCuts.TryGetValue(slot, out cutList);
                        seg(cx, cy, s.P[0], s.P[1], cutList);
                        cx = s.P[0]; cy = s.P[1];
                        break;
                    case 'r':
                    {
                        double rx = s.P[0], ry = s.P[1], rw = s.P[2], rh = s.P[3];
                        double[][] corners = { new[] { rx, ry }, new[] { rx + rw, ry }, new[] { rx + rw, ry + rh }, new[] { rx, ry + rh } };
                        bool anyCut = false;
                        for (int q = 0; q < 4; q++) if (segCuts.ContainsKey(slot + q)) anyCut = true;
                        // A rectangle with no cut side keeps its compact re form.
                        if (!anyCut)
                        {
                            sb.Append(F(rx, dec)).Append(' ').Append(F(ry, dec)).Append(' ').Append(F(rw, dec)).Append(' ').Append(F(rh, dec)).Append(" re\n");
                        }
                        else
                        {
                            mv(rx, ry);
                            for (int q = 0; q < 4; q++)
                            {
                                segCuts.TryGetValue(slot + q, out cutList);
                                seg(corners[q][0], corners[q][1], corners[(q + 1) % 4][0], corners[(q + 1) % 4][1], cutList);
                            }
                        }
                        cx = sx = rx; cy = sy = ry;
                        // A cut rectangle was drawn as separate pieces ending at its start corner.
                        split = anyCut;
                        break;
                    }
                    case 'c':
                    {
                        bool anyCut = false;
                        // Any cut in the curve's 64 sample slots forces the curve to be resampled
                        // into lines. Otherwise it is written unchanged.
                        for (int q = 0; q < 64 && !anyCut; q++) if (segCuts.ContainsKey(slot + 10 + q)) anyCut = true;
                        if (anyCut)
                        {
                            List<double[]> pts = Bez(cx, cy, s.P[0], s.P[1], s.P[2], s.P[3], s.P[4], s.P[5], tol);
                            double lx = cx, ly = cy;
                            for (int q = 0; q < pts.Count; q++)
                            {
                                segCuts.TryGetValue(slot + 10 + q, out cutList);
                                seg(lx, ly, pts[q][0], pts[q][1], cutList);
                                lx = pts[q][0]; ly = pts[q][1];
                            }
                        }
                        else
                        {
                            sb.Append(F(s.P[0], dec)).Append(' ').Append(F(s.P[1], dec)).Append(' ').Append(F(s.P[2], dec)).Append(' ')
                              .Append(F(s.P[3], dec)).Append(' ').Append(F(s.P[4], dec)).Append(' ').Append(F(s.P[5], dec)).Append(" c\n");
                        }
                        cx = s.P[4]; cy = s.P[5];
                        break;
                    }
                    case 'h':
                    {
                        bool wasSplit = split;
                        // A cut closing edge is drawn as pieces. A split subpath with an uncut
                        // close gets a line to its start, since h would close only the last piece.
                        // An unbroken subpath keeps h.
                        if (segCuts.TryGetValue(slot, out cutList)) seg(cx, cy, sx, sy, cutList);
                        else if (split)
                        {
                            if (Math.Abs(cx - sx) > 1e-9 || Math.Abs(cy - sy) > 1e-9) ln(sx, sy);
                        }
                        else sb.Append("h\n");
                        // In PDF, segments after h continue from the subpath start. After a split
                        // that point must be set with an explicit move.
                        bool more = k + 1 < e.Segs.Count && (e.Segs[k + 1].K == 'l' || e.Segs[k + 1].K == 'c');
                        if ((wasSplit || split) && more) mv(sx, sy);
                        split = false;
                        cx = sx; cy = sy;
                        break;
                    }
                }
            }
            // For s, a cut or a split means the close is drawn as lines and the path is painted
            // with S. Otherwise the original s closes and strokes it.
            if (e.Paint == "s")
            {
                if (segCuts.TryGetValue(e.Segs.Count * SlotStride, out cutList))
                {
                    seg(cx, cy, sx, sy, cutList);
                    sb.Append("S");
                }
                else if (split)
                {
                    if (Math.Abs(cx - sx) > 1e-9 || Math.Abs(cy - sy) > 1e-9) ln(sx, sy);
                    sb.Append("S");
                }
                else sb.Append("s");
            }
            else sb.Append("S");
            return sb.ToString();
        }

        // Visible, printable markup annotations become form placements at the end of the page content.
        private static void CollectAnnotations(PdfFile pdf, PdfFile.PageInfo page, List<string> names, List<object> refs, StringBuilder ops, List<KeyValuePair<string, double>> alphas)
        {
            // Turns each qualifying annotation's normal appearance into an XObject placement. It
            // must have a subtype from the fixed list, be shown and printed, not be in an optional
            // content group that is off, and have an appearance stream given by reference. names
            // and refs stay in step with each other, and alphas lists an ExtGState name and
            // opacity for each annotation with /CA below 0.999.
            object annots;
            if (!page.Dict.TryGetValue("Annots", out annots)) return;
            List<object> arr = pdf.ResolveArr(annots);
            if (arr == null) return;
            // The off groups are read the same way as in Interpret, and a failure leaves the set
            // empty.
            var offOcgs = new HashSet<int>();
            try
            {
                var root = pdf.RDict(pdf.Trailer != null && pdf.Trailer.ContainsKey("Root") ? pdf.Trailer["Root"] : null);
                var ocp = root != null ? pdf.RDict(root.ContainsKey("OCProperties") ? root["OCProperties"] : null) : null;
                var dflt = ocp != null ? pdf.RDict(ocp.ContainsKey("D") ? ocp["D"] : null) : null;
                var off = dflt != null ? pdf.ResolveArr(dflt.ContainsKey("OFF") ? dflt["OFF"] : null) : null;
                if (off != null)
                    foreach (object item in off)
                    {
                        var ocRef = item as PdfRef;
                        if (ocRef != null) offOcgs.Add(ocRef.Num);
                    }
            }
            catch { }

            var kinds = new HashSet<string> { "Stamp", "Ink", "Line", "Square", "Circle", "Polygon", "PolyLine", "FreeText" };
            int count = 0;
            foreach (object entry in arr)
            {
                var annot = pdf.RDict(entry);
                if (annot == null) continue;
                string subtype = pdf.NameOf(annot, "Subtype");
                if (subtype == null || !kinds.Contains(subtype)) continue;
                int flags = pdf.ToInt(annot, "F", 0);
                if ((flags & 2) != 0 || (flags & 32) != 0 || (flags & 4) == 0) continue;   // hidden, no-view, not printed
                object oc;
                if (annot.TryGetValue("OC", out oc))
                {
                    var ocRef = oc as PdfRef;
                    if (ocRef != null && offOcgs.Contains(ocRef.Num)) continue;
                }
                double alpha = 1.0;
                object ca;
                // /CA is clamped to 0..1.
                if (annot.TryGetValue("CA", out ca)) alpha = Math.Max(0, Math.Min(1, pdf.ToNum(ca)));
                var ap = pdf.RDict(annot.ContainsKey("AP") ? annot["AP"] : null);
                if (ap == null || !ap.ContainsKey("N")) continue;
                object nRef = ap["N"];
                object nObj = pdf.R(nRef);
                var states = nObj as Dictionary<string, object>;
                if (states != null)
                {
                    string state = pdf.NameOf(annot, "AS");
                    // An appearance with sub-states is chosen by /AS. Without a matching state the
                    // annotation is skipped.
                    if (state == null || !states.ContainsKey(state)) continue;
                    nRef = states[state];
                    nObj = pdf.R(nRef);
                }
                var form = nObj as PdfStreamObj;
                // Only appearances given by reference can be added to the XObject resources, so a
                // direct stream is skipped.
                if (form == null || !(nRef is PdfRef)) continue;
                double[] bbox = pdf.Box(form.Dict.ContainsKey("BBox") ? form.Dict["BBox"] : null);
                double[] rect = pdf.Box(annot.ContainsKey("Rect") ? annot["Rect"] : null);
                if (bbox == null || rect == null) continue;
                double[] mtx = { 1, 0, 0, 1, 0, 0 };
                List<object> m = pdf.ResolveArr(form.Dict.ContainsKey("Matrix") ? form.Dict["Matrix"] : null);
                if (m != null && m.Count >= 6)
                    for (int i = 0; i < 6; i++) mtx[i] = pdf.ToNum(m[i]);
                // The four BBox corners are mapped through the form /Matrix. The axis-aligned box
                // that results is then stretched onto /Rect.
                double[][] corners = { new[] { bbox[0], bbox[1] }, new[] { bbox[2], bbox[1] }, new[] { bbox[0], bbox[3] }, new[] { bbox[2], bbox[3] } };
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (double[] c in corners)
                {
                    double tx, ty;
                    Tp(mtx, c[0], c[1], out tx, out ty);
                    x0 = Math.Min(x0, tx);
                    x1 = Math.Max(x1, tx);
                    y0 = Math.Min(y0, ty);
                    y1 = Math.Max(y1, ty);
                }
                // A box that collapses to zero width or height cannot be scaled onto /Rect and is
                // skipped.
                if (x1 - x0 < 1e-6 || y1 - y0 < 1e-6) continue;
                // Example: BBox 0 0 50 20 with the identity matrix, placed on Rect 100 200 200
                // 240, gives sx = 2, sy = 2 and the placement 2 0 0 2 100 200 cm.
                double sx = (rect[2] - rect[0]) / (x1 - x0);
                double sy = (rect[3] - rect[1]) / (y1 - y0);
                count++;
                // Names are numbered from 1 in each call. WriteIncremental adds them to a copy of
                // the page's XObject resources.
                string name = "ElderixAnn" + count.ToString(CultureInfo.InvariantCulture);
                names.Add(name);
                refs.Add(nRef);
                ops.Append("q ");
                if (alpha < 0.999)
                {
                    string gsName = "ElderixAnnGS" + count.ToString(CultureInfo.InvariantCulture);
                    alphas.Add(new KeyValuePair<string, double>(gsName, alpha));
                    ops.Append('/').Append(gsName).Append(" gs ");
                }
                ops.Append(F(sx, 6)).Append(" 0 0 ").Append(F(sy, 6)).Append(' ').Append(F(rect[0] - x0 * sx, 4)).Append(' ')
                   .Append(F(rect[1] - y0 * sy, 4)).Append(" cm /").Append(name).Append(" Do Q\n");
            }
        }

        // ------------------------------------------------------------------ incremental writer

        private static void WriteIncremental(PdfFile pdf, PdfFile.PageInfo page, byte[] content, List<string> annNames, List<object> annRefs, List<KeyValuePair<string, double>> annAlpha, string dst)
        {
            // Appends one revision after the original bytes: a new FlateDecode content stream
            // numbered pdf.Size, the page object again under its old number and generation, and an
            // xref section of the same kind as the file's last one, covering only these objects
            // and chained through /Prev.
            Encoding latin = Encoding.GetEncoding(28591);
            byte[] packed = ZlibCompress(content);
            int contentNum = pdf.Size;
            int size = pdf.Size + 1;
            // A shallow copy of the page dictionary. Only top-level keys are replaced.
            var pageDict = new Dictionary<string, object>(page.Dict);
            pageDict["Contents"] = new PdfRef(contentNum, 0);
            // With markups, the resources are copied with the appearance streams added as XObjects
            // and alpha ExtGStates, and /Annots is removed so the annotations are not drawn twice.
            if (annNames.Count > 0)
            {
                var resDict = new Dictionary<string, object>(page.Resources);
                var xo = pdf.RDict(resDict.ContainsKey("XObject") ? resDict["XObject"] : null);
                var newXo = xo != null ? new Dictionary<string, object>(xo) : new Dictionary<string, object>();
                for (int i = 0; i < annNames.Count; i++) newXo[annNames[i]] = annRefs[i];
                resDict["XObject"] = newXo;
                if (annAlpha.Count > 0)
                {
                    var eg = pdf.RDict(resDict.ContainsKey("ExtGState") ? resDict["ExtGState"] : null);
                    var newEg = eg != null ? new Dictionary<string, object>(eg) : new Dictionary<string, object>();
                    foreach (KeyValuePair<string, double> kv in annAlpha)
                    {
                        var g = new Dictionary<string, object>();
                        g["Type"] = new PdfName("ExtGState");
                        g["CA"] = kv.Value;
                        g["ca"] = kv.Value;
                        newEg[kv.Key] = g;
                    }
                    resDict["ExtGState"] = newEg;
                }
                pageDict["Resources"] = resDict;
                pageDict.Remove("Annots");
            }
            else if (!pageDict.ContainsKey("Resources")) pageDict["Resources"] = page.Resources;
            // MediaBox, CropBox, Rotate and, when it is absent, Resources are taken from PageInfo
            // and written into the page dictionary when it lacks them.
            if (!pageDict.ContainsKey("MediaBox"))
                pageDict["MediaBox"] = new List<object> { page.MediaBox[0], page.MediaBox[1], page.MediaBox[2], page.MediaBox[3] };
            if (!pageDict.ContainsKey("CropBox") && page.CropBox != null)
                pageDict["CropBox"] = new List<object> { page.CropBox[0], page.CropBox[1], page.CropBox[2], page.CropBox[3] };
            if (!pageDict.ContainsKey("Rotate") && page.Rotate != 0)
                pageDict["Rotate"] = (double)page.Rotate;

            // dst is created or overwritten, and the whole original file is copied into it first.
            using (var fs = new FileStream(dst, FileMode.Create, FileAccess.Write))
            {
                long pos = 0;
                Action<string> put = text =>
                {
                    byte[] bytes = latin.GetBytes(text);
                    fs.Write(bytes, 0, bytes.Length);
                    pos += bytes.Length;
                };
                Action<byte[]> putBytes = bytes =>
                {
                    fs.Write(bytes, 0, bytes.Length);
                    pos += bytes.Length;
                };

                fs.Write(pdf.B, 0, pdf.B.Length);
                pos = pdf.B.Length;
                // The original file may not end with a line break. One is added so the first new
                // object starts on its own line.
                if (pdf.B[pdf.B.Length - 1] != 10 && pdf.B[pdf.B.Length - 1] != 13) put("\n");

                long contentPos = pos;
                // /Length is the compressed size.
                put(contentNum + " 0 obj\n<</Length " + packed.Length + "/Filter/FlateDecode>>\nstream\n");
                putBytes(packed);
                put("\nendstream\nendobj\n");

                // Offsets are recorded before each object is written, for the xref entries.
                long pagePos = pos;
                var pageSb = new StringBuilder();
                PdfFile.WriteObj(pageSb, pageDict);
                put(page.Num + " " + page.Gen + " obj\n" + pageSb.ToString() + "\nendobj\n");

                var tsb = new StringBuilder();
                // Root, Info and ID are copied from the old trailer into the new one.
                Action<string, string> carry = (key, label) =>
                {
                    object v;
                    if (pdf.Trailer != null && pdf.Trailer.TryGetValue(key, out v))
                    {
                        tsb.Append('/').Append(label).Append(' ');
                        PdfFile.WriteObj(tsb, v);
                    }
                };
                carry("Root", "Root");
                carry("Info", "Info");
                carry("ID", "ID");
                string prev = pdf.LastXref > 0 ? "/Prev " + pdf.LastXref : "";

                // Cross-reference stream with W [1 4 2]: a type byte of 1, a four-byte big-endian
                // offset and a two-byte generation. The xref stream lists itself. Example: page 5,
                // content 40 and xref 41 give Index [5 1 40 2].
                if (pdf.LastXrefIsStream)
                {
                    int xrefNum = size;
                    size++;
                    long xrefPos = pos;
                    var offsets = new SortedDictionary<int, long>();
                    offsets[page.Num] = pagePos;
                    offsets[contentNum] = contentPos;
                    offsets[xrefNum] = xrefPos;
                    var index = new StringBuilder();
                    var rows = new MemoryStream();
                    int last = -2;
                    var ranges = new List<int[]>();
                    foreach (KeyValuePair<int, long> kv in offsets)
                    {
                        // Keys come in ascending order, and a gap in object numbers starts a new
                        // Index range.
                        if (kv.Key != last + 1) ranges.Add(new[] { kv.Key, 0 });
                        ranges[ranges.Count - 1][1]++;
                        last = kv.Key;
                        rows.WriteByte(1);
                        for (int shift = 24; shift >= 0; shift -= 8) rows.WriteByte((byte)((kv.Value >> shift) & 255));
                        // Only the page keeps its old generation. The new objects use generation
                        // 0.
                        int gen = kv.Key == page.Num ? page.Gen : 0;
                        rows.WriteByte((byte)((gen >> 8) & 255));
                        rows.WriteByte((byte)(gen & 255));
                    }
                    foreach (int[] rg in ranges) index.Append(rg[0]).Append(' ').Append(rg[1]).Append(' ');
                    byte[] xrefData = rows.ToArray();
                    put(xrefNum + " 0 obj\n<</Type/XRef/Size " + size + tsb.ToString() + prev + "/Index[" + index.ToString().Trim()
                        + "]/W[1 4 2]/Length " + xrefData.Length + ">>\nstream\n");
                    putBytes(xrefData);
                    put("\nendstream\nendobj\nstartxref\n" + xrefPos + "\n%%EOF\n");
                }
                else
                {
                    // Classic table with one subsection per run of consecutive object numbers.
                    // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, 'n'
                    // and CR LF.
                    long xrefPos = pos;
                    var offsets = new SortedDictionary<int, long>();
                    offsets[page.Num] = pagePos;
                    offsets[contentNum] = contentPos;
                    var xr = new StringBuilder("xref\n");
                    List<int> keys = offsets.Keys.ToList();
                    int i = 0;
                    while (i < keys.Count)
                    {
                        int j = i;
                        while (j + 1 < keys.Count && keys[j + 1] == keys[j] + 1) j++;
                        xr.Append(keys[i]).Append(' ').Append(j - i + 1).Append('\n');
                        for (int k = i; k <= j; k++)
                        {
                            int gen = keys[k] == page.Num ? page.Gen : 0;
                            xr.Append(offsets[keys[k]].ToString("D10", CultureInfo.InvariantCulture)).Append(' ')
                              .Append(gen.ToString("D5", CultureInfo.InvariantCulture)).Append(" n\r\n");
                        }
                        i = j + 1;
                    }
                    // /Size counts the new content object, which is the highest object number.
                    xr.Append("trailer\n<</Size ").Append(size).Append(tsb.ToString()).Append(prev).Append(">>\nstartxref\n").Append(xrefPos).Append("\n%%EOF\n");
                    put(xr.ToString());
                }
            }
        }

        // Zlib wrapper (header, deflate body, Adler-32) around raw deflate output.
        private static byte[] ZlibCompress(byte[] data)
        {
            // DeflateStream writes raw deflate, so the zlib header and the Adler-32 trailer that
            // FlateDecode expects are added by hand.
            using (var ms = new MemoryStream())
            {
                // The standard two-byte zlib header.
                ms.WriteByte(120);
                ms.WriteByte(156);
                // leaveOpen lets ms stay usable. Disposing ds flushes the deflate data before the
                // checksum is written.
                using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true))
                {
                    ds.Write(data, 0, data.Length);
                }
                // Adler-32 of the uncompressed data, written big-endian after the deflate body.
                uint a = 1, b = 0;
                foreach (byte x in data)
                {
                    a = (a + x) % 65521;
                    b = (b + a) % 65521;
                }
                uint adler = (b << 16) | a;
                ms.WriteByte((byte)(adler >> 24));
                ms.WriteByte((byte)(adler >> 16));
                ms.WriteByte((byte)(adler >> 8));
                ms.WriteByte((byte)adler);
                return ms.ToArray();
            }
        }

        // ------------------------------------------------------------------ spatial index

        private sealed class SpatialGrid
        {
            /// <summary>
            /// A uniform grid over page space with square cells of side cell. Each id is listed in
            /// every cell its box touches. Boxes spanning more than 4096 cells go into a separate
            /// list that every query checks.
            /// </summary>
            private readonly double cell;
            private readonly Dictionary<long, List<int>> map = new Dictionary<long, List<int>>();
            private readonly Dictionary<int, double[]> boxes = new Dictionary<int, double[]>();
            private readonly List<int> big = new List<int>();

            public SpatialGrid(double c) { cell = c; }

            /// <summary>
            /// Packs cell x into the high 32 bits and y into the low 32 bits.
            /// </summary>
            private long Key(int x, int y) { return ((long)x << 32) ^ (uint)y; }

            public void Add(int id, double[] b)
            {
                // An event without a box is never indexed, so it never comes back from a query.
                if (b == null) return;
                boxes[id] = b;
                int x0 = (int)Math.Floor(b[0] / cell), x1 = (int)Math.Floor(b[2] / cell);
                int y0 = (int)Math.Floor(b[1] / cell), y1 = (int)Math.Floor(b[3] / cell);
                if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 4096)
                {
                    AddBig(id);
                    return;
                }
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        long k = Key(x, y);
                        List<int> list;
                        if (!map.TryGetValue(k, out list)) { list = new List<int>(); map[k] = list; }
                        list.Add(id);
                    }
            }

            private void AddBig(int id) { big.Add(id); }

            // Ids whose boxes overlap r, ascending.
            public IEnumerable<int> Query(double[] r)
            {
                // seen stops an id stored in several cells from being reported twice.
                var seen = new HashSet<int>();
                int x0 = (int)Math.Floor(r[0] / cell), x1 = (int)Math.Floor(r[2] / cell);
                int y0 = (int)Math.Floor(r[1] / cell), y1 = (int)Math.Floor(r[3] / cell);
                var found = new List<int>();
                // A query spanning more than 65536 cells scans all boxes directly instead of
                // visiting cells.
                if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 65536)
                {
                    foreach (KeyValuePair<int, double[]> kv in boxes)
                        if (PdfRepair.Overlap(kv.Value, r)) found.Add(kv.Key);
                    found.Sort();
                    return found;
                }
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        List<int> list;
                        if (!map.TryGetValue(Key(x, y), out list)) continue;
                        foreach (int id in list)
                            if (seen.Add(id) && PdfRepair.Overlap(boxes[id], r)) found.Add(id);
                    }
                // Large boxes are checked on every query because they were not placed in cells.
                foreach (int id in big)
                    if (seen.Add(id) && PdfRepair.Overlap(boxes[id], r)) found.Add(id);
                // Ascending ids follow paint order, which callers compare against limits.
                found.Sort();
                return found;
            }

            public bool Any(double[] r, int limit)
            {
                // True when some event earlier than limit overlaps r.
                foreach (int id in Query(r)) if (id < limit) return true;
                return false;
            }
        }
    }
}

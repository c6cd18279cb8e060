/*
 * Converts one PDF page's content stream into lines, polylines, texts and images in a
 * GeometryDocument. ExtractPage builds a matrix from page space to drawing units from the
 * displayed box and /Rotate, then hands the content to Interpret. Interpret walks the tokenized
 * operators while keeping a graphics State (saved and restored by q/Q), the pending subpaths and a
 * stack of marked-content layer names. Painting operators pass those subpaths to Emit, and text
 * operators go through ShowText, whose advances use widths that LoadFont reads and caches per Run.
 * Form XObjects recurse into Interpret with a copied State but the same Run, so the font cache and
 * group numbering carry across nesting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Elderix.Engines
{
    // PDF COSOBJECT DEFINITIONS FOR STREAM PARSING
    public sealed class PdfName { public readonly string V; public PdfName(string v) { V = v; } public override string ToString() { return "/" + V; } }
    /// <summary>
    /// Indirect reference: object number and generation number.
    /// </summary>
    public sealed class PdfRef { public readonly int Num, Gen; public PdfRef(int n, int g) { Num = n; Gen = g; } }
    /// <summary>
    /// String kept as raw bytes, without text decoding.
    /// </summary>
    public sealed class PdfString { public readonly byte[] B; public PdfString(byte[] b) { B = b; } }
    /// <summary>
    /// Bare keyword token; ParseCMap matches V against "endbfchar" and "endbfrange".
    /// </summary>
    public sealed class PdfKeyword { public readonly string V; public PdfKeyword(string v) { V = v; } public override string ToString() { return V; } }
    /// <summary>
    /// Stream object: its dictionary plus the stream bytes.
    /// </summary>
    public sealed class PdfStreamObj {
        public Dictionary<string, object> Dict;
        public byte[] Raw;
    }

    /// <summary>
    /// Vector extraction of one page: paths, text, form and image XObjects, in drawing units
    /// (PDF points times scaleFactor / 72) relative to the displayed box's lower-left corner.
    /// </summary>
    internal static class PdfStreamExtractor
    {
        /// <summary>
        /// Each cubic Bézier becomes 16 straight pieces, i.e. 17 points.
        /// </summary>
        private const int CurvePieces = 16;

        /// <summary>
        /// Type0 fonts read two-byte codes and take widths from W/DW; other fonts read one-byte
        /// codes with Widths indexed from FirstChar. Widths are in thousandths of the font size.
        /// </summary>
        private sealed class Font
        {
            public bool Type0;
            public int FirstChar;
            public List<object> Widths;
            public Dictionary<int, double> W = new Dictionary<int, double>();
            /// <summary>
            /// Width for Type0 codes absent from W; LoadFont replaces it with the descendant font's
            /// DW.
            /// </summary>
            public double DW = 500;
            /// <summary>
            /// Null means one-byte codes are appended as chars directly and two-byte codes add no
            /// text, though they still advance.
            /// </summary>
            public Dictionary<int, string> ToUnicode;
        }

        /// <summary>
        /// Copy is a shallow MemberwiseClone, so copies share the matrix and colour arrays;
        /// Interpret only ever assigns new arrays to these fields rather than writing elements,
        /// which q/Q snapshots rely on.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// Tm and Tlm stay null until BT; Td, T* and the show operators do nothing before that.
            /// </summary>
            public double[] Ctm, Tm, Tlm;
            /// <summary>
            /// RGB components in 0..1; the zero-filled start is black.
            /// </summary>
            public double[] Stroke = new double[3], Fill = new double[3];
            /// <summary>
            /// Th is horizontal scaling as a fraction, 1 meaning 100%.
            /// </summary>
            public double Lw = 1, Tc, Tw, Th = 1, TL, Fs, Rise;
            /// <summary>
            /// Only mode 3 (invisible) changes behaviour, in ShowText.
            /// </summary>
            public int Tr;
            public Font Font;
            public State Copy() { return (State)MemberwiseClone(); }
        }

        /// <summary>
        /// One subpath. Segs holds 2-point lines and 4-point cubics (start, two controls, end),
        /// each starting where the previous one ended.
        /// </summary>
        private sealed class Sub
        {
            public GeomPoint Start;
            public List<GeomPoint[]> Segs = new List<GeomPoint[]>();
            public bool Closed;
        }

        /// <summary>
        /// Shared by every nested Interpret call. K is scaleFactor/72, GroupId is 0 outside forms,
        /// Depth limits form nesting to 12, and Fonts caches by object number for references or by
        /// the dictionary itself for direct fonts.
        /// </summary>
        private sealed class Run
        {
            public PdfFile Pdf; public GeometryDocument Doc; public double K;
            public bool Split, Curves;
            public int Groups, GroupId, Depth;
            public Dictionary<object, Font> Fonts = new Dictionary<object, Font>();
        }

        /// <summary>
        /// Throws for a missing file, an encrypted PDF or a page outside 1..count; a page with no
        /// content yields an empty document sized to the page.
        /// </summary>
        public static GeometryDocument ExtractPage(string pdfPath, int pageNumber, double scaleFactor, bool splitSubpaths, bool keepCurves)
        {
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) throw new FileNotFoundException("PDF not found", pdfPath);
            PdfFile pdf = PdfFile.Open(pdfPath);
            if (pdf.Encrypted) throw new InvalidDataException("The PDF is encrypted.");
            var pages = pdf.Pages();
            if (pageNumber < 1 || pageNumber > pages.Count) throw new ArgumentOutOfRangeException(nameof(pageNumber));
            PdfFile.PageInfo page = pages[pageNumber - 1];
            double[] box = PdfTextFix.OcrRenderBox(page);
            // Example: scaleFactor 25.4 gives k = 25.4/72, so 72 points (one inch) become 25.4
            // units.
            double k = scaleFactor / 72.0, w = box[2] - box[0], h = box[3] - box[1];
            bool sideways = page.Rotate == 90 || page.Rotate == 270;
            // At 90° or 270° the output width is the box height and vice versa.
            var doc = new GeometryDocument { SourcePdfPath = pdfPath, PageWidthWorld = (sideways ? h : w) * k, PageHeightWorld = (sideways ? w : h) * k };
            // Page space to drawing units: shift to the box corner, turn clockwise by /Rotate, scale.
            double[] m;
            switch (page.Rotate)
            {
                // Example: box 0,0,612,792 with k=1 gives m = [0,-1,1,0,0,612], so page point
                // (x,y) lands at (y, 612-x) and (612,792) maps to (792,0).
                case 90: m = new[] { 0, -k, k, 0, -k * box[1], k * (w + box[0]) }; break;
                case 180: m = new[] { -k, 0, 0, -k, k * (w + box[0]), k * (h + box[1]) }; break;
                case 270: m = new[] { 0, k, -k, 0, k * (h + box[1]), -k * box[0] }; break;
                // Covers 0 and any other /Rotate value.
                default: m = new[] { k, 0, 0, k, -k * box[0], -k * box[1] }; break;
            }
            byte[] content = pdf.PageContent(page);
            if (content == null || content.Length == 0) return doc;
            var run = new Run { Pdf = pdf, Doc = doc, K = k, Split = splitSubpaths, Curves = keepCurves };
            // Starting the CTM at m means every point passed through Tp with gs.Ctm is already in
            // drawing units.
            Interpret(run, content, page.Resources, new State { Ctm = m }, null);
            return doc;
        }

        /// <summary>
        /// Anything that is not a double, e.g. a name or string operand, counts as 0.
        /// </summary>
        private static double D(object o) { return o is double ? (double)o : 0; }
        /// <summary>
        /// Applies [a b c d e f] as x' = a·x + c·y + e, y' = b·x + d·y + f.
        /// </summary>
        private static GeomPoint Tp(double[] m, double x, double y) { return new GeomPoint(m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]); }
        private static Dictionary<string, object> Dict(PdfFile pdf, Dictionary<string, object> d, string key) { return d != null && d.ContainsKey(key) ? pdf.RDict(d[key]) : null; }

        /// <summary>
        /// Operands are read from the end of each list, so surplus leading operands are ignored. pt
        /// is the current point in drawing units, and cur is null after h, re or painting.
        /// </summary>
        private static void Interpret(Run run, byte[] content, Dictionary<string, object> res, State gs, string baseLayer)
        {
            PdfFile pdf = run.Pdf;
            bool unmeasured;
            var stack = new Stack<State>();
            var layers = new Stack<string>();
            var subs = new List<Sub>();
            Sub cur = null;
            GeomPoint pt = new GeomPoint();
            foreach (PdfRepair.COp op in PdfRepair.Tokenize(content, out unmeasured))
            {
                List<object> a = op.A;
                int n = a.Count;
                // Innermost marked-content layer, or the layer of the caller when inside a form.
                string layer = layers.Count > 0 ? layers.Peek() : baseLayer;
                switch (op.Op)
                {
                    case "q": stack.Push(gs.Copy()); break;
                    // An unmatched Q is ignored.
                    case "Q": if (stack.Count > 0) gs = stack.Pop(); break;
                    // The new matrix multiplies the current CTM from the left, as cm requires.
                    case "cm": if (n >= 6) gs.Ctm = PdfRepair.Mul(new[] { D(a[n - 6]), D(a[n - 5]), D(a[n - 4]), D(a[n - 3]), D(a[n - 2]), D(a[n - 1]) }, gs.Ctm); break;
                    case "w": if (n >= 1) gs.Lw = D(a[n - 1]); break;
                    // Rgb gives null for pattern names or unexpected operand counts, leaving the
                    // colour unchanged.
                    case "g": case "rg": case "k": case "sc": case "scn": gs.Fill = Rgb(a) ?? gs.Fill; break;
                    case "G": case "RG": case "K": case "SC": case "SCN": gs.Stroke = Rgb(a) ?? gs.Stroke; break;
                    // Setting a colour space resets the colour to black whatever the space.
                    case "cs": gs.Fill = new double[3]; break;
                    case "CS": gs.Stroke = new double[3]; break;
                    // Earlier subpaths stay pending until the next painting operator.
                    case "m":
                        if (n < 2) break;
                        pt = Tp(gs.Ctm, D(a[n - 2]), D(a[n - 1]));
                        cur = new Sub { Start = pt };
                        subs.Add(cur);
                        break;
                    case "l": case "c": case "v": case "y":
                    {
                        // Operand counts: l one point, c three points, v and y two points.
                        int need = op.Op == "l" ? 2 : op.Op == "c" ? 6 : 4;
                        if (n < need) break;
                        var p = new List<GeomPoint> { pt };
                        for (int i = n - need; i < n; i += 2) p.Add(Tp(gs.Ctm, D(a[i]), D(a[i + 1])));
                        // v repeats the current point as the first control: [pt, pt, c2, end].
                        if (op.Op == "v") p.Insert(1, pt);
                        // y repeats the end as the second control: [pt, c1, end] becomes [pt, c1,
                        // end, end].
                        if (op.Op == "y") p.Add(p[2]);
                        // A segment with no preceding m starts a subpath at the current point.
                        if (cur == null) { cur = new Sub { Start = pt }; subs.Add(cur); }
                        cur.Segs.Add(p.ToArray());
                        pt = p[p.Count - 1];
                        break;
                    }
                    case "re":
                    {
                        if (n < 4) break;
                        double x = D(a[n - 4]), y = D(a[n - 3]), rw = D(a[n - 2]), rh = D(a[n - 1]);
                        // Only three edges are stored; because Closed is set, Emit adds the fourth
                        // edge back to c[0].
                        var c = new[] { Tp(gs.Ctm, x, y), Tp(gs.Ctm, x + rw, y), Tp(gs.Ctm, x + rw, y + rh), Tp(gs.Ctm, x, y + rh) };
                        var r = new Sub { Start = c[0], Closed = true };
                        for (int i = 0; i < 3; i++) r.Segs.Add(new[] { c[i], c[i + 1] });
                        subs.Add(r);
                        // Clearing cur makes a following l start a fresh subpath at c[0].
                        pt = c[0]; cur = null;
                        break;
                    }
                    case "h": if (cur != null) { cur.Closed = true; pt = cur.Start; cur = null; } break;
                    case "S": case "s": case "f": case "F": case "f*": case "B": case "B*": case "b": case "b*": case "n":
                        if (op.Op != "n")
                        {
                            // Colour is the stroke colour whenever the operator strokes (S, s, B,
                            // b and starred forms) and the fill colour only for f, F and f*.
                            bool stroke = op.Op != "f" && op.Op != "F" && op.Op != "f*";
                            bool fill = op.Op != "S" && op.Op != "s";
                            // s closes the current subpath; filling closes every one in Emit.
                            if (op.Op == "s" && cur != null) cur.Closed = true;
                            int aci = Aci(stroke ? gs.Stroke : gs.Fill);
                            // Scales Lw by sqrt|det| of the CTM, divides out K to get points and
                            // converts to millimetres. Example: Lw=1 with a pure k scaling gives
                            // 1·k/k·25.4/72 ≈ 0.353.
                            double lw = gs.Lw * Math.Sqrt(Math.Abs(gs.Ctm[0] * gs.Ctm[3] - gs.Ctm[1] * gs.Ctm[2])) / run.K * 25.4 / 72.0;
                            foreach (Sub sp in subs) Emit(run, sp, fill, layer, aci, lw);
                        }
                        // Every painting operator, n included, discards the pending subpaths.
                        subs.Clear(); cur = null;
                        break;
                    case "BDC": case "BMC":
                    {
                        Dictionary<string, object> oc = null;
                        // Only "BDC /OC" is resolved; a name operand is looked up in the
                        // resources' /Properties, otherwise the operand is read as the dictionary
                        // itself.
                        if (op.Op == "BDC" && n >= 2 && a[n - 2] is PdfName && ((PdfName)a[n - 2]).V == "OC")
                            oc = a[n - 1] is PdfName ? Dict(pdf, Dict(pdf, res, "Properties"), ((PdfName)a[n - 1]).V) : pdf.RDict(a[n - 1]);
                        var nm = oc != null && oc.ContainsKey("Name") ? pdf.R(oc["Name"]) as PdfString : null;
                        // Something is pushed even without a name, so each EMC pops its own
                        // BDC/BMC; unnamed content keeps the enclosing layer.
                        layers.Push(nm != null ? Text(nm.B) : layer);
                        break;
                    }
                    // An unmatched EMC is ignored.
                    case "EMC": if (layers.Count > 0) layers.Pop(); break;
                    case "Do":
                    {
                        var xobjs = Dict(pdf, res, "XObject");
                        // xs is null when the operand is not a name, no XObject entry matches, or
                        // the entry is not a stream.
                        var xs = n >= 1 && a[n - 1] is PdfName && xobjs != null && xobjs.ContainsKey(((PdfName)a[n - 1]).V) ? pdf.R(xobjs[((PdfName)a[n - 1]).V]) as PdfStreamObj : null;
                        if (xs == null) break;
                        string st = pdf.NameOf(xs.Dict, "Subtype");
                        if (st == "Image")
                        {
                            double[] c = gs.Ctm;
                            // The image's unit square is mapped by the CTM. Example: CTM
                            // [100,0,0,50,10,20] gives an image at (10,20), 100 wide, 50 high,
                            // rotated 0°.
                            run.Doc.Images.Add(new GeomImage(c[4], c[5], Math.Sqrt(c[0] * c[0] + c[1] * c[1]), Math.Sqrt(c[2] * c[2] + c[3] * c[3]),
                                Math.Atan2(c[1], c[0]) * 180.0 / Math.PI, pdf.ToInt(xs.Dict, "Width", 0), pdf.ToInt(xs.Dict, "Height", 0), layer));
                        }
                        else if (st == "Form" && run.Depth < 12)
                        {
                            byte[] data = pdf.DecodeStream(xs);
                            if (data == null) break;
                            // The form works on a copy, so its state changes do not leak back into
                            // gs.
                            var inner = gs.Copy();
                            inner.Ctm = PdfRepair.FormCtm(pdf, xs, gs.Ctm);
                            // Each top-level form invocation is one group; nested forms share it.
                            int saved = run.GroupId;
                            // Example: the first top-level form gets group 1, the next gets 2, and
                            // geometry outside forms keeps GroupId 0.
                            if (run.Depth == 0) run.GroupId = ++run.Groups;
                            run.Depth++;
                            // A form without its own /Resources uses the caller's; the current
                            // layer becomes the form's base layer.
                            try { Interpret(run, data, Dict(pdf, xs.Dict, "Resources") ?? res, inner, layer); }
                            finally { run.Depth--; run.GroupId = saved; }
                        }
                        break;
                    }
                    // BT resets both text matrices to identity.
                    case "BT": gs.Tm = gs.Tlm = new double[] { 1, 0, 0, 1, 0, 0 }; break;
                    case "Tf":
                        if (n < 2) break;
                        gs.Fs = D(a[n - 1]);
                        // An unknown font name leaves Font null; ShowText then uses width 500 and
                        // raw one-byte codes.
                        gs.Font = a[n - 2] is PdfName ? LoadFont(run, Dict(pdf, res, "Font"), ((PdfName)a[n - 2]).V) : null;
                        break;
                    case "Tc": if (n >= 1) gs.Tc = D(a[n - 1]); break;
                    case "Tw": if (n >= 1) gs.Tw = D(a[n - 1]); break;
                    // Example: Tz 50 gives Th 0.5.
                    case "Tz": if (n >= 1) gs.Th = D(a[n - 1]) / 100.0; break;
                    case "TL": if (n >= 1) gs.TL = D(a[n - 1]); break;
                    case "Ts": if (n >= 1) gs.Rise = D(a[n - 1]); break;
                    case "Tr": if (n >= 1) gs.Tr = (int)D(a[n - 1]); break;
                    case "Td": case "TD":
                        if (n < 2 || gs.Tlm == null) break;
                        // TD also sets the leading to minus ty; "0 -12 TD" gives TL = 12.
                        if (op.Op == "TD") gs.TL = -D(a[n - 1]);
                        // Td moves the start of the line, and Tm follows it.
                        gs.Tm = gs.Tlm = PdfRepair.Mul(new[] { 1, 0, 0, 1, D(a[n - 2]), D(a[n - 1]) }, gs.Tlm);
                        break;
                    case "Tm": if (n >= 6) gs.Tm = gs.Tlm = new[] { D(a[n - 6]), D(a[n - 5]), D(a[n - 4]), D(a[n - 3]), D(a[n - 2]), D(a[n - 1]) }; break;
                    // T* moves down by TL from the start of the current line.
                    case "T*": if (gs.Tlm != null) gs.Tm = gs.Tlm = PdfRepair.Mul(new[] { 1, 0, 0, 1, 0, -gs.TL }, gs.Tlm); break;
                    case "Tj": case "TJ": case "'": case "\"":
                        if (n < 1 || gs.Tlm == null) break;
                        // The " operator sets word spacing, then character spacing, before acting
                        // like '.
                        if (op.Op == "\"" && n >= 3) { gs.Tw = D(a[n - 3]); gs.Tc = D(a[n - 2]); }
                        if (op.Op == "'" || op.Op == "\"") gs.Tm = gs.Tlm = PdfRepair.Mul(new[] { 1, 0, 0, 1, 0, -gs.TL }, gs.Tlm);
                        // TJ passes an array; Tj, ' and " pass one string, which is wrapped into a
                        // list.
                        ShowText(run, gs, a[n - 1] as List<object> ?? new List<object> { a[n - 1] }, layer);
                        break;
                }
            }
        }

        /// <summary>
        /// The rendering matrix is taken before any advance, so the whole call yields one text at
        /// its start. Each glyph advances by (w/1000·Fs + Tc, plus Tw for a one-byte space)·Th;
        /// e.g. Fs 10, w 500, Tc 0 advances 5.
        /// </summary>
        private static void ShowText(Run run, State gs, List<object> items, string layer)
        {
            // Trm = [Fs·Th 0 0 Fs 0 Rise] × Tm × CTM; its translation is the baseline start in
            // drawing units.
            double[] trm = PdfRepair.Mul(PdfRepair.Mul(new[] { gs.Fs * gs.Th, 0, 0, gs.Fs, 0, gs.Rise }, gs.Tm), gs.Ctm);
            // Tm × CTM without the font size; the length of its y axis times |Fs| gives the text
            // height.
            double[] tc = PdfRepair.Mul(gs.Tm, gs.Ctm);
            var sb = new StringBuilder();
            Font f = gs.Font;
            foreach (object item in items)
            {
                // TJ numbers are in thousandths of the font size; -250 with Fs 10 and Th 1 moves
                // 2.5 to the right.
                if (item is double) { Advance(gs, -(double)item / 1000.0 * gs.Fs * gs.Th); continue; }
                var s = item as PdfString;
                if (s == null) continue;
                bool two = f != null && f.Type0;
                // For two-byte fonts a trailing odd byte is skipped.
                for (int i = 0; i + (two ? 1 : 0) < s.B.Length; i += two ? 2 : 1)
                {
                    int code = two ? (s.B[i] << 8) | s.B[i + 1] : s.B[i];
                    string u;
                    // With a ToUnicode map, unmapped codes add no text but still advance.
                    if (f != null && f.ToUnicode != null) { if (f.ToUnicode.TryGetValue(code, out u)) sb.Append(u); }
                    else if (!two) sb.Append((char)code);
                    double w = 500;
                    // Type0 widths come from W, falling back to DW.
                    if (f != null && f.Type0) { if (!f.W.TryGetValue(code, out w)) w = f.DW; }
                    else if (f != null && f.Widths != null && code - f.FirstChar >= 0 && code - f.FirstChar < f.Widths.Count) w = run.Pdf.ToNum(f.Widths[code - f.FirstChar]);
                    Advance(gs, (w / 1000.0 * gs.Fs + gs.Tc + (!two && code == 32 ? gs.Tw : 0)) * gs.Th);
                }
            }
            // Invisible text (render mode 3) only moves the text position.
            if (gs.Tr == 3 || sb.Length == 0) return;
            // Rotation is the angle of the rendering matrix's x axis; colour is the fill colour.
            run.Doc.Texts.Add(new GeomText(trm[4], trm[5], Math.Abs(gs.Fs) * Math.Sqrt(tc[2] * tc[2] + tc[3] * tc[3]),
                Math.Atan2(trm[1], trm[0]) * 180.0 / Math.PI, sb.ToString(), layer, Aci(gs.Fill), gs.Th));
        }

        /// <summary>
        /// The translation is applied in text space, so it moves along the text's own baseline
        /// direction.
        /// </summary>
        private static void Advance(State gs, double tx) { gs.Tm = PdfRepair.Mul(new[] { 1, 0, 0, 1, tx, 0 }, gs.Tm); }

        /// <summary>
        /// Returns null when the font is absent or does not resolve; results are cached per Run.
        /// </summary>
        private static Font LoadFont(Run run, Dictionary<string, object> fonts, string name)
        {
            PdfFile pdf = run.Pdf;
            if (fonts == null || !fonts.ContainsKey(name)) return null;
            // For a reference only the object number is the key; the generation is not part of it.
            object key = fonts[name] is PdfRef ? (object)((PdfRef)fonts[name]).Num : fonts[name];
            Font f;
            if (run.Fonts.TryGetValue(key, out f)) return f;
            var fd = pdf.RDict(fonts[name]);
            if (fd == null) return null;
            f = new Font { Type0 = pdf.NameOf(fd, "Subtype") == "Type0", FirstChar = pdf.ToInt(fd, "FirstChar", 0), Widths = pdf.ResolveArr(fd.ContainsKey("Widths") ? fd["Widths"] : null) };
            var desc = f.Type0 ? pdf.ResolveArr(fd.ContainsKey("DescendantFonts") ? fd["DescendantFonts"] : null) : null;
            // Only the first descendant font is read.
            var cid = desc != null && desc.Count > 0 ? pdf.RDict(desc[0]) : null;
            if (cid != null)
            {
                f.DW = pdf.ToInt(cid, "DW", 500);
                // /W holds "c [w1 w2 ...]" and "c1 c2 w" entries.
                var wl = pdf.ResolveArr(cid.ContainsKey("W") ? cid["W"] : null);
                // Example: "10 [500 600]" sets codes 10 and 11; "20 30 400" sets codes 20 through
                // 30 to 400. A malformed tail ends the loop.
                for (int i = 0; wl != null && i + 1 < wl.Count; )
                {
                    int c0 = (int)pdf.ToNum(wl[i]);
                    var arr = pdf.ResolveArr(wl[i + 1]);
                    if (arr != null) { for (int j = 0; j < arr.Count; j++) f.W[c0 + j] = pdf.ToNum(arr[j]); i += 2; }
                    else if (i + 2 < wl.Count) { for (int c = c0; c <= (int)pdf.ToNum(wl[i + 1]) && c - c0 < 65536; c++) f.W[c] = pdf.ToNum(wl[i + 2]); i += 3; }
                    else break;
                }
            }
            // A ToUnicode entry that is not a stream leaves ToUnicode null.
            var tu = fd.ContainsKey("ToUnicode") ? pdf.R(fd["ToUnicode"]) as PdfStreamObj : null;
            byte[] cmap = tu != null ? pdf.DecodeStream(tu) : null;
            if (cmap != null) f.ToUnicode = ParseCMap(cmap);
            // Stored even without ToUnicode, so later Tf operators reuse the same Font.
            run.Fonts[key] = f;
            return f;
        }

        /// <summary>
        /// bfchar and bfrange entries of a ToUnicode CMap, code to text.
        /// </summary>
        private static Dictionary<int, string> ParseCMap(byte[] data)
        {
            // Operands collect until the next keyword; the list is cleared after every keyword, so
            // operands of other keywords, such as the count before beginbfchar, are dropped.
            var map = new Dictionary<int, string>();
            var lx = new PdfLexer(data, 0, data.Length) { AllowRefs = false };
            var vals = new List<object>();
            for (object t = lx.Read(); t != PdfLexer.Eof; t = lx.Read())
            {
                var kw = t as PdfKeyword;
                if (kw == null) { vals.Add(t); continue; }
                if (kw.V == "endbfchar")
                    for (int i = 0; i + 1 < vals.Count; i += 2)
                    {
                        var src = vals[i] as PdfString; var dst = vals[i + 1] as PdfString;
                        // Destination strings are read as UTF-16BE.
                        if (src != null && dst != null) map[Code(src.B)] = Encoding.BigEndianUnicode.GetString(dst.B);
                    }
                else if (kw.V == "endbfrange")
                    for (int i = 0; i + 2 < vals.Count; i += 3)
                    {
                        var lo = vals[i] as PdfString; var hi = vals[i + 1] as PdfString;
                        if (lo == null || hi == null) continue;
                        var dst = vals[i + 2] as PdfString; var arr = vals[i + 2] as List<object>;
                        for (int c = Code(lo.B), j = 0; c <= Code(hi.B) && j < 65536; c++, j++)
                        {
                            // Array form: the j-th string maps the j-th code of the range.
                            if (arr != null) { if (j < arr.Count && arr[j] is PdfString) map[c] = Encoding.BigEndianUnicode.GetString(((PdfString)arr[j]).B); }
                            else if (dst != null && dst.B.Length >= 2)
                            {
                                // Only the last two bytes are incremented, keeping the low 16
                                // bits. Example: <20> <22> <0041> maps codes 0x20, 0x21, 0x22 to
                                // "A", "B", "C".
                                byte[] b = (byte[])dst.B.Clone();
                                int last = ((b[b.Length - 2] << 8) | b[b.Length - 1]) + j;
                                b[b.Length - 2] = (byte)(last >> 8); b[b.Length - 1] = (byte)last;
                                map[c] = Encoding.BigEndianUnicode.GetString(b);
                            }
                        }
                    }
                vals.Clear();
            }
            return map;
        }

        /// <summary>
        /// Big-endian bytes to an integer; &lt;01 02&gt; gives 258.
        /// </summary>
        private static int Code(byte[] b) { int c = 0; foreach (byte x in b) c = (c << 8) | x; return c; }

        /// <summary>
        /// A FE FF prefix means UTF-16BE; otherwise code page 28591 (ISO-8859-1).
        /// </summary>
        private static string Text(byte[] b)
        {
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            return Encoding.GetEncoding(28591).GetString(b);
        }

        /// <summary>
        /// Colour operands to RGB by their count: 1 grey, 3 RGB, 4 CMYK. A pattern name, or any
        /// other count, gives null.
        /// </summary>
        private static double[] Rgb(List<object> a)
        {
            if (a.Count > 0 && a[a.Count - 1] is PdfName) return null;
            if (a.Count == 1) return new[] { D(a[0]), D(a[0]), D(a[0]) };
            if (a.Count == 3) return new[] { D(a[0]), D(a[1]), D(a[2]) };
            // CMYK to RGB as (1-c)(1-k) etc.; C=M=Y=0, K=0.5 gives mid grey 0.5.
            if (a.Count == 4) { double kk = 1 - D(a[3]); return new[] { (1 - D(a[0])) * kk, (1 - D(a[1])) * kk, (1 - D(a[2])) * kk }; }
            return null;
        }

        /// <summary>
        /// Each row is ACI index, R, G, B in 0..1.
        /// </summary>
        private static readonly double[][] AciRgb =
        {
            new double[] { 1, 1, 0, 0 }, new double[] { 2, 1, 1, 0 }, new double[] { 3, 0, 1, 0 }, new double[] { 4, 0, 1, 1 },
            new double[] { 5, 0, 0, 1 }, new double[] { 6, 1, 0, 1 }, new double[] { 7, 0, 0, 0 }, new double[] { 7, 1, 1, 1 },
            new double[] { 8, 128 / 255.0, 128 / 255.0, 128 / 255.0 }, new double[] { 9, 192 / 255.0, 192 / 255.0, 192 / 255.0 }
        };

        /// <summary>
        /// The nearest of ACI 1 to 9; 7 stands for both black and white.
        /// </summary>
        private static int Aci(double[] rgb)
        {
            int best = 7; double bd = double.MaxValue;
            foreach (double[] e in AciRgb)
            {
                double d = (e[1] - rgb[0]) * (e[1] - rgb[0]) + (e[2] - rgb[1]) * (e[2] - rgb[1]) + (e[3] - rgb[2]) * (e[3] - rgb[2]);
                // The strict comparison keeps the earliest row on ties. Example: (0.9,0.1,0.1) is
                // 0.03 from row 1 and becomes red.
                if (d < bd) { bd = d; best = (int)e[0]; }
            }
            return best;
        }

        /// <summary>
        /// Works on a copy of the segments, so the closing edge is not added to the Sub itself.
        /// Filled paths are treated as closed.
        /// </summary>
        private static void Emit(Run run, Sub sp, bool fill, string layer, int aci, double lw)
        {
            var doc = run.Doc;
            int gid = run.GroupId;
            var segs = new List<GeomPoint[]>(sp.Segs);
            if (segs.Count == 0) return;
            bool closed = sp.Closed || fill;
            GeomPoint end = segs[segs.Count - 1][segs[segs.Count - 1].Length - 1];
            // A closing edge is added only when the end is more than 1e-9 away from the start.
            if (closed && end.DistTo(sp.Start) > 1e-9) segs.Add(new[] { end, sp.Start });
            // Example: a re rectangle has 3 segments plus the closing one, giving a closed 4-point
            // polyline.
            if (!run.Split && closed && segs.Count >= 2 && segs.TrueForAll(s => s.Length == 2))
            {
                var pl = new GeomPolyline(layer, aci, lw, gid) { IsClosed = true };
                pl.Points.Add(sp.Start);
                // The last segment's end equals Start and is not repeated.
                for (int i = 0; i < segs.Count - 1; i++) pl.Points.Add(segs[i][1]);
                doc.Polylines.Add(pl);
                return;
            }
            foreach (GeomPoint[] s in segs)
            {
                if (s.Length == 2) { doc.Lines.Add(new GeomLine(s[0].X, s[0].Y, s[1].X, s[1].Y, layer, aci, lw, gid)); continue; }
                // Bézier segments are flattened into CurvePieces pieces.
                var pts = new List<GeomPoint> { s[0] };
                for (int i = 1; i <= CurvePieces; i++)
                {
                    double t = (double)i / CurvePieces, u = 1 - t;
                    // Cubic Bernstein weights; they sum to 1, so t=1 lands exactly on s[3].
                    double b0 = u * u * u, b1 = 3 * u * u * t, b2 = 3 * u * t * t, b3 = t * t * t;
                    pts.Add(new GeomPoint(b0 * s[0].X + b1 * s[1].X + b2 * s[2].X + b3 * s[3].X, b0 * s[0].Y + b1 * s[1].Y + b2 * s[2].Y + b3 * s[3].Y));
                }
                // With Curves on, each Bézier becomes one open 17-point polyline; otherwise it
                // becomes 16 lines.
                if (run.Curves) { var pl = new GeomPolyline(layer, aci, lw, gid); pl.Points.AddRange(pts); doc.Polylines.Add(pl); }
                else for (int i = 1; i < pts.Count; i++) doc.Lines.Add(new GeomLine(pts[i - 1].X, pts[i - 1].Y, pts[i].X, pts[i].Y, layer, aci, lw, gid));
            }
        }
    }
}

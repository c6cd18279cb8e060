/*
 * Loads a PDF into memory and maps each object number to where the object lives: a byte offset for
 * plain objects, or a slot in an object stream. It builds the map by walking the startxref chain
 * from newest to oldest, so the first entry seen for a number wins. Open drives the work: it tries
 * that chain, and if the chain fails or yields no /Root it clears the maps and rebuilds them by
 * scanning the raw bytes. Get then parses and caches objects on demand, while R, ToNum, ToInt and
 * NameOf follow references lazily. Pages walks the page tree with inherited attributes,
 * DecodeStream undoes the text and Flate filters, and WriteObj turns values back into PDF syntax.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Elderix.Engines {

    // Reads a whole PDF file: xref tables and cross-reference streams (plus every earlier one in the
    // incremental-update chain), object fetching out of both normal objects and object streams, and the
    // page tree. When any of that fails it falls back to scanning the file for objects and rebuilds the trailer.
    // Encrypted files are only flagged, not decrypted.
    internal sealed class PdfFile {
        /// <summary>
        /// Objects stored directly in the file, each offset pointing at its "N G obj" header; once
        /// the xref sections are read, a number sits in at most one of offsets, inStm and freed.
        /// </summary>
        readonly Dictionary<int, long> offsets = new Dictionary<int, long>();     // num -> file offset
        readonly Dictionary<int, int> gens = new Dictionary<int, int>();          // num -> generation
        /// <summary>
        /// The first element is the containing object stream's number; Get finds the member inside
        /// that stream by its own number and does not use the second element.
        /// </summary>
        readonly Dictionary<int, int[]> inStm = new Dictionary<int, int[]>();     // num -> {streamObj, indexInStream}
        /// <summary>
        /// Numbers marked free by the newest section that mentions them, so that older sections
        /// cannot bring them back.
        /// </summary>
        readonly HashSet<int> freed = new HashSet<int>();
        /// <summary>
        /// Offsets of xref sections already read, shared by the /Prev chain and /XRefStm, so a
        /// cycle or a section referenced twice is read only once.
        /// </summary>
        readonly HashSet<long> xrefSeen = new HashSet<long>();
        /// <summary>
        /// Parsed values keyed by object number, including null for objects that could not be read,
        /// so a failure is not retried.
        /// </summary>
        readonly Dictionary<int, object> cache = new Dictionary<int, object>();
        /// <summary>
        /// Keyed by object-stream number: every member parsed out of that stream, filled on first
        /// access so one decode serves all members.
        /// </summary>
        readonly Dictionary<int, Dictionary<int, object>> stmCache = new Dictionary<int, Dictionary<int, object>>();

        /// <summary>
        /// The whole file; every offset in the maps indexes into this array.
        /// </summary>
        public byte[] B;
        public Dictionary<string, object> Trailer;
        /// <summary>
        /// Stays -1 when no startxref number could be read.
        /// </summary>
        public long LastXref = -1;
        public bool LastXrefIsStream;
        /// <summary>
        /// Set when the file is too small or when reading the xref chain throws; recovery leaves it
        /// as it is.
        /// </summary>
        public string Problem = "";
        /// <summary>
        /// The larger of the trailer's /Size and the highest known object number plus one.
        /// </summary>
        public int Size;
        public bool Encrypted;
        /// <summary>
        /// Nesting counter shared by Get and the indirect /Length lookup, bounding recursion
        /// through objects that refer to each other.
        /// </summary>
        int depth;

        /// <summary>
        /// Files under 64 bytes are returned at once with Problem set and no trailer, maps or Size.
        /// </summary>
        public static PdfFile Open(string path) {
            PdfFile f = new PdfFile();
            f.B = File.ReadAllBytes(path);
            if (f.B.Length < 64) { f.Problem = "file too small"; return f; }
            bool ok = false;
            // An exception anywhere in the chain is recorded and treated like a failed read, which
            // sends the file to recovery.
            try { ok = f.ReadXrefChain(); } catch (Exception e) { f.Problem = "xref: " + e.Message; ok = false; }
            // Recovery also runs when the chain parsed but its newest trailer has no /Root.
            if (!ok || f.Trailer == null || !f.Trailer.ContainsKey("Root")) {
                // recovery: forget what little we found and scan the whole file for objects
                f.offsets.Clear(); f.gens.Clear(); f.inStm.Clear(); f.freed.Clear(); f.cache.Clear();
                f.ScanObjects();
            }
            if (f.Trailer != null && f.Trailer.ContainsKey("Encrypt")) f.Encrypted = true;
            int maxNum = 0;
            foreach (int k in f.offsets.Keys) if (k > maxNum) maxNum = k;
            foreach (int k in f.inStm.Keys) if (k > maxNum) maxNum = k;
            // For example, a trailer /Size of 10 with a scanned object numbered 14 gives Size 15.
            int size = f.Trailer != null ? f.ToInt(f.Trailer, "Size", 0) : 0;
            f.Size = Math.Max(size, maxNum + 1);
            return f;
        }

        /// <summary>
        /// Searches backwards, starting at from but clamped so a match fits inside the array, and
        /// returns the start of the last occurrence at or before from, or -1.
        /// </summary>
        static int FindLast(byte[] b, string s, int from) {
            byte[] a = Encoding.ASCII.GetBytes(s);
            for (int i = Math.Min(from, b.Length - a.Length); i >= 0; i--) {
                bool ok = true;
                for (int k = 0; k < a.Length; k++) if (b[i + k] != a[k]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        /// <summary>
        /// Forward search whose matches must end before to; ReadIndirectAt passes to as q + 9 so
        /// only a match starting exactly at q counts.
        /// </summary>
        static int FindNext(byte[] b, string s, int from, int to) {
            byte[] a = Encoding.ASCII.GetBytes(s);
            int end = Math.Min(to, b.Length) - a.Length;
            for (int i = Math.Max(0, from); i <= end; i++) {
                if (b[i] != a[0]) continue;
                bool ok = true;
                for (int k = 1; k < a.Length; k++) if (b[i + k] != a[k]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        // ---------------------------------------------------------------- cross-reference

        bool ReadXrefChain() {
            // Starts from the last startxref in the file, which belongs to the newest update.
            int sx = FindLast(B, "startxref", B.Length - 1);
            if (sx < 0) return false;
            // sx + 9 skips the nine letters of the keyword, so the next token is the xref offset.
            PdfLexer lx = new PdfLexer(B, sx + 9, B.Length);
            object n = lx.Read();
            if (!(n is double)) return false;
            long off = (long)(double)n;
            LastXref = off;
            HashSet<long> seen = xrefSeen;
            bool first = true;
            // Stops at offset 0, at an offset outside the file, or at an offset already read, so a
            // /Prev cycle cannot loop forever.
            while (off > 0 && off < B.Length && seen.Add(off)) {
                Dictionary<string, object> tr;
                bool isStm;
                if (!ReadXrefSection(off, out tr, out isStm)) {
                    if (first) return false;   // neither table nor stream: whole-file recovery time
                    break;
                }
                // Only the newest section's dictionary becomes Trailer; older sections just add
                // entries for numbers not yet seen.
                if (first) { Trailer = tr; LastXrefIsStream = isStm; first = false; }
                object prev;
                // The chain ends when /Prev is missing or is not a direct number.
                if (!tr.TryGetValue("Prev", out prev) || !(prev is double)) break;
                off = (long)(double)prev;
            }
            return Trailer != null;
        }

        /// <summary>
        /// Tells the two formats apart by whether the offset lands on the "xref" keyword; otherwise
        /// the offset must hold an indirect /Type /XRef stream.
        /// </summary>
        bool ReadXrefSection(long off, out Dictionary<string, object> trailer, out bool isStream) {
            trailer = null; isStream = false;
            PdfLexer lx = new PdfLexer(B, (int)off, B.Length);
            lx.AllowRefs = false;   // entry numbers are plain integers inside an xref section
            lx.SkipWs();
            if (lx.Pos + 4 <= B.Length && B[lx.Pos] == 'x' && B[lx.Pos + 1] == 'r' && B[lx.Pos + 2] == 'e' && B[lx.Pos + 3] == 'f') {
                lx.Pos += 4;
                // Free entries wait until the /XRefStm of a hybrid file has been read, so a free
                // marker in the table does not block that stream's entry for the same number.
                List<int> pendingFree = new List<int>();
                while (true) {
                    object a = lx.Read();
                    PdfKeyword kw = a as PdfKeyword;
                    // Subsection headers "start count" repeat until the trailer keyword; a stray
                    // token fails the whole section.
                    if (kw != null && kw.V == "trailer") break;
                    if (!(a is double)) return false;
                    object c = lx.Read();
                    if (!(c is double)) return false;
                    int start = (int)(double)a;
                    int count = (int)(double)c;
                    // Each entry is three tokens: offset, generation, and n or f. A header "5 2"
                    // covers objects 5 and 6.
                    for (int q = 0; q < count; q++) {
                        object o1 = lx.Read();
                        object o2 = lx.Read();
                        object kind = lx.Read();
                        if (!(o1 is double) || !(o2 is double) || !(kind is PdfKeyword)) return false;
                        int num = start + q;
                        if (offsets.ContainsKey(num) || inStm.ContainsKey(num) || freed.Contains(num)) continue; // first version wins
                        if (((PdfKeyword)kind).V == "n") { offsets[num] = (long)(double)o1; gens[num] = (int)(double)o2; }
                        else pendingFree.Add(num);
                    }
                }
                // References are allowed again so that values like "1 0 R" in the trailer parse as
                // PdfRef.
                lx.AllowRefs = true;
                object t = lx.Read();
                trailer = t as Dictionary<string, object>;
                if (trailer != null && trailer.ContainsKey("XRefStm")) {
                    // hybrid-reference file: the real entries live in the /XRefStm cross-reference stream
                    long sxs = (long)ToNum(trailer["XRefStm"]);
                    if (sxs > 0 && sxs < B.Length && xrefSeen.Add(sxs)) {
                        Dictionary<string, object> dummy; bool dummyStm;
                        // Reads only the stream's entries; its dictionary is discarded, and it
                        // fills only numbers the table did not already claim.
                        ReadXrefSection(sxs, out dummy, out dummyStm);
                    }
                }
                // A deferred free entry is kept only if neither the table nor the hybrid stream
                // gave that number a location.
                foreach (int num in pendingFree) if (!offsets.ContainsKey(num) && !inStm.ContainsKey(num)) freed.Add(num);
                return trailer != null;
            }

            // -------- cross-reference stream
            int onum, ogen;
            // Parsed like any indirect object, so the stream body is found through its /Length or
            // by scanning for endstream.
            object obj = ReadIndirectAt(off, out onum, out ogen);
            PdfStreamObj st = obj as PdfStreamObj;
            if (st == null || NameOf(st.Dict, "Type") != "XRef") return false;
            byte[] dat = DecodeStream(st);
            if (dat == null) return false;
            List<object> wl = ResolveArr(st.Dict.ContainsKey("W") ? st.Dict["W"] : null);
            if (wl == null || wl.Count < 3) return false;
            // /W gives the byte width of the three fields in each row; a width of 0 means that
            // field is absent.
            int w0 = (int)ToNum(wl[0]), w1 = (int)ToNum(wl[1]), w2 = (int)ToNum(wl[2]);
            int rowLen = w0 + w1 + w2;
            if (rowLen <= 0) return false;
            List<object> idx = ResolveArr(st.Dict.ContainsKey("Index") ? st.Dict["Index"] : null);
            List<int> pairs = new List<int>();
            // /Index holds start, count pairs; without it the rows cover 0 to /Size - 1. With /W
            // [1 2 1] and /Index [0 3 10 2], rows are 4 bytes long and describe objects 0, 1, 2,
            // 10 and 11.
            if (idx != null && idx.Count >= 2) { foreach (object x in idx) pairs.Add((int)ToNum(x)); }
            else { pairs.Add(0); pairs.Add(ToInt(st.Dict, "Size", 0)); }
            int p = 0;
            for (int k = 0; k + 1 < pairs.Count; k += 2) {
                for (int i = 0; i < pairs[k + 1]; i++) {
                    // Short data stops a subsection; every later subsection then stops at once
                    // too, so the remaining rows are dropped.
                    if (p + rowLen > dat.Length) break;
                    // An absent type field defaults to type 1, a plain offset.
                    long t0 = w0 == 0 ? 1 : ReadBe(dat, p, w0);
                    long t1 = ReadBe(dat, p + w0, w1);
                    long t2 = ReadBe(dat, p + w0 + w1, w2);
                    p += rowLen;
                    int num = pairs[k] + i;
                    if (offsets.ContainsKey(num) || inStm.ContainsKey(num) || freed.Contains(num)) continue;
                    // Type 1 holds an offset and a generation, type 2 holds an object-stream
                    // number and an index, and any other type, 0 included, marks the number free.
                    if (t0 == 1) { offsets[num] = t1; gens[num] = (int)t2; }
                    else if (t0 == 2) inStm[num] = new int[] { (int)t1, (int)t2 };
                    else freed.Add(num);
                }
            }
            // A cross-reference stream's own dictionary serves as its trailer.
            trailer = st.Dict; isStream = true;
            return true;
        }

        /// <summary>
        /// Big-endian unsigned value of n bytes, so bytes 01 F4 give 500; n = 0 gives 0.
        /// </summary>
        static long ReadBe(byte[] d, int p, int n) {
            long v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | d[p + i];
            return v;
        }

        // ---------------------------------------------------------------- recovery (no usable xref)

        void ScanObjects() {
            string txt = Encoding.GetEncoding(28591).GetString(B);   // 1 byte per char keeps offsets = indexes
            // The lookbehind keeps "12 0 obj" from matching inside a longer number; later matches
            // overwrite earlier ones, so the last definition in the file wins.
            Regex re = new Regex(@"(?<![0-9])(\d+)\s+(\d+)\s+obj\b");
            foreach (Match m in re.Matches(txt)) {
                int num;
                // Object numbers too large for int are skipped.
                if (int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out num)) {
                    offsets[num] = m.Index;
                    gens[num] = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                }
            }
            // pull objects out of object streams; a later definition simply overwrites an earlier one
            foreach (KeyValuePair<int, long> kv in offsets.ToList()) {
                PdfStreamObj s = GetRaw(kv.Key) as PdfStreamObj;
                if (s == null || NameOf(s.Dict, "Type") != "ObjStm") continue;
                byte[] dat = DecodeStream(s);
                if (dat == null) continue;
                int n = ToInt(s.Dict, "N", 0);
                PdfLexer lx = new PdfLexer(dat, 0, dat.Length);
                lx.AllowRefs = false;
                for (int i = 0; i < n; i++) {
                    object a = lx.Read(), c = lx.Read();
                    if (!(a is double) || !(c is double)) break;
                    int num = (int)(double)a;
                    // A member of an object stream replaces a direct definition only when that
                    // definition appears earlier in the file than the stream; a direct object at
                    // offset 100 loses to a stream at offset 5000 that also holds it.
                    if (!offsets.ContainsKey(num) || offsets[num] < kv.Value) { offsets.Remove(num); inStm[num] = new int[] { kv.Key, i }; }
                }
            }
            // a usable trailer dictionary, if any survived
            int sp = txt.LastIndexOf("trailer", StringComparison.Ordinal);
            if (sp >= 0) {
                PdfLexer lx = new PdfLexer(B, sp + 7, B.Length);
                Trailer = lx.Read() as Dictionary<string, object>;
            }
            // Next tries xref stream dictionaries that carry /Root; with no break, a later one in
            // enumeration order replaces an earlier one.
            if (Trailer == null || !Trailer.ContainsKey("Root")) {
                foreach (int num in offsets.Keys.ToList()) {
                    PdfStreamObj s = GetRaw(num) as PdfStreamObj;
                    if (s != null && NameOf(s.Dict, "Type") == "XRef" && s.Dict.ContainsKey("Root")) Trailer = s.Dict;
                }
            }
            // As a last resort it builds a minimal trailer holding only /Root, pointing at the
            // first /Type /Catalog object found.
            if (Trailer == null || !Trailer.ContainsKey("Root")) {
                foreach (int num in offsets.Keys.Concat(inStm.Keys).ToList()) {
                    Dictionary<string, object> d = Get(num) as Dictionary<string, object>;
                    if (d != null && NameOf(d, "Type") == "Catalog") {
                        Trailer = new Dictionary<string, object>();
                        Trailer["Root"] = new PdfRef(num, GenOf(num));
                        break;
                    }
                }
            }
            // LastXref is still read from startxref even though that section could not be used.
            LastXref = -1;
            int sx = FindLast(B, "startxref", B.Length - 1);
            if (sx >= 0) {
                PdfLexer lx = new PdfLexer(B, sx + 9, B.Length);
                object n = lx.Read();
                if (n is double) LastXref = (long)(double)n;
            }
            LastXrefIsStream = false;
            // heuristic: whether the xref offset lands on the "xref" keyword tells us the format
            if (LastXref > 0 && LastXref < B.Length) {
                int p = (int)LastXref;
                while (p < B.Length && PdfLexer.IsWs(B[p])) p++;
                LastXrefIsStream = !(p + 4 <= B.Length && B[p] == 'x' && B[p + 1] == 'r' && B[p + 2] == 'e' && B[p + 3] == 'f');
            }
        }

        // ---------------------------------------------------------------- object access

        public int GenOf(int num) { int g; return gens.TryGetValue(num, out g) ? g : 0; }

        // Reads "N G obj ... endobj" at a known offset, with the real stream length when /Length checks out.
        object ReadIndirectAt(long off, out int objNum, out int gen) {
            // objNum stays -1 and null is returned unless the bytes start with "int int obj".
            objNum = -1; gen = 0;
            if (off < 0 || off >= B.Length) return null;
            PdfLexer lx = new PdfLexer(B, (int)off, B.Length);
            // Off so that the header numbers are read as two integers rather than being joined
            // into a reference.
            lx.AllowRefs = false;
            object a = lx.Read(), c = lx.Read(), kw = lx.Read();
            PdfKeyword k = kw as PdfKeyword;
            if (!(a is double) || !(c is double) || k == null || k.V != "obj") return null;
            objNum = (int)(double)a; gen = (int)(double)c;
            lx.AllowRefs = true;
            object value = lx.Read();
            Dictionary<string, object> dict = value as Dictionary<string, object>;
            if (dict == null) return value;
            // Only a dictionary can carry a stream, so the position is restored when no "stream"
            // keyword follows.
            int save = lx.Pos;
            object nx = lx.Read();
            PdfKeyword nk = nx as PdfKeyword;
            if (nk == null || nk.V != "stream") { lx.Pos = save; return dict; }
            int p = lx.Pos;
            // Skips the single end of line after "stream": CRLF, LF or a lone CR.
            if (p < B.Length && B[p] == '\r') p++;
            if (p < B.Length && B[p] == '\n') p++;
            int len = -1;
            object lenObj;
            if (dict.TryGetValue("Length", out lenObj)) {
                object r = lenObj;
                if (lenObj is PdfRef) {
                    depth++;
                    // An indirect /Length is fetched through Get, within a tighter depth limit of
                    // 20.
                    try { if (depth < 20) r = Get(((PdfRef)lenObj).Num); } finally { depth--; }
                }
                if (r is double) len = (int)(double)r;
            }
            bool good = false;
            // /Length is trusted only if "endstream" follows the body after optional whitespace.
            if (len >= 0 && p + len <= B.Length) {
                int q = p + len;
                while (q < B.Length && PdfLexer.IsWs(B[q])) q++;
                good = FindNext(B, "endstream", q, q + 9) == q;
            }
            if (!good) {   // bad /Length (or we have none): scan for the real end of the stream
                // Otherwise the body ends at the first "endstream" after it, with one trailing LF,
                // CR or CRLF trimmed; "data\r\nendstream" gives a 4-byte body.
                int e = FindNext(B, "endstream", p, B.Length);
                // With no "endstream" anywhere after the body, the object cannot be read.
                if (e < 0) return null;
                int t = e;
                if (t > p && B[t - 1] == '\n') t--;
                if (t > p && B[t - 1] == '\r') t--;
                len = t - p;
            }
            byte[] raw = new byte[len];
            Buffer.BlockCopy(B, p, raw, 0, len);
            return new PdfStreamObj { Dict = dict, Raw = raw };
        }

        // The object exactly as the file has it (stream bodies attached), or null.
        object GetRaw(int num) {
            long off;
            if (!offsets.TryGetValue(num, out off)) return null;
            int on, og;
            object o = ReadIndirectAt(off, out on, out og);
            return on == num ? o : null;
        }

        /// <summary>
        /// Looks in the cache first; past a nesting depth of 40 it returns null without caching, so
        /// a later shallower call can still succeed.
        /// </summary>
        public object Get(int num) {
            object r;
            if (cache.TryGetValue(num, out r)) return r;
            if (depth > 40) return null;
            depth++;
            try {
                long off;
                int[] os;
                if (offsets.TryGetValue(num, out off)) {
                    int on, og;
                    r = ReadIndirectAt(off, out on, out og);
                    // An offset whose header names another object counts as missing.
                    if (on != num) r = null;
                } else if (inStm.TryGetValue(num, out os)) {
                    Dictionary<int, object> objs;
                    if (!stmCache.TryGetValue(os[0], out objs)) {
                        objs = new Dictionary<int, object>();
                        // The containing stream is fetched through Get itself, so it is cached and
                        // depth-limited like any other object.
                        PdfStreamObj s = Get(os[0]) as PdfStreamObj;
                        if (s != null) {
                            byte[] dat = DecodeStream(s);
                            if (dat != null) {
                                int n = ToInt(s.Dict, "N", 0);
                                int first = ToInt(s.Dict, "First", 0);
                                // The header, limited to the first /First bytes, lists pairs of an
                                // object number and an offset relative to /First.
                                PdfLexer hdr = new PdfLexer(dat, 0, Math.Min(first, dat.Length));
                                hdr.AllowRefs = false;
                                List<int[]> fields = new List<int[]>();
                                for (int i = 0; i < n; i++) {
                                    object a = hdr.Read(), c = hdr.Read();
                                    if (!(a is double) || !(c is double)) break;
                                    fields.Add(new int[] { (int)(double)a, (int)(double)c });
                                }
                                foreach (int[] fld in fields) {
                                    PdfLexer lx = new PdfLexer(dat, first + fld[1], dat.Length);
                                    // A member that fails to parse is just left out, so a lookup
                                    // for it yields null.
                                    try { objs[fld[0]] = lx.Read(); } catch { }
                                }
                            }
                        }
                        // Stored even when empty, so a broken stream is not decoded again for each
                        // member.
                        stmCache[os[0]] = objs;
                    }
                    objs.TryGetValue(num, out r);
                } else r = null;
            } finally { depth--; }
            // Null results are cached as well.
            cache[num] = r;
            return r;
        }

        /// <summary>
        /// Follows a chain of references for up to 16 hops; a longer chain comes back still as a
        /// PdfRef.
        /// </summary>
        public object R(object o) { int hops = 0; while (o is PdfRef && hops++ < 16) o = Get(((PdfRef)o).Num); return o; }
        public Dictionary<string, object> RDict(object o) { return R(o) as Dictionary<string, object>; }
        public List<object> ResolveArr(object o) { return R(o) as List<object>; }
        /// <summary>
        /// Anything that does not resolve to a number counts as 0.
        /// </summary>
        public double ToNum(object o) { o = R(o); return o is double ? (double)o : 0.0; }
        /// <summary>
        /// Returns def when the key is missing or not numeric; fractions are cut toward zero.
        /// </summary>
        public int ToInt(Dictionary<string, object> d, string k, int def) {
            object o;
            if (d == null || !d.TryGetValue(k, out o)) return def;
            o = R(o);
            return o is double ? (int)(double)o : def;
        }
        /// <summary>
        /// Null when the key is missing or its resolved value is not a name.
        /// </summary>
        public string NameOf(Dictionary<string, object> d, string k) {
            object o;
            if (d == null || !d.TryGetValue(k, out o)) return null;
            PdfName n = R(o) as PdfName;
            return n != null ? n.V : null;
        }

        // ---------------------------------------------------------------- stream decoding

        public byte[] DecodeStream(PdfStreamObj s) {
            if (s == null) return null;
            byte[] data = s.Raw;
            object filter;
            s.Dict.TryGetValue("Filter", out filter);
            filter = R(filter);
            object parms;
            s.Dict.TryGetValue("DecodeParms", out parms);
            parms = R(parms);
            List<string> filters = new List<string>();
            List<Dictionary<string, object>> parmsL = new List<Dictionary<string, object>>();
            if (filter is PdfName) {
                filters.Add(((PdfName)filter).V);
                parmsL.Add(R(parms) as Dictionary<string, object>);
            } else if (filter is List<object>) {
                List<object> fl = (List<object>)filter, pl = parms as List<object>;
                for (int i = 0; i < fl.Count; i++) {
                    PdfName n = R(fl[i]) as PdfName;
                    // A non-name entry in the filter array makes the whole stream undecodable.
                    if (n == null) return null;
                    filters.Add(n.V);
                    parmsL.Add(pl != null && i < pl.Count ? R(pl[i]) as Dictionary<string, object> : null);
                }
            }
            for (int i = 0; i < filters.Count; i++) {
                string f = filters[i];
                if (f == "FlateDecode" || f == "Fl") data = Inflate(data);
                else if (f == "ASCIIHexDecode" || f == "AHx") data = AsciiHex(data);
                else if (f == "ASCII85Decode" || f == "A85") data = Ascii85(data);
                else if (f == "RunLengthDecode" || f == "RL") data = RunLength(data);
                else return null;   // image codecs (DCT/JPX/CCITT/JBIG2) are not decoded here
                if (data == null) return null;
                // Predictor parameters are applied only after Flate decoding.
                if ((f == "FlateDecode" || f == "Fl") && parmsL[i] != null) { data = Unpredict(data, parmsL[i]); if (data == null) return null; }
            }
            return data;
        }

        /// <summary>
        /// Input shorter than 2 bytes gives an empty array, not null.
        /// </summary>
        public static byte[] Inflate(byte[] raw) {
            if (raw == null || raw.Length < 2) return new byte[0];
            int off = 0;
            // skip a zlib wrapper if one is present
            if ((raw[0] & 0x0F) == 8 && (((raw[0] << 8) | raw[1]) % 31) == 0) off = 2;
            using (MemoryStream ms = new MemoryStream()) {
                try {
                    using (MemoryStream src = new MemoryStream(raw, off, raw.Length - off))
                    using (DeflateStream ds = new DeflateStream(src, CompressionMode.Decompress)) {
                        byte[] buf = new byte[64 * 1024];
                        int n;
                        while ((n = ds.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    }
                } catch (InvalidDataException) {
                    // Corrupt data gives null only if nothing at all was decoded before the error.
                    if (ms.Length == 0) return null;
                }
                return ms.ToArray();   // a prefix decoded from a broken stream is kept
            }
        }

        /// <summary>
        /// Predictors below 10 other than 2 leave the data unchanged; 10 and above are PNG
        /// predictors, where each row starts with a filter-type byte.
        /// </summary>
        byte[] Unpredict(byte[] data, Dictionary<string, object> p) {
            int pred = ToInt(p, "Predictor", 1);
            if (pred < 10) return pred == 2 ? null : data;   // TIFF predictor 2 is not supported
            int colors = ToInt(p, "Colors", 1), bits = ToInt(p, "BitsPerComponent", 8), columns = ToInt(p, "Columns", 1);
            if (colors <= 0 || bits <= 0 || columns <= 0) return null;
            // a row wider than the whole decoded data cannot be part of it
            if ((double)colors * bits * columns > data.Length * 8.0) return null;
            // Bytes per pixel, never less than 1: 3 colors at 8 bits give 3, and 1 color at 1 bit
            // gives 1.
            int bpp = (int)Math.Max(1L, ((long)colors * bits + 7) / 8);
            // Bytes per row without the filter byte: 5 columns of 1 color at 8 bits give 5.
            int rowLen = (int)(((long)colors * bits * columns + 7) / 8);
            MemoryStream outp = new MemoryStream();
            byte[] prev = new byte[rowLen];
            int i = 0;
            while (i < data.Length) {
                int ft = data[i++];
                byte[] cur = new byte[rowLen];
                // A final short row is zero-padded to full length.
                int take = Math.Min(rowLen, data.Length - i);
                Buffer.BlockCopy(data, i, cur, 0, take);
                i += rowLen;
                for (int x = 0; x < rowLen; x++) {
                    // Left and upper-left are 0 for the first bpp bytes; prev starts as zeros, so
                    // the first row sees 0 above it.
                    int left = x < bpp ? 0 : cur[x - bpp];
                    int up = prev[x];
                    int upLeft = x < bpp ? 0 : prev[x - bpp];
                    switch (ft) {
                        case 0: break;
                        case 1: cur[x] = (byte)(cur[x] + left); break;
                        case 2: cur[x] = (byte)(cur[x] + up); break;
                        case 3: cur[x] = (byte)(cur[x] + ((left + up) >> 1)); break;
                        case 4: {
                            // Paeth picks whichever neighbour is closest to left + up - upLeft,
                            // preferring left, then up, on ties.
                            int pa = Math.Abs(up - upLeft), pb = Math.Abs(left - upLeft), pc = Math.Abs(left + up - 2 * upLeft);
                            int paeth = pa <= pb && pa <= pc ? left : (pb <= pc ? up : upLeft);
                            cur[x] = (byte)(cur[x] + paeth);
                            break;
                        }
                        // An unknown filter-type byte makes the whole stream fail.
                        default: return null;
                    }
                }
                outp.Write(cur, 0, rowLen);
                prev = cur;
            }
            return outp.ToArray();
        }

        /// <summary>
        /// Stops at '&gt;', skips any non-hex byte such as whitespace, and pads an odd final digit
        /// with 0, so "A&gt;" gives 0xA0.
        /// </summary>
        static byte[] AsciiHex(byte[] d) {
            List<byte> outp = new List<byte>();
            int hi = -1;
            foreach (byte c in d) {
                if (c == '>') break;
                int h = PdfLexer.HexVal(c);
                if (h < 0) continue;
                if (hi < 0) hi = h; else { outp.Add((byte)(hi * 16 + h)); hi = -1; }
            }
            if (hi >= 0) outp.Add((byte)(hi * 16));
            return outp.ToArray();
        }

        static byte[] Ascii85(byte[] d) {
            List<byte> outp = new List<byte>();
            int[] quad = new int[5];
            int qn = 0;
            for (int i = 0; i < d.Length; i++) {
                byte c = d[i];
                if (c == '~') break;
                if (PdfLexer.IsWs(c)) continue;
                // 'z' stands for four zero bytes, but only between groups.
                if (c == 'z' && qn == 0) { outp.Add(0); outp.Add(0); outp.Add(0); outp.Add(0); continue; }
                // Any byte outside '!' to 'u' makes the whole stream fail.
                if (c < '!' || c > 'u') return null;
                quad[qn++] = c - '!';
                if (qn == 5) {
                    // Five base-85 digits form a 32-bit value, written as four bytes, most
                    // significant first.
                    long v = 0; for (int k = 0; k < 5; k++) v = v * 85 + quad[k];
                    outp.Add((byte)(v >> 24)); outp.Add((byte)(v >> 16)); outp.Add((byte)(v >> 8)); outp.Add((byte)v);
                    qn = 0;
                }
            }
            // A partial group of n digits is padded with 'u' (84) and gives n - 1 bytes, so 3
            // leftover digits give 2 bytes; a single leftover digit gives nothing.
            if (qn > 1) {
                for (int k = qn; k < 5; k++) quad[k] = 84;
                long v = 0; for (int k = 0; k < 5; k++) v = v * 85 + quad[k];
                for (int k = 0; k < qn - 1; k++) outp.Add((byte)(v >> (24 - 8 * k)));
            }
            return outp.ToArray();
        }

        /// <summary>
        /// A length byte l of 0 to 127 copies the next l + 1 bytes; 129 to 255 repeats the next
        /// byte 257 - l times, so FE 41 gives "AAA"; 128 ends the data.
        /// </summary>
        static byte[] RunLength(byte[] d) {
            List<byte> outp = new List<byte>();
            int i = 0;
            while (i < d.Length) {
                int l = d[i++];
                if (l == 128) break;
                if (l < 128) {
                    for (int k = 0; k <= l && i < d.Length; k++) outp.Add(d[i++]);
                } else {
                    if (i >= d.Length) break;
                    byte c = d[i++];
                    for (int k = 0; k < 257 - l; k++) outp.Add(c);
                }
            }
            return outp.ToArray();
        }

        // ---------------------------------------------------------------- page tree

        public sealed class PageInfo {
            public int Num, Gen;
            public Dictionary<string, object> Dict;
            public Dictionary<string, object> Resources;
            public double[] MediaBox;
            public double[] CropBox;
            public int Rotate;
        }

        /// <summary>
        /// Returns an empty list when there is no trailer or the root does not resolve to a
        /// dictionary.
        /// </summary>
        public List<PageInfo> Pages() {
            List<PageInfo> list = new List<PageInfo>();
            if (Trailer == null) return list;
            Dictionary<string, object> root = RDict(Trailer.ContainsKey("Root") ? Trailer["Root"] : null);
            if (root == null) return list;
            object pagesRef;
            root.TryGetValue("Pages", out pagesRef);
            HashSet<int> visited = new HashSet<int>();
            WalkPages(pagesRef, null, null, null, 0, list, visited, 0);
            return list;
        }

        /// <summary>
        /// Inherited /Resources, /MediaBox, /CropBox and /Rotate are passed down as raw values and
        /// replaced by a node's own entries.
        /// </summary>
        void WalkPages(object node, object res, object mb, object cb, int rot, List<PageInfo> list, HashSet<int> visited, int lvl) {
            // Depth is capped at 64 levels, and visited numbers are tracked, so a cyclic or shared
            // subtree is walked only once.
            if (lvl > 64) return;
            int num = -1, gen = 0;
            PdfRef rr = node as PdfRef;
            if (rr != null) { num = rr.Num; gen = rr.Gen; if (!visited.Add(num)) return; }
            Dictionary<string, object> d = RDict(node);
            if (d == null) return;
            object v;
            if (d.TryGetValue("Resources", out v)) res = v;
            if (d.TryGetValue("MediaBox", out v)) mb = v;
            if (d.TryGetValue("CropBox", out v)) cb = v;
            if (d.TryGetValue("Rotate", out v)) rot = (int)ToNum(v);
            string type = NameOf(d, "Type");
            // An untyped node with /Kids is still treated as an intermediate node; any other
            // dictionary becomes a page.
            if (type == "Pages" || (type == null && d.ContainsKey("Kids"))) {
                List<object> kids = ResolveArr(d.ContainsKey("Kids") ? d["Kids"] : null);
                if (kids != null) foreach (object k in kids) WalkPages(k, res, mb, cb, rot, list, visited, lvl + 1);
                return;
            }
            // Resources are resolved only at the leaf; when none is found the page gets an empty
            // dictionary.
            PageInfo pg = new PageInfo { Num = num, Gen = gen, Dict = d, Resources = RDict(res) ?? new Dictionary<string, object>() };
            double[] box = Box(mb);
            if (box == null) box = new double[] { 0, 0, 612, 792 };   // letter, used when no box is inherited at all
            pg.MediaBox = box;
            pg.CropBox = Box(cb);
            // Rotation is normalized into 0 to 359, so -90 becomes 270.
            rot %= 360; if (rot < 0) rot += 360;
            pg.Rotate = rot;
            list.Add(pg);
        }

        /// <summary>
        /// Orders the corners so the result is always lower-left then upper-right: [612 792 0 0]
        /// becomes [0 0 612 792]; fewer than four entries give null.
        /// </summary>
        public double[] Box(object o) {
            List<object> a = ResolveArr(o);
            if (a == null || a.Count < 4) return null;
            double x0 = ToNum(a[0]), y0 = ToNum(a[1]), x1 = ToNum(a[2]), y1 = ToNum(a[3]);
            return new double[] { Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1) };
        }

        /// <summary>
        /// Returns the decoded content of the page, joining several streams with a newline, or null
        /// when any part cannot be decoded.
        /// </summary>
        public byte[] PageContent(PdfFile.PageInfo p) {
            object c;
            if (!p.Dict.TryGetValue("Contents", out c) || c == null) return new byte[0];    // blank page is legal
            object r = R(c);
            if (r == null) return null;
            MemoryStream ms = new MemoryStream();
            List<object> arr = r as List<object>;
            if (arr != null) {
                foreach (object e in arr) {
                    object x = R(e);
                    PdfStreamObj s = x as PdfStreamObj;
                    // A direct null element is skipped, but a reference that resolves to nothing,
                    // or any non-stream, fails the whole page.
                    if (s == null) { if (!(e is PdfRef) && x == null) continue; else return null; }
                    byte[] d = DecodeStream(s);
                    if (d == null) return null;
                    ms.Write(d, 0, d.Length);
                    ms.WriteByte(10);   // keeps the tokens of consecutive streams apart
                }
            } else {
                PdfStreamObj s = r as PdfStreamObj;
                if (s == null) return null;
                byte[] d = DecodeStream(s);
                if (d == null) return null;
                ms.Write(d, 0, d.Length);
            }
            return ms.ToArray();
        }

        // ---------------------------------------------------------------- serialization helpers

        public static void WriteObj(StringBuilder sb, object o) {
            if (o == null) { sb.Append("null"); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            if (o is double) { sb.Append(Num((double)o)); return; }
            PdfName n = o as PdfName;
            if (n != null) {
                sb.Append('/');
                string s = n.V;
                for (int i = 0; i < s.Length; i++) {
                    char c = s[i];
                    // Name characters outside '!' to '~', plus '#' and the delimiters, become #XX;
                    // only the low byte of a wider character is kept.
                    if (c < '!' || c > '~' || c == '#' || "()<>[]{}/%".IndexOf(c) >= 0) sb.Append('#').Append(((int)c & 0xFF).ToString("X2"));
                    else sb.Append(c);
                }
                return;
            }
            PdfRef rr = o as PdfRef;
            if (rr != null) { sb.Append(rr.Num).Append(' ').Append(rr.Gen).Append(" R"); return; }
            PdfString ps = o as PdfString;
            if (ps != null) { sb.Append('<'); foreach (byte b in ps.B) sb.Append(b.ToString("X2")); sb.Append('>'); return; }
            List<object> l = o as List<object>;
            if (l != null) {
                sb.Append('[');
                for (int i = 0; i < l.Count; i++) { if (i > 0) sb.Append(' '); WriteObj(sb, l[i]); }
                sb.Append(']'); return;
            }
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d != null) {
                sb.Append("<<");
                foreach (KeyValuePair<string, object> kv in d) { WriteObj(sb, new PdfName(kv.Key)); sb.Append(' '); WriteObj(sb, kv.Value); sb.Append(' '); }
                sb.Append(">>"); return;
            }
            PdfKeyword kw = o as PdfKeyword;
            if (kw != null) sb.Append(kw.V); else sb.Append("null");
        }

        /// <summary>
        /// Values within 1e-9 of an integer and below 1e15 in size print as integers, so
        /// 3.0000000001 prints as "3"; other values keep up to ten decimals.
        /// </summary>
        public static string Num(double v) {
            if (Math.Abs(v - Math.Round(v)) < 1e-9 && Math.Abs(v) < 1e15) return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            string s = v.ToString("0.##########", CultureInfo.InvariantCulture);
            // A negative value that rounds to zero prints as "0", not "-0".
            return s == "-0" ? "0" : s;
        }
    }
}

/*
 * Turns a byte range of PDF syntax into objects: names, strings, numbers, booleans, null,
 * keywords, indirect references, and dictionaries and arrays. Read skips whitespace and comments,
 * then branches on the first byte. Dictionaries and arrays call Read recursively until a closing
 * sentinel, and a shared depth counter caps the nesting. Pos is public and moves forward as tokens
 * are consumed, so a caller can mix Read with SkipInlineImage, which jumps over raw inline-image
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Elderix.Engines
{
    internal sealed class PdfLexer
    {
        /// <summary>
        /// Sentinels that Read returns for "]", "&gt;&gt;" and the end of the range; callers must
        /// compare them by reference.
        /// </summary>
        public static readonly object ArrEnd = new object(), DictEnd = new object(), Eof = new object();
        private const int MaxNesting = 256;
        private readonly byte[] b; private readonly int end;
        public int Pos;
        /// <summary>
        /// Nesting depth shared by every recursive Read; the finally blocks undo each increment
        /// even when a nested Read throws.
        /// </summary>
        private int nest;
        /// <summary>
        /// Set only by SkipInlineImage, and true only when the declared length led straight to EI.
        /// </summary>
        public bool InlineMeasured;
        public bool AllowRefs = true;
        /// <summary>
        /// endPos is clamped to the array length so no read can run past the buffer.
        /// </summary>
        public PdfLexer(byte[] data, int pos, int endPos) { b = data; Pos = pos; end = Math.Min(endPos, data.Length); }
        public static bool IsWs(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
        public static bool IsDelim(byte c) { return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%'; }
        public int End { get { return end; } }
        /// <summary>
        /// A comment is skipped up to its line break, and the next loop pass consumes that break as
        /// whitespace.
        /// </summary>
        public void SkipWs() { while (Pos < end) { byte c = b[Pos]; if (IsWs(c)) { Pos++; } else if (c == '%') { while (Pos < end && b[Pos] != '\n' && b[Pos] != '\r') Pos++; } else break; } }
        public object Read()
        {
            SkipWs();
            if (Pos >= end) return Eof;
            byte c = b[Pos];
            if (c == '/')
            {
                // The name ends at the first whitespace or delimiter, so "/Type/Page" yields two
                // names.
                int s = Pos + 1, e = s; while (e < end && !IsWs(b[e]) && !IsDelim(b[e])) e++;
                var sb = new StringBuilder(e - s);
                for (int i = s; i < e; i++)
                {
                    // "#41" decodes to 'A'. A '#' without two hex digits after it is kept as a
                    // literal character.
                    if (b[i] == '#' && i + 2 < e && HexVal(b[i + 1]) >= 0 && HexVal(b[i + 2]) >= 0) { sb.Append((char)(HexVal(b[i + 1]) * 16 + HexVal(b[i + 2]))); i += 2; }
                    else sb.Append((char)b[i]);
                }
                Pos = e; return new PdfName(sb.ToString());
            }
            if (c == '(') return new PdfString(ReadLiteral());
            if (c == '<')
            {
                if (Pos + 1 < end && b[Pos + 1] == '<')
                {
                    Pos += 2; var d = new Dictionary<string, Object>();
                    if (++nest > MaxNesting) { nest--; throw new InvalidDataException("PDF nesting too deep"); }
                    try
                    {
                        while (true)
                        {
                            // Pairs are read until ">>" or the end of the range; a key left
                            // without a value is dropped.
                            Object k = Read(); if (k == DictEnd || k == Eof) break;
                            var n = k as PdfName; Object v = Read();
                            if (v == DictEnd || v == Eof) break;
                            // A key that is not a name still has its value read, so the next pair
                            // stays aligned, but the pair is discarded.
                            if (n != null) d[n.V] = v; // last-wins for duplicate keys
                        }
                    }
                    finally { nest--; }
                    return d;
                }
                // Bytes that are not hex digits, such as whitespace, are ignored. An odd digit
                // count pads the last nibble with zero, so "<ABC>" yields AB C0.
                Pos++; var hex = new List<byte>(); int hv = -1;
                while (Pos < end && b[Pos] != '>') { int h = HexVal(b[Pos]); if (h >= 0) { if (hv < 0) hv = h; else { hex.Add((byte)(hv * 16 + h)); hv = -1; } } Pos++; }
                if (hv >= 0) hex.Add((byte)(hv * 16));
                if (Pos < end) Pos++;
                return new PdfString(hex.ToArray());
            }
            // A lone '>' that is not part of ">>" becomes a keyword.
            if (c == '>') { if (Pos + 1 < end && b[Pos + 1] == '>') { Pos += 2; return DictEnd; } Pos++; return new PdfKeyword(">"); }
            if (c == '[')
            {
                Pos++; var l = new List<Object>();
                if (++nest > MaxNesting) { nest--; throw new InvalidDataException("PDF nesting too deep"); }
                // A stray ">>" inside an array is dropped, not stored.
                try { while (true) { Object v = Read(); if (v == ArrEnd || v == Eof) break; if (!ReferenceEquals(v, DictEnd)) l.Add(v); } }
                finally { nest--; }
                return l;
            }
            if (c == ']') { Pos++; return ArrEnd; }
            if (c == '{' || c == '}' || c == ')') { Pos++; return new PdfKeyword(((char)c).ToString()); }
            int st = Pos; while (Pos < end && !IsWs(b[Pos]) && !IsDelim(b[Pos])) Pos++;
            if (Pos == st) { Pos++; return new PdfKeyword(((char)c).ToString()); }
            double v2; bool isInt;
            if (TryNumber(st, Pos, out v2, out isInt))
            {
                // Looks ahead for "obj gen R": "12 0 R" becomes PdfRef(12, 0). If the generation
                // is not bare digits, or R is not followed by whitespace, a delimiter or the end,
                // Pos goes back to save and 12 comes back as a double.
                if (AllowRefs && isInt && v2 >= 0)
                {
                    int save = Pos; SkipWs(); int s2 = Pos;
                    while (Pos < end && b[Pos] >= '0' && b[Pos] <= '9') Pos++;
                    if (Pos > s2 && Pos < end && (IsWs(b[Pos]) || IsDelim(b[Pos])))
                    {
                        int gen = (int)ParseIntRange(s2, Pos);
                        SkipWs(); if (Pos < end && b[Pos] == 'R' && (Pos + 1 >= end || IsWs(b[Pos + 1]) || IsDelim(b[Pos + 1]))) { Pos++; return new PdfRef((int)v2, gen); }
                    }
                    Pos = save;
                }
                return v2;
            }
            // A token that is not a number is true, false, null, or else a keyword.
            string t = Encoding.ASCII.GetString(b, st, Pos - st);
            if (t == "true") return true; if (t == "false") return false; if (t == "null") return null;
            return new PdfKeyword(t);
        }
        /// <summary>
        /// Expects only ASCII digits between s and e; the caller scans them first.
        /// </summary>
        private long ParseIntRange(int s, int e) { long v = 0; for (int i = s; i < e; i++) v = v * 10 + (b[i] - '0'); return v; }
        /// <summary>
        /// "-3.5" gives neg, then r = 3, then frac 5 over scale 10, so v = -3.5 and isInt is false.
        /// Digits before and after the point both count, so ".5" parses, but "." and "-" do not.
        /// </summary>
        private bool TryNumber(int s, int e, out double v, out bool isInt)
        {
            v = 0; isInt = true; int i = s; bool neg = false;
            if (i < e && (b[i] == '+' || b[i] == '-')) { neg = b[i] == '-'; i++; }
            if (i >= e) return false;
            double r = 0; int digits = 0;
            while (i < e && b[i] >= '0' && b[i] <= '9') { r = r * 10 + (b[i] - '0'); i++; digits++; }
            if (i < e && b[i] == '.')
            {
                isInt = false; i++; double frac = 0, scale = 1;
                while (i < e && b[i] >= '0' && b[i] <= '9') { frac = frac * 10 + (b[i] - '0'); scale *= 10; i++; digits++; }
                r += frac / scale;
            }
            if (digits == 0) return false;
            if (i != e)
            {
                // An exponent (1e3, 2.5E-2) is accepted. Anything beyond that is not a number.
                if ((b[i] != 'e' && b[i] != 'E') || i + 1 >= e) return false;
                int k = i + 1; bool eneg = false;
                if (b[k] == '+' || b[k] == '-') { eneg = b[k] == '-'; k++; }
                if (k >= e) return false;
                double ex = 0;
                while (k < e && b[k] >= '0' && b[k] <= '9') { ex = ex * 10 + (b[k] - '0'); k++; }
                if (k != e) return false;
                // "2.5E-2" becomes 2.5 × 10^-2 = 0.025, and any exponent makes the value
                // non-integer.
                r *= Math.Pow(10, eneg ? -ex : ex);
                isInt = false;
            }
            v = neg ? -r : r;
            return true;
        }
        /// <summary>
        /// Called with Pos on '('. depth counts unescaped parentheses, so "(a(b)c)" yields "a(b)c"
        /// with the inner pair kept. An unterminated string stops at end.
        /// </summary>
        private byte[] ReadLiteral()
        {
            Pos++; int depth = 1; var o = new List<byte>();
            while (Pos < end)
            {
                byte c = b[Pos];
                // A backslash on the last byte of the range fails this test and is kept literally.
                if (c == '\\' && Pos + 1 < end)
                {
                    byte n = b[Pos + 1];
                    if (n >= '0' && n <= '7')
                    {
                        // Reads up to three octal digits: "\101" yields 65, and "\0053" yields 5
                        // and then '3'. "\777" is 511, which masks to 255.
                        int val = 0, dc = 0; Pos++;
                        while (Pos < end && dc < 3 && b[Pos] >= '0' && b[Pos] <= '7') { val = val * 8 + (b[Pos] - '0'); Pos++; dc++; }
                        o.Add((byte)(val & 0xFF));
                    }
                    else
                    {
                        Pos += 2;
                        switch (n)
                        {
                            case (byte)'n': o.Add((byte)'\n'); break;
                            case (byte)'r': o.Add((byte)'\r'); break;
                            case (byte)'t': o.Add((byte)'\t'); break;
                            case (byte)'b': o.Add((byte)'\b'); break;
                            case (byte)'f': o.Add((byte)'\f'); break;
                            // A backslash before a line break continues the line and adds nothing;
                            // for CR LF both bytes are consumed.
                            case (byte)'\n': break;
                            case (byte)'\r': if (Pos < end && b[Pos] == '\n') Pos++; break;
                            default: o.Add(n); break; // includes \\, \(, \)
                        }
                    }
                    continue;
                }
                if (c == '(') depth++;
                else if (c == ')') { depth--; if (depth == 0) { Pos++; break; } }
                o.Add(c); Pos++;
            }
            return o.ToArray();
        }
        /// <summary>
        /// Subtracting 55 maps 'A' to 10, and subtracting 87 maps 'a' to 10.
        /// </summary>
        public static int HexVal(byte c) { if (c >= '0' && c <= '9') return c - '0'; if (c >= 'A' && c <= 'F') return c - 55; if (c >= 'a' && c <= 'f') return c - 87; return -1; }
        /// <summary>
        /// Called with Pos just after the ID keyword, and returns the new Pos. It first tries the
        /// declared length. If that fails, it looks for an EI surrounded by whitespace whose next
        /// non-whitespace byte is ASCII or the end. If no match is found, Pos moves to end.
        /// </summary>
        public int SkipInlineImage(int declaredLen)
        {
            InlineMeasured = false;
            // Only one whitespace byte after ID is skipped, since the image data may itself start
            // with whitespace bytes.
            int s = Pos; if (s < end && IsWs(b[s])) s++;
            if (declaredLen > 0 && s + declaredLen <= end)
            {
                int e = s + declaredLen; while (e < end && IsWs(b[e])) e++;
                if (e + 1 < end && b[e] == 'E' && b[e + 1] == 'I' && (e + 2 >= end || IsWs(b[e + 2]) || IsDelim(b[e + 2])))
                { Pos = e + 2; InlineMeasured = true; return Pos; }
            }
            for (int i = s; i + 1 < end; i++)
            {
                if (b[i] == 'E' && b[i + 1] == 'I' && i > s && IsWs(b[i - 1]) && (i + 2 >= end || IsWs(b[i + 2])))
                {
                    int j = i + 2; while (j < end && IsWs(b[j])) j++;
                    // A byte of 128 or more after the candidate EI suggests it is still binary
                    // image data, so the scan goes on.
                    if (j >= end || b[j] < 128) { Pos = i + 2; return Pos; }
                }
            }
            Pos = end; return Pos;
        }
    }
}

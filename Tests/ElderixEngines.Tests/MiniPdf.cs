/*
 * Builds one-page PDF test files as text, with a hand-built xref table, and returns the temp path.
 * The four fixed objects come first and the caller's extra objects follow them. Stream wraps a
 * dictionary and its data, and is used both for the page content and for extra objects. The files
 * are never deleted here.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Elderix.Engines.Tests
{
    /// <summary>
    /// Writes a one-page PDF: 1 catalog, 2 pages, 3 the page, 4 its content, then the extra objects
    /// numbered from 5.
    /// </summary>
    internal static class MiniPdf
    {
        public static string Write(string content, string resources = "<<>>", string pageExtra = "/MediaBox [0 0 200 100]", params string[] extra)
        {
            // A random name keeps tests that run in parallel from overwriting each other's files.
            string path = Path.Combine(Path.GetTempPath(), "elderix-test-" + Path.GetRandomFileName() + ".pdf");
            var objs = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R " + pageExtra + " /Resources " + resources + " /Contents 4 0 R >>",
                Stream("", content)
            };
            // Extra objects get numbers 5, 6, and so on in the order given.
            objs.AddRange(extra);
            var sb = new StringBuilder("%PDF-1.7\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // Each offset is recorded before its "N 0 obj" header, which is where the xref
                // entry must point.
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // Entry 0 is the free-list head. Every entry is exactly 20 characters, with ten-digit
            // offsets and a space before the newline.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // Offsets were counted in characters, so they match byte positions only because this
            // encoding writes each character as one byte.
            File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(sb.ToString()));
            return path;
        }

        public static string Stream(string dict, string data)
        {
            // /Length is the data's character count, which equals its byte count under the
            // single-byte encoding used in Write.
            return "<< " + dict + " /Length " + data.Length + " >>\nstream\n" + data + "\nendstream";
        }
    }
}

namespace Elderix.Engines.Tests
{
    internal static class Approx
    {
        /// <summary>
        /// Absolute tolerance, inclusive at the bound. For example, 25.01 is near 25 with the
        /// default 0.01, and 25.02 is not.
        /// </summary>
        public static bool Near(this double a, double b, double tol = 0.01) { return System.Math.Abs(a - b) <= tol; }
    }
}

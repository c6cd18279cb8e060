using System.Collections.Generic;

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
    public sealed class PdfKeyword { public readonly string V; public PdfKeyword(string v) { V = v; } public override string ToString() { return V; } }
    /// <summary>
    /// Stream object: its dictionary plus the stream bytes.
    /// </summary>
    public sealed class PdfStreamObj {
        public Dictionary<string, object> Dict;
        public byte[] Raw;
    }

}

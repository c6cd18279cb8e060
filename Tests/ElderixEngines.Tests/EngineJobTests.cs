/*
 * Runs each engine job end to end through the engines that PdfConversionEngineRegistry hands out.
 * Each test builds a one-page PDF with MiniPdf, then calls Initialize, ConvertPdf, CleanupGeometry
 * and GenerateOutput in that order on one shared ConversionContext. It then checks the notes, the
 * document and the written DXF or script text. At scale 72 a point becomes one drawing unit, so
 * the expected coordinates are the content stream's own numbers.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Elderix.Engines.Tests
{
    /// <summary>
    /// One test a job, through the engines as the registry hands them out.
    /// </summary>
    public class EngineJobTests
    {
        /// <summary>
        /// Content: a 2-wide line from (10,10) to (110,10), a stroked 50 by 30 rectangle, two
        /// curves from (150,50) through (125,75) to (100,50), "Hello" at (10,80) in 12 pt, and a
        /// line inside optional content named "Walls,North".
        /// </summary>
        private const string Drawing =
            "2 w 10 10 m 110 10 l S 20 20 50 30 re S " +
            "150 50 m 150 63.807 138.807 75 125 75 c 111.193 75 100 63.807 100 50 c S " +
            "BT /F1 12 Tf 10 80 Td (Hello) Tj ET /OC << /Name (Walls,North) >> BDC 0 95 m 5 95 l S EMC";
        private const string Font = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>";

        [Theory]
        [InlineData("StreamMerge", "engine=StreamMerge", 2)]
        [InlineData("StreamSplit", "engine=StreamSplit", 0)]
        [InlineData("StreamCurve", "engine=StreamCurve", 1)]
        [InlineData("StreamFull", "engine=StreamFull", 1)]
        public void StreamProfileConvertsPdfToDxf(string alias, string note, int polylines)
        {
            // The /F1 reference points at Font, which MiniPdf numbers as object 5, the first extra
            // object.
            string pdf = MiniPdf.Write(Drawing, "<< /Font << /F1 5 0 R >> >>", "/MediaBox [0 0 200 100]", Font);
            string dxf = pdf + ".dxf";
            IPdfConversionEngine engine = PdfConversionEngineRegistry.Get(alias);
            var ctx = new ConversionContext(engine.EngineId, 72, 1);
            engine.Initialize(ctx);
            ConversionResult result = engine.ConvertPdf(new ConversionRequest(pdf, 1, 72));
            engine.CleanupGeometry(ctx, result.Document);
            OutputResult output = engine.GenerateOutput(ctx, result.Document, dxf);

            Assert.True(result.Success && output.Success);
            Assert.False(result.UseNativeAcadImport);
            // Notes begin with "engine=" and the alias's profile name, so more notes may follow.
            Assert.StartsWith(note, ctx.Notes);
            string text = File.ReadAllText(dxf);
            // The DXF uses CRLF lines of group code then value. This checks layer 8, colour 62,
            // and 10/20 and 11/21 for the start and end of the first line at six decimals.
            Assert.Contains("LINE\r\n8\r\nPDF_Geometry\r\n62\r\n7\r\n10\r\n10.000000\r\n20\r\n10.000000\r\n11\r\n110.000000\r\n21\r\n10.000000", text);
            // The comma in the optional-content name becomes an underscore in the layer name.
            Assert.Contains("LINE\r\n8\r\nWalls_North\r\n", text);
            Assert.Contains("TEXT\r\n8\r\nPDF_Text\r\n62\r\n7\r\n10\r\n10.000000\r\n20\r\n80.000000\r\n40\r\n12.000000", text);
            // The expected polyline count depends on the profile: 2 merged, 0 split, 1 for the
            // curve and full profiles.
            Assert.Equal(polylines, CountOf(text, "\r\nPOLYLINE\r\n"));
            // The curve profiles fit the two quarter-circle curves as arcs about (125, 50).
            bool arcs = alias == "StreamCurve" || alias == "StreamFull";
            Assert.Equal(arcs ? 2 : 0, CountOf(text, "\r\nARC\r\n"));
            // This also holds for profiles with no arcs, since Assert.All passes on an empty list.
            Assert.All(result.Document.Arcs, a => Assert.True(a.Cx.Near(125) && a.Cy.Near(50) && a.Radius.Near(25)));
        }

        /// <summary>
        /// Counts non-overlapping occurrences by the length that removing them takes away. For
        /// example, "aXbX" with "X" gives (4 - 2) / 1 = 2.
        /// </summary>
        internal static int CountOf(string s, string part) { return (s.Length - s.Replace(part, "").Length) / part.Length; }

        [Fact]
        public void SuperHybridWritesBlockAndImageScript()
        {
            // The form's first line runs from (0,0) to (10,0), so it is 10 pt long.
            string form = MiniPdf.Stream("/Type /XObject /Subtype /Form /BBox [0 0 10 10]", "0 0 m 10 0 l 10 10 l 0 0 l S");
            string image = MiniPdf.Stream("/Type /XObject /Subtype /Image /Width 4 /Height 2 /ColorSpace /DeviceGray /BitsPerComponent 8", "abcdefgh");
            // The same form is drawn twice at different translations, which should make one block
            // with two inserts. The image is placed by a 40 by 20 CTM at (60,60).
            string pdf = MiniPdf.Write("q 1 0 0 1 20 20 cm /Sym Do Q q 1 0 0 1 120 20 cm /Sym Do Q q 40 0 0 20 60 60 cm /Im Do Q",
                "<< /XObject << /Sym 5 0 R /Im 6 0 R >> >>", "/MediaBox [0 0 200 100]", form, image);
            string dir = Path.Combine(Path.GetDirectoryName(pdf), "PDF Images");
            Directory.CreateDirectory(dir);
            // Creates the PNG that the script's IMAGE command refers to, in the folder named "PDF
            // Images" next to the PDF.
            using (var bmp = new Bitmap(4, 2)) bmp.Save(Path.Combine(dir, Path.GetFileNameWithoutExtension(pdf) + "-1.png"));

            IPdfConversionEngine engine = PdfConversionEngineRegistry.Get("SuperHybrid");
            var ctx = new ConversionContext("SuperHybrid", 72, 1) { BlockDetectRepeated = true, BlockCreateAuto = true };
            engine.Initialize(ctx);
            ConversionResult result = engine.ConvertPdf(new ConversionRequest(pdf, 1, 72));
            engine.CleanupGeometry(ctx, result.Document);
            OutputResult output = engine.GenerateOutput(ctx, result.Document, pdf + ".out");

            Assert.True(result.UseNativeAcadImport);
            // "blocks=1(2)" is read as one block definition and two inserts.
            Assert.Contains("blocks=1(2)", ctx.Notes);
            string lsp = File.ReadAllText(output.BlockLispPath);
            Assert.Contains("(cons 0 \"BLOCK\")", lsp);
            Assert.Equal(2, lsp.Split(new[] { "(cons 0 \"INSERT\")" }, System.StringSplitOptions.None).Length - 1);
            // The form's first line is 10 pt long: at scale 72, 10 units at its insert's scale.
            string num = @"(-?[\d.]+)";
            // Takes the first LINE in the script and captures its start x and y and its end x and
            // y.
            var line = Regex.Match(lsp, @"\(cons 0 ""LINE""\).*?\(list " + num + " " + num + @" 0\.0\)\) \(cons 11 \(list " + num + " " + num);
            double[] v = Enumerable.Range(1, 4).Select(i => double.Parse(line.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
            // Group 41 may be written as a multiplication form, and the optional "(* " lets the
            // first number after it be taken as the scale.
            double scale = double.Parse(Regex.Match(lsp, @"\(cons 41 (?:\(\* )?" + num).Groups[1].Value, CultureInfo.InvariantCulture);
            // The line length in block units times the insert scale must give back 10, to three
            // decimals.
            Assert.Equal(10, Math.Sqrt((v[2] - v[0]) * (v[2] - v[0]) + (v[3] - v[1]) * (v[3] - v[1])) * scale, 3);
            Assert.Contains("(command \"_.-IMAGE\" \"_A\" \"" + dir.Replace('\\', '/'), lsp);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AutoCadEngineLeavesAllToTheNativeImport()
        {
            IPdfConversionEngine engine = PdfConversionEngineRegistry.Get("autocad");
            var ctx = new ConversionContext("AutoCAD", 2540, 1);
            engine.Initialize(ctx);
            // The file does not exist, and the conversion still succeeds, so this engine never
            // reads the PDF and only signals the native import.
            ConversionResult result = engine.ConvertPdf(new ConversionRequest("missing.pdf", 1, 2540));
            Assert.Equal("engine=AutoCAD", ctx.Notes);
            Assert.True(result.Success && result.UseNativeAcadImport);
            Assert.Equal(0, result.Document.TotalPrimitives);
            // The output path is the one given, handed back unchanged.
            Assert.Equal("x.dwg", engine.GenerateOutput(ctx, result.Document, "x.dwg").OutputPath);
        }

        [Fact]
        public void RegistryFindsIdsAndAliasesAndFallsBackToSuperHybrid()
        {
            // Only two engines are listed, in this order. The stream profiles are reached only
            // through aliases.
            Assert.Equal(new[] { "SuperHybrid", "AutoCAD" }, PdfConversionEngineRegistry.GetAll().Select(e => e.EngineId));
            // Different aliases resolve to the same instance, and matching ignores case.
            Assert.Same(PdfConversionEngineRegistry.Get("Poppler"), PdfConversionEngineRegistry.Get("streamsplit"));
            Assert.Equal("MuPDF", PdfConversionEngineRegistry.Get("StreamCurve").EngineId);
            // Both an unknown id and null fall back to SuperHybrid and never throw.
            Assert.Equal("SuperHybrid", PdfConversionEngineRegistry.Get("nothing").EngineId);
            Assert.Equal("SuperHybrid", PdfConversionEngineRegistry.Get(null).EngineId);
        }
    }
}

/*
 * Tests for PdfRepair. Each test builds a small one-page PDF with MiniPdf and runs a repair,
 * reveal or OCR-strip pass that writes a new file beside the input. It then checks the returned
 * note and, where it matters, converts the written file with the StreamSplit engine to show the
 * result still reads as expected.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Elderix.Engines.Tests
{
    public class RepairTests
    {
        /// <summary>
        /// Builds a 200 by 100 page from the content, resources and extra objects, then repairs
        /// page 1. It asserts the fixed file exists exactly when the call returned true and returns
        /// the note, so each case can look for its own counter.
        /// </summary>
        private static string Repair(string content, string resources = "<<>>", params string[] extra)
        {
            string pdf = MiniPdf.Write(content, resources, "/MediaBox [0 0 200 100]", extra);
            string note;
            bool ok = PdfRepair.TryRepairPage(pdf, 1, pdf + ".fixed.pdf", true, out note);
            Assert.Equal(ok, File.Exists(pdf + ".fixed.pdf"));
            return note;
        }

        /// <summary>
        /// Converts page 1 at 72 and writes each line's endpoints as "x1,y1-x2,y2;" in invariant
        /// culture, so two files compare as one string whatever the locale.
        /// </summary>
        private static string Lines(string pdf, string alias = "StreamSplit")
        {
            var doc = PdfConversionEngineRegistry.Get(alias).ConvertPdf(new ConversionRequest(pdf, 1, 72)).Document;
            var sb = new StringBuilder();
            foreach (GeomLine l in doc.Lines) sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}-{2},{3};", l.X1, l.Y1, l.X2, l.Y2);
            return sb.ToString();
        }

        [Fact]
        public void RepairWritesARevisionThatStillReads()
        {
            string pdf = MiniPdf.Write("0 0 m 100 0 l 100 50 l h f");
            string note;
            Assert.True(PdfRepair.TryRepairPage(pdf, 1, pdf + ".fixed.pdf", true, out note));
            Assert.StartsWith("repair=closures=1(", note);
            // The repaired file yields the same lines as its source, so closing the path left the
            // geometry the engine reports unchanged.
            Assert.Equal(Lines(pdf), Lines(pdf + ".fixed.pdf"));
            // A one-page file has no page 3, so the call fails with a note naming the page as the
            // reason.
            Assert.False(PdfRepair.TryRepairPage(pdf, 3, pdf + ".x.pdf", true, out note));
            Assert.Equal("repair=skipped(page)", note);
        }

        [Fact]
        public void RepairPassesEachClaimTheirDefects()
        {
            Assert.StartsWith("repair=none(", Repair("0 0 m 100 0 l S"));
            // Stroke under an opaque white rectangle is cut.
            Assert.Contains("cut=1", Repair("0 0 0 RG 10 50 m 190 50 l S 1 g 50 40 100 20 re f"));
            // Fill over curves is flattened.
            Assert.Contains("curves=1", Repair("0 0 m 50 80 100 80 150 0 c h f"));
            // Rectangular fill under a smaller clip becomes the clip shape.
            Assert.Contains("clips=1", Repair("q 20 20 m 60 20 l 40 60 l h W n 0 0 200 100 re f Q"));
            // A 50% grey rectangle hidden by a white stencil mask is wiped out.
            string mask = MiniPdf.Stream("/Subtype /Image /Width 8 /Height 1 /ImageMask true /BitsPerComponent 1", "\0");
            // In these cases the extra objects are referenced as 5 0 R, and then 6 0 R, in the
            // order they are passed.
            Assert.Contains("wipeouts=1", Repair("0.50196 g 10 10 50 50 re f 1 g q 50 0 0 50 10 10 cm /M Do Q", "<< /XObject << /M 5 0 R >> >>", mask));
            // One over earlier ink that it does not cut keeps a white rectangle: an empty one over a
            // stroke, one over a dashed stroke (never cut), one over a form's box.
            string wipe = " 1 g q 50 0 0 50 10 10 cm /M Do Q";
            // "(1 white)" marks a wipeout kept as a white rectangle, because earlier ink under it
            // was not cut.
            Assert.StartsWith("repair=wipeouts=1(1 white)(", Repair("0 30 m 100 30 l S 0.50196 g 10 10 0 50 re f" + wipe, "<< /XObject << /M 5 0 R >> >>", mask));
            Assert.StartsWith("repair=wipeouts=1(1 white)(", Repair("[3 2] 0 d 0 30 m 100 30 l S 0.50196 g 10 10 50 50 re f" + wipe, "<< /XObject << /M 5 0 R >> >>", mask));
            Assert.StartsWith("repair=wipeouts=1(1 white)(", Repair("/F Do 0.50196 g 10 10 50 50 re f" + wipe, "<< /XObject << /M 5 0 R /F 6 0 R >> >>",
                mask, MiniPdf.Stream("/Subtype /Form /BBox [0 0 100 100]", "0 30 m 100 30 l S")));
        }

        [Fact]
        public void RevealMakesInvisibleTextVisible()
        {
            string pdf = MiniPdf.Write("BT /F1 10 Tf 3 Tr 10 10 Td (secret) Tj ET", "<< /Font << /F1 5 0 R >> >>", "/MediaBox [0 0 200 100]", "<< /Type /Font /Subtype /Type1 >>");
            string note;
            // Render mode 3 paints no glyphs. The first pass reveals one text object, and a second
            // pass over the revealed file finds none and returns 0.
            Assert.Equal(1, PdfRepair.RevealInvisibleText(pdf, 1, pdf + ".shown.pdf", out note));
            var doc = PdfConversionEngineRegistry.Get("StreamSplit").ConvertPdf(new ConversionRequest(pdf + ".shown.pdf", 1, 72)).Document;
            Assert.Equal("secret", Assert.Single(doc.Texts).Text);
            Assert.Equal(0, PdfRepair.RevealInvisibleText(pdf + ".shown.pdf", 1, pdf + ".again.pdf", out note));
        }

        [Theory]
        [InlineData("", 100, 50)]
        [InlineData("/Rotate 90", 50, 100)]
        public void StripOcrRemovesGlyphPaintsInsideWordBoxes(string rotate, double width, double height)
        {
            // Two glyph-like fills at x 20..40, y 70..80 of a 100 x 50 page, and a far-off fill.
            string pdf = MiniPdf.Write("20 70 8 10 re f 30 70 8 10 re f 150 10 5 5 re f", "<<>>", "/MediaBox [0 0 200 100] /CropBox [0 50 100 100] " + rotate);
            // Two pixels per point. The word corner at pixel 40,40 maps through ImageToPage to
            // page point 20,80 unrotated. At 90 it maps to 20,70 (v 0.2 of width 100, u 0.4 of
            // height 50 above y 50).
            var ocr = new OcrPage { ImageWidth = width * 2, ImageHeight = height * 2 };
            // The word's box in image pixels, two per point, as the page is displayed.
            if (rotate == "") ocr.AddWord(1, "AB", 40, 40, 36, 20);
            else ocr.AddWord(1, "AB", 40, 40, 20, 36);
            string note;
            // Only the two fills inside the word box are removed; the fill at 150,10 lies outside
            // it.
            Assert.Equal(2, PdfRepair.StripOcrGlyphs(pdf, 1, pdf + ".strip.pdf", ocr, out note));
            Assert.StartsWith("ocrstrip=2(", note);
            var doc = PdfConversionEngineRegistry.Get("StreamSplit").ConvertPdf(new ConversionRequest(pdf + ".strip.pdf", 1, 72)).Document;
            // With only the far-off fill left, the engine reports four lines for the page.
            Assert.Equal(4, doc.Lines.Count);
        }
    }
}

/*
 * Checks the stream extraction's rules one by one: path painting, colour and weight, curves, form
 * groups, optional-content layers, units and rotation, text decoding and advance, images, and bad
 * input. Each test builds a PDF with MiniPdf through Extract and reads the Document from
 * ConvertPdf alone, with no cleanup step. So what is checked is the raw extraction before any
 * merging or arc fitting, except where a test calls CleanupGeometry itself.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Elderix.Engines.Tests
{
    /// <summary>
    /// The rules of the stream extraction, through the stream profiles' ConvertPdf at scale 72, so
    /// one drawing unit is one point.
    /// </summary>
    public class ExtractionTests
    {
        /// <summary>
        /// Extra objects are numbered from 5, so resources refer to them as "5 0 R" onward.
        /// </summary>
        private static GeometryDocument Extract(string alias, string content, string resources = "<<>>", string page = "/MediaBox [0 0 200 100]", params string[] extra)
        {
            string pdf = MiniPdf.Write(content, resources, page, extra);
            return PdfConversionEngineRegistry.Get(alias).ConvertPdf(new ConversionRequest(pdf, 1, 72)).Document;
        }

        [Fact]
        public void PathOperatorsPaintAndClipAsThePdfSays()
        {
            // m l h closed by h, re, an open filled path, a clip with n, and v/y curves.
            var doc = Extract("StreamSplit", "0 0 m 10 0 l 10 10 l h S 20 0 5 5 re f 40 0 m 50 0 l 50 10 l f q 0 0 100 100 re W n Q 60 0 m 70 10 80 10 v 80 10 90 0 y S");
            // The triangle closed by h gives 3 lines and the re fill gives 4. The open filled path
            // gives 3 because filling closes it. The clip with n paints nothing, and the v and y
            // curves give the other 32.
            Assert.Equal(3 + 4 + 3 + 32, doc.Lines.Count);
            // h adds the closing line from the last point (10,10) back to the start (0,0).
            Assert.Contains(doc.Lines, l => l.X1 == 10 && l.Y1 == 10 && l.X2 == 0 && l.Y2 == 0);
            // The implicit close of the filled open path runs from (50,10) back to (40,0).
            Assert.Contains(doc.Lines, l => l.X1 == 50 && l.Y1 == 10 && l.X2 == 40 && l.Y2 == 0);
            Assert.Empty(doc.Polylines);
            // The last curve ends where y says.
            Assert.Contains(doc.Lines, l => l.X2.Near(90) && l.Y2.Near(0));

            // s closes only the subpath it ends: the open one before it stays one line.
            var s = Extract("StreamSplit", "0 0 m 5 0 l 20 0 m 25 0 l 25 5 l s");
            // The lines are 0-5, 20-25, 25,0-25,5, and the closing line back to (20,0).
            Assert.Equal(4, s.Lines.Count);
            Assert.Contains(s.Lines, l => l.X1 == 25 && l.Y1 == 5 && l.X2 == 20 && l.Y2 == 0);
            Assert.DoesNotContain(s.Lines, l => l.X1 == 5 && l.X2 == 0);

            var merged = Extract("StreamMerge", "0 0 m 10 0 l 10 10 l h S 20 0 5 5 re f 40 0 m 50 0 l 50 10 l S");
            Assert.Equal(2, merged.Polylines.Count(p => p.IsClosed));
            // re points go (x,y), (x+w,y), (x+w,y+h), (x,y+h), so the x values are 20, 25, 25, 20.
            Assert.Equal(new[] { 20.0, 25, 25, 20 }, merged.Polylines.Single(p => p.Points[0].X == 20).Points.Select(p => p.X));
        }

        [Fact]
        public void ColourAndWeightFollowTheGraphicsState()
        {
            // The stroke colours in order are red RGB, CMYK green, 0.5 grey, cyan through the
            // unresolved /CS0 with three components, blue with a light grey fill under B, and
            // magenta inside q with a doubled CTM. The final line comes after Q.
            var doc = Extract("StreamSplit",
                "1 0 0 RG 0 0 m 1 0 l S 1 1 0 rg 0 0 m 1 0 l 0 1 l f 1 0 1 0 K 0 0 m 2 0 l S 0.5 G 0 0 m 3 0 l S " +
                "/CS0 CS 0 1 1 SC 0 0 m 4 0 l S 0.8 g 0 0 1 RG 0 0 m 5 0 l 0 5 l B " +
                "q 2 0 0 2 0 0 cm 1 w 1 0 1 RG 0 0 m 3 0 l S Q 0 0 m 7 0 l S");
            // Picks the first line ending at (x2, 0). Each stroke uses a different length, so x2
            // tells them apart.
            int Aci(double x2) => doc.Lines.First(l => l.X2 == x2 && l.Y2 == 0).ColorAci;
            Assert.Equal(1, Aci(1));
            Assert.Equal(2, doc.Lines.First(l => l.X1 == 1 && l.Y2 == 1).ColorAci);   // only filled: fill colour
            // CMYK 1 0 1 0 has no magenta or black, and it maps to ACI 3, green.
            Assert.Equal(3, Aci(2));
            // Grey 0.5 maps to ACI 8.
            Assert.Equal(8, Aci(3));
            Assert.Equal(4, Aci(4));
            Assert.Equal(5, Aci(5));                                                    // filled and stroked: stroke colour
            Assert.Equal(6, Aci(6));
            // The 1 w under a 2x CTM is 2 pt, or 2 * 25.4 / 72 mm. The line drawn 3 long is also
            // doubled to end at 6.
            Assert.Equal(2 * 25.4 / 72, doc.Lines.First(l => l.X2 == 6).LineweightMm, 6); // w scaled by the CTM
            Assert.Equal(5, Aci(7));                                                    // Q restores blue
            // After Q the width goes back to the default 1 pt, or 25.4 / 72 mm.
            Assert.Equal(25.4 / 72, doc.Lines.First(l => l.X2 == 7).LineweightMm, 6);
        }

        [Fact]
        public void CurvesBecomePolylinesThatArcReconstructionFits()
        {
            const string circle = "150 50 m 150 63.807 138.807 75 125 75 c S";
            var kept = Extract("StreamCurve", circle);
            // StreamCurve keeps the flattened curve as one open polyline of at least 9 points.
            Assert.True(kept.Polylines.Single().Points.Count >= 9);
            Assert.False(kept.Polylines[0].IsClosed);
            var flat = Extract("StreamMerge", circle);
            // StreamMerge returns the same curve as at least 8 separate lines before any cleanup.
            Assert.True(flat.Lines.Count >= 8);
            Assert.Empty(flat.Polylines);

            var ctx = new ConversionContext("MuPDF", 72, 1);
            PdfConversionEngineRegistry.Get("StreamCurve").CleanupGeometry(ctx, kept);
            GeomArc arc = kept.Arcs.Single();
            // The start (150,50) sits at 0 degrees and the end (125,75) at 90 degrees about
            // (125,50).
            Assert.True(arc.Cx.Near(125) && arc.Cy.Near(50) && arc.Radius.Near(25) && arc.StartAngleDeg.Near(0) && arc.EndAngleDeg.Near(90));
        }

        [Fact]
        public void FormsShareOneGroupPerTopLevelInvocation()
        {
            string inner = MiniPdf.Stream("/Subtype /Form /BBox [0 0 9 9]", "0 0 m 0 5 l S");
            // The outer form is object 6, with a /Matrix that shifts it by 5 in x. It draws its
            // own line, then the inner form (object 5).
            string outer = MiniPdf.Stream("/Subtype /Form /BBox [0 0 9 9] /Matrix [1 0 0 1 5 0] /Resources << /XObject << /In 5 0 R >> >>", "0 0 m 5 0 l S /In Do");
            var doc = Extract("StreamSplit", "0 0 m 1 1 l S /Out Do q 1 0 0 1 100 0 cm /Out Do Q",
                "<< /XObject << /Out 6 0 R >> >>", "/MediaBox [0 0 200 100]", inner, outer);
            // A line drawn directly on the page has group 0.
            Assert.Equal(0, doc.Lines.Single(l => l.X2 == 1).GroupId);
            // Each top-level Do gives one group id, shared with the nested form's line, so the ids
            // run 1, 1, 2, 2 in drawing order.
            Assert.Equal(new[] { 1, 1, 2, 2 }, doc.Lines.Where(l => l.GroupId > 0).Select(l => l.GroupId));
            // The form's /Matrix and the CTM place it.
            Assert.Contains(doc.Lines, l => l.X1 == 105 && l.X2 == 110 && l.GroupId == 2);
            // The nested vertical line lands at x 105 and runs up to y 5.
            Assert.Contains(doc.Lines, l => l.X1 == 105 && l.Y2 == 5 && l.GroupId == 2);
        }

        [Fact]
        public void OptionalContentNamesTheLayer()
        {
            // /L1 is resolved through /Properties to the OCG named Walls. The nested /Span BDC is
            // closed by the first EMC, so the text and the form stay on Walls until the second
            // EMC.
            var doc = Extract("StreamSplit",
                "/OC /L1 BDC 0 0 m 1 0 l S /Span <<>> BDC 0 0 m 2 0 l S EMC BT /F1 10 Tf (a) Tj ET /Fm Do EMC 0 0 m 3 0 l S",
                "<< /Properties << /L1 5 0 R >> /Font << /F1 6 0 R >> /XObject << /Fm 7 0 R >> >>", "/MediaBox [0 0 200 100]",
                "<< /Type /OCG /Name (Walls) >>", "<< /Type /Font /Subtype /Type1 >>", MiniPdf.Stream("/Subtype /Form /BBox [0 0 9 9]", "0 0 m 4 0 l S"));
            // A form drawn inside the group is on its layer too.
            Assert.Equal(new[] { "Walls", "Walls", "Walls", "PDF_Geometry" }, doc.Lines.Select(l => l.Layer));
            Assert.Equal("Walls", doc.Texts.Single().Layer);
        }

        [Fact]
        public void UnitsFollowTheScaleAndTheDisplayedBox()
        {
            string pdf = MiniPdf.Write("10 20 m 30 20 l S", "<<>>", "/MediaBox [0 0 200 100]");
            // At scale 2540 every coordinate is scaled by 2540 / 72. For example, the page's 200
            // pt width becomes 200 * 2540 / 72.
            var doc = PdfConversionEngineRegistry.Get("StreamSplit").ConvertPdf(new ConversionRequest(pdf, 1, 2540)).Document;
            Assert.True(doc.PageWidthWorld.Near(200 * 2540 / 72.0) && doc.Lines[0].X1.Near(10 * 2540 / 72.0) && doc.Lines[0].Y1.Near(20 * 2540 / 72.0));
            Assert.Equal(pdf, doc.SourcePdfPath);

            // The CropBox corner is the origin; /Rotate 90 stands the page up as displayed.
            var rot = Extract("StreamSplit", "10 20 m 30 20 l S", "<<>>", "/MediaBox [0 0 200 100] /CropBox [5 5 200 100] /Rotate 90");
            // The CropBox is 195 by 95, and rotating by 90 swaps it to 95 by 195.
            Assert.True(rot.PageWidthWorld.Near(95) && rot.PageHeightWorld.Near(195));
            GeomLine l = rot.Lines.Single();
            // Trace: (10,20) less the crop corner is (5,15). Rotating by 90 gives (15, 195 - 5) =
            // (15,190), and (30,20) gives (15,170).
            Assert.True(l.X1.Near(15) && l.Y1.Near(190) && l.X2.Near(15) && l.Y2.Near(170));
            var r180 = Extract("StreamSplit", "10 20 m 30 20 l S", "<<>>", "/MediaBox [0 0 200 100] /Rotate 180").Lines.Single();
            // Rotating by 180 gives (200 - 10, 100 - 20) = (190,80).
            Assert.True(r180.X1.Near(190) && r180.Y1.Near(80));
            var r270 = Extract("StreamSplit", "10 20 m 30 20 l S", "<<>>", "/MediaBox [0 0 200 100] /Rotate 270").Lines.Single();
            // Rotating by 270 gives (100 - 20, 10) = (80,10).
            Assert.True(r270.X1.Near(80) && r270.Y1.Near(10));
        }

        [Fact]
        public void TextIsDecodedPlacedAndAdvanced()
        {
            string cmap = MiniPdf.Stream("", "begincmap 2 beginbfchar <0001> <0041> <0002> <00DF> endbfchar 1 beginbfrange <0010> <0012> <0061> endbfrange endcmap");
            // F1 gives A the width 1000 and B 600 from FirstChar 65, and 50 Tz halves the widths.
            // Under 3 Tr the "hidden" text is dropped. F2 decodes through the ToUnicode CMap in
            // object 7, and F3 has no ToUnicode, so its show yields no text.
            var doc = Extract("StreamSplit",
                "BT /F1 10 Tf 50 Tz 20 30 Td (AB) Tj [(C) -1000 (D)] TJ 12 TL (E) ' 3 Tr (hidden) Tj 0 Tr ET " +
                "BT /F2 20 Tf 0 1 -1 0 100 10 Tm <00010002 0010 0012> Tj /F3 8 Tf <0001> Tj ET",
                "<< /Font << /F1 5 0 R /F2 6 0 R /F3 8 0 R >> >>", "/MediaBox [0 0 200 100]",
                "<< /Type /Font /Subtype /Type1 /FirstChar 65 /Widths [1000 600] >>",
                "<< /Type /Font /Subtype /Type0 /ToUnicode 7 0 R /DescendantFonts [<< /W [1 [500 700]] /DW 1000 >>] >>",
                cmap, "<< /Type /Font /Subtype /Type0 >>");
            // Each show operator makes one text. The TJ kerning stays inside "CD", and the F3 show
            // adds nothing.
            Assert.Equal(new[] { "AB", "CD", "E", "Aßac" }, doc.Texts.Select(t => t.Text));
            GeomText ab = doc.Texts[0], cd = doc.Texts[1], e = doc.Texts[2], rotated = doc.Texts[3];
            Assert.True(ab.X.Near(20) && ab.Y.Near(30) && ab.Height.Near(10) && ab.WidthFactor.Near(0.5) && ab.RotationDeg.Near(0));
            // A is 1000 and B 600 units wide at half width: 10 * 1.6 * 0.5 = 8.
            Assert.True(cd.X.Near(28) && cd.Y.Near(30));
            // ' moves to the next line: x returns to the line start 20, and y drops by the 12
            // leading from 30 to 18.
            Assert.True(e.X.Near(20) && e.Y.Near(18));
            // The matrix 0 1 -1 0 turns the text by 90 degrees at (100,10). Its height is the 20
            // Tf size.
            Assert.True(rotated.X.Near(100) && rotated.Y.Near(10) && rotated.RotationDeg.Near(90) && rotated.Height.Near(20));
        }

        [Fact]
        public void TextAdvanceUsesHalfAnEmWithoutWidthsAndType0Widths()
        {
            var doc = Extract("StreamSplit",
                "BT /F1 10 Tf 0 0 Td (ab) Tj (c) Tj /F2 10 Tf <00010002> Tj <0003> Tj ET",
                "<< /Font << /F1 5 0 R /F2 6 0 R >> >>", "/MediaBox [0 0 200 100]",
                "<< /Type /Font /Subtype /Type1 >>",
                "<< /Type /Font /Subtype /Type0 /ToUnicode 7 0 R /DescendantFonts [<< /W [1 [300] 2 2 400] >>] >>",
                MiniPdf.Stream("", "beginbfrange <0000> <00FF> <0041> endbfrange"));
            // Without /Widths each glyph advances half an em, 5 at 10 pt, so "ab" gives 0 then 10.
            // The W array gives CID 1 300 and CID 2 400, so "c" at 10 moves to 15, and (300 + 400)
            // / 1000 * 10 = 7 gives 22.
            Assert.Equal(new[] { 0.0, 10, 15, 22 }, doc.Texts.Select(t => Math.Round(t.X, 6)));
        }

        [Fact]
        public void ImagesAreInlineSkippedAndXObjectsPlaced()
        {
            string img = MiniPdf.Stream("/Subtype /Image /Width 64 /Height 32 /BitsPerComponent 8 /ColorSpace /DeviceGray", "");
            // The inline image's data must be stepped over without breaking the parse, because the
            // line after it is still expected. The cm 0 40 -20 0 turns the placed XObject by 90
            // degrees with a 40 by 20 size at (100,10).
            var doc = Extract("StreamSplit", "BI /W 2 /H 1 /CS /G /BPC 8 /L 2 ID \u00ffS EI q 0 40 -20 0 100 10 cm /Im Do Q 0 0 m 1 0 l S",
                "<< /XObject << /Im 5 0 R >> >>", "/MediaBox [0 0 200 100]", img);
            GeomImage im = doc.Images.Single();
            Assert.True(im.X.Near(100) && im.Y.Near(10) && im.Width.Near(40) && im.Height.Near(20) && im.RotationDeg.Near(90));
            // Pixel sizes come from the image dictionary's /Width and /Height, not from its data,
            // which is empty here.
            Assert.Equal(64, im.PixelWidth);
            Assert.Equal(32, im.PixelHeight);
            Assert.Equal("PDF_Images", im.Layer);
            Assert.Single(doc.Lines);
        }

        [Fact]
        public void BadInputsThrowAndBlankPagesAreEmpty()
        {
            IPdfConversionEngine e = PdfConversionEngineRegistry.Get("StreamSplit");
            Assert.Throws<FileNotFoundException>(() => e.ConvertPdf(new ConversionRequest("/nonexistent.pdf", 1, 72)));
            string pdf = MiniPdf.Write("");
            // The file has one page, so asking for page 2 throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => e.ConvertPdf(new ConversionRequest(pdf, 2, 72)));
            Assert.Equal(0, e.ConvertPdf(new ConversionRequest(pdf, 1, 72)).Document.TotalPrimitives);
            string enc = MiniPdf.Write("0 0 m 1 1 l S");
            // The text is added in the trailer, after the xref table, so no recorded object offset
            // moves and the file still parses up to the encryption check.
            File.WriteAllText(enc, File.ReadAllText(enc).Replace("/Root 1 0 R", "/Root 1 0 R /Encrypt << /Filter /Standard >>"));
            Assert.Throws<InvalidDataException>(() => e.ConvertPdf(new ConversionRequest(enc, 1, 72)));
        }
    }
}

using Xunit;
namespace Elderix.Engines.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Extracts()
        {
            string pdf = MiniPdf.Write("0 0 1 RG 2 w 10 10 m 110 10 l S 20 20 50 30 re f BT /F1 12 Tf 10 80 Td (Hello) Tj ET",
                "<< /Font << /F1 5 0 R >> >>", "/MediaBox [0 0 200 100]", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            var doc = PdfStreamExtractor.ExtractPage(pdf, 1, 72, false, true);
            Assert.Single(doc.Lines);
            Assert.Equal(5, doc.Lines[0].ColorAci);
            Assert.Single(doc.Polylines);
            Assert.Equal("Hello", doc.Texts[0].Text);
        }
    }
}

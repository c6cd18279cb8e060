/*
 * Command-line driver for the conversion engines and the page-repair jobs. The first argument
 * picks the job, and each case's guard checks the argument count, so an unknown command or a short
 * argument list falls through to the usage line with exit code 2. The convert job calls an
 * engine's Initialize, ConvertPdf, CleanupGeometry and GenerateOutput in that order, and one
 * ConversionContext is shared by all four calls so that settings and notes pass between them. The
 * repair, reveal and stripocr jobs hand one page to PdfRepair and print what it returns along with
 * its note.
 */
using System;
using System.Globalization;
using System.IO;
using Elderix.Engines;

namespace Elderix.Engines.Example
{
    /// <summary>
    /// Runs the engines' jobs on the files named on the command line and prints what comes back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments cmd is empty, no case matches, and the usage text is printed.
            string cmd = args.Length > 0 ? args[0] : "";
            string note;
            switch (cmd)
            {
                case "convert" when args.Length >= 5:
                {
                    // The registry takes ids or aliases and falls back to SuperHybrid for an
                    // unknown one, so a mistyped id still converts and does not fail.
                    IPdfConversionEngine engine = PdfConversionEngineRegistry.Get(args[1]);
                    // The page is parsed with the invariant culture, and a non-numeric page throws
                    // FormatException instead of printing the usage.
                    int page = int.Parse(args[3], CultureInfo.InvariantCulture);
                    // The context is keyed by the engine's own EngineId, not the alias typed. The
                    // scale given here must match the one in the request below. Block detection is
                    // on only when a sixth argument is exactly "blocks".
                    var ctx = new ConversionContext(engine.EngineId, 2540, page) { PdfPath = args[2], BlockDetectRepeated = args.Length > 5 && args[5] == "blocks" };
                    // Detection alone only finds the symbols; creating them is what makes blocks.
                    ctx.BlockCreateAuto = ctx.BlockDetectRepeated;
                    engine.Initialize(ctx);
                    ConversionResult result = engine.ConvertPdf(new ConversionRequest(args[2], page, 2540));
                    // On a failed conversion, cleanup and output are skipped and the job exits
                    // with 1.
                    if (!result.Success) { Console.WriteLine("failed: " + result.ErrorMessage); return 1; }
                    engine.CleanupGeometry(ctx, result.Document);
                    // Output is written to args[4] from the cleaned document, so CleanupGeometry
                    // must run first.
                    OutputResult output = engine.GenerateOutput(ctx, result.Document, args[4]);
                    GeometryDocument d = result.Document;
                    Console.WriteLine("engine: " + engine.DisplayName);
                    Console.WriteLine("notes: " + ctx.Notes);
                    Console.WriteLine("lines={0} polylines={1} arcs={2} texts={3} images={4} blocks={5} inserts={6}",
                        d.Lines.Count, d.Polylines.Count, d.Arcs.Count, d.Texts.Count, d.Images.Count, d.Blocks.Count, d.Inserts.Count);
                    // True when the engine leaves the drawing to the host's own PDF import instead
                    // of its extracted geometry.
                    Console.WriteLine("native import: " + result.UseNativeAcadImport);
                    Console.WriteLine("output: " + (output.Success ? output.OutputPath : "failed: " + output.ErrorMessage));
                    // A script path is printed only when the engine produced one, as it does when
                    // blocks or images are written.
                    if (!string.IsNullOrEmpty(output.BlockLispPath)) Console.WriteLine("script: " + output.BlockLispPath);
                    // The exit code follows the output step: 0 when the file was written,
                    // otherwise 1.
                    return output.Success ? 0 : 1;
                }
                case "repair" when args.Length >= 4:
                {
                    bool ok = PdfRepair.TryRepairPage(args[1], int.Parse(args[2], CultureInfo.InvariantCulture), args[3], true, out note);
                    Console.WriteLine("repaired: " + ok + " " + note);
                    return 0;
                }
                case "reveal" when args.Length >= 4:
                    Console.WriteLine("hidden text shows: " + PdfRepair.RevealInvisibleText(args[1], int.Parse(args[2], CultureInfo.InvariantCulture), args[3], out note) + " " + note);
                    return 0;
                case "stripocr" when args.Length >= 5:
                {
                    // WORDS: first line "width height" of the OCR image, then one word per line:
                    // "line x y width height text" in image pixels, origin top-left.
                    var ocr = new OcrPage();
                    // The first line is read without a check, so an empty WORDS file throws here.
                    string[] lines = File.ReadAllLines(args[4]);
                    string[] size = lines[0].Split(' ');
                    ocr.ImageWidth = double.Parse(size[0], CultureInfo.InvariantCulture);
                    ocr.ImageHeight = double.Parse(size[1], CultureInfo.InvariantCulture);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        // The limit of six fields keeps any spaces inside the word's text in the
                        // last field.
                        string[] f = lines[i].Split(new[] { ' ' }, 6);
                        // Lines with fewer than six fields are skipped silently.
                        if (f.Length < 6) continue;
                        // The lambda captures this line's fields, and each call parses one numeric
                        // field by index.
                        Func<int, double> num = k => double.Parse(f[k], CultureInfo.InvariantCulture);
                        // The argument order is line number, text, then x, y, width and height,
                        // which differs from the file's field order.
                        ocr.AddWord((int)num(0), f[5], num(1), num(2), num(3), num(4));
                    }
                    Console.WriteLine("removed glyph paints: " + PdfRepair.StripOcrGlyphs(args[1], int.Parse(args[2], CultureInfo.InvariantCulture), args[3], ocr, out note) + " " + note);
                    return 0;
                }
                case "engines":
                    // Prints one line per registered engine, tab-separated, with "commercial"
                    // added only for commercial engines.
                    foreach (IPdfConversionEngine e in PdfConversionEngineRegistry.GetAll())
                        Console.WriteLine(e.EngineId + "\t" + e.DisplayName + (e.IsCommercial ? "\tcommercial" : ""));
                    foreach (OpenSourceLibraryInfo lib in PdfConversionEngineRegistry.GetOpenSourceAcknowledgments())
                        Console.WriteLine(lib.Name + " " + lib.Version + " (" + lib.License + ") " + lib.Website + ": " + lib.Role);
                    return 0;
            }
            Console.WriteLine("usage: convert ENGINE_ID PDF PAGE OUT [blocks] | repair PDF PAGE OUT | reveal PDF PAGE OUT | stripocr PDF PAGE OUT WORDS | engines");
            return 2;
        }
    }
}

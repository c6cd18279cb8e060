/*
 * Turns an extracted GeometryDocument into CAD output through a staged pipeline of Initialize,
 * ConvertPdf, CleanupGeometry and GenerateOutput. The document from ConvertPdf is cleaned in place
 * and then written. The stream profiles extract geometry, clean it with GeometryCleaner and
 * BlockRecognizer, and write a DXF file plus an optional LISP script for blocks and images. The
 * SuperHybrid and AutoCAD engines ask for the native import. SuperHybrid then writes only the
 * script, placing geometry against drawing extents that are read when the script runs.
 * ConversionContext carries the counts, notes and script path between stages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Elderix.Engines
{
    internal static class DxfWriter
    {
        /// <summary>
        /// Writes only an ENTITIES section, with no header or tables. Each entity is written as
        /// pairs of group code and value on separate lines: 8 is the layer, 62 the color index, and
        /// 10/20 or 11/21 the coordinates. The block and image script is written next to the file
        /// as "&lt;dxfPath&gt;.blk.lsp" without scaling. Any exception, from either file, turns
        /// into Success=false with the message.
        /// </summary>
        public static OutputResult WriteDxfAndBlocks(ConversionContext ctx, GeometryDocument doc, string dxfPath)
        {
            try
            {
                var sb = new System.Text.StringBuilder(65536);
                sb.AppendLine("0\r\nSECTION\r\n2\r\nENTITIES");
                foreach (var line in doc.Lines)
                {
                    // Invariant culture keeps '.' as the decimal separator. F6 gives six decimals,
                    // so 12.5 is written as "12.500000".
                    sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                        "0\r\nLINE\r\n8\r\n{0}\r\n62\r\n{1}\r\n10\r\n{2:F6}\r\n20\r\n{3:F6}\r\n11\r\n{4:F6}\r\n21\r\n{5:F6}\r\n",
                        SanitizeLayer(line.Layer), line.ColorAci, line.X1, line.Y1, line.X2, line.Y2);
                }
                foreach (var poly in doc.Polylines)
                {
                    // A polyline needs at least two points. Shorter ones are dropped without
                    // notice.
                    if (poly.Points.Count < 2) continue;
                    // This is the old-style POLYLINE form. Group 66=1 says VERTEX entities follow,
                    // 70 is 1 for closed and 0 for open, and SEQEND ends the sequence.
                    sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                        "0\r\nPOLYLINE\r\n8\r\n{0}\r\n62\r\n{1}\r\n66\r\n1\r\n70\r\n{2}\r\n",
                        SanitizeLayer(poly.Layer), poly.ColorAci, poly.IsClosed ? 1 : 0);
                    foreach (var pt in poly.Points)
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                            "0\r\nVERTEX\r\n8\r\n{0}\r\n62\r\n{1}\r\n10\r\n{2:F6}\r\n20\r\n{3:F6}\r\n",
                            SanitizeLayer(poly.Layer), poly.ColorAci, pt.X, pt.Y);
                    }
                    sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                        "0\r\nSEQEND\r\n8\r\n{0}\r\n62\r\n{1}\r\n", SanitizeLayer(poly.Layer), poly.ColorAci);
                }
                // The start and end angles go to groups 50 and 51 as the document's degree values.
                foreach (var arc in doc.Arcs)
                {
                    sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                        "0\r\nARC\r\n8\r\n{0}\r\n62\r\n{1}\r\n10\r\n{2:F6}\r\n20\r\n{3:F6}\r\n40\r\n{4:F6}\r\n50\r\n{5:F6}\r\n51\r\n{6:F6}\r\n",
                        SanitizeLayer(arc.Layer), arc.ColorAci, arc.Cx, arc.Cy, arc.Radius, arc.StartAngleDeg, arc.EndAngleDeg);
                }
                foreach (var tx in doc.Texts)
                {
                    // A DXF value must fit on one line, so "\r" is removed and "\n" becomes a
                    // space. For example, "A\r\nB" is written as "A B". Blank texts are skipped.
                    if (string.IsNullOrWhiteSpace(tx.Text)) continue;
                    sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                        "0\r\nTEXT\r\n8\r\n{0}\r\n62\r\n{1}\r\n10\r\n{2:F6}\r\n20\r\n{3:F6}\r\n40\r\n{4:F6}\r\n41\r\n{5:F4}\r\n1\r\n{6}\r\n50\r\n{7:F6}\r\n",
                        SanitizeLayer(tx.Layer), tx.ColorAci, tx.X, tx.Y, tx.Height, tx.WidthFactor, tx.Text.Replace("\r", "").Replace("\n", " ").Trim(), tx.RotationDeg);
                }
                sb.AppendLine("0\r\nENDSEC\r\n0\r\nEOF");
                // With ASCII encoding, any character outside ASCII in layer names or text is
                // written as '?'.
                System.IO.File.WriteAllText(dxfPath, sb.ToString(), System.Text.Encoding.ASCII);

                // Passing false means inserts and images keep their document coordinates. When
                // there is nothing to script, the result is an empty string.
                var blkLsp = WriteBlocksAndImagesLisp(ctx, doc, dxfPath + ".blk.lsp", false);
                return new OutputResult { Success = true, OutputPath = dxfPath, BlockLispPath = blkLsp };
            }
            catch (Exception ex)
            {
                return new OutputResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Builds an AutoLISP script that defines blocks with entmake, inserts them, and attaches
        /// PNG images. It returns the script path and stores it in ctx.BlockLispPath. If nothing
        /// was written, it returns an empty string and leaves ctx unchanged.
        /// </summary>
        public static string WriteBlocksAndImagesLisp(ConversionContext ctx, GeometryDocument doc, string blkLspPath, bool scaleToAcadExtents)
        {
            // Blocks are only worth writing when there are both definitions and inserts. Images
            // alone are enough to go on.
            if ((doc.Blocks.Count == 0 || doc.Inserts.Count == 0) && doc.Images.Count == 0) return string.Empty;

            var sb = new System.Text.StringBuilder();
            // Scaling needs the flag and page sizes above 1 in both directions.
            bool scaleIns = scaleToAcadExtents && doc.PageWidthWorld > 1.0 && doc.PageHeightWorld > 1.0;
            bool extCaptured = false;
            double compWMinX = 0, compWMinY = 0;
            double targetW = doc.PageWidthWorld, targetH = doc.PageHeightWorld;
            // The bounding box covers lines and polyline points only, not arcs, texts or images.
            // For example, lines spanning x from 50 to 250 give targetW=200 and compWMinX=50. A
            // span of 1 or less falls back to the page size.
            if (scaleIns)
            {
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (var l in doc.Lines) { if (l.X1 < minX) minX = l.X1; if (l.X2 < minX) minX = l.X2; if (l.Y1 < minY) minY = l.Y1; if (l.Y2 < minY) minY = l.Y2; if (l.X1 > maxX) maxX = l.X1; if (l.X2 > maxX) maxX = l.X2; if (l.Y1 > maxY) maxY = l.Y1; if (l.Y2 > maxY) maxY = l.Y2; }
                foreach (var p in doc.Polylines) { foreach (var pt in p.Points) { if (pt.X < minX) minX = pt.X; if (pt.Y < minY) minY = pt.Y; if (pt.X > maxX) maxX = pt.X; if (pt.Y > maxY) maxY = pt.Y; } }
                targetW = (maxX > minX + 1.0) ? (maxX - minX) : doc.PageWidthWorld; targetH = (maxY > minY + 1.0) ? (maxY - minY) : doc.PageHeightWorld;
                // The offset is taken only when the X span exceeds 1. minY is taken along even
                // when the Y span is small.
                if (maxX > minX + 1.0) { compWMinX = minX; compWMinY = minY; }
            }

            // Each definition has its base point at the origin and puts its lines on layer "0".
            // Block names go into the script as they are, without SanitizeLayer.
            if (doc.Blocks.Count > 0 && doc.Inserts.Count > 0)
            {
                foreach (var def in doc.Blocks)
                {
                    sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                        "(entmake (list (cons 0 \"BLOCK\") (cons 2 \"{0}\") (cons 70 0) (cons 10 (list 0.0 0.0 0.0))))\r\n", def.Name);
                    foreach (var line in def.Lines)
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                            "(entmake (list (cons 0 \"LINE\") (cons 8 \"0\") (cons 62 {0}) (cons 10 (list {1:F6} {2:F6} 0.0)) (cons 11 (list {3:F6} {4:F6} 0.0))))\r\n",
                            line.ColorAci, line.X1, line.Y1, line.X2, line.Y2);
                    }
                    sb.AppendLine("(entmake (list (cons 0 \"ENDBLK\")))");
                }

                if (scaleIns)
                {
                    // Reads EXTMIN/EXTMAX when the script runs, after the native import. Example:
                    // extents 0..400 wide with targetW=200 give elderix-sx=2.
                    sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                        "(setq elderix-em0 (getvar \"EXTMIN\") elderix-em1 (getvar \"EXTMAX\") elderix-sx (/ (- (car elderix-em1) (car elderix-em0)) {0:F6}) elderix-sy (/ (- (cadr elderix-em1) (cadr elderix-em0)) {1:F6}))\r\n",
                        targetW, targetH);
                    // This marks the extents variables as set, so the image branch does not emit
                    // the setq a second time.
                    extCaptured = true;
                    foreach (var ins in doc.Inserts)
                    {
                        // entmake takes the INSERT rotation in radians, so 90 degrees becomes
                        // about 1.570796.
                        double rad = ins.RotationDeg * Math.PI / 180.0;
                        // Coordinates are made relative to the geometry minimum, then scaled onto
                        // the extents. For example, localX=100, elderix-sx=2 and EXTMIN x=10 give
                        // an insert x of 210.
                        double localX = ins.X - compWMinX, localY = ins.Y - compWMinY;
                        // X and Z scale use elderix-sx and Y uses elderix-sy, so a block
                        // stretches unevenly when the two factors differ.
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                            "(entmake (list (cons 0 \"INSERT\") (cons 2 \"{0}\") (cons 8 \"{1}\") (cons 62 {2}) (cons 10 (list (+ (car elderix-em0) (* {3:F6} elderix-sx)) (+ (cadr elderix-em0) (* {4:F6} elderix-sy)) 0.0)) (cons 41 (* {5:F6} elderix-sx)) (cons 42 (* {5:F6} elderix-sy)) (cons 43 (* {5:F6} elderix-sx)) (cons 50 {6:F6})))\r\n",
                            ins.BlockName, SanitizeLayer(ins.Layer), ins.ColorAci,
                            localX, localY, ins.Scale, rad);
                    }
                }
                else
                {
                    // Without scaling, inserts are placed at document coordinates with one uniform
                    // scale.
                    foreach (var ins in doc.Inserts)
                    {
                        double rad = ins.RotationDeg * Math.PI / 180.0;
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                            "(entmake (list (cons 0 \"INSERT\") (cons 2 \"{0}\") (cons 8 \"{1}\") (cons 62 {2}) (cons 10 (list {3:F6} {4:F6} 0.0)) (cons 41 {5:F6}) (cons 42 {5:F6}) (cons 43 {5:F6}) (cons 50 {6:F6})))\r\n",
                            ins.BlockName, SanitizeLayer(ins.Layer), ins.ColorAci,
                            ins.X, ins.Y, ins.Scale, rad);
                    }
                }
            }

            // Images are written only if the source PDF still exists, because matching PNG files
            // are looked for beside it.
            if (doc.Images.Count > 0 && !string.IsNullOrEmpty(doc.SourcePdfPath) && System.IO.File.Exists(doc.SourcePdfPath))
            {
                var imageMap = ResolvePdfImages(doc.SourcePdfPath, doc.Images);
                if (imageMap.Count > 0)
                {
                    // This covers the case where there are images but no inserts, so the extents
                    // still need reading before any image is placed.
                    if (scaleIns && !extCaptured)
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                            "(setq elderix-em0 (getvar \"EXTMIN\") elderix-em1 (getvar \"EXTMAX\") elderix-sx (/ (- (car elderix-em1) (car elderix-em0)) {0:F6}) elderix-sy (/ (- (cadr elderix-em1) (cadr elderix-em0)) {1:F6}))\r\n",
                            targetW, targetH);
                        extCaptured = true;
                    }

                    // This makes and switches to the PDF_Images layer so the images that follow
                    // land on it. The trailing "" ends the LAYER command.
                    sb.AppendLine("(command \"_.-LAYER\" \"_M\" \"PDF_Images\" \"\")");
                    foreach (var img in doc.Images)
                    {
                        // Images are matched only by pixel size, for example "640x480". Two images
                        // of equal size get the same file, and an image with no match is skipped.
                        string key = $"{img.PixelWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)}x{img.PixelHeight.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                        if (imageMap.TryGetValue(key, out string imgPath) && System.IO.File.Exists(imgPath))
                        {
                            // Backslashes start escapes inside LISP strings, so the path uses
                            // forward slashes.
                            string pathFwd = imgPath.Replace('\\', '/');
                            if (scaleIns)
                            {
                                double localX = img.X - compWMinX, localY = img.Y - compWMinY;
                                // The scale is the image width times elderix-sx. The rotation
                                // goes in unconverted, in degrees, because it is command input,
                                // not an entmake list.
                                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                                    "(command \"_.-IMAGE\" \"_A\" \"{0}\" (list (+ (car elderix-em0) (* {1:F6} elderix-sx)) (+ (cadr elderix-em0) (* {2:F6} elderix-sy)) 0.0) (* {3:F6} elderix-sx) {4:F6})\r\n",
                                    pathFwd, localX, localY, img.Width, img.RotationDeg);
                            }
                            else
                            {
                                // The unscaled form passes document coordinates, width and
                                // rotation in degrees straight to the IMAGE command.
                                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                                    "(command \"_.-IMAGE\" \"_A\" \"{0}\" (list {1:F6} {2:F6} 0.0) {3:F6} {4:F6})\r\n",
                                    pathFwd, img.X, img.Y, img.Width, img.RotationDeg);
                            }
                        }
                    }
                }
            }

            // This happens when images were present but none resolved and no blocks were written.
            // No file is created in that case.
            if (sb.Length == 0) return string.Empty;
            // The final (princ) makes the script finish quietly without echoing a last value.
            sb.AppendLine("(princ)");
            System.IO.File.WriteAllText(blkLspPath, sb.ToString(), System.Text.Encoding.ASCII);
            ctx.BlockLispPath = blkLspPath;
            return blkLspPath;
        }

        /// <summary>
        /// Maps "WxH" pixel sizes to PNG files in the "PDF Images" folder beside the PDF. The first
        /// pass takes only files whose names start with the PDF's base name. The second pass takes
        /// every PNG but only fills sizes still missing, so name matches win. Within a pass, the
        /// first file found for a size is kept. Unreadable images are skipped, and any other error
        /// returns whatever was mapped so far.
        /// </summary>
        private static Dictionary<string, string> ResolvePdfImages(string pdfPath, List<GeomImage> images)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string dir = System.IO.Path.GetDirectoryName(pdfPath);
                string baseName = System.IO.Path.GetFileNameWithoutExtension(pdfPath);
                string imgDir = System.IO.Path.Combine(dir, "PDF Images");
                if (!System.IO.Directory.Exists(imgDir)) return map;

                foreach (var f in System.IO.Directory.GetFiles(imgDir, "*.png"))
                {
                    string fn = System.IO.Path.GetFileNameWithoutExtension(f);
                    if (fn.StartsWith(baseName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (var im = System.Drawing.Image.FromFile(f))
                            {
                                string key = $"{im.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}x{im.Height.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                                if (!map.ContainsKey(key)) map[key] = f;
                            }
                        }
                        catch { }
                    }
                }

                foreach (var f in System.IO.Directory.GetFiles(imgDir, "*.png"))
                {
                    try
                    {
                        using (var im = System.Drawing.Image.FromFile(f))
                        {
                            string key = $"{im.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}x{im.Height.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                            if (!map.ContainsKey(key)) map[key] = f;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Null or blank becomes "PDF_Geometry". Characters not allowed in layer names become '_',
        /// e.g. "A/B" or "A,B" gives "A_B".
        /// </summary>
        private static string SanitizeLayer(string lay)
        {
            if (string.IsNullOrWhiteSpace(lay)) return "PDF_Geometry";
            return System.Text.RegularExpressions.Regex.Replace(lay, @"[<>\/\\"":;?\*\|=`,]", "_");
        }
    }

    /// <summary>
    /// This is the default engine. The geometry itself comes from the native import, and this
    /// engine only adds a script that overlays recognized blocks and images.
    /// </summary>
    public class SuperHybridConversionEngine : IPdfConversionEngine
    {
        public string EngineId { get { return "SuperHybrid"; } }
        public string DisplayName { get { return "Super-Hybrid (AutoCAD + Stream) (Default)"; } }
        public bool IsCommercial { get { return false; } }

        public void Initialize(ConversionContext ctx) { ctx.AppendNote("engine=SuperHybrid"); }

        /// <summary>
        /// This always reports success and asks for the native import. When extraction is turned
        /// off or throws, the result is an empty document that holds only the source path. A null
        /// request throws on req.PdfPath inside the try block and ends in a document with a null
        /// path.
        /// </summary>
        public ConversionResult ConvertPdf(ConversionRequest req)
        {
            GeometryDocument doc;
            try
            {
                // When vector extraction is disabled we must NOT read geometry from the PDF stream at all.
                if (req != null && !req.ExtractStream)
                {
                    doc = new GeometryDocument { SourcePdfPath = req.PdfPath };
                }
                else
                {
                    // The same extractor flags are used by the curve and full profiles.
                    doc = PdfStreamExtractor.ExtractPage(req.PdfPath, req.PageNumber, req.ScaleFactor, false, true);
                }
            }
            catch (Exception)
            {
                doc = new GeometryDocument { SourcePdfPath = req != null ? req.PdfPath : null };
            }
            return new ConversionResult { Success = true, Document = doc, UseNativeAcadImport = true };
        }

        public void CleanupGeometry(ConversionContext ctx, GeometryDocument doc)
        {
            if (doc == null) return;
            // ExtractedCount is recorded before the early return, so a zero count still reaches
            // the context.
            ctx.ExtractedCount = doc.TotalPrimitives;

            // Cleanup is skipped only when neither block option is on and nothing was extracted.
            if (!ctx.BlockDetectRepeated && !ctx.BlockCreateAuto && doc.TotalPrimitives == 0)
            {
                ctx.CleanedCount = 0;
                return;
            }

            // The fixed order is: drop duplicates within 0.001, chain and merge, rebuild arcs,
            // then recognize blocks on the reduced set.
            GeometryCleaner.RemoveDuplicateLines(doc, 0.001);
            GeometryCleaner.ChainAndMergeLines(doc, true, true, true);
            GeometryCleaner.ReconstructCircularArcs(doc);
            BlockRecognizer.RecognizeBlocks(ctx, doc);
            ctx.CleanedCount = doc.TotalPrimitives;
            if (ctx.BlocksCreated > 0) ctx.AppendNote("blocks=" + ctx.BlocksCreated + "(" + ctx.BlockInstances + ")");
        }

        public OutputResult GenerateOutput(ConversionContext ctx, GeometryDocument doc, string outputPath)
        {
            // No DXF is written here. The script is scaled to the drawing extents, OutputPath
            // returns as given, and BlockLispPath may be empty.
            string blkPath = DxfWriter.WriteBlocksAndImagesLisp(ctx, doc, outputPath + ".blk.lsp", true);
            return new OutputResult { Success = true, OutputPath = outputPath, BlockLispPath = blkPath };
        }
    }

    public class AutoCadPdfImportEngine : IPdfConversionEngine
    {
        public string EngineId { get { return "AutoCAD"; } }
        public string DisplayName { get { return "AutoCAD PDFIMPORT"; } }
        public bool IsCommercial { get { return false; } }
        public void Initialize(ConversionContext ctx) { ctx.AppendNote("engine=AutoCAD"); }
        /// <summary>
        /// This engine returns an empty document and writes no files, leaving everything to the
        /// native import.
        /// </summary>
        public ConversionResult ConvertPdf(ConversionRequest req) { return new ConversionResult { Success = true, Document = new GeometryDocument(), UseNativeAcadImport = true }; }
        public void CleanupGeometry(ConversionContext ctx, GeometryDocument doc) { }
        public OutputResult GenerateOutput(ConversionContext ctx, GeometryDocument doc, string outputPath) { return new OutputResult { Success = true, OutputPath = outputPath }; }
    }

    public class PdfiumConversionEngine : IPdfConversionEngine
    {
        public string EngineId { get { return "PDFium"; } }
        public string DisplayName { get { return "ELDERIX Stream (Merge Profile)"; } }
        public bool IsCommercial { get { return false; } }
        public void Initialize(ConversionContext ctx) { ctx.AppendNote("engine=StreamMerge"); }
        public ConversionResult ConvertPdf(ConversionRequest req)
        {
            var doc = PdfStreamExtractor.ExtractPage(req.PdfPath, req.PageNumber, req.ScaleFactor, false, false);
            // Fewer than five extracted primitives also requests the native import, as in the
            // other stream profiles.
            return new ConversionResult { Success = true, Document = doc, UseNativeAcadImport = (doc.TotalPrimitives < 5) };
        }
        public void CleanupGeometry(ConversionContext ctx, GeometryDocument doc)
        {
            ctx.ExtractedCount = doc.TotalPrimitives;
            // These flags have defaults when not set: merging, closed detection and simplification
            // are on, and arc reconstruction is off.
            bool merge = ctx.GetFlag("MergeCollinear", true);
            bool closed = ctx.GetFlag("DetectClosedPolylines", true);
            bool simp = ctx.GetFlag("SimplifyGeometry", true);
            bool arcs = ctx.GetFlag("ReconstructArcs", false);
            GeometryCleaner.ChainAndMergeLines(doc, merge, closed, simp);
            if (arcs) GeometryCleaner.ReconstructCircularArcs(doc);
            BlockRecognizer.RecognizeBlocks(ctx, doc);
            ctx.CleanedCount = doc.TotalPrimitives;
            ctx.AppendNote("stream-merge-prim=" + ctx.ExtractedCount + "->" + ctx.CleanedCount);
            if (ctx.BlocksCreated > 0) ctx.AppendNote("blocks=" + ctx.BlocksCreated + "(" + ctx.BlockInstances + ")");
        }
        public OutputResult GenerateOutput(ConversionContext ctx, GeometryDocument doc, string outputPath)
        {
            return DxfWriter.WriteDxfAndBlocks(ctx, doc, outputPath);
        }
    }

    public class PopplerConversionEngine : IPdfConversionEngine
    {
        public string EngineId { get { return "Poppler"; } }
        public string DisplayName { get { return "ELDERIX Stream (Split Profile)"; } }
        public bool IsCommercial { get { return false; } }
        public void Initialize(ConversionContext ctx) { ctx.AppendNote("engine=StreamSplit"); }
        public ConversionResult ConvertPdf(ConversionRequest req)
        {
            var doc = PdfStreamExtractor.ExtractPage(req.PdfPath, req.PageNumber, req.ScaleFactor, true, false);
            return new ConversionResult { Success = true, Document = doc, UseNativeAcadImport = (doc.TotalPrimitives < 5) };
        }
        public void CleanupGeometry(ConversionContext ctx, GeometryDocument doc)
        {
            ctx.ExtractedCount = doc.TotalPrimitives;
            bool split = ctx.GetFlag("SplitCompoundPaths", true);
            // Chaining runs only when compound-path splitting is turned off, and even then without
            // simplification. Duplicate removal always runs.
            if (!split) GeometryCleaner.ChainAndMergeLines(doc, true, true, false);
            GeometryCleaner.RemoveDuplicateLines(doc, 0.001);
            BlockRecognizer.RecognizeBlocks(ctx, doc);
            ctx.CleanedCount = doc.TotalPrimitives;
            ctx.AppendNote("stream-split-prim=" + ctx.ExtractedCount + "->" + ctx.CleanedCount);
            if (ctx.BlocksCreated > 0) ctx.AppendNote("blocks=" + ctx.BlocksCreated + "(" + ctx.BlockInstances + ")");
        }
        public OutputResult GenerateOutput(ConversionContext ctx, GeometryDocument doc, string outputPath)
        {
            return DxfWriter.WriteDxfAndBlocks(ctx, doc, outputPath);
        }
    }

    public class MuPdfConversionEngine : IPdfConversionEngine
    {
        public string EngineId { get { return "MuPDF"; } }
        public string DisplayName { get { return "ELDERIX Stream (Curve Profile)"; } }
        public bool IsCommercial { get { return false; } }
        public void Initialize(ConversionContext ctx) { ctx.AppendNote("engine=StreamCurve"); }
        public ConversionResult ConvertPdf(ConversionRequest req)
        {
            var doc = PdfStreamExtractor.ExtractPage(req.PdfPath, req.PageNumber, req.ScaleFactor, false, true);
            return new ConversionResult { Success = true, Document = doc, UseNativeAcadImport = (doc.TotalPrimitives < 5) };
        }
        public void CleanupGeometry(ConversionContext ctx, GeometryDocument doc)
        {
            ctx.ExtractedCount = doc.TotalPrimitives;
            // This profile never chains lines. It only removes duplicates and rebuilds arcs, both
            // on by default.
            bool dedupe = ctx.GetFlag("MergeDuplicates", true);
            if (dedupe) GeometryCleaner.RemoveDuplicateLines(doc, 0.001);
            bool arcs = ctx.GetFlag("PreserveCurves", true);
            if (arcs) GeometryCleaner.ReconstructCircularArcs(doc);
            BlockRecognizer.RecognizeBlocks(ctx, doc);
            ctx.CleanedCount = doc.TotalPrimitives;
            ctx.AppendNote("stream-curve-prim=" + ctx.ExtractedCount + "->" + ctx.CleanedCount);
            if (ctx.BlocksCreated > 0) ctx.AppendNote("blocks=" + ctx.BlocksCreated + "(" + ctx.BlockInstances + ")");
        }
        public OutputResult GenerateOutput(ConversionContext ctx, GeometryDocument doc, string outputPath)
        {
            return DxfWriter.WriteDxfAndBlocks(ctx, doc, outputPath);
        }
    }

    public class HybridConversionEngine : IPdfConversionEngine
    {
        public string EngineId { get { return "Hybrid"; } }
        public string DisplayName { get { return "ELDERIX Stream (Full Profile)"; } }
        public bool IsCommercial { get { return false; } }
        public void Initialize(ConversionContext ctx) { ctx.AppendNote("engine=StreamFull"); }
        public ConversionResult ConvertPdf(ConversionRequest req)
        {
            var doc = PdfStreamExtractor.ExtractPage(req.PdfPath, req.PageNumber, req.ScaleFactor, false, true);
            return new ConversionResult { Success = true, Document = doc, UseNativeAcadImport = (doc.TotalPrimitives < 5) };
        }
        public void CleanupGeometry(ConversionContext ctx, GeometryDocument doc)
        {
            ctx.ExtractedCount = doc.TotalPrimitives;
            // This runs the full cleanup sequence regardless of context flags, in the same order
            // as the SuperHybrid engine.
            GeometryCleaner.RemoveDuplicateLines(doc, 0.001);
            GeometryCleaner.ChainAndMergeLines(doc, true, true, true);
            GeometryCleaner.ReconstructCircularArcs(doc);
            BlockRecognizer.RecognizeBlocks(ctx, doc);
            ctx.CleanedCount = doc.TotalPrimitives;
            ctx.AppendNote("stream-full-prim=" + ctx.ExtractedCount + "->" + ctx.CleanedCount);
            if (ctx.BlocksCreated > 0) ctx.AppendNote("blocks=" + ctx.BlocksCreated + "(" + ctx.BlockInstances + ")");
        }
        public OutputResult GenerateOutput(ConversionContext ctx, GeometryDocument doc, string outputPath)
        {
            return DxfWriter.WriteDxfAndBlocks(ctx, doc, outputPath);
        }
    }
}

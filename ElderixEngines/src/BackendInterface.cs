/*
 * Defines the shared data model and engine contract for converting one PDF page into 2D drawing
 * geometry. A ConversionRequest carries the path, page and scale. An engine implementing
 * IPdfConversionEngine returns a ConversionResult holding a GeometryDocument, and a
 * ConversionContext with flags, notes and counters is passed to its initialize, cleanup and output
 * methods. The shape classes normalise missing layers and non-positive colour values in their
 * constructors, so downstream code always sees a non-empty layer and a positive colour.
 */
using System;
using System.Collections.Generic;

namespace Elderix.Engines
{
    public struct GeomPoint
    {
        public double X;
        public double Y;
        public GeomPoint(double x, double y) { X = x; Y = y; }
        /// <summary>
        /// Euclidean distance between the two points; for example (0,0) to (3,4) gives 5.
        /// </summary>
        public double DistTo(GeomPoint o)
        {
            double dx = X - o.X; double dy = Y - o.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }

    public class GeomLine
    {
        public double X1, Y1, X2, Y2;
        public string Layer; public int ColorAci; public double LineweightMm;
        public int GroupId;
        public GeomLine(double x1, double y1, double x2, double y2, string layer, int aci, double lw, int groupId = 0)
        {
            // A null or empty layer becomes "PDF_Geometry", and an aci of zero or less becomes 7,
            // so both 0 and -1 are stored as 7; the lineweight is stored unchecked.
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; Layer = string.IsNullOrEmpty(layer) ? "PDF_Geometry" : layer;
            ColorAci = aci > 0 ? aci : 7; LineweightMm = lw; GroupId = groupId;
        }
        /// <summary>
        /// Same formula as GeomPoint.DistTo applied to the two endpoints; for example (1,1) to
        /// (4,5) gives 5.
        /// </summary>
        public double Length() { double dx = X2 - X1; double dy = Y2 - Y1; return Math.Sqrt(dx * dx + dy * dy); }
    }

    public class GeomPolyline
    {
        /// <summary>
        /// Points starts empty and IsClosed starts false, so callers fill the vertex list after
        /// construction.
        /// </summary>
        public List<GeomPoint> Points = new List<GeomPoint>(); public bool IsClosed;
        public string Layer; public int ColorAci; public double LineweightMm;
        public int GroupId;
        public GeomPolyline(string layer, int aci, double lw, int groupId = 0)
        {
            Layer = string.IsNullOrEmpty(layer) ? "PDF_Geometry" : layer;
            ColorAci = aci > 0 ? aci : 7; LineweightMm = lw; GroupId = groupId;
        }
    }

    public class GeomArc
    {
        public double Cx, Cy, Radius, StartAngleDeg, EndAngleDeg;
        public string Layer; public int ColorAci; public double LineweightMm;
        /// <summary>
        /// The radius and the degree angles are stored as given, with no normalisation of sign or
        /// range.
        /// </summary>
        public GeomArc(double cx, double cy, double r, double sa, double ea, string layer, int aci, double lw)
        {
            Cx = cx; Cy = cy; Radius = r; StartAngleDeg = sa; EndAngleDeg = ea;
            Layer = string.IsNullOrEmpty(layer) ? "PDF_Geometry" : layer;
            ColorAci = aci > 0 ? aci : 7; LineweightMm = lw;
        }
    }

    public class GeomText
    {
        public double X, Y, Height, RotationDeg, WidthFactor;
        public string Text; public string Layer; public int ColorAci;
        public GeomText(double x, double y, double h, double rot, string text, string layer, int aci, double wf = 0.8)
        {
            // A height of zero or less becomes 2.0, and a width factor of 0.1 or less becomes 0.8,
            // so 0.1 gives 0.8 while 0.11 is kept. Null text becomes an empty string, and an empty
            // layer defaults to "PDF_Text" rather than the geometry layer.
            X = x; Y = y; Height = h > 0 ? h : 2.0; RotationDeg = rot;
            WidthFactor = wf > 0.1 ? wf : 0.8; Text = text ?? ""; Layer = string.IsNullOrEmpty(layer) ? "PDF_Text" : layer;
            ColorAci = aci > 0 ? aci : 7;
        }
    }

    public class GeomImage
    {
        public double X, Y, Width, Height, RotationDeg;
        public int PixelWidth, PixelHeight;
        public string Layer;
        public GeomImage(double x, double y, double w, double h, double rot, int pw, int ph, string layer)
        {
            X = x; Y = y; Width = w; Height = h; RotationDeg = rot;
            // Only the layer gets a default ("PDF_Images"); the sizes, pixel counts and rotation
            // are stored unchecked.
            PixelWidth = pw; PixelHeight = ph; Layer = string.IsNullOrEmpty(layer) ? "PDF_Images" : layer;
        }
    }

    public class GeomBlockDef
    {
        public string Name;
        public List<GeomLine> Lines = new List<GeomLine>();
        /// <summary>
        /// The name is stored as given, null included, and Lines starts empty.
        /// </summary>
        public GeomBlockDef(string name) { Name = name; }
    }

    public class GeomInsert
    {
        public string BlockName; public double X, Y, Scale, RotationDeg;
        public string Layer; public int ColorAci;
        public GeomInsert(string name, double x, double y, double scale, double rotDeg, string layer, int aci = 7)
        {
            // Scale and rotation are not validated; the colour falls back to 7 like the other
            // shapes.
            BlockName = name; X = x; Y = y; Scale = scale; RotationDeg = rotDeg;
            Layer = string.IsNullOrEmpty(layer) ? "PDF_Geometry" : layer; ColorAci = aci > 0 ? aci : 7;
        }
    }

    public class GeometryDocument
    {
        public List<GeomLine> Lines = new List<GeomLine>();
        public List<GeomPolyline> Polylines = new List<GeomPolyline>();
        public List<GeomArc> Arcs = new List<GeomArc>();
        public List<GeomText> Texts = new List<GeomText>();
        public List<GeomImage> Images = new List<GeomImage>();
        public List<GeomBlockDef> Blocks = new List<GeomBlockDef>();
        public List<GeomInsert> Inserts = new List<GeomInsert>();
        public double PageWidthWorld, PageHeightWorld;
        public string SourcePdfPath = "";
        /// <summary>
        /// Counts six of the lists, but not Blocks or the lines inside block definitions; for
        /// example 10 lines plus 2 inserts gives 12, whatever blocks exist.
        /// </summary>
        public int TotalPrimitives => Lines.Count + Polylines.Count + Arcs.Count + Texts.Count + Inserts.Count + Images.Count;
    }

    public class ConversionRequest
    {
        public string PdfPath;
        public int PageNumber;
        public double ScaleFactor;
        public bool ExtractStream = true;
        /// <summary>
        /// A scale of zero or less becomes 2540.0, while the page number is stored without the
        /// check that ConversionContext applies.
        /// </summary>
        public ConversionRequest(string path, int page, double scale) { PdfPath = path; PageNumber = page; ScaleFactor = scale > 0 ? scale : 2540.0; ExtractStream = true; }
    }

    public class ConversionContext
    {
        public string EngineId;
        public double ScaleFactor;
        public int PageNumber;
        /// <summary>
        /// Keys compare case-insensitively, so "Clean" and "clean" refer to the same flag.
        /// </summary>
        public Dictionary<string, bool> Flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public string Notes = "";
        public bool BlockDetectRepeated;
        public bool BlockCreateAuto;
        public int ExtractedCount;
        public int CleanedCount;
        public int BlocksCreated;
        public int BlockInstances;
        public string PdfPath = "";
        public string BlockLispPath = "";

        public ConversionContext(string engineId, double scale, int page)
        {
            // A null engine id becomes "SuperHybrid", a non-positive scale becomes 2540.0, and a
            // page of zero or less becomes 1.
            EngineId = engineId ?? "SuperHybrid";
            ScaleFactor = scale > 0 ? scale : 2540.0;
            PageNumber = page > 0 ? page : 1;
        }

        public void SetFlag(string key, bool val) => Flags[key] = val;
        /// <summary>
        /// Returns defVal only when the key was never set; a stored false is returned as false.
        /// </summary>
        public bool GetFlag(string key, bool defVal) { return Flags.TryGetValue(key, out bool v) ? v : defVal; }
        /// <summary>
        /// Null or empty notes are ignored; otherwise notes are joined with one space, so "a" then
        /// "b" gives "a b".
        /// </summary>
        public void AppendNote(string n) { if (!string.IsNullOrEmpty(n)) { Notes = string.IsNullOrEmpty(Notes) ? n : (Notes + " " + n); } }
    }

    public class ConversionResult
    {
        public bool Success;
        public string ErrorMessage;
        public GeometryDocument Document;
        public bool UseNativeAcadImport;
    }

    public class OutputResult
    {
        public bool Success;
        public string OutputPath;
        public string BlockLispPath;
        public string ErrorMessage;
        public string BlockScriptPath => BlockLispPath; // Alias for BlockLispPath
    }

    public interface IPdfConversionEngine
    {
        /// <summary>
        /// Engines expose an id, a display name and a commercial flag alongside the initialize,
        /// convert, cleanup and output steps, each of which works on the shared types above.
        /// </summary>
        string EngineId { get; }
        string DisplayName { get; }
        bool IsCommercial { get; }
        void Initialize(ConversionContext ctx);
        ConversionResult ConvertPdf(ConversionRequest req);
        void CleanupGeometry(ConversionContext ctx, GeometryDocument doc);
        OutputResult GenerateOutput(ConversionContext ctx, GeometryDocument doc, string outputPath);
    }

    public class OpenSourceLibraryInfo
    {
        /// <summary>
        /// Plain settable strings describing a library, with no validation.
        /// </summary>
        public string Name {get; set;}
        public string Version {get; set;}
        public string License {get; set;}
        public string Website {get; set;}
        public string Role {get; set;}
    }
}

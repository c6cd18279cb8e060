/*
 * Keeps one process-wide engine table, keyed by engine id with case ignored, and resolves ids
 * against it. The static constructor fills the table once, before first use. After that, Get and
 * GetAll read it and Register may add or replace entries. An unknown or empty id falls back to the
 * SuperHybrid engine, and GetAll returns only the engines named in AvailableEngineIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elderix.Engines
{
    public static class PdfConversionEngineRegistry
    {
        /// <summary>
        /// Lookups ignore case, so "superhybrid" and "SuperHybrid" resolve to the same engine.
        /// </summary>
        private static readonly Dictionary<string, IPdfConversionEngine> Engines = new Dictionary<string, IPdfConversionEngine>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This list is public and can be changed. Every id in it must be a key in Engines, or
        /// GetAll throws KeyNotFoundException.
        /// </summary>
        public static readonly IList<string> AvailableEngineIds = new List<string> { "SuperHybrid", "AutoCAD" };

        static PdfConversionEngineRegistry()
        {
            Register(new SuperHybridConversionEngine());
            Register(new AutoCadPdfImportEngine());
            var pdfium = new PdfiumConversionEngine();
            var poppler = new PopplerConversionEngine();
            var mupdf = new MuPdfConversionEngine();
            var hybrid = new HybridConversionEngine();
            Register(pdfium);
            Register(poppler);
            Register(mupdf);
            Register(hybrid);
            // These alias ids map to the same instances registered above, so "StreamMerge" and the
            // engine's own id return one shared object.
            Engines["StreamMerge"] = pdfium;
            Engines["StreamSplit"] = poppler;
            Engines["StreamCurve"] = mupdf;
            Engines["StreamFull"] = hybrid;
        }

        /// <summary>
        /// Null engines and engines with an empty id are ignored. Registering an id that already
        /// exists replaces the earlier engine.
        /// </summary>
        public static void Register(IPdfConversionEngine engine)
        {
            if (engine == null || string.IsNullOrEmpty(engine.EngineId)) return;
            Engines[engine.EngineId] = engine;
        }

        public static IPdfConversionEngine Get(string engineId)
        {
            if (!string.IsNullOrEmpty(engineId) && Engines.TryGetValue(engineId, out var e)) return e;
            // A null, empty or unregistered id gets the SuperHybrid engine instead of an error.
            return Engines["SuperHybrid"];
        }

        public static IList<IPdfConversionEngine> GetAll()
        {
            // The result follows the list order. With the default list it holds exactly two
            // engines, SuperHybrid then AutoCAD.
            return AvailableEngineIds.Select(id => Engines[id]).ToList();
        }

        /// <summary>
        /// A new list with a single entry is built on every call.
        /// </summary>
        public static IList<OpenSourceLibraryInfo> GetOpenSourceAcknowledgments()
        {
            return new List<OpenSourceLibraryInfo>
            {
                new OpenSourceLibraryInfo
                {
                    Name = "Twemoji Flag Graphics",
                    Version = "14.0.2",
                    License = "CC-BY 4.0",
                    Website = "https://github.com/twitter/twemoji",
                    Role = "Country flag icons in the language selector"
                }
            };
        }
    }
}

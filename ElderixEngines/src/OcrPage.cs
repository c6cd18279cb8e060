using System;
using System.Collections.Generic;

namespace Elderix.Engines
{
    /// <summary>One OCR'd page: the scanned image size and every recognized
    /// word with its box [image px, top-left].</summary>
    public sealed class OcrPage
    {
        public double ImageWidth;
        public double ImageHeight;
        public string Language = "";
        public double Angle;
        public double Seconds;
        public int Placed;
        public int Covered;
        public string Error = "";
        internal readonly List<OcrWord> Words = new List<OcrWord>();
        /// <summary>
        /// Counts only kept words, since dropped recognitions never reach Words.
        /// </summary>
        public int WordCount { get { return Words.Count; } }

        /// <summary>
        /// The negated comparisons also reject NaN and negative widths or heights, not just zero.
        /// </summary>
        public void AddWord(int line, string text, double x, double y,
                            double width, double height)
        {
            // Drop degenerate recognitions (empty text, blank glyphs, zero-size
            // boxes) at the source.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0 ||
                !(width > 0) || !(height > 0))
                return;
            // Boxes are stored as corners, not size: x 10 with width 25 gives X0 10, X1 35.
            Words.Add(new OcrWord {
                Line = line, Text = text.Trim(),
                X0 = x, Y0 = y, X1 = x + width, Y1 = y + height });
        }
    }

    internal sealed class OcrWord
    {
        public int Line;
        public string Text;
        public double X0, Y0, X1, Y1;     // image px, top-left
        public bool Covered;
    }
}

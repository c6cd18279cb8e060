using System;

namespace Elderix.Engines
{
    /// <summary>
    /// Maps an OCR image, a render of the page as displayed, back into page space.
    /// </summary>
    internal static class PdfTextFix
    {
        /// <summary>
        /// The CropBox clipped to the MediaBox when the page has one, else the MediaBox, as
        /// [x0, y0, x1, y1].
        /// </summary>
        public static double[] OcrRenderBox(PdfFile.PageInfo page)
        {
            double[] mb = page.MediaBox, cb = page.CropBox;
            if (cb == null) return mb;
            double[] box = { Math.Max(cb[0], mb[0]), Math.Max(cb[1], mb[1]), Math.Min(cb[2], mb[2]), Math.Min(cb[3], mb[3]) };
            return box[2] > box[0] && box[3] > box[1] ? box : mb;
        }

        /// <summary>
        /// Image pixel (origin top-left, y down) to page space. The image shows the page turned
        /// clockwise by rot, so at 90 its top-left corner is the box's lower-left corner and image x
        /// runs up the page.
        /// </summary>
        public static void ImageToPage(double x, double y, OcrPage ocr, double[] box, int rot, out double px, out double py)
        {
            double u = x / ocr.ImageWidth, v = y / ocr.ImageHeight;
            double w = box[2] - box[0], h = box[3] - box[1];
            switch (rot)
            {
                case 90: px = box[0] + v * w; py = box[1] + u * h; break;
                case 180: px = box[2] - u * w; py = box[1] + v * h; break;
                case 270: px = box[2] - v * w; py = box[3] - u * h; break;
                default: px = box[0] + u * w; py = box[3] - v * h; break;
            }
        }
    }
}

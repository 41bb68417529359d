/*
 * Prepares a page image, given as bytes or as a Bitmap, as a grayscale bitmap in several stages.
 * The longer side is capped at 2000 pixels and the image converted to 8-bit gray. An orientation
 * is then chosen among quarter and half turns by a horizontal-edge score. The image is deskewed by
 * trying small angles and keeping the one with the strongest row-darkness variance, and contrast
 * is stretched last. Each stage returns a new bitmap, and Preprocess disposes the previous
 * intermediate once it has been replaced, leaving the returned bitmap owned by the caller.
 */
namespace Lanvetec.Infrastructure.Forms;

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

public static class ImagePreprocessor {
    /// <summary>
    /// Decodes the bytes, runs the pipeline and always saves as PNG whatever extension destPath
    /// has.
    /// </summary>
    public static void Preprocess(byte[] sourceBytes, string destPath) {
        using var input = new Bitmap(new MemoryStream(sourceBytes));
        using var output = Preprocess(input);
        output.Save(destPath, ImageFormat.Png);
    }

    public static Bitmap Preprocess(Bitmap source) {
        var resized = source;
        const int max = 2000;
        // Scales so the longer side becomes 2000; for example, 4000x3000 becomes 2000x1500. Each
        // side is rounded down but kept at least 1 pixel.
        if (Math.Max(source.Width, source.Height) > max) {
            var ratio = (double)max / Math.Max(source.Width, source.Height);
            var w = Math.Max(1, (int)(source.Width * ratio));
            var h = Math.Max(1, (int)(source.Height * ratio));
            resized = Resize(source, w, h);
        }

        // Grayscale
        var gray = ToGray(resized);
        // Only a resized copy is disposed here; the caller's source bitmap is left alone.
        if (resized != source) resized.Dispose();

        // Orientation via horizontal-edge score
        Bitmap? best = gray;
        double bestScore = HorizontalEdgeScore(gray);
        var rot90 = Rotate(gray, 90);
        var s90 = HorizontalEdgeScore(rot90);
        if (s90 > bestScore) { bestScore = s90; best?.Dispose(); best = rot90; } else rot90.Dispose();
        var rot180 = Rotate(best!, 180);
        var s180 = HorizontalEdgeScore(rot180);
        if (s180 > bestScore) { bestScore = s180; best?.Dispose(); best = rot180; } else rot180.Dispose();
        var rot270 = Rotate(best!, 270);
        var s270 = HorizontalEdgeScore(rot270);
        if (s270 > bestScore) { bestScore = s270; best?.Dispose(); best = rot270; } else rot270.Dispose();
        // gray is disposed only when a rotation replaced it; otherwise it is still best and stays
        // alive.
        if (best != gray) gray.Dispose();

        // Deskew by brute force over +/-5 degree rotations, scored by row projection variance.
        var deskewed = Deskew(best!);
        if (deskewed != best) best.Dispose();
        best = deskewed;
        // Contrast stretch
        var finalBmp = ContrastStretch(best);
        best.Dispose();
        return finalBmp;
    }

    private static Bitmap Resize(Bitmap src, int w, int h) {
        var dst = new Bitmap(w, h);
        using var g = Graphics.FromImage(dst);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.DrawImage(src, 0, 0, w, h);
        return dst;
    }

    private static Bitmap ToGray(Bitmap src) {
        // The palette is a 256-step gray ramp, so each pixel byte written below is its own gray
        // level.
        var output = new Bitmap(src.Width, src.Height, PixelFormat.Format8bppIndexed);
        var pal = output.Palette;
        for (int i = 0; i < 256; i++) pal.Entries[i] = Color.FromArgb(i, i, i);
        output.Palette = pal;
        var rect = new Rectangle(0, 0, src.Width, src.Height);
        // Locking the source as 24bpp RGB has GDI+ convert any input format into 3-byte pixels,
        // which the loop reads in blue, green, red order.
        var srcData = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var dstData = output.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
        try {
            int srcStride = srcData.Stride;
            int dstStride = dstData.Stride;
            byte[] srcRow = new byte[srcStride];
            byte[] dstRow = new byte[dstStride];
            for (int y = 0; y < src.Height; y++) {
                System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0 + y * srcStride, srcRow, 0, srcStride);
                for (int x = 0; x < src.Width; x++) {
                    int b = srcRow[x * 3];
                    int g = srcRow[x * 3 + 1];
                    int r = srcRow[x * 3 + 2];
                    // Integer luma with weights of 30, 59 and 11 percent; pure red at 255 gives
                    // 7650/100 = 76.
                    int v = (r * 30 + g * 59 + b * 11) / 100;
                    dstRow[x] = (byte)v;
                }
                System.Runtime.InteropServices.Marshal.Copy(dstRow, 0, dstData.Scan0 + y * dstStride, dstStride);
            }
        } finally {
            src.UnlockBits(srcData);
            output.UnlockBits(dstData);
        }
        return output;
    }

    private static Bitmap Rotate(Bitmap src, double angle) {
        // A multiple of 360 returns a copy, so the caller can dispose the result separately from
        // the input.
        if (angle % 360 == 0) return (Bitmap)src.Clone();
        int newW, newH;
        // For 90 and 270 the width and height swap; 180 keeps them.
        if (angle % 180 == 90) { newW = src.Height; newH = src.Width; } else { newW = src.Width; newH = src.Height; }
        var dst = new Bitmap(newW, newH);
        using var g = Graphics.FromImage(dst);
        g.Clear(Color.White);
        // Rotates about the centre: the origin moves to the destination centre, the rotation is
        // applied, then half the source size is subtracted so the source centre lands there.
        // Uncovered area stays white.
        g.TranslateTransform(newW / 2f, newH / 2f);
        g.RotateTransform((float)angle);
        g.TranslateTransform(-src.Width / 2f, -src.Height / 2f);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(src, 0, 0);
        return dst;
    }

    private static double HorizontalEdgeScore(Bitmap gray) {
        var rect = new Rectangle(0, 0, gray.Width, gray.Height);
        // Locked as 32bpp ARGB, so byte x*4 is the blue channel, which equals the gray level for
        // gray pixels.
        var data = gray.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try {
            int stride = data.Stride;
            byte[] buf = new byte[stride * gray.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            long score = 0;
            // sample every 2nd row for speed
            for (int y = 0; y < gray.Height - 1; y += 2) {
                int o1 = y * stride;
                int o2 = (y + 1) * stride;
                for (int x = 0; x < gray.Width - 1; x++) {
                    // Sums squared differences between each sampled row and the row below it.
                    // Horizontal text lines cause large changes from row to row, and the
                    // orientation choice favours that.
                    int d = buf[o1 + x * 4] - buf[o2 + x * 4];
                    score += d * d;
                }
            }
            return score;
        } finally {
            gray.UnlockBits(data);
        }
    }

    private static Bitmap Deskew(Bitmap gray) {
        double bestAngle = 0;
        double bestScore = -1;
        // Tries 21 angles from -5 to 5 in 0.5 steps. The 5.01 bound keeps the final 5, and strict
        // greater-than keeps the first angle on ties.
        for (double a = -5; a <= 5.01; a += 0.5) {
            using var test = Math.Abs(a) < 0.01 ? (Bitmap)gray.Clone() : RotateSmall(gray, a);
            var s = ProjectionVariance(test);
            if (s > bestScore) { bestScore = s; bestAngle = a; }
        }
        // A winning angle near zero returns a copy rather than the input, so the caller can
        // dispose both.
        if (Math.Abs(bestAngle) < 0.25) return (Bitmap)gray.Clone();
        return RotateSmall(gray, bestAngle);
    }

    private static Bitmap RotateSmall(Bitmap src, double angle) {
        // Keeps the original size, so rotated-out corners are cut off and the gaps filled white.
        var dst = new Bitmap(src.Width, src.Height);
        using var g = Graphics.FromImage(dst);
        g.Clear(Color.White);
        g.TranslateTransform(src.Width / 2f, src.Height / 2f);
        g.RotateTransform((float)angle);
        g.TranslateTransform(-src.Width / 2f, -src.Height / 2f);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(src, 0, 0);
        return dst;
    }

    private static double ProjectionVariance(Bitmap gray) {
        var rect = new Rectangle(0, 0, gray.Width, gray.Height);
        var data = gray.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try {
            int stride = data.Stride;
            byte[] buf = new byte[stride * gray.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            long[] rows = new long[gray.Height];
            for (int y = 0; y < gray.Height; y++) {
                int off = y * stride;
                long dark = 0;
                for (int x = 0; x < gray.Width; x++) {
                    // A pixel whose blue byte is below 128 counts as dark.
                    if (buf[off + x * 4] < 128) dark++;
                }
                rows[y] = dark;
            }
            // variance of row darkness as text-line strength metric
            double mean = rows.Average();
            // Population variance of the per-row dark counts. For example, rows with 10 and 0 dark
            // pixels give a mean of 5 and a variance of (25 + 25) / 2 = 25.
            double sumSq = 0;
            foreach (var r in rows) sumSq += (r - mean) * (r - mean);
            return sumSq / Math.Max(1, rows.Length);
        } finally {
            gray.UnlockBits(data);
        }
    }

    private static Bitmap ContrastStretch(Bitmap gray) {
        var rect = new Rectangle(0, 0, gray.Width, gray.Height);
        var data = gray.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        int minVal = 255, maxVal = 0;
        try {
            int stride = data.Stride;
            int[] hist = new int[256];
            byte[] row = new byte[stride];
            for (int y = 0; y < gray.Height; y++) {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * stride, row, 0, stride);
                for (int x = 0; x < gray.Width; x++) hist[row[x * 4]]++;
            }
            long total = (long)gray.Width * gray.Height;
            // Clips 2% at each end. minVal is the first level where the running count from black
            // reaches 2% of all pixels, and maxVal is the same counted down from white.
            double lowCut = total * 0.02;
            long accum = 0;
            for (int i = 0; i < 256; i++) { accum += hist[i]; if (accum >= lowCut) { minVal = i; break; } }
            accum = 0;
            for (int i = 255; i >= 0; i--) { accum += hist[i]; if (accum >= lowCut) { maxVal = i; break; } }
        } finally {
            gray.UnlockBits(data);
        }
        // No stretch is done when the clipped range is empty or already spans 0 to 255. A clone is
        // returned so the caller still owns a separate bitmap.
        if (maxVal <= minVal || (minVal == 0 && maxVal == 255)) {
            return (Bitmap)gray.Clone();
        }
        var output = new Bitmap(gray.Width, gray.Height);
        using var g = Graphics.FromImage(output);
        using var attrs = new System.Drawing.Imaging.ImageAttributes();
        // Maps minVal to 0 and maxVal to 255, e.g. 20..220 gives a gain of 1.275 and an offset of
        // -0.1 in the 0..1 color matrix units.
        float gain = 255f / (maxVal - minVal);
        // Gamma 1 leaves levels unchanged, so only the matrix below alters them.
        float gamma = 1.0f;
        attrs.SetGamma(gamma);
        float offset = -minVal * gain / 255f;
        // The fifth row adds the same offset to red, green and blue, while alpha passes through
        // with a factor of 1.
        float[][] colorMatrix = {
            new float[]{gain,0,0,0,0},
            new float[]{0,gain,0,0,0},
            new float[]{0,0,gain,0,0},
            new float[]{0,0,0,1,0},
            new float[]{offset,offset,offset,0,1}
        };
        attrs.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(colorMatrix));
        g.DrawImage(gray, new Rectangle(0, 0, gray.Width, gray.Height), 0, 0, gray.Width, gray.Height, GraphicsUnit.Pixel, attrs);
        return output;
    }
}

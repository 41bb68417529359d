using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>按照片框比例裁剪照片（居中、偏上取景，像证件照），过小则放大，另存为 JPEG；不做人脸检测。</summary>
public static class PhotoCropper
{
    /// <summary>裁剪 <see cref="PhotoCropRequest.SourcePath"/> 写入 <see cref="PhotoCropRequest.OutputPath"/>；失败时 Success=false 并给出中文原因。</summary>
    public static Task<PhotoCropResult> CropAsync(PhotoCropRequest request) => Task.Run(() => Crop(request));

    private static PhotoCropResult Crop(PhotoCropRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.SourcePath) || !File.Exists(request.SourcePath))
            return Fail("找不到照片文件");
        if (string.IsNullOrWhiteSpace(request.OutputPath))
            return Fail("未指定裁剪后照片的保存位置");

        Bitmap source;
        string? snapshot = null;
        try
        {
            // Decoded from a shared-read snapshot so the photo is never locked; a file (not a stream)
            // is used because libgdiplus only exposes EXIF tags for images loaded from a path.
            snapshot = FileSnapshot.CreateSnapshotFile(request.SourcePath, Path.GetExtension(request.SourcePath));
            using var decoded = new Bitmap(snapshot);
            source = new Bitmap(decoded);
            ApplyExifOrientation(decoded, source);
        }
        catch (Exception)
        {
            return Fail("无法读取图片，文件可能已损坏或格式不受支持");
        }
        finally
        {
            if (snapshot != null) FileSnapshot.DeleteSnapshot(snapshot);
        }

        using (source)
        {
            try
            {
                // Largest rectangle of the target ratio (0 keeps the source ratio). Width is centred;
                // for a tall source a quarter of the spare height goes above, so heads are not cut.
                double ratio = request.TargetAspectRatio > 0 ? request.TargetAspectRatio : (double)source.Width / source.Height;
                int cropW = source.Width, cropH = source.Height;
                if ((double)source.Width / source.Height > ratio) cropW = Math.Max(1, (int)Math.Round(source.Height * ratio));
                else cropH = Math.Max(1, (int)Math.Round(source.Width / ratio));
                var crop = new Rectangle((source.Width - cropW) / 2, (source.Height - cropH) / 4, cropW, cropH);

                // Only upscales: a short side below MinOutputPixels is brought up to it.
                double scale = request.MinOutputPixels > 0 && Math.Min(cropW, cropH) < request.MinOutputPixels
                    ? (double)request.MinOutputPixels / Math.Min(cropW, cropH) : 1d;
                int outW = Math.Max(1, (int)Math.Round(cropW * scale));
                int outH = Math.Max(1, (int)Math.Round(cropH * scale));

                using var output = new Bitmap(outW, outH, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(output))
                using (var attrs = new ImageAttributes())
                {
                    g.Clear(Color.White); // transparent PNG areas become white, not black, in JPEG
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    attrs.SetWrapMode(WrapMode.TileFlipXY); // avoids a dark fringe at the edges
                    g.DrawImage(source, new Rectangle(0, 0, outW, outH), crop.X, crop.Y, crop.Width, crop.Height, GraphicsUnit.Pixel, attrs);
                }

                var dir = Path.GetDirectoryName(Path.GetFullPath(request.OutputPath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using var quality = new EncoderParameters(1);
                quality.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                output.Save(request.OutputPath, jpeg, quality);
                return new PhotoCropResult { Success = true, OutputPath = request.OutputPath, UsedFaceDetection = false };
            }
            catch (Exception ex)
            {
                return Fail("保存裁剪后的照片失败：" + ex.Message);
            }
        }
    }

    /// <summary>按 EXIF 方向标记（0x0112）把手机照片转正；没有或读不出标记时不动。</summary>
    private static void ApplyExifOrientation(Image decoded, Bitmap target)
    {
        byte[]? value;
        try { value = decoded.PropertyIdList.Contains(0x0112) ? decoded.GetPropertyItem(0x0112)?.Value : null; }
        catch (Exception) { return; } // unreadable metadata must not reject an otherwise good photo
        if (value is not { Length: > 0 }) return;
        // A SHORT from 1 to 8: whichever byte is non-zero holds it, whatever the byte order
        // (Windows GDI+ gives native order, libgdiplus the file's raw order).
        var orientation = value[0] != 0 || value.Length < 2 ? value[0] : value[1];
        var flip = orientation switch
        {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate270FlipX,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
        if (flip != RotateFlipType.RotateNoneFlipNone) target.RotateFlip(flip);
    }

    private static PhotoCropResult Fail(string error) => new() { Success = false, Error = error };
}

using System.IO.Compression;

namespace Lanvetec.Infrastructure.Services
{
    /// <summary>
    /// DOCX (ZIP) içindeki word/media/ dosyalarından görselleri çıkarır. LibreOffice olmadan da çalışır.
    /// </summary>
    public static class DocxEmbeddedImages
    {
        public static List<byte[]> Extract(string docxPath, int maxImages)
        {
            var list = new List<byte[]>();
            byte[] raw;
            try
            {
                raw = Lanvetec.Infrastructure.Forms.FileSnapshot.ReadShared(docxPath);
            }
            catch
            {
                // An unreadable file yields an empty list instead of throwing.
                return list;
            }

            using var stream = new MemoryStream(raw);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                // With maxImages zero or less, nothing is extracted.
                if (list.Count >= maxImages) break;
                // Backslash separators are normalised so entries stored with Windows paths still
                // match the prefix.
                var n = entry.FullName.Replace('\\', '/');
                if (!n.StartsWith("word/media/", StringComparison.OrdinalIgnoreCase)) continue;
                var ext = Path.GetExtension(n).ToLowerInvariant();
                if (ext is not (".png" or ".jpg" or ".jpeg" or ".webp")) continue;
                // Entries over 12 MiB (12 × 1024 × 1024 uncompressed bytes) are skipped and do not
                // count toward maxImages.
                if (entry.Length > 12_582_912L) continue;
                using var es = entry.Open();
                using var ms = new MemoryStream();
                es.CopyTo(ms);
                list.Add(ms.ToArray());
            }

            return list;
        }
    }
}

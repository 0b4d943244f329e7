/*
 * Judges whether an exported file is a usable JPEG or PDF and returns Valid, Invalid or Deferred.
 * Results are cached per path with the file's length and write time, and reused while both stay
 * unchanged. JPEGs are fully decoded. PDFs get a structural check of header and trailer. Files
 * that cannot be read right now are Deferred rather than Invalid.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;

namespace VectorForge.Services;

public sealed record OutputStamp(long Length, DateTime ModifiedUtc, OutputHealth Health);
public sealed class OutputValidator
{
    private readonly Dictionary<string, OutputStamp> _cache;
    /// <summary>
    /// The cache has the same type as MonitorState.OutputChecks; without one, a fresh
    /// case-insensitive dictionary is used.
    /// </summary>
    public OutputValidator(Dictionary<string, OutputStamp>? cache = null) => _cache = cache ?? new(StringComparer.OrdinalIgnoreCase);
    public OutputHealth Check(string path, ExportKind kind)
    {
        try
        {
            // Directories and reparse points are not inspected and are reported as Deferred.
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return OutputHealth.Deferred;
            var fi = new FileInfo(path); var length = fi.Length; var modified = fi.LastWriteTimeUtc;
            if (_cache.TryGetValue(path, out var cached) && cached.Length == length && cached.ModifiedUtc == modified) return cached.Health;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            bool valid;
            if (kind == ExportKind.Jpg) valid = IsDecodableJpeg(fs);
            else
            {
                // The head is at most 1024 bytes and the tail at most the last 4096. A 100-byte
                // file gives a 100-byte head and the whole file as tail. An empty file fails the
                // header test.
                var head = new byte[(int)Math.Min(length, 1024)]; fs.ReadExactly(head);
                fs.Position = Math.Max(0, length - 4096); var tail = new byte[(int)(length - fs.Position)]; fs.ReadExactly(tail);
                var h = Encoding.ASCII.GetString(head); var t = Encoding.ASCII.GetString(tail);
                valid = h.StartsWith("%PDF-", StringComparison.Ordinal) && t.Contains("%%EOF", StringComparison.Ordinal) && Regex.IsMatch(t, @"startxref\s+\d+\s+%%EOF");
            }
            var health = valid ? OutputHealth.Valid : OutputHealth.Invalid;
            // Paths that look like temporary export files are checked but never cached.
            if (!path.Contains(".vectorforge-temp-", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(path).StartsWith("vectorforge_temp_", StringComparison.OrdinalIgnoreCase)) _cache[path] = new OutputStamp(length, modified, health);
            return health;
        }
        catch (FileNotFoundException) { return OutputHealth.Invalid; }
        catch (DirectoryNotFoundException) { return OutputHealth.Deferred; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { return OutputHealth.Deferred; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool IsDecodableJpeg(FileStream fs)
    {
        try
        {
            var frame = new JpegBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            // Stride is bits per row rounded up to bytes: width 100 at 24 bpp gives (2400+7)/8 =
            // 300.
            var stride = checked(frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8; var lines = Math.Min(32, frame.PixelHeight);
            // Pixels are copied in strips of at most 32 rows so the whole image is decoded with a
            // small buffer. Height 70 copies rows 0–31, 32–63 and 64–69.
            var buffer = new byte[checked(stride * lines)]; for (var y = 0; y < frame.PixelHeight; y += lines) frame.CopyPixels(new Int32Rect(0, y, frame.PixelWidth, Math.Min(lines, frame.PixelHeight - y)), buffer, stride, 0);
            return frame.PixelWidth > 0 && frame.PixelHeight > 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException) { return false; }
    }
}

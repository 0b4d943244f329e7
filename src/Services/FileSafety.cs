/*
 * Path checks run before touching exports or reports. They reject links anywhere on a path and
 * hidden or linked entries below a root, test containment, and guard which outputs may be tied to
 * a source. Entries that do not exist are skipped, and the two path-walking checks turn other
 * exceptions into false.
 */
using System.IO;

namespace VectorForge.Services;

public static class FileSafety
{
    /// <summary>
    /// Walks from the path up to and including root, failing on any existing hidden or
    /// reparse-point entry. Returns true on reaching root and false when the path lies outside it.
    /// </summary>
    public static bool IsVisible(string path, string root)
    {
        try
        {
            var current = Path.GetFullPath(path);
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (!UnderRoot(current, root)) return false;
            do
            {
                try
                {
                    var attributes = File.GetAttributes(current);
                    if ((attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) != 0) return false;
                }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
                if (string.Equals(Path.TrimEndingDirectorySeparator(current), root, StringComparison.OrdinalIgnoreCase)) return true;
                current = Path.GetDirectoryName(current);
            } while (!string.IsNullOrEmpty(current));
            return false;
        }
        catch { return false; }
    }
    /// <summary>
    /// With the path's own directory as root, only the file and that directory are inspected.
    /// </summary>
    public static bool IsVisibleOutput(string path) => IsVisible(path, Path.GetDirectoryName(path)!);
    public static bool IsPlainPath(string path)
    {
        try
        {
            var current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
                }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
                var next = Path.GetDirectoryName(current);
                if (next == current) break;
                current = next;
            }
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Uses a relative path, not a string prefix. Root C:\a and path C:\ab\x give "..\ab\x", which
    /// is rejected even though "C:\ab" starts with "C:\a". Another drive yields a rooted result,
    /// which is rejected too.
    /// </summary>
    public static bool UnderRoot(string path, string root)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    public static void RequireOutput(string source, string output, ExportKind kind)
    {
        if (!source.EndsWith(".ai", StringComparison.OrdinalIgnoreCase) || !OutputMatcher.IsRecognizedOutput(source, output, kind)
            || !IsPlainPath(source) || !IsPlainPath(output)) throw new IOException("拒绝操作不安全的输出路径：" + output);
        // For source C:\x\logo.ai and output C:\x\logo_v2.pdf, the derived name is
        // C:\x\logo_v2.ai. If that file exists, the output is refused.
        var derivedSource = Path.ChangeExtension(output, ".ai");
        if (!string.Equals(Path.GetFullPath(derivedSource), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
        {
            try { File.GetAttributes(derivedSource); throw new IOException("该输出可能属于另一 AI，保留：" + output); } catch (FileNotFoundException) { }
        }
    }

    public static bool ConfirmMissing(string source)
    {
        // Returns true only after two failed lookups with a successful listing of the parent
        // directory between them. If the directory cannot be listed, that exception propagates
        // instead.
        if (!IsPlainPath(source)) throw new IOException("源路径不可访问或包含链接");
        try { File.GetAttributes(source); return false; } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        Directory.GetFileSystemEntries(Path.GetDirectoryName(source)!);
        try { File.GetAttributes(source); return false; }
        catch (FileNotFoundException) { return true; } catch (DirectoryNotFoundException) { return true; }
    }
}

/*
 * Decides which files in a source's folder count as its exported PDF or JPG outputs and whether a
 * recorded export is still current. All name tests go through one regex built from the source's
 * base name: an optional numbered suffix, then the kind's extension. JPG matching also accepts the
 * base name with whitespace runs turned into hyphens. Path normalization feeds both the manifest
 * key and the same-folder check.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace VectorForge.Services;

public static class OutputMatcher
{
    /// <summary>
    /// Example: a source path with kind Pdf gives "&lt;full path without trailing
    /// separator&gt;|Pdf".
    /// </summary>
    public static string ManifestKey(string sourcePath, ExportKind kind) => $"{NormalizePath(sourcePath)}|{kind}";
    public static string NormalizePath(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    /// <summary>
    /// Current only if kind, source length and write time all match the entry, there is exactly one
    /// output, and that output is recognized, exists and is non-empty.
    /// </summary>
    public static bool ManifestIsCurrent(ExportManifestEntry entry, FileInfo source, ExportKind kind)
        => entry.Kind == kind && entry.SourceLength == source.Length && entry.SourceModifiedUtc == source.LastWriteTimeUtc && entry.OutputFiles.Count == 1
           && entry.OutputFiles.All(path => { var fi = new FileInfo(path); return IsRecognizedOutput(source.FullName, path, kind) && fi.Exists && fi.Length > 0; });
    /// <summary>
    /// Keeps recognized outputs that are non-empty and written no earlier than the source.
    /// </summary>
    public static IReadOnlyList<string> FindLegacyOutputs(FileInfo source, ExportKind kind)
        => FindRecognizedOutputs(source, kind).Where(p => IsCurrentNonEmpty(p, source.LastWriteTimeUtc)).ToArray();
    public static IReadOnlyList<string> FindRecognizedOutputs(FileInfo source, ExportKind kind)
    {
        var folder = source.DirectoryName; var pattern = BuildOutputNamePattern(Path.GetFileNameWithoutExtension(source.Name), kind);
        // Results are sorted ordinally ignoring case; any failure while enumerating the folder
        // yields an empty list.
        try { return Directory.EnumerateFiles(folder!).Where(path => pattern.IsMatch(Path.GetFileName(path))).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray(); }
        catch { return Array.Empty<string>(); }
    }
    public static bool IsRecognizedOutput(string sourcePath, string outputPath, ExportKind kind)
    {
        try
        {
            var sourceFolder = NormalizePath(Path.GetDirectoryName(sourcePath)!); var outputFolder = NormalizePath(Path.GetDirectoryName(outputPath)!);
            // The output must sit in the same folder as the source; any path error counts as not
            // recognized.
            return string.Equals(sourceFolder, outputFolder, StringComparison.OrdinalIgnoreCase)
                   && BuildOutputNamePattern(Path.GetFileNameWithoutExtension(sourcePath), kind).IsMatch(Path.GetFileName(outputPath));
        }
        catch { return false; }
    }
    /// <summary>
    /// Same pattern as the JPG case of BuildOutputNamePattern, but it tests bare names with no
    /// folder check.
    /// </summary>
    public static bool IsRecognizedLegacyJpgName(string aiBaseName, string candidateName)
        => Regex.IsMatch(candidateName, "^(?:" + JpgBaseAlternatives(aiBaseName) + @")(?:(?:[-_ ](?:画板)?\d+)|(?:__AB\d+))?\.jpe?g$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static bool IsCurrentNonEmpty(string path, DateTime sourceModifiedUtc) { var fi = new FileInfo(path); return fi.Exists && fi.Length > 0 && fi.LastWriteTimeUtc >= sourceModifiedUtc; }
    private static Regex BuildOutputNamePattern(string baseName, ExportKind kind)
    {
        var escaped = kind == ExportKind.Jpg ? JpgBaseAlternatives(baseName) : Regex.Escape(baseName); var extension = kind == ExportKind.Pdf ? "pdf" : "jpe?g";
        // Example for base "logo", Pdf: "logo.pdf", "logo-2.pdf", "logo 3.pdf" and "logo__AB1.pdf"
        // match; "logo-a.pdf" does not.
        return new Regex("^" + escaped + @"(?:(?:[-_ ](?:画板)?\d+)|(?:__AB\d+))?\." + extension + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    private static string JpgBaseAlternatives(string baseName)
    {
        var escaped = Regex.Escape(baseName);
        // Example: "my logo" gives the alternatives "my\ logo" and "my-logo", so both "my
        // logo.jpg" and "my-logo-1.jpeg" match.
        var collapsed = Regex.Escape(Regex.Replace(baseName.Trim(), @"\s+", "-"));
        return string.Equals(escaped, collapsed, StringComparison.Ordinal) ? escaped : "(?:" + escaped + "|" + collapsed + ")";
    }
}

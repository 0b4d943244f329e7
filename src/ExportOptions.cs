/*
 * Enums selecting export format, JPG sizing method and Illustrator session handling.
 */
namespace VectorForge;

public enum ExportKind { Pdf, Jpg }
public enum JpgSizingMode { Dpi, PixelWidth }
public enum IllustratorSessionMode { Unattended, Shared }

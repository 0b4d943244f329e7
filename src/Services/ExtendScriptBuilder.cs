/*
 * Generates ExtendScript source that Illustrator runs to export an AI file to PDF or JPG, or to
 * list its PDF presets. Build picks the PDF or JPG template, and every C# value is spliced in as a
 * literal: paths and preset names through Quote, numbers as digits. Each script is one
 * self-invoking function whose value is a pipe-separated status string with URI-encoded fields, so
 * a '|' inside a path or message cannot split the fields. Both export templates embed the shared
 * progress prelude, open the file, export, and close the opened copy without saving in a finally
 * block.
 */
using System.Globalization; using System.Text.Json;

namespace VectorForge.Services;

public static class ExtendScriptBuilder
{
    public static string Build(ExportRequest request)
    {
        var sourceLiteral = Quote(request.SourcePath); var prefixLiteral = Quote(request.WorkingPrefix);
        var progress = ProgressCode(request.ProgressPath);
        // The preset may be null, and Quote would throw on null. Coalescing it to "" gives a falsy
        // literal in the script, which then searches for a "smallest" preset instead.
        return request.Kind == ExportKind.Pdf
            ? BuildPdf(sourceLiteral, prefixLiteral, Quote(request.PdfPreset ?? ""), progress)
            : BuildJpg(sourceLiteral, prefixLiteral, request.JpgDpi, request.JpgQuality, progress, request.JpgSizing, request.JpgPixelWidth);
    }

    /// <summary>
    /// Evaluates to "PRESETS|" followed by each preset name URI-encoded and joined with '|'. With
    /// no presets the result is just "PRESETS|".
    /// </summary>
    public static string BuildReadPdfPresets() => "(function(){var p=app.PDFPresetsList;var a=[];for(var i=0;i<p.length;i++)a.push(encodeURIComponent(String(p[i])));return 'PRESETS|'+a.join('|');}())";

    /// <summary>
    /// Prelude shared by both templates: vfStage tracks the current step for error reporting, and
    /// vfProgress overwrites the progress file with the stage name. An empty path makes it a no-op,
    /// and file errors are swallowed so progress reporting does not abort the export.
    /// </summary>
    private static string ProgressCode(string path) => $$"""
        var vfStage = "Opening";
        var failedAt = "";
        function vfProgress(stage) {
            vfStage = stage;
            try {
                var progressPath = {{Quote(path)}};
                if (!progressPath) return;
                var progressFile = new File(progressPath);
                progressFile.encoding = "UTF-8";
                if (progressFile.open("w")) { progressFile.write(stage); progressFile.close(); }
            } catch (progressError) { }
        }
        """;

    /// <summary>
    /// Returns "OK|&lt;artboard count&gt;|&lt;encoded PDF path&gt;" or "ERR|&lt;encoded
    /// message&gt;". A file already open in Illustrator, matched by lower-cased filesystem name, is
    /// refused before anything opens. A named preset must match exactly or PDF_PRESET_NOT_FOUND is
    /// returned. Without a named preset, the first preset containing "smallest" or its Chinese
    /// counterpart is used; if none exists, fixed options downsample images above 150 to 100. A
    /// return inside finally overrides the try's return, so a failed close turns even an OK result
    /// into CLOSE_FAILED. The previous active document and alert level are restored last.
    /// </summary>
    private static string BuildPdf(string source, string prefix, string requestedPreset, string progress) => $$"""
    (function () {
        {{progress}}
        var doc = null;
        var closeFailed = "";
        var previousDoc = app.documents.length > 0 ? app.activeDocument : null;
        var previousInteraction = app.userInteractionLevel;
        try {
            app.userInteractionLevel = UserInteractionLevel.DONTDISPLAYALERTS;
            var sourceFile = new File({{source}});
            for (var openIndex = 0; openIndex < app.documents.length; openIndex++) {
                try {
                    if (String(app.documents[openIndex].fullName.fsName).toLowerCase() === String(sourceFile.fsName).toLowerCase())
                        return "ERR|" + encodeURIComponent("SOURCE_OPEN: 此 AI 文件正在 Illustrator 中编辑，已跳过以保护未保存内容");
                } catch (openCheckError) { }
            }
            vfProgress("Opening");
            doc = app.open(sourceFile);
            vfProgress("Exporting");
            var target = {{prefix}} + ".pdf";
            var opts = new PDFSaveOptions();
            var presets = app.PDFPresetsList;
            var chosen = "";
            var requested = {{requestedPreset}};
            if (requested) {
                for (var i = 0; i < presets.length; i++) {
                    if (String(presets[i]) === requested) { chosen = presets[i]; break; }
                }
                if (!chosen) return "ERR|" + encodeURIComponent("PDF_PRESET_NOT_FOUND: Illustrator 中找不到所选预设：" + requested);
            } else {
                for (var i = 0; i < presets.length; i++) {
                    var lower = String(presets[i]).toLowerCase();
                    if (lower.indexOf("smallest") >= 0 || lower.indexOf("最小") >= 0) {
                        chosen = presets[i];
                        break;
                    }
                }
            }
            if (chosen) {
                opts.pDFPreset = chosen;
            } else {
                opts.preserveEditability = false;
                opts.generateThumbnails = false;
                opts.optimization = true;
                opts.compressArt = true;
                opts.colorDownsampling = 100;
                opts.colorDownsamplingImageThreshold = 150;
                opts.grayscaleDownsampling = 100;
                opts.grayscaleDownsamplingImageThreshold = 150;
            }
            opts.artboardRange = "";
            doc.saveAs(new File(target), opts);
            return "OK|" + doc.artboards.length + "|" + encodeURIComponent(target);
        } catch (e) {
            failedAt = vfStage;
            return "ERR|" + encodeURIComponent(e.name + ": " + e.message + " @" + e.line);
        } finally {
            if (doc !== null) {
                vfProgress("Closing");
                try { doc.close(SaveOptions.DONOTSAVECHANGES); }
                catch (closeError) { failedAt = "Closing"; closeFailed = "ERR|" + encodeURIComponent("CLOSE_FAILED: " + closeError.message); }
            }
            vfProgress(failedAt || "Completed");
            try { if (previousDoc !== null) previousDoc.activate(); } catch (activateError) { }
            try { app.userInteractionLevel = previousInteraction; } catch (interactionError) { }
            if (closeFailed) return closeFailed;
        }
    }())
    """;

    /// <summary>
    /// Converts DPI to a percentage of Illustrator's 72 points per inch: 300 dpi gives 300 / 72 *
    /// 100 ≈ 416.67, and 72 dpi gives 100. Invariant culture keeps '.' as the decimal point, so the
    /// literal parses in the script under any locale.
    /// </summary>
    private static string BuildJpg(string source, string prefix, int dpi, int quality, string progress, JpgSizingMode sizing, int pixelWidth)
    {
        var exportScale = dpi / 72d * 100d;
        var scaleLiteral = exportScale.ToString(CultureInfo.InvariantCulture);
        // Only the first artboard is exported. Pixel-width mode is baked in as a literal
        // true/false. In that mode the artboard width is artboardRect[2] - artboardRect[0], and
        // !(width > 0) also rejects NaN. The script then uses Export for Screens into a new
        // "<prefix>_pixels" folder that must not already exist, scales it to the requested width,
        // and returns "SCREEN|<encoded folder>". Quality picks a tier: 35 or less gives JPEG20, 50
        // gives JPEG50, 80 gives JPEG80, and 91 gives JPEG100. Otherwise exportFile applies the
        // DPI scale to both axes and returns "OK|1|<encoded prefix>.jpg".
        return $$"""
    (function () {
        {{progress}}
        var doc = null;
        var closeFailed = "";
        var previousDoc = app.documents.length > 0 ? app.activeDocument : null;
        var previousInteraction = app.userInteractionLevel;
        try {
            app.userInteractionLevel = UserInteractionLevel.DONTDISPLAYALERTS;
            var sourceFile = new File({{source}});
            for (var openIndex = 0; openIndex < app.documents.length; openIndex++) {
                try {
                    if (String(app.documents[openIndex].fullName.fsName).toLowerCase() === String(sourceFile.fsName).toLowerCase())
                        return "ERR|" + encodeURIComponent("SOURCE_OPEN: 此 AI 文件正在 Illustrator 中编辑，已跳过以保护未保存内容");
                } catch (openCheckError) { }
            }
            vfProgress("Opening");
            doc = app.open(sourceFile);
            vfProgress("Exporting");
            doc.artboards.setActiveArtboardIndex(0);
            var exportScale = {{scaleLiteral}};
            if ({{(sizing == JpgSizingMode.PixelWidth ? "true" : "false")}}) {
                var bounds = doc.artboards[0].artboardRect;
                var boardWidth = bounds[2] - bounds[0];
                if (!(boardWidth > 0)) throw new Error("画板宽度无效");
                exportScale = {{pixelWidth}} / boardWidth * 100;
                var folder = new Folder({{prefix}} + "_pixels");
                if (folder.exists || !folder.create()) throw new Error("无法创建独立像素导出临时目录");
                doc.artboards[0].name = "VectorForge";
                var pixelOptions = new ExportForScreensOptionsJPEG();
                pixelOptions.scaleType = ExportForScreensScaleType.SCALEBYWIDTH;
                pixelOptions.scaleTypeValue = {{pixelWidth}};
                var items = new ExportForScreensItemToExport();
                items.artboards = "1";
                items.document = false;
                var type = {{quality}} <= 35 ? ExportForScreensType.SE_JPEG20 :
                    {{quality}} <= 65 ? ExportForScreensType.SE_JPEG50 :
                    {{quality}} <= 90 ? ExportForScreensType.SE_JPEG80 : ExportForScreensType.SE_JPEG100;
                doc.exportForScreens(folder, type, pixelOptions, items);
                return "SCREEN|" + encodeURIComponent(folder.fsName);
            }
            var opts = new ExportOptionsJPEG();
            opts.antiAliasing = true;
            opts.artBoardClipping = true;
            opts.matte = true;
            opts.optimization = true;
            opts.qualitySetting = {{quality}};
            opts.horizontalScale = exportScale;
            opts.verticalScale = exportScale;
            doc.artboards.setActiveArtboardIndex(0);
            var basePath = {{prefix}};
            doc.exportFile(new File(basePath), ExportType.JPEG, opts);
            return "OK|1|" + encodeURIComponent(basePath + ".jpg");
        } catch (e) {
            failedAt = vfStage;
            return "ERR|" + encodeURIComponent(e.name + ": " + e.message + " @" + e.line);
        } finally {
            if (doc !== null) {
                vfProgress("Closing");
                try { doc.close(SaveOptions.DONOTSAVECHANGES); }
                catch (closeError) { failedAt = "Closing"; closeFailed = "ERR|" + encodeURIComponent("CLOSE_FAILED: " + closeError.message); }
            }
            vfProgress(failedAt || "Completed");
            try { if (previousDoc !== null) previousDoc.activate(); } catch (activateError) { }
            try { app.userInteractionLevel = previousInteraction; } catch (interactionError) { }
            if (closeFailed) return closeFailed;
        }
    }())
    """;
    }

    /// <summary>
    /// Backslashes become '/' before JSON serialization, which yields a valid JS string literal
    /// with quotes and control characters escaped. A null value throws.
    /// </summary>
    private static string Quote(string value) => JsonSerializer.Serialize(value.Replace('\\', '/'));
}

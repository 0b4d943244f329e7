/*
 * Counts scanned, skipped, succeeded, failed and deleted items; ToString joins them on one line
 * with Chinese labels.
 */
namespace VectorForge.Services;

public sealed class ScanStatistics
{
    public int Scanned { get; set; }
    public int Skipped { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Deleted { get; set; }
    public override string ToString() => $"扫描 {Scanned} · 跳过 {Skipped} · 成功 {Succeeded} · 失败 {Failed} · 删除 {Deleted}";
}

/*
 * Bundles a file's page features with its segments. Confidence and reliability are recomputed on
 * every read, so segments at 0.9 and 0.5 give 0.5 and an unreliable plan.
 */
namespace PdfSift.Core.Models;

/// <summary>一个文件的切分方案。</summary>
public sealed class SplitPlan
{
    public IReadOnlyList<Segment> Segments { get; init; } = [];
    public IReadOnlyList<PageFeature> Pages { get; init; } = [];
    public SplitStrategy Strategy { get; init; } = SplitStrategy.Fallback;

    /// <summary>整体可信度 = 最没把握的那一段；没有段为 0。</summary>
    public double Confidence => Segments.Count == 0 ? 0 : Segments.Min(s => s.Confidence);

    /// <summary>低于 0.6（如「整份保留，待确认」）需要人工核对。</summary>
    public bool IsReliable => Confidence >= 0.6;

    public string Summary => $"共 {Pages.Count} 页，{Segments.Count} 张单据，可信度 {Confidence:P0}";
}

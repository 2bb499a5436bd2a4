/*
 * Facts found on one page, init-only so they stay fixed after extraction. Lists default to empty
 * and optional numbers to null, so a page where nothing is found still has non-null collections.
 */
namespace PdfSift.Core.Models;

/// <summary>单页特征：<see cref="Extraction.PageFeatureExtractor"/> 产出，切分规划器消费。</summary>
public sealed class PageFeature
{
    /// <summary>0 起的页下标。</summary>
    public int PageIndex { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = [];
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<string> DocumentNumbers { get; init; } = [];
    /// <summary>规范化为 yyyy-MM-dd。</summary>
    public IReadOnlyList<string> Dates { get; init; } = [];
    /// <summary>页码标记「第 n 页 / 共 m 页」中的 n；没有标记为 null。</summary>
    public int? LabelPageNumber { get; init; }
    public int? LabelPageCount { get; init; }
    public bool HasHeader { get; init; }
    public bool HasTotalLine { get; init; }
    public bool HasStrongTotalLine { get; init; }
    public bool HasContinuationMark { get; init; }
    public IReadOnlyList<decimal> Amounts { get; init; } = [];
    public decimal? PrimaryAmount { get; init; }
    public bool HasTextLayer { get; init; }
}

/*
 * One output document as an inclusive 0-based page range, plus the number, date and amount found
 * for it. The range is fixed at creation, while confidence, strategy, file name and reasons stay
 * changeable.
 */
namespace PdfSift.Core.Models;

/// <summary>切分出的一份单据：页范围 + 识别出的编号 / 日期 / 金额 + 可信度与理由。</summary>
public sealed class Segment
{
    /// <summary>首页下标（0 起，含）。</summary>
    public int StartPage { get; init; }
    /// <summary>末页下标（0 起，含）。</summary>
    public int EndPage { get; init; }
    /// <summary>
    /// Both ends are inclusive, so StartPage 2 and EndPage 4 give 3 pages.
    /// </summary>
    public int PageCount => EndPage - StartPage + 1;
    public string? DocumentNumber { get; init; }
    public string? Date { get; init; }
    public decimal? Amount { get; init; }
    public double Confidence { get; set; }
    public SplitStrategy Strategy { get; set; }
    public string SuggestedFileName { get; set; } = string.Empty;
    public List<string> Reasons { get; } = [];
}

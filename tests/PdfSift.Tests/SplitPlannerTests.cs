/*
 * Tests for SplitPlanner that build synthetic page features and check the segment ranges,
 * strategies, confidences and reliability of the resulting plan. Page builds one PageFeature, Plan
 * runs a new planner over a list of them, and Ranges turns the segments into zero-based
 * "start-end" text, so each test can compare boundaries as one string.
 */
using PdfSift.Core.Analysis;
using PdfSift.Core.Models;
using Xunit;

namespace PdfSift.Tests;

public class SplitPlannerTests
{
    /// <summary>
    /// The defaults give a page of five filler lines with no label, numbers, dates or amounts, so
    /// each test sets only the signal it exercises. Null arrays become empty collections.
    /// </summary>
    private static PageFeature Page(int lines = 5, int? label = null, int? of = null, string[]? numbers = null,
        bool strongTotal = false, bool continuation = false, string[]? dates = null, decimal? primary = null,
        decimal[]? amounts = null) => new()
    {
        Lines = Enumerable.Repeat("行", lines).ToList(),
        LabelPageNumber = label,
        LabelPageCount = of,
        DocumentNumbers = numbers ?? [],
        HasStrongTotalLine = strongTotal,
        HasContinuationMark = continuation,
        Dates = dates ?? [],
        PrimaryAmount = primary,
        Amounts = amounts ?? [],
    };

    private static SplitPlan Plan(params PageFeature[] pages) => new SplitPlanner().Plan(pages);

    /// <summary>
    /// For example, segments covering page 0 and pages 1 to 2 render as "0-0 1-2".
    /// </summary>
    private static string Ranges(SplitPlan plan) => string.Join(" ", plan.Segments.Select(s => $"{s.StartPage}-{s.EndPage}"));

    [Fact]
    public void PageLabel_FirstPageStartsADocument_LaterPagesNeverDo()
    {
        // Page 2 carries a new document number but stays joined to page 1, so a "2 of 2" label is
        // expected to outweigh a number change.
        var plan = Plan(Page(), Page(label: 1, of: 2), Page(label: 2, of: 2, numbers: ["B"]));
        Assert.Equal("0-0 1-2", Ranges(plan));
        Assert.Equal(SplitStrategy.PageLabel, plan.Strategy);
        Assert.Equal(0.97, plan.Segments[1].Confidence);
        Assert.True(plan.IsReliable);
    }

    [Fact]
    public void DocumentNumberChange_SplitsOnlyWhenTheNumbersDiffer()
    {
        // "inv-2" does not split from "INV-2", so numbers are expected to compare without case.
        // Page 3 has no number and joins the previous segment.
        var plan = Plan(Page(numbers: ["INV-1"]), Page(numbers: ["INV-2"]), Page(numbers: ["inv-2"]), Page());
        Assert.Equal("0-0 1-3", Ranges(plan));
        Assert.Equal(SplitStrategy.DocumentNumberChange, plan.Segments[1].Strategy);
        Assert.Equal("INV-2", plan.Segments[1].DocumentNumber);
        Assert.Equal(0.88, plan.Confidence);
    }

    [Fact]
    public void LayoutHeuristic_StrongTotalOnThePreviousPageStartsANewDocument()
    {
        // Only page 0 has a total line, so the split falls after it and pages 1 and 2 stay
        // together.
        var plan = Plan(Page(strongTotal: true), Page(), Page());
        Assert.Equal("0-0 1-2", Ranges(plan));
        Assert.Equal(SplitStrategy.LayoutHeuristic, plan.Strategy);
        Assert.Equal(0.8, plan.Confidence);
    }

    [Fact]
    public void ContinuationMarkAndNearEmptyPages_StayWithThePreviousDocument()
    {
        Assert.Single(Plan(Page(strongTotal: true), Page(continuation: true, numbers: ["B"])).Segments);
        // A one-line page counts as near empty, so its number "B" does not cause a split.
        Assert.Single(Plan(Page(strongTotal: true, numbers: ["A"]), Page(lines: 1, numbers: ["B"])).Segments);
        // 有页码标记的页即使几乎无字也照常判断
        Assert.Equal(2, Plan(Page(), Page(lines: 1, label: 1, of: 2)).Segments.Count);
    }

    [Fact]
    public void NoBoundaryInAMultiPageFile_KeepsOneSegmentMarkedUnreliable()
    {
        // A number on the first page alone gives no change to split on, so the file falls back to
        // one segment with 0.45 confidence.
        var plan = Plan(Page(numbers: ["A"]), Page());
        var segment = Assert.Single(plan.Segments);
        Assert.Equal(0.45, segment.Confidence);
        Assert.False(plan.IsReliable);
        Assert.Equal(SplitStrategy.Fallback, plan.Strategy);
        Assert.Contains(segment.Reasons, r => r.Contains("未找到可靠边界"));

        Assert.True(Plan(Page()).IsReliable);
        Assert.Empty(Plan().Segments);
    }

    [Fact]
    public void PageCap_PagesPastSixtyStartANewSegmentInsteadOfBeingDropped()
    {
        // With 75 signal-free pages, the cap cuts after page 59, and the overflow segment gets the
        // fallback confidence.
        var plan = Plan(Enumerable.Range(0, 75).Select(_ => Page(lines: 1)).ToArray());
        Assert.Equal("0-59 60-74", Ranges(plan));
        Assert.Equal(0.45, plan.Segments[1].Confidence);
        Assert.False(plan.IsReliable);
    }

    [Fact]
    public void Segment_TakesFirstDateAndTheLastPagesPrimaryAmount()
    {
        // The date comes from the first page's first date, and the amount from the last page's
        // primary amount, 99 rather than 10.
        var plan = Plan(Page(dates: ["2026-09-01", "2026-09-02"], primary: 10m), Page(dates: ["2026-09-30"], primary: 99m));
        Assert.Equal("2026-09-01", plan.Segments[0].Date);
        Assert.Equal(99m, plan.Segments[0].Amount);

        // 没有主金额时取段内最大的正金额
        Assert.Equal(70m, Plan(Page(amounts: [5m, 70m]), Page(amounts: [20m])).Segments[0].Amount);
    }
}

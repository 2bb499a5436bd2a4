/*
 * Plans how a multi-page PDF is split into separate documents, working only on per-page features.
 * Plan passes each pair of neighbouring pages to Decide, which checks a fixed list of rules in
 * order and returns at the first match. Plan stores each accepted start's confidence, strategy and
 * reason in dictionaries keyed by page index. BuildSegments turns the start indices into page
 * ranges and splits any range longer than 60 pages. BuildSegment fills in the number, date and
 * amount for each range. Plan then copies the start-page data onto each segment.
 */
using PdfSift.Core.Models;

namespace PdfSift.Core.Analysis;

/// <summary>
/// 切分规划器：融合「页码证据 + 单据号 + 版式信号」，产出带置信度的切分方案。
///
/// 设计原则（这是业务方最核心的诉求，所以是架构的主角）：
/// 1. <b>宁错切不漏切</b>：误切只需人工并几页；漏切 = 多张单据混在一个 PDF 里。
/// 2. <b>强证据优先</b>：「页码显示第 1 页 / 共 N 页」是发票原件自带的硬信息，优先级最高。
///    版式启发式只用来补齐没有页码信息的后续页。
/// 3. <b>诚实的置信度</b>：每个段带置信度和原因，便于人工确认。
/// 4. 纯逻辑、无 I/O，便于离线评测，评测是迭代的指南针。
/// </summary>
public sealed class SplitPlanner
{
    // 单张单据几乎不可能超过这个页数；超过说明前面漏判了，强制截断避免生成巨型文件
    private const int MaxPagesPerDocument = 60;

    public SplitPlan Plan(IReadOnlyList<PageFeature> pages)
    {
        if (pages.Count == 0)
        {
            return new SplitPlan { Segments = [], Pages = pages };
        }

        // Decide is never called for page 0, so the first segment always begins at the first page.
        var starts = new List<int> { 0 }; // 页 0 永远是第一段的起点
        var confidence = new Dictionary<int, double> { [0] = 1.0 };
        var strategyOf = new Dictionary<int, SplitStrategy> { [0] = SplitStrategy.Fallback };
        var reasonOf = new Dictionary<int, List<string>> { [0] = ["文件第一页"] };

        for (var i = 1; i < pages.Count; i++)
        {
            // Each decision sees only the current page and the one before it, so evidence from
            // further back has no effect.
            var decision = Decide(pages[i - 1], pages[i]);
            if (!decision.IsStart)
            {
                continue;
            }

            starts.Add(i);
            confidence[i] = decision.Confidence;
            strategyOf[i] = decision.Strategy;
            reasonOf[i] = [decision.Reason];
        }

        var segments = BuildSegments(pages, starts).ToList();

        // 回填每段的置信度/原因（起点的）
        foreach (var segment in segments)
        {
            var start = segment.StartPage;
            // A StartPage with no entry here was added by the page cap in BuildSegments; it gets a
            // low confidence so that it goes to manual review.
            segment.Confidence = confidence.GetValueOrDefault(start, 0.45);
            segment.Strategy = strategyOf.GetValueOrDefault(start, SplitStrategy.Fallback);
            // Starts inserted by the page cap have no reason entry, so the null fallback supplies
            // the truncation message instead.
            segment.Reasons.AddRange(reasonOf.GetValueOrDefault(start) ?? [$"上一段超过 {MaxPagesPerDocument} 页，强制截断"]);
        }

        // 取占比最高的那个策略作为整体策略
        var overallStrategy = segments
            .Where(s => s.StartPage > 0)
            .GroupBy(s => s.Strategy)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault(SplitStrategy.Fallback);

        // This overwrites the 1.0 given to page 0: for example, a 10-page file with no detected
        // start becomes one segment with confidence 0.45.
        if (segments.Count == 1 && pages.Count > 1)
        {
            // 整份只切出一段 = 通篇没找到任何边界。这种情况下返回一段但降低置信度，
            // 让它进待确认队列；也可能扫描件完全没文字，此时应由 OCR 兜底后再来。
            segments[0].Confidence = 0.45;
            segments[0].Reasons.Add("全文件未找到可靠边界，已整份保留；若实际含多张单据请手动切分");
        }

        return new SplitPlan
        {
            Segments = segments,
            Pages = pages,
            Strategy = overallStrategy
        };
    }

    /// <summary>
    /// Rules run in order and the first match wins, so a continuation mark overrides even a
    /// first-page label.
    /// </summary>
    private static Decision Decide(PageFeature prev, PageFeature cur)
    {
        // 一个完全没有文字、也没有页码标记的页（常见于空白页、盖章附件页）
        // 不值得单独成段。
        if (cur.Lines.Count < 2 && cur.LabelPageNumber is null)
        {
            return Decision.No("页面几乎无内容，视为附件或空白页");
        }

        if (cur.HasContinuationMark)
        {
            return Decision.No("出现续页标记");
        }

        // A. 关键强信号：本页页码就是第 1 页
        if (cur.LabelPageNumber == 1 && cur.LabelPageCount > 1)
        {
            return Decision.Yes(0.97, SplitStrategy.PageLabel, $"页码显示为第 1 页 / 共 {cur.LabelPageCount} 页");
        }
        // A null label fails this pattern, so only a real page number of 2 or more blocks a split
        // before document numbers are compared.
        if (cur.LabelPageNumber is > 1)
        {
            return Decision.No($"页码显示为第 {cur.LabelPageNumber} 页");
        }

        // B. 单据号变化：两页都具备单据号、且互不相交 → 新单据
        var prevNos = prev.DocumentNumbers.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var curNos = cur.DocumentNumbers.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // If either page has no document numbers, this rule is skipped and only the total-line
        // rule can still start a segment.
        if (curNos.Count > 0 && prevNos.Count > 0)
        {
            // Matching ignores case, and a single shared number is enough to treat the page as a
            // continuation.
            if (!prevNos.Overlaps(curNos))
            {
                return Decision.Yes(0.88, SplitStrategy.DocumentNumberChange,
                    $"单据编号由 {string.Join('/', prevNos)} 变为 {string.Join('/', curNos)}");
            }
            return Decision.No("单据编号与上一页相同");
        }

        // C. 版式启发式（兜底，且是供应商混合 PDF / 扫描件的主力）：
        // 「上一页刚结束（出现合计行）」→ 当前页很可能是新单据的首页。
        if (prev.HasStrongTotalLine)
        {
            return Decision.Yes(0.8, SplitStrategy.LayoutHeuristic, "上一页底部出现价税合计，说明该单据已结束");
        }

        return Decision.No("证据不足，按续页处理");
    }

    /// <summary>
    /// 把「段起点下标列表」折叠成段。全部切分策略的共同出口，便于边界编辑后重算。
    /// </summary>
    public static IReadOnlyList<Segment> BuildSegments(IReadOnlyList<PageFeature> pages, IReadOnlyList<int> starts)
    {
        if (pages.Count == 0 || starts.Count == 0)
        {
            return [];
        }

        // The starts are copied so the page cap can insert extra starts; the loop bound reads
        // cuts.Count on every pass, so those inserted starts are visited.
        var cuts = starts.ToList();
        var segments = new List<Segment>(cuts.Count);
        for (var segIdx = 0; segIdx < cuts.Count; segIdx++)
        {
            // The end is clamped to at least begin, so every segment covers one page or more.
            var begin = Math.Clamp(cuts[segIdx], 0, pages.Count - 1);
            var end = segIdx + 1 < cuts.Count
                ? Math.Clamp(cuts[segIdx + 1] - 1, begin, pages.Count - 1)
                : pages.Count - 1;

            // 防止巨型误切片：超出的页另起一段，不丢页
            if (end - begin + 1 > MaxPagesPerDocument)
            {
                // For example, begin 10 with 75 remaining pages gives end 69, which is 60 pages,
                // and pages 70–84 start the next segment.
                end = begin + MaxPagesPerDocument - 1;
                // The inserted start is visited as the next segment, and it is split again if it
                // is still over the cap.
                cuts.Insert(segIdx + 1, end + 1);
            }

            var segment = BuildSegment(pages, begin, end);
            segment.SuggestedFileName = Output.FileNameBuilder.Build(segment, "{date}_{no}");
            segments.Add(segment);
        }
        return segments;
    }

    private static Segment BuildSegment(IReadOnlyList<PageFeature> pages, int begin, int end)
    {
        // The slice is inclusive on both ends, so begin 3 and end 5 give three pages.
        var slice = pages.Skip(begin).Take(end - begin + 1).ToList();

        // Ties keep the order in which numbers first appear, and each group's key is that
        // first-seen spelling.
        var mostCommonNo = slice
            .SelectMany(p => p.DocumentNumbers)
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();

        // 日期取段内第一个含日期页面上的第一个日期。
        var date = slice.FirstOrDefault(p => p.Dates.Count > 0)?.Dates.FirstOrDefault();

        // 金额优先取最靠后页面的主金额（合计通常在末页），否则取全段最大的正金额。
        decimal? amount = null;
        // Scanning backward means the last page that has a primary amount wins, even over larger
        // amounts earlier in the segment.
        for (var i = slice.Count - 1; i >= 0; i--)
        {
            if (slice[i].PrimaryAmount is { } v) { amount = v; break; }
        }
        if (amount is null)
        {
            // DefaultIfEmpty(0m) lets Max run when there are no amounts; a maximum of zero or less
            // leaves the amount null.
            var max = slice.SelectMany(p => p.Amounts).DefaultIfEmpty(0m).Max();
            if (max > 0) amount = max;
        }

        return new Segment
        {
            StartPage = begin,
            EndPage = end,
            DocumentNumber = mostCommonNo,
            Date = date,
            Amount = amount
        };
    }

    /// <summary>
    /// Confidence is 0 for every No result, and No always uses the Fallback strategy.
    /// </summary>
    private readonly record struct Decision(bool IsStart, double Confidence, SplitStrategy Strategy, string Reason)
    {
        public static Decision No(string reason) => new(false, 0, SplitStrategy.Fallback, reason);
        public static Decision Yes(double confidence, SplitStrategy strategy, string reason) => new(true, confidence, strategy, reason);
    }
}

/*
 * Pulls document numbers, dates, amounts and page labels out of page text with static regexes that
 * R builds once with shared options. Each extractor is a pure function of its input; dates,
 * primary amounts and page labels fall back to weaker patterns only when stronger ones yield
 * nothing. Numbers and dates are deduplicated per call through a case-insensitive seen set, and
 * dates come back as yyyy-MM-dd text.
 */
using System.Text.RegularExpressions;

namespace PdfSift.Core.Detection;

/// <summary>
/// 中文票据/单证场景的抽取规则。纯函数、无状态——它们只回答“这一行文本里
/// 有没有……”，不知道“续”“新单证”之类的决策；把两边分开，规则才能独立测试。
/// </summary>
public static class DocumentPatterns
{
    /// <summary>
    /// Multiline makes ^ and $ match at every line break, so anchored alternatives such as ^INVOICE
    /// or cont.$ work inside multi-line page text.
    /// </summary>
    static Regex R(string p, RegexOptions extra = RegexOptions.None)
        => new(p, RegexOptions.Compiled | RegexOptions.IgnoreCase
                       | RegexOptions.Multiline | extra);

    // ---------- 页码 / 份数 ----------

    /// <summary>“第2页，共3页”，常被拆成两行。</summary>
    public static readonly Regex LabelCn = R(@"第\s*(\d{1,3})\s*页\s*[，,、]?\s*(?:共|/)\s*(\d{1,3})\s*页");

    /// <summary>“Page 2 of 3”。</summary>
    public static readonly Regex LabelEn = R(@"Page\s*(\d{1,3})\s*(?:of|/)\s*(\d{1,3})");

    /// <summary>
    /// 页脚的“2/3”。“2/3”也可以是税率、是比例、是日期（2024/1/3），
    /// 也可以只是编号里的一段。这是最弱的证据。
    /// </summary>
    public static readonly Regex LabelSlash = R(@"(?<![\d/])(\d{1,3})\s*/\s*(\d{1,3})(?![\d/])");

    // ---------- 单证号 ----------

    /// <summary>“发票号码：1234567890”这种有锚点的写法。</summary>
    public static readonly Regex NumberCn = R(@"(?:发票号码|发票号|票据号码|单据编号|凭证号|单号|编号)\s*[:：]?\s*([0-9A-Za-z][0-9A-Za-z\-]{5,23})");

    /// <summary>
    /// Accepts labels like Invoice No., Inv# or Doc Number:, and its capture may be 4 to 24
    /// characters, shorter than the 6 to 24 that NumberCn allows.
    /// </summary>
    public static readonly Regex NumberEn = R(@"\b(?:Invoice|Inv|Bill|Doc)[\s.\-]*(?:No|Number|#)\s*[:：.#]?\s*([0-9A-Za-z][0-9A-Za-z\-]{3,23})");

    /// <summary>
    /// 数字<b>在前</b>，标签在后（“12345678\n发票号码”）。只认这些后置标签，
    /// 其他游离的数字一律不猜。
    /// </summary>
    public static readonly Regex NumberBeforeLabel = R(@"(?<!\d)(\d{8,20})\s*(?:发票号码|发票号|票据号码|单据编号|凭证号)");

    /// <summary>
    /// 发票代码（10~12 位，常和号码成对出现）。标签可以在数字之前，也可以在之后；
    /// 数字前面不能紧挨着别的数字。
    /// </summary>
    public static readonly Regex InvoiceCode = R(@"(?:^|[^\d])(?:发票代码\s*[:：]?\s*(\d{10,12})|(\d{10,12})\s*发票代码)");

    // ---------- 日期 ----------

    public static readonly Regex DateCn = R(@"(20\d{2})\s*[-/年.]\s*(\d{1,2})\s*[-/月.]\s*(\d{1,2})");

    /// <summary>20260115 这种无分隔的 8 位写法，常见于单号里混着日期。</summary>
    public static readonly Regex DateCompact = R(@"(?<!\d)(20\d{2})(\d{2})(\d{2})(?!\d)");

    /// <summary>年、月、日之间最多隔 4 个非数字字符的宽松写法，只用在带“日期”字样的行上。</summary>
    public static readonly Regex DateLoose = R(@"(?<!\d)(20\d{2})\D{0,4}(\d{1,2})\D{0,4}(\d{1,2})(?!\d)");

    public static readonly Regex DateLineHint = R(@"开票日期|填开日期|制单日期|日期");

    // ---------- 金额 ----------

    // 分组 1 是可选的货币符号（¥ ￥ $，后面最多一个空白），分组 2 是整数部分
    // （可带千分位逗号），分组 3 是两位小数。
    public static readonly Regex Amount = R(@"([¥￥$]\s?)?(\d{1,3}(?:,\d{3})+|\d+)"
                                   + @"\.(\d{2})(?!\d)");

    public static readonly Regex AmountLabelStrong = R(@"价税合计|（小写）|\(小写\)|小写|票价|总金额|Grand\s*Total|Total\s*Amount|Amount\s*Due");

    public static readonly Regex AmountLabelWeak = R(@"合计|小计|总价|(?<![\w])Total(?![\w])");

    // ---------- 页眉是不是“新单证的第一页” ----------

    public static readonly Regex StrongTotalWord =
        R(@"价税合计|合计金额|金额合计|总计|应付金额|实付金额|价税总计|Grand\s*Total|Total\s*Amount|Amount\s*Due|Balance\s*Due|(?<![\w])Total(?![\w])(?!\s*Pages)");

    public static readonly Regex WeakTotalWord =
        R(@"小计|Subtotal|余额|(?<![\w])Balance(?![\w])|合计");

    public static readonly Regex TotalWord =
        R(@"价税合计|合计金额|金额合计|合计|小计|总计|应付金额|实付|Total|Amount\s*Due|Grand\s*Total|Subtotal|Balance\s*Due");

    /// <summary>
    /// Under Multiline, ^INVOICE and ^TAX INVOICE hit only at a line start, while the other words
    /// hit anywhere in a line.
    /// </summary>
    public static readonly Regex HeaderWord =
        R(@"增值税.*发票|电子发票|发票|送货单|出库单|发货单|销货清单|对账单|结算单|收据|报关单|运单|^INVOICE|^TAX\s+INVOICE|DELIVERY\s+NOTE|PACKING\s+LIST|STATEMENT|RECEIPT|BILL\s+OF|WAYBILL|PURCHASE\s+ORDER");

    /// <summary>“（续页）”“续：”“接上页”之类明示续页的写法。</summary>
    public static readonly Regex ContinuationWord =
        R(@"[（(]\s*续[页]?\s*[）)]|续页|接上页|承前页|(?<![\w])continued(?![\w])|\bcont'?d\b|\bcont\.\s*$");

    /// <summary>
    /// Lazily yields the combined code-number first, then every match of NumberCn,
    /// NumberBeforeLabel and NumberEn in that order; for 发票代码：1234567890，发票号码：00112233 it yields
    /// 1234567890-00112233 and then 00112233.
    /// </summary>
    public static IEnumerable<string> ExtractDocumentNumbers(string text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 发票代码 + 发票号码都是纯数字时，用横线连成一个号。
        var code = FirstGroup(InvoiceCode, text);
        var num = FirstGroup(NumberCn, text) ?? FirstGroup(NumberBeforeLabel, text);
        if (code is not null && num is not null && code.All(char.IsAsciiDigit) && num.All(char.IsAsciiDigit))
        {
            if (seen.Add(code + "-" + num)) yield return code + "-" + num;
        }

        foreach (var rx in new[] { NumberCn, NumberBeforeLabel, NumberEn })
        {
            foreach (Match m in rx.Matches(text))
            {
                // A capture can end in a hyphen, as in AB1234-, which trimming removes; values
                // left shorter than 4 characters are dropped, and the seen set skips repeats
                // regardless of case.
                var v = m.Groups[1].Value.Trim('-', '.', ':');
                if (v.Length >= 4 && seen.Add(v)) yield return v;
            }
        }
    }

    /// <summary>
    /// 按正则分组顺序返回首个**成功且非空**的分组——`(a)|(b)` 这种写法里
    /// 只有一支会参与匹配。
    /// </summary>
    static string? FirstGroup(Regex rx, string text)
    {
        var m = rx.Match(text);
        if (!m.Success) return null;
        // For InvoiceCode the digits sit in group 2 when the label follows them, as in
        // 1234567890发票代码, leaving group 1 unmatched.
        for (var i = 1; i < m.Groups.Count; i++)
            if (m.Groups[i].Success && m.Groups[i].Value.Length > 0) return m.Groups[i].Value;
        return null;
    }

    public static IEnumerable<string> ExtractDates(string text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 先按完整的日期写法收。
        foreach (var rx in new[] { DateCn, DateCompact })
            foreach (Match m in rx.Matches(text))
                if (TryDate(m, seen, out var d)) yield return d;
        if (seen.Count > 0) yield break;
        // 一个都没有时，只在**带“日期”字样的行**上才放宽分隔符——否则
        // “2025 … 2 … 22”这类数字会组出假日期。
        foreach (var line in text.Split('\n'))
        {
            // For 日期 2025_02_22 the strict forms fail on the underscores, and DateLoose on this
            // line gives 2025-02-22.
            if (!DateLineHint.IsMatch(line)) continue;
            foreach (Match m in DateLoose.Matches(line))
                if (TryDate(m, seen, out var d)) yield return d;
            if (seen.Count > 0) break;
        }
    }

    static bool TryDate(Match m, HashSet<string> seen, out string normalized)
    {
        normalized = "";
        if (!int.TryParse(m.Groups[1].Value, out var y) || !int.TryParse(m.Groups[2].Value, out var mo)
         || !int.TryParse(m.Groups[3].Value, out var d)) return false;
        // Day is checked only against 1 to 31, not against the month's length.
        if (y is < 2000 or > 2099 || mo is < 1 or > 12 || d is < 1 or > 31) return false;
        // 2025/2/3 becomes 2025-02-03, so different spellings of one date collapse in the seen
        // set.
        normalized = $"{y:0000}-{mo:00}-{d:00}";
        return seen.Add(normalized);
    }

    public static IEnumerable<decimal> ExtractAmounts(string text)
    {
        // Only values with exactly two decimals match, so 12.345 yields nothing; zero amounts are
        // dropped.
        foreach (Match m in Amount.Matches(text))
        {
            var v = ParseAmount(m);
            if (v is > 0) yield return v.Value;
        }
    }

    /// <summary>最可能的“总额”：先认强标签（价税合计/小写/总金额/Grand Total…），找不到再认弱标签（合计/小计/总价/Total）。</summary>
    public static decimal? ExtractPrimaryAmount(IReadOnlyList<string> lines)
        => ScanLabeledAmount(lines, AmountLabelStrong) ?? ScanLabeledAmount(lines, AmountLabelWeak);

    static decimal? ScanLabeledAmount(IReadOnlyList<string> lines, Regex label)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            if (!label.IsMatch(lines[i])) continue;
            if (PickNearestAmount(lines[i], label) is { } amt) return amt;
            // With no amount on the label line, only the next line's first amount is taken, and
            // only if it carries a currency sign: 价税合计（大写） followed by ¥1,130.00 gives 1130.00.
            if (i + 1 < lines.Count)
            {
                var m = Amount.Match(lines[i + 1]);
                if (m.Success && m.Groups[1].Value.Trim().Length > 0) return ParseAmount(m);
            }
        }
        return null;
    }

    /// <summary>
    /// 一行里可能挤着好几个金额。“￥1,234.56    小计 ￥2,345.67”这种行上真正的
    /// 总计是右边那个。
    /// 优先级：标签之后出现的第一个金额 > 标签之前出现的最后一个 >
    /// 行上只剩一个就用它 > 最后一个。
    /// </summary>
    static decimal? PickNearestAmount(string line, Regex label)
    {
        var amts = Amount.Matches(line).Cast<Match>().Select(m => (m, v: ParseAmount(m))).Where(x => x.v is not null).ToList();
        if (amts.Count == 0) return null;
        if (amts.Count == 1) return amts[0].v;
        var labels = label.Matches(line).Cast<Match>().ToList();
        // Max and Min never see an empty list because the caller only gets here after
        // label.IsMatch on the same line; after is where the last label ends, before where the
        // first starts.
        var after = labels.Max(l => l.Index + l.Length);
        var before = labels.Min(l => l.Index);
        foreach (var (m, v) in amts) if (m.Index >= after) return v;
        for (var i = amts.Count - 1; i >= 0; i--) if (amts[i].m.Index + amts[i].m.Length <= before) return amts[i].v;
        // Reached when every amount lies between label matches, e.g. 合计 1.00 2.00 合计 returns 2.00.
        return amts[^1].v;
    }

    /// <summary>
    /// Commas are removed and the parts rejoined with a dot under the invariant culture, so
    /// ¥1,234.56 parses as 1234.56 whatever the machine's locale.
    /// </summary>
    static decimal? ParseAmount(Match m)
        => decimal.TryParse(m.Groups[2].Value.Replace(",", "") + "." + m.Groups[3].Value,
               System.Globalization.NumberStyles.Number,
               System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>“第3页，共5页”“Page 1 of 2”。</summary>
    public static (int? PageNumber, int? PageCount) ExtractPageLabel(string text)
    {
        // “2/3”最弱：只在中英文写法都没有时才用，且总页数不超过 50。
        var m = LabelCn.Match(text);
        // LabelCn's whitespace also spans line breaks, so 第2页 and 共3页 on separate lines still pair
        // up; English is tried only if no Chinese label matched at all.
        if (!m.Success) m = LabelEn.Match(text);
        // A count of 1 is rejected, so single-page labels fall through; 第2页，共3页 gives (2, 3).
        if (m.Success
         && int.TryParse(m.Groups[1].Value, out var cur)
         && int.TryParse(m.Groups[2].Value, out var tot)
         && tot > 1 && cur >= 1 && cur <= tot)
            return (cur, tot);

        // The lookarounds reject a pair touching digits or slashes, so 2024/1/3 yields nothing,
        // and 7/100 fails the 50-page cap.
        m = LabelSlash.Match(text);
        if (m.Success
         && int.TryParse(m.Groups[1].Value, out var c)
         && int.TryParse(m.Groups[2].Value, out var t)
         && t > 1 && t <= 50 && c >= 1 && c <= t)
            return (c, t);

        return (null, null);
    }
}

/*
 * Turns each PDF page into a PageFeature: PdfPig words are grouped into top-to-bottom text lines,
 * and DocumentPatterns then scans those lines for numbers, dates, page labels, header, total and
 * continuation words, and amounts. Both entry points open a PdfDocument and pass it to
 * ExtractCore, which yields one feature per page. A page that fails to load becomes an empty
 * feature, and a page whose words fail to group gets no lines, so the remaining pages are still
 * processed.
 */
using System.Text;
using System.Text.RegularExpressions;
using PdfSift.Core.Detection;
using PdfSift.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace PdfSift.Core.Extraction;

/// <summary>
/// 用 PdfPig 提取每页文本特征。给 Detection 引擎消费。
/// 对外提供文件路径和字节流两个入口。
/// </summary>
public static class PageFeatureExtractor
{
    // 两个词同一水平带内判为同一行
    private const double LineTolerance = 2.5;

    /// <summary>
    /// 提取一个 PDF 每页的特征。路径直读（测试方便）。
    /// 生产端需要从字节流读时，用 <see cref="Extract(Stream, bool)"/> 版本。
    /// </summary>
    public static IReadOnlyList<PageFeature> Extract(string pdfPath)
    {
        using var doc = PdfDocument.Open(pdfPath);
        return ExtractCore(doc);
    }

    /// <summary>字节流入口 —— PDF 由调用方从 ZIP 内存读出成 Memory&lt;byte&gt; 后传入。</summary>
    public static IReadOnlyList<PageFeature> Extract(Stream stream, bool leaveOpen = false)
    {
        using var doc = PdfDocument.Open(stream);
        return ExtractCore(doc);
    }

    private static List<PageFeature> ExtractCore(PdfDocument doc)
    {
        var list = new List<PageFeature>(doc.NumberOfPages);
        // PdfPig pages are one-based, so i - 1 gives the zero-based PageIndex, and a document with
        // no pages yields an empty list.
        for (int i = 1; i <= doc.NumberOfPages; i++)
        {
            Page page;
            try { page = doc.GetPage(i); }
            catch { list.Add(Empty(i - 1)); continue; }  // 单页读不了不中断

            List<string> lines;
            try { lines = BuildLines(page); }
            catch { lines = new List<string>(); }

            var text = string.Join("\n", lines);
            // 页码标签一般在页脚，先看页尾（末 6 行），找不到再看全文 —— 页尾优先
            string tail = string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 6)));
            string head = string.Join("\n", lines.Take(6));
            string band = string.Join("\n", lines.Skip((int)(lines.Count * 0.55)));  // 页尾 45%，宽松取到「本页金额/备注」靠下行
            var label = DocumentPatterns.ExtractPageLabel(tail);
            if (label.PageNumber == null) label = DocumentPatterns.ExtractPageLabel(text);

            // Numbers, dates and amounts are capped at 4, 3 and 5 items, with amounts sorted
            // largest first. HasTextLayer needs at least 10 characters after trimming.
            list.Add(new PageFeature
            {
                PageIndex = i - 1,
                Lines = lines,
                Text = text,
                DocumentNumbers = DocumentPatterns.ExtractDocumentNumbers(text).Take(4).ToList(),
                Dates = DocumentPatterns.ExtractDates(text).Take(3).ToList(),
                LabelPageNumber = label.PageNumber,
                LabelPageCount = label.PageCount,
                HasHeader = DocumentPatterns.HeaderWord.IsMatch(head)
                            || lines.Take(3).Any(l => DocumentPatterns.HeaderWord.IsMatch(l.Trim())),
                HasTotalLine = DocumentPatterns.TotalWord.IsMatch(band),
                HasStrongTotalLine = DocumentPatterns.StrongTotalWord.IsMatch(band),
                HasContinuationMark = DocumentPatterns.ContinuationWord.IsMatch(text),
                Amounts = DocumentPatterns.ExtractAmounts(text).OrderByDescending(a => a).Take(5).ToList(),
                PrimaryAmount = DocumentPatterns.ExtractPrimaryAmount(lines),
                HasTextLayer = text.Trim().Length >= 10,
            });
        }
        return list;
    }

    /// <summary>
    /// Lines and Text are set to empty values; every other member keeps PageFeature's defaults.
    /// </summary>
    private static PageFeature Empty(int index) => new()
    {
        PageIndex = index,
        Lines = Array.Empty<string>(),
        Text = string.Empty,
        HasTextLayer = false,
    };

    /// <summary>
    /// 把词块按水平带聚成行。
    /// 行按 Y 从上到下（近顶端优先 —— 页眉特征看的是行首附近）。
    /// 行内词按 X 从左到右。
    /// </summary>
    private static List<string> BuildLines(Page page)
    {
        // The grouping loop below relies on this top-to-bottom order, because it compares each
        // word only with the current line's first baseline.
        var words = page.GetWords()
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderByDescending(w => w.BoundingBox.Bottom)   // PDF 坐标：Y 越大越靠上 → 从上往下
            .ThenBy(w => w.BoundingBox.Left)
            .ToList();

        var lines = new List<string>();
        var current = new List<Word>();
        double? currentY = null;

        // 同一行的词底边可能略有高低，排序后未必从左到右，所以成行时再按 X 排一次。
        void Flush()
        {
            var sb = new StringBuilder();
            foreach (var word in current.OrderBy(x => x.BoundingBox.Left)) AppendWord(sb, word.Text);
            lines.Add(Normalize(sb.ToString()));
            current.Clear();
        }

        foreach (var w in words)
        {
            var y = w.BoundingBox.Bottom;
            // A word 10 units high gives a tolerance of 4.0; a word 5 units high stays at the 2.5
            // floor.
            var tol = Math.Max(LineTolerance, w.BoundingBox.Height * 0.4);

            if (currentY is null)
            {
                // currentY stays at the first word's Bottom while the line grows, so a drifting
                // baseline is always measured against that first word.
                currentY = y;
                current.Add(w);
                continue;
            }
            if (Math.Abs(currentY.Value - y) <= tol)
            {
                current.Add(w);
            }
            else
            {
                Flush();
                current.Add(w);
                currentY = y;
            }
        }
        // The last line has no following word to trigger Flush, so it is flushed here.
        if (current.Count > 0) Flush();

        return lines.Where(l => l.Length > 0).ToList();
    }

    /// <summary>
    /// 把词追加到行里：
    /// - 中文/日文/全角标点与相邻的词之间不补空格（中文 PDF 里每个字常被切成独立词块，
    ///   直接拼会变成「增 值 税 发 票」这种鬼样）
    /// - 其他情况保留单空格分隔
    /// </summary>
    private static void AppendWord(StringBuilder sb, string word)
    {
        if (sb.Length == 0) { sb.Append(word); return; }
        // Example: 税 after 值 gets no space, Total after Invoice gives Invoice Total, and no space
        // is added after trailing whitespace.
        char last = sb[^1], first = word[0];
        if (!IsCjk(last) && !IsCjk(first) && !char.IsWhiteSpace(last))
            sb.Append(' ');
        sb.Append(word);
    }

    private static bool IsCjk(char c) => c is >= '一' and <= '鿿'     // 基本汉字
                                              or >= '㐀' and <= '䶿'  // 扩展 A
                                              or >= '　' and <= '〿'  // 日文标点、全角空格
                                              or >= '\uFF00' and <= '\uFFEF';  // 全角/半角字符

    /// <summary>
    /// Collapses runs of whitespace into one space and trims both ends.
    /// </summary>
    private static string Normalize(string s) => Regex.Replace(s, @"\s{2,}", " ").Trim();
}

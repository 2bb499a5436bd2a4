/*
 * Builds multi-document PDF bundles from the first pages of real invoice PDFs, interleaved with
 * synthetic multi-page invoices drawn with PdfSharp. It then runs the page feature extractor and
 * split planner over each bundle and compares the segments with what was put in. Each Build method
 * records an ordered list of entries, one per expected document with its expected page count.
 * Materialize writes the PDF and drops entries whose page could not be imported, so the
 * expectations stay aligned with the pages actually present. Check pairs segments with entries by
 * position and compares page counts and, for synthetic entries, document numbers. Results go to
 * the console, a manifest.csv in the output directory and the exit code.
 */
using System.Text;
using PdfSift.Core.Analysis;
using PdfSift.Core.Extraction;
using PdfSift.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfSift.Cli;

/// <summary>
/// 用真实发票页面拼装"整月归档 PDF"，并逐一校验切分结果。
/// </summary>
/// <remarks>
/// 真实页面保留原样，合成页面只承载**真实单据里没有、但校验逻辑必须面对的**
/// 两类边界：带"第 N 页 共 M 页"页脚的单据、完全不带页脚的单据。
/// </remarks>
internal static class Corpus
{
    /// <summary>
    /// Returns 1 when the source directory is missing, 2 when any bundle fails its check, and 0
    /// when all pass.
    /// </summary>
    public static int Run(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        var src = Pack.SourceDir(args);
        var outDir = "out/corpus";
        // Stops one short of the end so a trailing "-o" with no value is ignored; when the flag
        // appears more than once, the last one wins.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] is "-o" or "--out") outDir = args[i + 1];

        if (src is null || !Directory.Exists(src))
        {
            Console.WriteLine("用法: pdfsift corpus <真实发票目录> [-o 输出目录]");
            return 1;
        }
        Directory.CreateDirectory(outDir);
        // Must run before the Build calls, because drawing synthetic pages goes through F, which
        // reads the family chosen here.
        EnsureFont();

        // Sorting by file name, ignoring case, keeps the real-page indexes used below stable
        // between runs. IsReadable only requires that the file can be opened and is not empty. A
        // file that fails to parse as a PDF is skipped later, in Materialize, and its entries are
        // dropped.
        var real = Directory.GetFiles(src, "*.pdf").Where(IsReadable)
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();

        // The file names run A to F, but in this list D is the duplicates bundle and E the
        // unnumbered-continuation one; checks and the manifest follow this list order.
        var bundles = new List<Bundle>
        {
            BuildLabeled(outDir, real),
            BuildContinuation(outDir, real),
            BuildSilent(outDir, real),
            BuildDuplicates(outDir, real),
            BuildNoNumberOnContinuation(outDir, real),
            BuildWholeMonth(outDir, real),
        };

        Console.WriteLine();
        Console.WriteLine($"语料已生成于 {Path.GetFullPath(outDir)}");
        Console.WriteLine(new string('═', 90));

        var ok = true;
        // The non-short-circuit &= means Check still runs, and prints its report, for every bundle
        // after an earlier failure.
        foreach (var b in bundles) ok &= Check(b);

        Console.WriteLine(new string('═', 90));
        Console.WriteLine(ok
            ? "结论：全部通过。跨页单据的边界没有被切坏。"
            : "结论：存在切分错误，见上面 FAIL 行。");
        WriteManifest(outDir, bundles);
        return ok ? 0 : 2;
    }

    // ── 语料构造 ───────────────────────────────────────────────

    /// <summary>带"第 N 页 共 M 页"页脚的单据。</summary>
    private static Bundle BuildLabeled(string outDir, List<string> real)
    {
        var docs = new[]
        {
            new SynthDoc("26117000000698174133", "2026年09月02日", "样例商贸集团",
                "滴滴出行科技有限公司", ["*运输服务*客运服务费", "*运输服务*客运服务费", "*运输服务*客运服务费"], 418.60m, 4, Footer.PageLabel),
            new SynthDoc("26442000004793494726", "2026年09月05日", "样例商贸集团",
                "深圳市宝安区福永苏雅阁酒店", ["*住宿服务*住宿服务", "*住宿服务*住宿服务"], 1380.00m, 3, Footer.PageLabel),
            new SynthDoc("26959124655000024185", "2026年09月11日", "样例商贸集团",
                "中国铁路广州局集团有限公司", ["*运输服务*铁路旅客运输"], 336.00m, 2, Footer.PageLabel),
        };
        var entries = new List<Entry>();
        // Real pages are taken by fixed index into the sorted list, and AddReal wraps indexes, so
        // with only three files index 3 reuses the first file.
        Add(entries, docs[0]); AddReal(entries, real, 0); AddReal(entries, real, 1);
        Add(entries, docs[1]); AddReal(entries, real, 2);
        Add(entries, docs[2]); AddReal(entries, real, 3); AddReal(entries, real, 4);
        return Materialize("A_带页码", Path.Combine(outDir, "A_带页码.pdf"), entries);
    }

    /// <summary>带"续页"标记的单据：标记**只出现在第二页**。</summary>
    private static Bundle BuildContinuation(string outDir, List<string> real)
    {
        var docs = new[]
        {
            new SynthDoc("26117000000698174199", "2026年09月18日", "样例商贸集团",
                "福建炼化销售有限公司", ["*石油制品*95号汽油", "*石油制品*95号汽油", "*石油制品*95号汽油"], 1268.40m, 3, Footer.ContinuationMark),
            new SynthDoc("26442000004793494888", "2026年09月22日", "样例商贸集团",
                "深圳市宝安区福永苏雅阁酒店", ["*住宿服务*住宿服务", "*住宿服务*住宿服务", "*住宿服务*住宿服务"], 2260.00m, 4, Footer.ContinuationMark),
        };
        var entries = new List<Entry>();
        AddReal(entries, real, 5);
        Add(entries, docs[0]); AddReal(entries, real, 6);
        Add(entries, docs[1]); AddReal(entries, real, 7); AddReal(entries, real, 8);
        return Materialize("B_续页标记", Path.Combine(outDir, "B_续页标记.pdf"), entries);
    }

    /// <summary>完全没有页脚的单据：核心场景。</summary>
    private static Bundle BuildSilent(string outDir, List<string> real)
    {
        var docs = new[]
        {
            new SynthDoc("26512000000087654321", "2026年09月26日", "样例商贸集团",
                "广州白云山医药销售有限公司", ["*医药*中成药", "*医药*中成药", "*医药*中成药", "*医药*中成药"], 5742.00m, 4, Footer.Silent),
            new SynthDoc("26512000000087654322", "2026年09月28日", "样例商贸集团",
                "东莞市长安恒顺五金厂", ["*金属制品*五金件", "*金属制品*五金件"], 896.00m, 3, Footer.Silent),
        };
        var entries = new List<Entry>();
        AddReal(entries, real, 9);
        Add(entries, docs[0]); AddReal(entries, real, 10);
        Add(entries, docs[1]); AddReal(entries, real, 11);
        return Materialize("C_无标记", Path.Combine(outDir, "C_无标记.pdf"), entries);
    }

    /// <summary>续页**不重复编号**的单据：真实归档里最常见的一种——左上角那一行只在首页出现。</summary>
    private static Bundle BuildNoNumberOnContinuation(string outDir, List<string> real)
    {
        var docs = new[]
        {
            new SynthDoc("26512000000099887766", "2026年09月29日", "样例商贸集团",
                "佛山市顺德区精达模具有限公司", ["*金属制品*模具配件", "*金属制品*模具配件", "*金属制品*模具配件"], 6800.00m, 3, Footer.Silent,
                NumberOnEveryPage: false),
            new SynthDoc("26512000000099887767", "2026年09月30日", "样例商贸集团",
                "福建炼化销售有限公司", ["*石油制品*0号柴油", "*石油制品*0号柴油"], 1890.00m, 4, Footer.Silent,
                NumberOnEveryPage: false),
        };
        var entries = new List<Entry>();
        // Indexes 24 to 27 are distinct files only when there are at least 28 readable files; with
        // ten files, index 24 resolves to real[4].
        AddReal(entries, real, 24);
        Add(entries, docs[0]); AddReal(entries, real, 25);
        Add(entries, docs[1]); AddReal(entries, real, 26); AddReal(entries, real, 27);
        return Materialize("E_续页无号码", Path.Combine(outDir, "E_续页无号码.pdf"), entries);
    }

    /// <summary>一整月的乱序混排——会计实际使用的形态。</summary>
    private static Bundle BuildWholeMonth(string outDir, List<string> real)
    {
        var labeled = new Dictionary<int, SynthDoc>
        {
            [4] = new("26512000000011223344", "2026年09月06日", "样例商贸集团",
                "深圳市宝安区福永苏雅阁酒店", ["*住宿服务*住宿服务", "*住宿服务*住宿服务"], 920.00m, 3, Footer.PageLabel),
            [14] = new("26512000000011223355", "2026年09月16日", "样例商贸集团",
                "东莞市长安恒顺五金厂", ["*金属制品*五金件", "*金属制品*五金件", "*金属制品*五金件"], 4380.00m, 4, Footer.ContinuationMark),
            [26] = new("26512000000011223366", "2026年09月27日", "样例商贸集团",
                "广州白云山医药销售有限公司", ["*医药*中成药"], 1260.00m, 2, Footer.Silent,
                NumberOnEveryPage: false),
        };
        var entries = new List<Entry>();
        // Each synthetic document goes directly after the real page whose index is its dictionary
        // key.
        for (var i = 0; i < real.Count; i++)
        {
            AddReal(entries, real, i);
            if (labeled.TryGetValue(i, out var doc)) Add(entries, doc);
        }
        // Keys at or beyond the number of real files, such as 14 and 26 when there are only ten,
        // are appended at the end in key order; with no real files, the three synthetic documents
        // make up the whole bundle.
        foreach (var kv in labeled.Where(kv => kv.Key >= real.Count).OrderBy(kv => kv.Key)) Add(entries, kv.Value);
        return Materialize("F_整月混排", Path.Combine(outDir, "F_整月混排.pdf"), entries);
    }

    /// <summary>顺序打乱 + 结尾重复几页：检验"同号码去重"与边界判定的组合。</summary>
    private static Bundle BuildDuplicates(string outDir, List<string> real)
    {
        // Indexes 3 and 12 occur twice, and each occurrence becomes its own one-page entry, so
        // Check expects fifteen one-page segments here, not thirteen.
        var order = new[] { 12, 3, 13, 3, 14, 15, 16, 17, 18, 12, 19, 20, 21, 22, 23 };
        var entries = new List<Entry>();
        foreach (var i in order) AddReal(entries, real, i);
        return Materialize("D_打乱含重复", Path.Combine(outDir, "D_打乱含重复.pdf"), entries);
    }

    /// <summary>
    /// A synthetic entry expects exactly spec.Pages pages, which is the number DrawSynthDoc draws
    /// for it.
    /// </summary>
    private static void Add(List<Entry> entries, SynthDoc doc)
        => entries.Add(new Entry("synth", null, doc, doc.Pages, $"合成单据 {doc.No}"));

    private static void AddReal(List<Entry> entries, List<string> real, int index)
    {
        // Only the first page of a real file is imported, hence the fixed expectation of one page;
        // with an empty list nothing is added, so a bundle may hold only synthetic documents or
        // nothing at all.
        if (real.Count == 0) return;
        var f = real[index % real.Count];
        entries.Add(new Entry("real", f, null, 1, Path.GetFileNameWithoutExtension(f)));
    }

    private static Bundle Materialize(string name, string path, List<Entry> entries)
    {
        using var dst = new PdfDocument();
        // Iterates over a copy because the catch branch removes from entries during the loop.
        foreach (var e in entries.ToList())
        {
            if (e.Kind == "real" && e.SourcePath is not null)
            {
                try
                {
                    using var src = PdfReader.Open(e.SourcePath, PdfDocumentOpenMode.Import);
                    dst.AddPage(src.Pages[0]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  ! 跳过 {Path.GetFileName(e.SourcePath)}：{ex.GetType().Name}");
                    entries.Remove(e);  // 没有这一页，也就不期望它
                }
            }
            else if (e.Doc is not null)
            {
                DrawSynthDoc(dst, e.Doc);
            }
        }
        dst.Save(path);
        // Returns the same list, trimmed to the pages actually written, so Check and WriteManifest
        // see only what the PDF contains.
        return new Bundle(name, path, entries);
    }

    /// <summary>
    /// 绘制一张（可跨页的）合成单据。
    /// 版式刻意模仿真实乙联：首页带发票号码/开票日期/购销方/明细，末页带金额合计。
    /// 页脚按规格绘制，不带页脚时是 `Silent`。
    /// </summary>
    private static void DrawSynthDoc(PdfDocument doc, SynthDoc spec)
    {
        // 每页承载的明细行数，保证第二页开始就是"续页"
        var perPage = Math.Max(1, (int)Math.Ceiling((double)spec.Items.Length / Math.Max(1, spec.Pages - 1)));
        // perPage spreads the items over every page except the last, so with two or more pages the
        // last page never has items. For 3 items over 4 pages, perPage is ceil(3/3)=1: pages one
        // to three carry one item each and page four only the totals. For 3 items over 3 pages,
        // perPage is 2, giving 2, 1 and 0 items. The subtotal splits the amount evenly, so 418.60
        // over 4 pages gives 104.65 on each non-last page.
        var subtotal = Math.Round(spec.Amount / spec.Pages, 2);

        for (var p = 0; p < spec.Pages; p++)
        {
            var first = p == 0;
            var last = p == spec.Pages - 1;
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            using var gfx = XGraphics.FromPdfPage(page);
            var width = page.Width.Point;

            var y = 52.0;
            gfx.DrawString("电子发票（普通发票）", F(15, bold: true), XBrushes.Black,
                new XRect(42, y - 14, width - 84, 22), XStringFormats.TopRight);
            // 许多真实乙联**只在首页打印发票号码**——不含编号的单据必须靠推断配对
            if (spec.NumberOnEveryPage || first)
                gfx.DrawString($"发票号码：{spec.No}", F(8.5), XBrushes.Black,
                    new XRect(42, y + 6, width - 84, 14), XStringFormats.TopRight);
            // The date is printed on every page regardless of NumberOnEveryPage, so unnumbered
            // continuation pages still carry the first page's date.
            gfx.DrawString($"开票日期：{spec.Date}", F(8.5), XBrushes.Black,
                new XRect(42, y + 22, width - 84, 14), XStringFormats.TopRight);
            y += 52;
            // Positions are in points from the top: this rule is at 104, the buyer at 120, the
            // seller at 134, the column headings at 154 and the first item row at 176.
            gfx.DrawLine(new XPen(XColors.DimGray, 0.8), 42, y, width - 42, y);

            y += 16;
            gfx.DrawString($"购买方名称：{spec.Buyer}", F(8.5), XBrushes.Black, new XPoint(42, y));
            y += 14;
            gfx.DrawString($"销售方名称：{spec.Seller}", F(8.5), XBrushes.Black, new XPoint(42, y));

            y += 20;
            string[] head = ["项目名称", "规格型号", "单位", "数量", "单价", "金额", "税率/征收率", "税额"];
            // Column x positions line up one for one with head; item rows and the subtotal and
            // total lines reuse cols[0] and cols[5].
            double[] cols = [42, 232, 292, 327, 362, 427, 482, 532];
            for (var c = 0; c < head.Length; c++)
                gfx.DrawString(head[c], F(8, bold: true), XBrushes.Black, new XPoint(cols[c], y));
            y += 6;
            gfx.DrawLine(new XPen(XColors.LightGray, 0.6), 42, y, width - 42, y);

            y += 16;
            // Page 0 starts at item 0 and page p at perPage*p, so the pages split the items
            // without overlap; count is clamped to zero once start passes the end.
            var start = first ? 0 : perPage * p;
            var count = first ? Math.Min(perPage, spec.Items.Length) : Math.Min(perPage, Math.Max(0, spec.Items.Length - start));
            for (var i = 0; i < count; i++)
            {
                var name = spec.Items[(start + i) % spec.Items.Length];
                // Every line shows the same price, the amount spread evenly over the items: 418.60
                // over three items gives 139.53, with tax 139.53 × 0.06 = 8.3718, shown as 8.37.
                var unit = Math.Round(spec.Amount / Math.Max(1, spec.Items.Length), 2);
                gfx.DrawString(name, F(8.5), XBrushes.Black, new XPoint(cols[0], y));
                gfx.DrawString("", F(8.5), XBrushes.Black, new XPoint(cols[1], y));
                gfx.DrawString("次", F(8.5), XBrushes.Black, new XPoint(cols[2], y));
                gfx.DrawString("1", F(8.5), XBrushes.Black, new XPoint(cols[3], y));
                gfx.DrawString(Money(unit), F(8.5), XBrushes.Black, new XPoint(cols[4], y));
                gfx.DrawString(Money(unit), F(8.5), XBrushes.Black, new XPoint(cols[5], y));
                gfx.DrawString("6%", F(8.5), XBrushes.Black, new XPoint(cols[6], y));
                gfx.DrawString(Money(Math.Round(unit * 0.06m, 2)), F(8.5), XBrushes.Black, new XPoint(cols[7], y));
                y += 20;
            }

            // 合计区放**页底**，与真实单据一致——简单阅读顺序会把它甩到列表之后
            var bottom = page.Height.Point - 150.0;
            // On A4 (842 pt tall), bottom is 692 pt; each non-last page prints the even subtotal
            // there.
            if (!last)
            {
                gfx.DrawString("小计", F(8.5), XBrushes.Black, new XPoint(cols[0], bottom));
                gfx.DrawString($"¥ {Money(subtotal)}", F(8.5), XBrushes.Black, new XPoint(cols[5], bottom));
            }
            else
            {
                gfx.DrawString("合计", F(8.5), XBrushes.Black, new XPoint(cols[0], bottom));
                // The net total divides the gross amount by 1.06, matching the 6% rate on each
                // line: 418.60 / 1.06 = 394.9057, shown as 394.91.
                gfx.DrawString($"¥ {Money(Math.Round(spec.Amount / 1.06m, 2))}", F(8.5), XBrushes.Black, new XPoint(cols[5], bottom));
                bottom += 18;
                gfx.DrawString($"价税合计（大写）{CnAmount(spec.Amount)}", F(9, bold: true), XBrushes.Black, new XPoint(cols[0], bottom));
                gfx.DrawString($"（小写）¥{Money(spec.Amount)}", F(9, bold: true), XBrushes.Black, new XPoint(cols[5], bottom));
            }

            gfx.DrawString("开票人：张示例", F(8), XBrushes.Gray, new XPoint(42, page.Height.Point - 96));

            // Silent has no case, so those documents get no footer at all; the other two styles
            // place it 46 pt above the page bottom, centred across the full width.
            switch (spec.Footer)
            {
                case Footer.PageLabel:
                    gfx.DrawString($"第 {p + 1} 页 共 {spec.Pages} 页", F(8), XBrushes.Gray,
                        new XRect(0, page.Height.Point - 46, width, 14), XStringFormats.TopCenter);
                    break;
                case Footer.ContinuationMark:
                    // The mark is skipped on page one, so the first page of such a document looks
                    // like a single-page invoice.
                    if (!first)
                        gfx.DrawString("（续页）", F(8), XBrushes.Gray,
                            new XRect(0, page.Height.Point - 46, width, 14), XStringFormats.TopCenter);
                    break;
            }
        }
    }

    // ── 校验 ───────────────────────────────────────────────────

    private static bool Check(Bundle b)
    {
        Console.WriteLine();
        Console.WriteLine($"【{b.Name}】{Path.GetFileName(b.Path)}");

        // Reads the saved PDF back from disk, so the check runs on exactly what Materialize wrote.
        var feats = PageFeatureExtractor.Extract(b.Path);
        var plan = new SplitPlanner().Plan(feats);

        var expectedCounts = b.Entries.Select(e => e.ExpectedPages).ToList();
        var actualCounts = plan.Segments.Select(s => s.PageCount).ToList();

        // feats.Count is the number of pages the extractor found, which should equal the sum of
        // the expected counts.
        Console.WriteLine($"  期望 {expectedCounts.Count} 张单据 {feats.Count} 页：{Brief(expectedCounts)}");
        Console.WriteLine($"  实际 {actualCounts.Count} 张单据：{Brief(actualCounts)}");

        var match = true;
        // Compares only over the shorter list, and a difference in length is reported separately
        // below; once one boundary is off, later positions may also fail.
        for (var i = 0; i < Math.Min(expectedCounts.Count, actualCounts.Count); i++)
            if (expectedCounts[i] != actualCounts[i]) { match = false;
                Console.WriteLine($"  FAIL 第 {i + 1} 张：期望 {expectedCounts[i]} 页，实际 {actualCounts[i]} 页  {b.Entries[i].Label}"); }
        if (expectedCounts.Count != actualCounts.Count)
        {
            match = false;
            Console.WriteLine($"  FAIL 单据数不符：期望 {expectedCounts.Count}，实际 {actualCounts.Count}");
        }

        // 合成页面的编号应当被正确解析出来
        var numberFails = 0;
        // Segments are paired with entries by position; real entries carry no Doc and are skipped,
        // so only synthetic numbers are checked, and a missing number prints as "-".
        for (var i = 0; i < Math.Min(plan.Segments.Count, b.Entries.Count); i++)
        {
            var expected = b.Entries[i].Doc?.No;
            if (expected is null) continue;
            var actual = plan.Segments[i].DocumentNumber;
            if (actual != expected) { numberFails++; match = false;
                Console.WriteLine($"  FAIL 第 {i + 1} 张编号：期望 {expected}，实际 {actual ?? "-"}"); }
        }

        // numberFails counts only number mismatches, so a bundle that fails on page counts alone
        // reports zero here.
        Console.WriteLine(match
            ? $"  PASS {actualCounts.Count} 张单据，页数分布与编号全部正确"
            : $"  FAIL 共 {numberFails} 处编号不符");
        return match;
    }

    /// <summary>
    /// Writes one row per surviving entry, with a 1-based index that restarts for each bundle and
    /// an empty expected_number for real pages.
    /// </summary>
    private static void WriteManifest(string outDir, List<Bundle> bundles)
    {
        var sb = new StringBuilder();
        sb.AppendLine("bundle,index,kind,pages,label,expected_number");
        foreach (var b in bundles)
        {
            var i = 0;
            foreach (var e in b.Entries)
                sb.AppendLine(string.Join(',', b.Name, ++i, e.Kind, e.ExpectedPages, Csv(e.Label), Csv(e.Doc?.No ?? "")));
        }
        var p = Path.Combine(outDir, "manifest.csv");
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        File.WriteAllText(p, sb.ToString(), new UTF8Encoding(true));
        Console.WriteLine();
        Console.WriteLine($"清单：{Path.GetFullPath(p)}");
    }

    /// <summary>
    /// Adds quotes only when the value contains a comma; other values are written as they are.
    /// </summary>
    internal static string Csv(string s) => s.Contains(',') ? $"\"{s}\"" : s;

    /// <summary>
    /// Up to twelve counts print in full; longer lists show the first six and the total, e.g. "1 +
    /// 1 + 4 + 1 + 1 + 3 + … 共 15 张".
    /// </summary>
    private static string Brief(IReadOnlyList<int> xs)
        => xs.Count <= 12 ? string.Join(" + ", xs) : $"{string.Join(" + ", xs.Take(6))} + … 共 {xs.Count} 张";

    private static bool IsReadable(string path)
    {
        // Reads into an eight-byte stack buffer; any exception while opening or reading yields
        // false.
        try { using var fs = File.OpenRead(path); Span<byte> b = stackalloc byte[8]; return fs.Read(b) > 0; }
        catch { return false; }
    }

    // ── 绘制辅助 ───────────────────────────────────────────────

    private static string Money(decimal v) => v.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Spells out the amount in capital Chinese numerals for the 大写 total line, picking each
    /// digit's unit by its position from the right.
    /// </summary>
    private static string CnAmount(decimal v)
    {
        string[] d = ["零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖"];
        // fen is the two-digit fraction and yuan the whole part, so 418.60 gives 60 and 418.
        var fen = (int)Math.Round((v - Math.Floor(v)) * 100);
        var yuan = (long)Math.Floor(v);
        if (yuan == 0) return "零圆整";
        var sb = string.Empty;
        string[] units = ["", "拾", "佰", "仟", "万", "拾", "佰", "仟", "亿"];
        var s = yuan.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var zero = false;
        for (var i = 0; i < s.Length; i++)
        {
            var n = s[i] - '0';
            var u = units[s.Length - 1 - i];
            if (n == 0)
            {
                zero = true;
                // A zero at the 万 or 亿 position still emits the unit so the magnitude is kept:
                // 100000 becomes 壹拾万, not 壹拾.
                if (u is "万" or "亿") sb += u;
            }
            else
            {
                // A run of zeros collapses into a single 零 before the next non-zero digit, and
                // trailing zeros add nothing: 1005 becomes 壹仟零伍, and 1380 becomes 壹仟叁佰捌拾.
                if (zero && sb.Length > 0) sb += "零";
                zero = false;
                sb += d[n] + u;
            }
        }
        sb += "圆";
        if (fen == 0) return sb + "整";
        sb += d[fen / 10] + "角";
        // Whole jiao end with 整, as in 418.60 → 肆佰壹拾捌圆陆角整; otherwise the fen digit follows, as in
        // 12.34 → 壹拾贰圆叁角肆分.
        return fen % 10 == 0 ? sb + "整" : sb + d[fen % 10] + "分";
    }

    private static void EnsureFont()
    {
        // A failure to set the resolver is ignored; the file check and trial XFont below then
        // settle on a family that can be built, falling back to Arial.
        try { GlobalFontSettings.FontResolver = new WindowsFontResolver(); } catch { }
        _family = File.Exists(WindowsFontResolver.Map["SimHei"]) ? "SimHei" : "Arial";
        try { _ = new XFont(_family, 10); } catch { _family = "Arial"; }
    }
    /// <summary>
    /// Set only by EnsureFont and read by every F call.
    /// </summary>
    private static string _family;

    /// <summary>
    /// Creates a new font on each call, in the chosen family, bold or regular.
    /// </summary>
    private static XFont F(double size, bool bold = false)
        => new(_family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    private enum Footer { PageLabel, ContinuationMark, Silent }

    /// <summary>
    /// With NumberOnEveryPage false the number is printed only on the first page; Pages is the
    /// exact page count drawn.
    /// </summary>
    private sealed record SynthDoc(
        string No, string Date, string Buyer, string Seller,
        string[] Items, decimal Amount, int Pages, Footer Footer, bool NumberOnEveryPage = true);

    /// <summary>
    /// Kind is "real" or "synth": a real entry has a SourcePath and no Doc, and a synthetic entry
    /// the reverse.
    /// </summary>
    private sealed record Entry(string Kind, string? SourcePath, SynthDoc? Doc, int ExpectedPages, string Label);

    /// <summary>
    /// Entries is the ordered expectation list, one per document, shared by Check and
    /// WriteManifest.
    /// </summary>
    private sealed record Bundle(string Name, string Path, List<Entry> Entries);
}

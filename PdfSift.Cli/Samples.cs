/*
 * Builds three small A4 PDFs of invoice-like pages as test input for page splitting, and prints
 * what each holds. Generate sets the font first, because every drawing call reads the shared
 * _fontFamily through F. Each Build method then creates a document, adds pages through AddPage and
 * saves it. AddPage is the only drawing routine: which blocks appear depends on which optional
 * arguments are non-null, and a page-number footer appears only when pageCount is above 1.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PdfSift.Cli;

/// <summary>
/// 生成测试样本。
/// </summary>
internal static class Samples
{
    /// <summary>
    /// Family name picked once by InitFont and read by F for every font; it stays unset until
    /// InitFont runs.
    /// </summary>
    private static string _fontFamily;

    /// <summary>
    /// A null outDir becomes the relative folder samples under the current directory. Returns 0 in
    /// every case, and the summary lines printed below are fixed text, not read back from the
    /// files.
    /// </summary>
    public static int Generate(string? outDir)
    {
        outDir ??= "samples";
        Directory.CreateDirectory(outDir);
        // Must run before any Build method, because F builds fonts from _fontFamily through the
        // global resolver.
        InitFont();

        BuildMixed(Path.Combine(outDir, "mixed.pdf"));
        BuildNoPageNumber(Path.Combine(outDir, "no_pagenum.pdf"));
        BuildTrap(Path.Combine(outDir, "trap_continuous.pdf"));

        Console.WriteLine($"已生成 3 个样本到 {Path.GetFullPath(outDir)}");
        Console.WriteLine("  mixed.pdf           3 张单据：1 页 + 2 页 + 3 页");
        Console.WriteLine("  no_pagenum.pdf      5 张单页单据，只有编号不同");
        Console.WriteLine("  trap_continuous.pdf 1 张单据跨 4 页，每页都印抬头，中间有小计");
        return 0;
    }

    private static void InitFont()
    {
        try
        {
            // Installs the resolver for the whole process; every XFont created later finds its
            // face through it.
            GlobalFontSettings.FontResolver = new WindowsFontResolver();

            // SimHei is chosen only when its file exists under the resolver's font folder,
            // otherwise Arial.
            _fontFamily = File.Exists(WindowsFontResolver.Map["SimHei"]) ? "SimHei" : "Arial";
            // Creating a throwaway font forces the face to load now, so a resolution failure lands
            // in the catch below rather than during drawing.
            _ = new XFont(_fontFamily, 10);
        }
        catch
        {
            // Any exception falls back to Arial, leaving the resolver as it was set, if it was set
            // at all.
            _fontFamily = "Arial";
        }
    }

    /// <summary>
    /// Builds a new font object on each call; bold selects the Bold style, else Regular.
    /// </summary>
    private static XFont F(double size, bool bold = false)
        => new XFont(_fontFamily, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    // ── 混合：单页 + 双页 + 三页 ───────────────────────────────────────────
    private static void BuildMixed(string path)
    {
        // Three invoices over six pages, which Verify expects as 1, 2 and 3 pages. Continuation
        // pages pass a null number and date, so only the header repeats, and only each invoice's
        // last page has a total. The first invoice passes pageCount 0 and gets no page-number
        // footer; the others pass their real count and get one.
        var doc = NewDoc();

        AddPage(doc, "增值税电子普通发票", "发票号码：24310001", "开票日期：2026年09月12日",
            totalText: "价税合计（大写）壹仟贰佰捌拾元整", totalAmount: "¥1,280.00",
            rows: new[] { "办公用品", "打印纸 A4", "签字笔" },
            pageNo: 1, pageCount: 0);

        AddPage(doc, "增值税电子普通发票", "发票号码：24310002", "开票日期：2026年09月15日",
            rows: new[] { "服务器托管费", "带宽费用" },
            pageNo: 1, pageCount: 2);
        AddPage(doc, "增值税电子普通发票", null, null,
            totalText: "价税合计（大写）捌仟陆佰肆拾元整", totalAmount: "¥8,640.00",
            rows: new[] { "机柜租赁", "IP 地址费" },
            pageNo: 2, pageCount: 2);

        AddPage(doc, "增值税电子普通发票", "发票号码：24310003", "开票日期：2026年09月20日",
            rows: new[] { "设备采购 第一批" },
            pageNo: 1, pageCount: 3);
        AddPage(doc, "增值税电子普通发票", null, null,
            rows: new[] { "设备采购 第二批" },
            pageNo: 2, pageCount: 3);
        AddPage(doc, "增值税电子普通发票", null, null,
            totalText: "价税合计（大写）肆万贰仟元整", totalAmount: "¥42,000.00",
            rows: new[] { "设备采购 第三批" },
            pageNo: 3, pageCount: 3);

        doc.Save(path);
    }

    // ── 没有页码：每张一页，只有单据编号不同 ──────────────────────────────
    private static void BuildNoPageNumber(string path)
    {
        var doc = NewDoc();

        // Parallel arrays read by the same index i, so each must hold at least five entries for
        // the loop below.
        string[] numbers = { "INV-2608031", "INV-2608072", "INV-2608115", "INV-2608198", "INV-2608264" };
        string[] amounts = { "¥960.00", "¥3,150.00", "¥780.00", "¥12,400.00", "¥2,050.00" };
        string[] dates = { "2026年08月03日", "2026年08月07日", "2026年08月11日", "2026年08月19日", "2026年08月26日" };

        for (int i = 0; i < 5; i++)
        {
            // Every page is complete on its own, with header, number, date and total, and
            // pageCount 0 so no footer is drawn; pages differ only in these values.
            AddPage(doc, "增值税电子普通发票", $"发票号码：{numbers[i]}", $"开票日期：{dates[i]}",
                totalText: "价税合计（大写）", totalAmount: amounts[i],
                rows: new[] { $"服务费 第 {i + 1} 期" },
                pageNo: 1, pageCount: 0);
        }

        doc.Save(path);
    }

    // ── 陷阱：一张单据 4 页，每页都有抬头，中间有个"小计"，最后才有合计 ───
    // 用硬拆法会把这一张拆成 4 张。正确答案是 1 张、4 页。
    private static void BuildTrap(string path)
    {
        // pageCount is 0 on all four pages, so AddPage draws no page-number footer, and the only
        // page count is the text of the first page's footer note. The header repeats on every
        // page, the middle two carry the subtotal note, and only page 4 has a total.
        var doc = NewDoc();

        AddPage(doc, "增值税电子普通发票", "发票号码：24319999", "开票日期：2026年09月30日",
            rows: new[] { "货物清单 第 1 组" },
            pageNo: 1, pageCount: 0, footerNote: "(共 4 页，本页为第 1 页)");

        AddPage(doc, "增值税电子普通发票", null, null,
            rows: new[] { "货物清单 第 2 组" },
            pageNo: 2, pageCount: 0, footerNote: "小计");

        AddPage(doc, "增值税电子普通发票", null, null,
            rows: new[] { "货物清单 第 3 组" },
            pageNo: 3, pageCount: 0, footerNote: "小计");

        AddPage(doc, "增值税电子普通发票", null, null,
            totalText: "价税合计（大写）壹拾捌万元整", totalAmount: "¥180,000.00",
            rows: new[] { "货物清单 第 4 组" },
            pageNo: 4, pageCount: 0);

        doc.Save(path);
    }

    private static PdfDocument NewDoc() => new PdfDocument();

    /// <summary>
    /// Draws one A4 page top-down with a running y in points from the top edge. The bottom block
    /// uses its own cursor measured from the page bottom, so the two never move each other. A null
    /// optional text skips both its block and its spacing. The defaults pageNo 1 and pageCount 1
    /// give a page with no footer.
    /// </summary>
    private static void AddPage(PdfDocument doc, string header, string? docNumber, string? date,
        string? totalText = null, string? totalAmount = null, string? footerNote = null,
        string[]? rows = null, int pageNo = 1, int pageCount = 1)
    {
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        // Disposed when the method returns, which ends drawing on this page.
        using var g = XGraphics.FromPdfPage(page);

        double x = 60;
        double y = 60;

        // Example: the header baseline is at y 60; y then moves to 90, to 108 after a number and
        // to 126 after a date.
        g.DrawString(header, F(18, bold: true), XBrushes.Black, new XPoint(x, y));
        y += 30;

        if (docNumber != null)
        {
            g.DrawString(docNumber, F(11), XBrushes.Black, new XPoint(x, y));
            y += 18;
        }
        if (date != null)
        {
            g.DrawString(date, F(11), XBrushes.Black, new XPoint(x, y));
            y += 18;
        }

        y += 10;
        // The rule sits 10 points below the last text line and runs from x to 60 points short of
        // the right edge, so both margins are equal.
        g.DrawLine(new XPen(XColors.Gray, 0.75), x, y, page.Width.Point - 60, y);
        y += 24;

        g.DrawString("项目名称", F(10, bold: true), XBrushes.Black, new XPoint(x, y));
        // The amount heading is 360 points right of the left margin; the rows below only write
        // names, with no amounts.
        g.DrawString("金额", F(10, bold: true), XBrushes.Black, new XPoint(x + 360, y));
        y += 8;
        g.DrawLine(new XPen(XColors.LightGray, 0.5), x, y, page.Width.Point - 60, y);
        y += 22;

        if (rows is not null)
        {
            foreach (var r in rows)
            {
                g.DrawString(r, F(10), XBrushes.Black, new XPoint(x, y));
                y += 20;
            }
        }

        // 底部区域
        double bottom = page.Height.Point - 120;
        // The bottom block starts 120 points above the page bottom, about 722 on an A4 page about
        // 842 points tall, however many rows were drawn. The note, total text and amount stack 20
        // apart in that order.
        if (footerNote != null)
        {
            g.DrawString(footerNote, F(10), XBrushes.Black, new XPoint(x, bottom));
            bottom += 20;
        }
        if (totalText != null)
        {
            g.DrawString(totalText, F(10), XBrushes.Black, new XPoint(x, bottom));
            bottom += 20;
        }
        if (totalAmount != null)
        {
            g.DrawString("合计金额：" + totalAmount, F(11, bold: true), XBrushes.Black, new XPoint(x, bottom));
            bottom += 20;
        }

        // Drawn only for pageCount 2 or more, e.g. 第 2 页 共 3 页, centred across the full width in a
        // 20-point band starting 50 points above the bottom edge.
        if (pageCount > 1)
        {
            string pn = $"第 {pageNo} 页 共 {pageCount} 页";
            g.DrawString(pn, F(9), XBrushes.Gray,
                new XRect(0, page.Height.Point - 50, page.Width.Point, 20), XStringFormats.TopCenter);
        }
    }
}

/*
 * Entry point of the pdfsift command line. Main lower-cases the first argument, matches it against
 * full names or short aliases, and passes the remaining arguments to the handler, whose return
 * value becomes the exit code. Analyze and Split share one pipeline: PageFeatureExtractor reads
 * per-page features, SplitPlanner turns them into a plan, and PrintHeader and PrintPlan show pages
 * and segments. Split then hands the plan and its parsed options to PdfSplitter.Execute. Every
 * other command goes to its own class.
 */
using System.Text;
using PdfSift.Core.Analysis;
using PdfSift.Core.Extraction;
using PdfSift.Core.Models;
using PdfSift.Core.Output;

namespace PdfSift.Cli;

/// <summary>
/// PDFSift 命令行工具。除了本身是对外工具外，还兼任自测入口：
/// 合成样本 → 生成 PDF → 抽特征 → 判定 → 拆分 → 逐份回读核对。
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Set before any output so the Chinese messages and box-drawing rules print correctly on
        // consoles that default to another code page.
        Console.OutputEncoding = Encoding.UTF8;

        if (args.Length == 0)
        {
            Usage();
            return 1;
        }

        // Only the command word is case-insensitive; the remaining arguments are passed on
        // unchanged.
        var command = args[0].ToLowerInvariant();
        var rest = args.Skip(1).ToArray();

        // An unknown command prints the usage and exits 0, whereas running with no arguments at
        // all exits 1.
        return command switch
        {
            "analyze" or "a" => Analyze(rest),
            "split" or "s" => Split(rest),
            "samples" or "gen" => Samples.Generate(rest.FirstOrDefault()),
            "verify" or "v" => Verify.Run(rest.FirstOrDefault()),
            "batch" or "b" => Batch.Run(rest),
            "pack" or "p" => Pack.Run(rest),
            "regress" or "r" => Regress.Run(rest),
            "corpus" or "c" => Corpus.Run(rest),
            "text" or "t" => TextDump.Run(rest),
            "keygen" => LicenseCli.Keygen(rest),
            "issue" => LicenseCli.Issue(rest),
            "license" or "lic" => LicenseCli.Verify(rest),
            _ => Usage()
        };
    }

    private static int Usage()
    {
        Console.WriteLine("""
            PDFSift — 按内容拆分合并 PDF（发票 / 回单 / 送货单）

            用法:
              pdfsift analyze <file.pdf>              只看它怎么切，不落盘
              pdfsift split   <file.pdf> [选项]        真正拆分
              pdfsift samples [输出目录]               生成合成测试样本
              pdfsift verify  [工作目录]               回归自检：样本→判定→拆分→复核产物
              pdfsift batch   <dir> [--csv]            批量分析一个目录（真实样本回归用）
              pdfsift pack    <dir> -o <out.pdf>       把目录里所有 PDF 合成一个（造测试样本用）
              pdfsift regress <dir>                    真实发票端到端回归：合成→切分→逐份核对
              pdfsift corpus  <dir> [-o 输出目录]      造"一个文件十几张单据"的跨页语料并自检
              pdfsift text    <file.pdf>               导出每页原始文本，改正则前先看这个
              pdfsift keygen  [目录=keys]              生成 RSA 密钥对（发布者一次性操作）
              pdfsift issue   --key <私钥> --name <名>  给客户签发许可（--edition --years --email）
              pdfsift license <许可文件>               验证一份许可

            split 选项:
              -o, --out <dir>        输出目录（默认 <文件名>_split）
              -t, --template <tpl>   文件名模板，默认 {date}_{no}
                                     可用: {date} {no} {amount} {pages} {start} {end}
              --dry-run              只打印计划
              --overwrite            覆盖同名文件
            """);
        return 0;
    }

    private static int Analyze(string[] args)
    {
        var path = args.FirstOrDefault();
        if (path is null || !File.Exists(path))
        {
            Console.WriteLine($"找不到文件：{path}");
            return 1;
        }

        // Runs the same extraction and planning as Split but never calls the splitter, so this
        // command writes nothing.
        var pages = PageFeatureExtractor.Extract(path);
        var plan = new SplitPlanner().Plan(pages);

        PrintHeader(path, pages);
        PrintPlan(plan);
        return 0;
    }

    private static int Split(string[] args)
    {
        var path = args.FirstOrDefault();
        if (path is null || !File.Exists(path))
        {
            Console.WriteLine($"找不到文件：{path}");
            return 1;
        }

        var options = new SplitOptions();

        // Starts at 1 because args[0] is the input path. A flag missing its value and any unknown
        // argument are skipped.
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-o" or "--out" when i + 1 < args.Length:
                    options.OutputDirectory = args[++i];
                    break;
                case "-t" or "--template" when i + 1 < args.Length:
                    options.FileNameTemplate = args[++i];
                    break;
                case "--dry-run":
                    options.DryRun = true;
                    break;
                case "--overwrite":
                    options.Overwrite = true;
                    break;
            }
        }

        var pages = PageFeatureExtractor.Extract(path);
        var plan = new SplitPlanner().Plan(pages);

        PrintHeader(path, pages);
        PrintPlan(plan);

        // Execute is also called in dry-run mode, with DryRun set in the options; only the report
        // below differs.
        var result = PdfSplitter.Execute(path, plan, options);

        Console.WriteLine();
        if (options.DryRun)
        {
            Console.WriteLine("干跑模式，未写入任何文件。");
            return 0;
        }

        Console.WriteLine($"输出目录：{result.OutputDirectory}");
        Console.WriteLine($"已写出 {result.WrittenFiles.Count} 个文件");
        foreach (var file in result.WrittenFiles)
        {
            Console.WriteLine($"  + {Path.GetFileName(file)}");
        }

        foreach (var error in result.Errors)
        {
            Console.WriteLine($"  ! {error}");
        }

        // Exits 2 when the splitter reported any error, even if other files were written.
        return result.Errors.Count == 0 ? 0 : 2;
    }

    private static void PrintHeader(string path, IReadOnlyList<PageFeature> pages)
    {
        Console.WriteLine();
        Console.WriteLine($"文件: {Path.GetFileName(path)}   共 {pages.Count} 页");
        Console.WriteLine(new string('─', 78));

        foreach (var page in pages)
        {
            var header = page.HasHeader ? "✓" : "·";
            var total = page.HasTotalLine ? "✓" : "·";
            // Shows the page label printed on the page, such as 2/3, when one was found, else -/-.
            var label = page.LabelPageNumber.HasValue
                ? $"{page.LabelPageNumber}/{page.LabelPageCount}"
                : "-/-";
            var number = page.DocumentNumbers.Count == 0
                ? "-"
                : string.Join(",", page.DocumentNumbers);

            // PageIndex is zero-based, so the first page shows as p1.
            Console.WriteLine($"  p{page.PageIndex + 1,-4}抬头{header}  合计{total}  页码{label,-7}  编号[{number}]");
        }
    }

    private static void PrintPlan(SplitPlan plan)
    {
        Console.WriteLine(new string('─', 78));
        Console.WriteLine($"策略: {plan.Strategy}    {plan.Summary}");

        foreach (var segment in plan.Segments)
        {
            // Segment pages are zero-based and the end is included, so a segment from 0 to 2
            // prints as 第 1-3 页.
            var pages = segment.PageCount == 1
                ? $"第 {segment.StartPage + 1} 页"
                : $"第 {segment.StartPage + 1}-{segment.EndPage + 1} 页";

            var number = segment.DocumentNumber ?? "-";
            var date = segment.Date ?? "-";
            // Amounts get thousands separators and two decimals, so 12345.6 becomes 12,345.60; a
            // null amount prints as -.
            var amount = segment.Amount?.ToString("#,##0.00") ?? "-";

            // Confidence prints as a whole percent, so 0.873 shows as about 87%, with spacing and
            // sign placement set by the current culture.
            Console.WriteLine($"  > {pages,-12} {segment.PageCount} 页  编号[{number}]  {date}  {amount,12}  " +
                              $"可信度 {segment.Confidence:P0}  -> {segment.SuggestedFileName}");

            if (segment.Reasons.Count > 0)
            {
                Console.WriteLine($"      理由: {string.Join("；", segment.Reasons)}");
            }
        }

        // The low-confidence warning depends only on the plan's IsReliable flag, not on the
        // confidence of each segment.
        if (!plan.IsReliable)
        {
            Console.WriteLine("  [!] 整体可信度偏低，建议人工核对切分位置。");
        }
    }
}

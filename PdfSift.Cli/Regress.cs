/*
 * End-to-end regression over a folder of real PDFs. Each readable file is first planned on its own
 * to collect the document numbers found. The folder is then merged with Pack.Run into a temp
 * working directory, and the merged file is planned and split. Each split file is planned again,
 * and its first segment's number is compared with the collected set. Check records every assertion
 * in a Ctx passed by reference. Run returns 0 only when no failure was recorded, 1 on failures,
 * and 2 when nothing was readable or the merge failed.
 */
using PdfSift.Core.Analysis;
using PdfSift.Core.Extraction;
using PdfSift.Core.Output;

namespace PdfSift.Cli;

/// <summary>
/// 真实样本的端到端回归。
///
/// 流程：
///   1. 逐份分析目录里的 PDF，记下识别出的编号作为标准答案。
///   2. 把目录里所有 PDF 按文件名顺序合成一个文件（<see cref="Pack"/>）。
///   3. 对合成物跑切分：切出的份数必须等于源文件份数，编号逐个比对。
///
/// 读不了的文件跳过，其余照常跑。
/// </summary>
internal static class Regress
{
    /// <summary>
    /// Passed by ref to Check so the assertion counter's increments persist; failures is a shared
    /// list reference and must be created before the first Check.
    /// </summary>
    private struct Ctx
    {
        public int assertions;
        public List<string> failures;
    }

    public static int Run(string[] args)
    {
        // Takes the first argument that does not start with '-'.
        var dir = args.FirstOrDefault(a => !a.StartsWith('-'));
        if (dir is null || !Directory.Exists(dir))
        {
            Console.WriteLine($"找不到目录：{dir}");
            return 1;
        }

        // 工作目录。每次从头建，别在上一次的遗物上叠。
        var workDir = Path.Combine(Path.GetTempPath(), "pdfsift-regress");
        // The folder name is fixed, so each run removes all earlier output, including earlier
        // split files, before writing anything.
        if (Directory.Exists(workDir))
        {
            Directory.Delete(workDir, recursive: true);
        }

        Directory.CreateDirectory(workDir);
        var packed = Path.Combine(workDir, "packed.pdf");
        var splitDir = Path.Combine(workDir, "split");

        // ---------------------------------------------------------------
        // 1. 逐份提取编号（用来和切分结果对答案）
        // ---------------------------------------------------------------
        var samples = new List<(string Name, List<string> Numbers, int PageCount)>();
        var skippedName = new List<string>();

        // All files share one directory, so ordering by full path gives the same sequence as
        // Pack's ordering by file name.
        foreach (var file in Directory.GetFiles(dir, "*.pdf").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var pages = PageFeatureExtractor.Extract(file);
                var plan = new SplitPlanner().Plan(pages);

                // Segments without a number are dropped, so a source with two numbered segments
                // adds two expected numbers and one with none adds nothing.
                var all = plan.Segments
                    .Select(s => s.DocumentNumber)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .ToList();

                samples.Add((Path.GetFileName(file), all, pages.Count));
            }
            catch (Exception ex)
            {
                skippedName.Add($"{Path.GetFileName(file)}（{ex.GetType().Name}）");
            }
        }

        if (samples.Count == 0)
        {
            Console.WriteLine("没有可读的 PDF。");
            return 2;
        }

        // ---------------------------------------------------------------
        // 2. 合成 → 切分
        // ---------------------------------------------------------------
        if (Pack.Run(new[] { dir, "-o", packed }) != 0)
        {
            // Pack prints its own message; a failed merge ends the run before any assertion.
            return 2;
        }

        // Features come from the saved merged file, not from combining the per-file results of
        // step 1.
        var packedFeatures = PageFeatureExtractor.Extract(packed);
        var packedPlan = new SplitPlanner().Plan(packedFeatures);

        var result = PdfSplitter.Execute(packed, packedPlan,
            new SplitOptions { OutputDirectory = splitDir, Overwrite = true });

        // failures is created here so Check can add to it right away.
        var ctx = new Ctx { failures = [], assertions = 0 };

        // ---------------------------------------------------------------
        // 3. 断言 —— 逐份核对，不是整体碰运气
        // ---------------------------------------------------------------
        var expectedFiles = samples.Count;

        Check(result.Errors.Count == 0, $"拆分报错：{string.Join(" | ", result.Errors)}", ref ctx);
        // Compares against readable sources only: 10 files with 1 unreadable expects 9 split
        // files.
        Check(result.WrittenFiles.Count == expectedFiles,
            $"切出 {result.WrittenFiles.Count} 份，源文件 {expectedFiles} 份", ref ctx);

        // Case-insensitive sets, so a number found in two sources, or in different case, counts
        // once.
        var expectedNumbers = samples.SelectMany(s => s.Numbers).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 重新识别每一份切出来的文件里有没有编号
        var producedNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in result.WrittenFiles)
        {
            var pages = PageFeatureExtractor.Extract(file);
            Check(pages.Count > 0, $"{Path.GetFileName(file)} 是空文件", ref ctx);

            var plan = new SplitPlanner().Plan(pages);
            // Only the first segment's number is taken from each split file; any further numbers
            // in the same file are not compared.
            var number = plan.Segments.FirstOrDefault()?.DocumentNumber;
            if (!string.IsNullOrEmpty(number))
            {
                producedNumbers.Add(number);
            }
        }

        if (expectedNumbers.Count > 0)
        {
            var missing = expectedNumbers.Except(producedNumbers, StringComparer.OrdinalIgnoreCase).ToList();
            var extra = producedNumbers.Except(expectedNumbers, StringComparer.OrdinalIgnoreCase).ToList();
            // Each message lists at most five numbers, while the count gives the full total.
            Check(missing.Count == 0, $"漏切 {missing.Count} 张：{string.Join(", ", missing.Take(5))}", ref ctx);
            Check(extra.Count == 0, $"多切 {extra.Count} 张：{string.Join(", ", extra.Take(5))}", ref ctx);
        }
        else
        {
            // Added directly rather than through Check, so it counts as a failure without raising
            // the assertion count.
            ctx.failures.Add("源文件里连一个编号都没认出来，这组样本没有可核对的标准答案");
        }

        // ---------------------------------------------------------------
        // 4. 结论
        // ---------------------------------------------------------------
        Console.WriteLine();
        Console.WriteLine("真实发票端到端回归");
        Console.WriteLine(new string('─', 78));
        Console.WriteLine($"  可读文件      {samples.Count} 份（共 {samples.Sum(s => s.PageCount)} 页）");
        Console.WriteLine($"  合并后        {packedFeatures.Count} 页，策略 {packedPlan.Strategy}，可信度 {packedPlan.Confidence:P0}");
        Console.WriteLine($"  切出          {result.WrittenFiles.Count} 份");
        Console.WriteLine($"  编号比对      标准答案 {expectedNumbers.Count} 个 / 切出 {producedNumbers.Count} 个");
        if (skippedName.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine($"  跳过 {skippedName.Count} 份无法读取的（权限 / 加密 / 损坏）：");
            foreach (var n in skippedName)
            {
                Console.WriteLine($"    · {n}");
            }
        }

        Console.WriteLine(new string('─', 78));
        if (ctx.failures.Count == 0)
        {
            Console.WriteLine($"{ctx.assertions} 项断言全部通过。");
            return 0;
        }

        Console.WriteLine($"{ctx.assertions} 项断言，{ctx.failures.Count} 处失败：");
        foreach (var failure in ctx.failures)
        {
            Console.WriteLine($"  · {failure}");
        }

        return 1;
    }

    /// <summary>
    /// Every call counts one assertion, whether it passes or fails.
    /// </summary>
    private static void Check(bool ok, string message, ref Ctx ctx)
    {
        ctx.assertions++;
        if (!ok)
        {
            ctx.failures.Add(message);
        }
    }
}

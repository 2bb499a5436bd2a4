/*
 * Regression check for the whole pipeline. It wipes and regenerates the sample PDFs, then for each
 * case runs PageFeatureExtractor, SplitPlanner and PdfSplitter and compares the results with fixed
 * expectations. Every comparison goes through Check, which keeps run-wide counters and a per-case
 * list of messages. The method prints PASS or FAIL per file and a summary, and returns 0 only when
 * no case failed.
 */
using PdfSift.Core.Analysis;
using PdfSift.Core.Extraction;
using PdfSift.Core.Output;

namespace PdfSift.Cli;

/// <summary>
/// 跑完整流水线并和预期结果核对。
/// 退出码 0 = 全部通过，1 = 有失败。
/// </summary>
internal static class Verify
{
    /// <summary>
    /// ExpectedPageCounts and ExpectedDocumentNumbers run in parallel in segment order and must
    /// have the same length.
    /// </summary>
    private sealed record Case(
        string FileName,
        int[] ExpectedPageCounts,
        string[] ExpectedDocumentNumbers
    );

    /// <summary>
    /// These expectations must match what Samples builds, so changing a sample means updating its
    /// case here.
    /// </summary>
    private static readonly Case[] Cases =
    {
        new("mixed.pdf",           new[] { 1, 2, 3 },
                                   new[] { "24310001", "24310002", "24310003" }),
        new("no_pagenum.pdf",      new[] { 1, 1, 1, 1, 1 },
                                   new[] { "INV-2608031", "INV-2608072", "INV-2608115", "INV-2608198", "INV-2608264" }),
        new("trap_continuous.pdf", new[] { 4 },
                                   new[] { "24319999" }),
    };

    public static int Run(string? workDir)
    {
        // With no directory given, a fixed folder under the system temp path is used.
        string work = workDir ?? Path.Combine(Path.GetTempPath(), "pdfsift-verify");
        string src = Path.Combine(work, "samples");
        string outBase = Path.Combine(work, "out");

        // Both folders are deleted recursively and recreated, so samples or outputs left by an
        // earlier run cannot affect the result.
        Reset(src);
        Reset(outBase);

        Samples.Generate(src);
        Console.WriteLine();
        Console.WriteLine("回归自检");
        Console.WriteLine(new string('─', 78));

        int assertions = 0, assertionFailures = 0;
        int filesWithProblems = 0;

        foreach (var c in Cases)
        {
            string path = Path.Combine(src, c.FileName);
            var problems = new List<string>();

            // Local function shared by all checks of this case; it adds to the run-wide counters
            // and to this case's problem list.
            void Check(bool ok, string message)
            {
                assertions++;
                if (!ok) { assertionFailures++; problems.Add(message); }
            }

            var pages = PageFeatureExtractor.Extract(path);
            var plan = new SplitPlanner().Plan(pages);

            var segs = plan.Segments;
            int[] n = c.ExpectedPageCounts;

            bool countOk = segs.Count == n.Length;
            Check(countOk, $"单据数 {segs.Count}，期望 {n.Length}");

            // Per-segment checks run only when the counts match, because they index both
            // expectation arrays by segment position.
            if (countOk)
            {
                for (int i = 0; i < segs.Count; i++)
                {
                    Check(segs[i].PageCount == n[i], $"第 {i + 1} 张 {segs[i].PageCount} 页，期望 {n[i]} 页");
                    // A null document number never equals the expected string and shows as 空 in
                    // the message.
                    bool numOk = segs[i].DocumentNumber == c.ExpectedDocumentNumbers[i];
                    Check(numOk, $"第 {i + 1} 张编号 [{segs[i].DocumentNumber ?? "空"}]，期望 [{c.ExpectedDocumentNumbers[i]}]");
                }
            }

            // Each sample splits into its own folder, e.g. out/mixed for mixed.pdf.
            string outDir = Path.Combine(outBase, Path.GetFileNameWithoutExtension(c.FileName));
            var result = PdfSplitter.Execute(path, plan, new SplitOptions { OutputDirectory = outDir, Overwrite = true });

            Check(result.Errors.Count == 0, "拆分报错：" + string.Join(" | ", result.Errors));
            Check(result.WrittenFiles.Count == n.Length, $"写出 {result.WrittenFiles.Count} 个文件，期望 {n.Length} 个");

            // 写出来的文件页数也要对得上
            if (countOk && result.WrittenFiles.Count == n.Length)
            {
                // Runs only when both the plan and the written files have the expected count. Each
                // output's page count is the number of pages the extractor returns for that file.
                for (int i = 0; i < result.WrittenFiles.Count; i++)
                {
                    int got = PageFeatureExtractor.Extract(result.WrittenFiles[i]).Count;
                    Check(got == n[i], $"{Path.GetFileName(result.WrittenFiles[i])} 实际 {got} 页，期望 {n[i]} 页");
                }
            }

            // Built from the expected counts, e.g. 1+2+3 for mixed.pdf.
            string pageCounts = string.Join("+", n);
            if (problems.Count == 0)
                Console.WriteLine($"  [PASS] {c.FileName,-20} {segs.Count} 份 ({pageCounts} 页)  策略 {plan.Strategy}  可信度 {plan.Confidence:P0}");
            else
            {
                filesWithProblems++;
                Console.WriteLine($"  [FAIL] {c.FileName,-20} 策略 {plan.Strategy}");
                foreach (string x in problems) Console.WriteLine("         · " + x);
            }
        }

        Console.WriteLine(new string('─', 78));
        // The assertion total depends on which guarded checks ran, because skipped checks are not
        // counted.
        Console.WriteLine($"{assertions} 项断言，{assertions - assertionFailures} 通过，{assertionFailures} 失败；" +
                          $"{Cases.Length} 个样本中 {filesWithProblems} 个未通过");
        Console.WriteLine(filesWithProblems == 0 ? "结论：全部通过。" : "结论：存在失败，先修判定逻辑，不要往下做界面。");

        return filesWithProblems == 0 ? 0 : 1;
    }

    private static void Reset(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
    }
}

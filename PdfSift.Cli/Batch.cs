/*
 * Analyses every PDF in the top level of one directory without writing files. Each file goes
 * through PageFeatureExtractor, SplitPlanner and DuplicateFinder and becomes one row of seven
 * string columns. Rows are printed either as CSV, with each cell passed through Corpus.Csv, or as
 * an aligned table with a totals line. The exit code is 1 for a missing directory, 2 when no file
 * could be read, and 0 otherwise.
 */
using PdfSift.Core.Analysis;
using PdfSift.Core.Extraction;

namespace PdfSift.Cli;

/// <summary>
/// 批量分析一个目录：每个 PDF 一行（页数、单据数、策略、可信度、重复编号），不落盘。
/// 真实样本回归用；--csv 输出同样的行，方便贴进表格对比。
/// </summary>
internal static class Batch
{
    public static int Run(string[] args)
    {
        // The first argument not starting with '-' is the directory, so flags may come before or
        // after it.
        var dir = args.FirstOrDefault(a => !a.StartsWith('-'));
        var csv = args.Contains("--csv");
        if (dir is null || !Directory.Exists(dir))
        {
            Console.WriteLine($"找不到目录：{dir}");
            return 1;
        }

        // Case-insensitive name order keeps the row order stable between runs.
        var files = Directory
            .GetFiles(dir, "*.pdf", SearchOption.TopDirectoryOnly)
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();

        var rows = new List<string[]>();
        int read = 0, pages = 0, documents = 0;
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            try
            {
                var features = PageFeatureExtractor.Extract(file);
                var plan = new SplitPlanner().Plan(features);
                var duplicates = DuplicateFinder.Find(plan.Segments).Select(kv => $"{kv.Key}×{kv.Value}");
                // The confidence is formatted as a whole percentage, and the unreliable column
                // holds either [!] or nothing.
                rows.Add([name, $"{features.Count}", $"{plan.Segments.Count}", $"{plan.Strategy}",
                    $"{plan.Confidence:P0}", plan.IsReliable ? "" : "[!]", string.Join(" ", duplicates)]);
                read++;
                pages += features.Count;
                documents += plan.Segments.Count;
            }
            catch (Exception ex)
            {
                // An unreadable file keeps its row with empty numeric cells and the exception type
                // name, but it is not counted in the totals.
                rows.Add([name, "", "", "", "", "", $"跳过（{ex.GetType().Name}）"]);
            }
        }

        if (csv)
        {
            Console.WriteLine("file,pages,documents,strategy,confidence,unreliable,duplicates");
            foreach (var r in rows) Console.WriteLine(string.Join(',', r.Select(Corpus.Csv)));
        }
        else
        {
            Console.WriteLine($"{"文件",-36} {"页数",4} {"单据",4}  {"策略",-20} {"可信度",6}  重复编号");
            Console.WriteLine(new string('─', 90));
            foreach (var r in rows)
                Console.WriteLine($"{r[0],-36} {r[1],4} {r[2],4}  {r[3],-20} {r[4],6} {r[5],3}  {r[6]}");
            Console.WriteLine(new string('─', 90));
            Console.WriteLine($"共 {files.Count} 个文件：读取 {read} 个（{pages} 页，{documents} 张单据），跳过 {files.Count - read} 个");
        }

        // 一个都读不了 = 这批样本没有意义
        return read == 0 ? 2 : 0;
    }
}

/*
 * Prints each page of the PDF named by the first argument: a summary of what PageFeatureExtractor
 * found, then the page's text lines numbered from 1.
 */
using PdfSift.Core.Extraction;

namespace PdfSift.Cli;

/// <summary>
/// 把 PDF 每页提取出来的原始文字打印出来。
/// 调规则之前先看这个——盲调是死路。
/// </summary>
internal static class TextDump
{
    public static int Run(string[] args)
    {
        string? path = args.FirstOrDefault();
        // A missing argument or a file that does not exist prints the message and returns exit
        // code 1.
        if (path is null || !File.Exists(path))
        {
            Console.WriteLine($"找不到文件：{path}");
            return 1;
        }

        var pages = PageFeatureExtractor.Extract(path);

        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            Console.WriteLine(new string('═', 78));
            Console.WriteLine($"第 {i + 1} 页   文字层 {(p.HasTextLayer ? "有" : "无（可能是扫描件）")}   " +
                              $"编号[{string.Join(",", p.DocumentNumbers)}]  日期[{string.Join(",", p.Dates)}]  " +
                              $"金额[{string.Join(",", p.Amounts)}]");
            Console.WriteLine(new string('─', 78));
            for (int j = 0; j < p.Lines.Count; j++)
                Console.WriteLine($"{j + 1,3}| {p.Lines[j]}");
        }

        return 0;
    }
}

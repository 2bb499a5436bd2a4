/*
 * Merges every top-level PDF in a folder into one file, sorting by file name without regard to
 * case and copying pages in order through PdfSharp import mode. Run takes the folder from
 * SourceDir and the output path from -o/--out; without -o the output is packed.pdf in the folder's
 * parent. Files that fail to open are skipped and listed. Run returns 1 for a missing folder, 2
 * when no page was copied and 0 otherwise, and Regress calls it to build its merged input.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfSift.Cli;

/// <summary>
/// 把一个目录里的所有 PDF 按文件名排序后顺序合成一个文件。
///
/// 用来造"一个文件里装十几张单据"的测试样本：各单据逐页拼起来，结果仍然是一份普通 PDF。
/// </summary>
internal static class Pack
{
    /// <summary>用法见 <see cref="Program.Usage"/>。</summary>
    public static int Run(string[] args)
    {
        var dir = SourceDir(args);
        string? outPath = null;
        // The loop stops one short of the end, so a trailing -o without a value is ignored; with
        // several -o flags the last one wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] is "-o" or "--out")
            {
                outPath = args[i + 1];
            }
        }

        if (dir is null || !Directory.Exists(dir))
        {
            Console.WriteLine($"找不到目录：{dir}");
            return 1;
        }

        outPath ??= Path.Combine(dir, "..", "packed.pdf");

        // 按文件名排序，保证每次合并的顺序稳定。
        var files = Directory
            .GetFiles(dir, "*.pdf", SearchOption.TopDirectoryOnly)
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();

        using var target = new PdfDocument();
        var skipped = new List<string>();

        foreach (var file in files)
        {
            try
            {
                // Import mode is what allows these pages to be added to the target document.
                using var source = PdfReader.Open(file, PdfDocumentOpenMode.Import);
                for (var p = 0; p < source.PageCount; p++)
                {
                    target.AddPage(source.Pages[p]);
                }
            }
            catch (Exception ex)
            {
                // 打不开的文件跳过，其余照常合并。名字带扩展名，和路径列表对得上。
                skipped.Add($"{Path.GetFileName(file)}（{ex.GetType().Name}）");
            }
        }

        if (target.PageCount == 0)
        {
            Console.WriteLine("没有可合并的页面。");
            return 2;
        }

        var copiedPages = target.PageCount;
        target.Save(outPath);
        // The merged count is files minus skipped: 12 files with 2 failures prints 10. A file that
        // opens but has zero pages still counts as merged.
        Console.WriteLine($"合并 {files.Count - skipped.Count} 份 → {copiedPages} 页  {Path.GetFullPath(outPath)}");
        foreach (var name in skipped)
        {
            Console.WriteLine($"  跳过 {name}");
        }

        if (skipped.Count > 0)
        {
            Console.WriteLine($"注意：跳过的 {skipped.Count} 份没有进入合并结果。");
        }

        return 0;
    }

    /// <summary>
    /// Takes the first argument that does not start with '-' and is not the value of -o/--out,
    /// so "-o out.pdf dir" picks dir. Corpus reads its source folder the same way.
    /// </summary>
    internal static string? SourceDir(string[] args)
        => args.Where((a, i) => !a.StartsWith('-') && (i == 0 || args[i - 1] is not ("-o" or "--out"))).FirstOrDefault();
}

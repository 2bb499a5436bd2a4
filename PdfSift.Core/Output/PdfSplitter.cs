/*
 * Writes each segment of a plan as its own PDF by copying its page range out of the source, opened
 * in import mode. The output folder is resolved first, so a dry run still reports it without
 * touching disk. A source that cannot be opened ends the run with one error. Once the source is
 * open, each segment ends up either in WrittenFiles or in Errors, and a failing segment does not
 * stop the rest.
 */
using PdfSift.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfSift.Core.Output;

/// <summary>按切分方案把源 PDF 写成每段一个文件。</summary>
public static class PdfSplitter
{
    public static SplitResult Execute(string sourcePath, SplitPlan plan, SplitOptions options)
    {
        // Without an explicit folder, the output goes beside the source, so a.pdf gets a sibling
        // folder a_split.
        var outDir = Path.GetFullPath(options.OutputDirectory ?? Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(sourcePath))!,
            Path.GetFileNameWithoutExtension(sourcePath) + "_split"));
        var result = new SplitResult { OutputDirectory = outDir };
        if (options.DryRun) return result;

        PdfDocument source;
        try
        {
            source = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
            // The folder is created inside the same try, so failing to create it is reported like
            // an unreadable source.
            Directory.CreateDirectory(outDir);
        }
        catch (Exception ex)
        {
            result.Errors.Add($"无法打开 {Path.GetFileName(sourcePath)}：{ex.Message}");
            return result;
        }

        using (source)
        {
            // Case-insensitive like Windows file names, so INV.pdf and inv.pdf count as the same
            // name.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var segment in plan.Segments)
            {
                try
                {
                    var name = FileNameBuilder.Build(segment, options.FileNameTemplate);
                    var path = Path.Combine(outDir, name + ".pdf");
                    // 本次已写过的同名，或不覆盖时磁盘上已有的同名 → 追加序号
                    for (var n = 2; written.Contains(path) || (!options.Overwrite && File.Exists(path)); n++)
                        path = Path.Combine(outDir, $"{name} ({n}).pdf");

                    // Page indexes are 0-based and inclusive. An index past the source's last page
                    // throws, and only that segment is reported.
                    using var target = new PdfDocument();
                    for (var p = segment.StartPage; p <= segment.EndPage; p++)
                        target.AddPage(source.Pages[p]);
                    target.Save(path);

                    written.Add(path);
                    result.WrittenFiles.Add(path);
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"第 {segment.StartPage + 1}-{segment.EndPage + 1} 页写出失败：{ex.Message}");
                }
            }
        }
        return result;
    }
}

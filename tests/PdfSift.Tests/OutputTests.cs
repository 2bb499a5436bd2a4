/*
 * Unit tests for FileNameBuilder and PdfSplitter. The splitter tests build blank PDFs with
 * PDFsharp in fresh temporary folders. They use a fixed plan of two segments, one page then two,
 * to check naming, numbering of repeats, dry runs and error reporting.
 */
using PdfSift.Core.Models;
using PdfSift.Core.Output;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PdfSift.Tests;

public class FileNameBuilderTests
{
    [Fact]
    public void Build_FillsPlaceholdersAndReplacesInvalidCharacters()
    {
        var segment = new Segment { StartPage = 2, EndPage = 4, DocumentNumber = "INV/01", Date = "2026-09-12", Amount = 1234.5m };
        // Start 2 and end 4 give 3 pages and the 1-based range 3-5. The slash becomes an
        // underscore, and the amount gets two decimals.
        Assert.Equal("2026-09-12_INV_01_1234.50_3_3-5",
            FileNameBuilder.Build(segment, "{date}_{no}_{amount}_{pages}_{start}-{end}"));
    }

    [Fact]
    public void Build_TrimsDanglingSeparatorsAndFallsBackToThePageRange()
    {
        // With no date, the underscore left at the front is trimmed away.
        Assert.Equal("24310001", FileNameBuilder.Build(new Segment { DocumentNumber = "24310001" }, "{date}_{no}"));
        // With neither value, the name falls back to the 1-based page range.
        Assert.Equal("p3-5", FileNameBuilder.Build(new Segment { StartPage = 2, EndPage = 4 }, "{date}_{no}"));
    }
}

public class PdfSplitterTests
{
    private static string BlankPdf(string dir, int pages)
    {
        // Always named source.pdf, so its default output folder is source_split.
        var path = Path.Combine(dir, "source.pdf");
        using var doc = new PdfDocument();
        for (var i = 0; i < pages; i++) doc.AddPage();
        doc.Save(path);
        return path;
    }

    /// <summary>
    /// Covers indexes 0 to 2, so the source needs three pages for both segments to succeed.
    /// </summary>
    private static SplitPlan TwoDocuments() => new()
    {
        Segments = [new Segment { StartPage = 0, EndPage = 0 }, new Segment { StartPage = 1, EndPage = 2 }],
    };

    private static List<string> Names(SplitResult result) => result.WrittenFiles.Select(Path.GetFileName).ToList()!;

    [Fact]
    public void Execute_NumbersRepeatedNamesUnlessOverwriting()
    {
        var source = BlankPdf(CliRunner.TempDir(), 3);
        // A constant template gives both segments the same base name, which forces the numbering
        // path.
        var options = new SplitOptions { OutputDirectory = Path.Combine(Path.GetDirectoryName(source)!, "out"), FileNameTemplate = "x" };

        var first = PdfSplitter.Execute(source, TwoDocuments(), options);
        Assert.Empty(first.Errors);
        Assert.Equal(["x.pdf", "x (2).pdf"], Names(first));
        // The second segment covers two pages and must come out with both.
        Assert.Equal(2, PdfReader.Open(first.WrittenFiles[1], PdfDocumentOpenMode.Import).PageCount);

        // Files already on disk and the name just written in this run both push new names on,
        // giving (3) and (4).
        Assert.Equal(["x (3).pdf", "x (4).pdf"], Names(PdfSplitter.Execute(source, TwoDocuments(), options)));

        options.Overwrite = true;
        // With overwrite, only names written in this run are skipped, so the first two names are
        // reused and the folder keeps its four files.
        Assert.Equal(["x.pdf", "x (2).pdf"], Names(PdfSplitter.Execute(source, TwoDocuments(), options)));
        Assert.Equal(4, Directory.GetFiles(options.OutputDirectory).Length);
    }

    [Fact]
    public void Execute_DryRunDecidesTheDefaultDirectoryAndWritesNothing()
    {
        var source = BlankPdf(CliRunner.TempDir(), 3);
        // With DryRun, the result still carries the default folder, which is not created.
        var result = PdfSplitter.Execute(source, TwoDocuments(), new SplitOptions { DryRun = true });
        Assert.Equal(Path.Combine(Path.GetDirectoryName(source)!, "source_split"), result.OutputDirectory);
        Assert.False(Directory.Exists(result.OutputDirectory));
        Assert.Empty(result.WrittenFiles);
    }

    [Fact]
    public void Execute_ReportsUnreadableSourceAndFailedSegments()
    {
        var dir = CliRunner.TempDir();
        var broken = Path.Combine(dir, "broken.pdf");
        File.WriteAllText(broken, "not a pdf");
        // An unreadable source gives exactly one error and no files.
        var result = PdfSplitter.Execute(broken, TwoDocuments(), new SplitOptions());
        Assert.Single(result.Errors);
        Assert.Empty(result.WrittenFiles);

        // 第二段超出源文件页数：报错，第一段照常写出
        result = PdfSplitter.Execute(BlankPdf(dir, 1), TwoDocuments(), new SplitOptions());
        Assert.Single(result.Errors);
        Assert.Single(result.WrittenFiles);
    }
}

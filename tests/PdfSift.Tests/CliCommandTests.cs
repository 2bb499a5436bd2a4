/*
 * End-to-end tests of each pdfsift command, run through CliRunner so they use the real entry point
 * and the captured console output. SampleSet is a class fixture: it generates the samples once
 * into a temporary folder and splits no_pagenum.pdf into a singles folder that several tests read.
 * Tests that need other inputs copy or build them in fresh temporary folders. Each test asserts on
 * exit codes and fragments of the printed text.
 */
using System.Security.Cryptography;
using PdfSift.Core.Licensing;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace PdfSift.Tests;

/// <summary>pdfsift 自己生成的样本，整个类共用一份。</summary>
public sealed class SampleSet
{
    /// <summary>
    /// Created once per fixture, so every test in the class shares this folder.
    /// </summary>
    public string Dir { get; } = CliRunner.TempDir();
    public (int Code, string Output) Generated { get; }

    /// <summary>no_pagenum.pdf 拆出的 5 份单张发票。</summary>
    public string Singles => Path.Combine(Dir, "singles");

    public SampleSet()
    {
        // Must run after the samples command, because it reads no_pagenum.pdf from the same
        // folder.
        Generated = CliRunner.Run("samples", Dir);
        CliRunner.Run("split", Path.Combine(Dir, "no_pagenum.pdf"), "-o", Singles);
    }

    public string Pdf(string name) => Path.Combine(Dir, name);
}

/// <summary>每个命令一个测试，经由命令行入口。</summary>
public class CliCommandTests(SampleSet samples) : IClassFixture<SampleSet>
{
    [Fact]
    public void NoArguments_PrintsUsage()
    {
        // With no arguments the program exits with 1 and prints usage that mentions the split
        // command.
        var (code, output) = CliRunner.Run();
        Assert.Equal(1, code);
        Assert.Contains("pdfsift split", output);
    }

    [Fact]
    public void Samples_WritesTheThreeSamples()
    {
        Assert.Equal(0, samples.Generated.Code);
        foreach (var name in new[] { "mixed.pdf", "no_pagenum.pdf", "trap_continuous.pdf" })
            Assert.True(File.Exists(samples.Pdf(name)), name);
    }

    [Fact]
    public void Analyze_PrintsThePlan()
    {
        // The mixed sample is expected to be planned by page labels, with one document covering
        // pages 4-6 and a suggested name made of date and number.
        var (code, output) = CliRunner.Run("analyze", samples.Pdf("mixed.pdf"));
        Assert.Equal(0, code);
        Assert.Contains("策略: PageLabel", output);
        Assert.Contains("第 4-6 页", output);
        Assert.Contains("-> 2026-09-20_24310003", output);

        // A missing input file gives exit code 1.
        Assert.Equal(1, CliRunner.Run("analyze", samples.Pdf("missing.pdf")).Code);
    }

    [Fact]
    public void Split_HonoursOutTemplateDryRunAndOverwrite()
    {
        var outDir = Path.Combine(CliRunner.TempDir(), "out");
        var source = samples.Pdf("no_pagenum.pdf");

        // With template {no}, each of the five documents is named by its number alone.
        var (code, output) = CliRunner.Run("split", source, "-o", outDir, "-t", "{no}");
        Assert.Equal(0, code);
        Assert.Contains("已写出 5 个文件", output);
        Assert.True(File.Exists(Path.Combine(outDir, "INV-2608031.pdf")));

        var dryDir = Path.Combine(outDir, "dry");
        // A dry run succeeds yet leaves its output folder uncreated.
        Assert.Equal(0, CliRunner.Run("split", source, "-o", dryDir, "--dry-run").Code);
        Assert.False(Directory.Exists(dryDir));

        // Rerunning with --overwrite reuses the same five names, so the folder still holds five
        // PDFs and gains no numbered copies.
        CliRunner.Run("split", source, "-o", outDir, "-t", "{no}", "--overwrite");
        Assert.Equal(5, Directory.GetFiles(outDir, "*.pdf").Length);
    }

    [Fact]
    public void Verify_PassesOnTheGeneratedSamples()
    {
        // The verify command is given an empty temporary folder and must report that every check
        // passes.
        var (code, output) = CliRunner.Run("verify", CliRunner.TempDir());
        Assert.Equal(0, code);
        Assert.Contains("全部通过", output);
    }

    [Fact]
    public void Batch_PrintsTableAndCsv()
    {
        var (code, table) = CliRunner.Run("batch", samples.Dir);
        Assert.Equal(0, code);
        // The trap sample's four pages are planned as one fallback document flagged [!]; the regex
        // allows any column spacing.
        Assert.Matches(@"trap_continuous\.pdf\s+4\s+1\s+Fallback.*\[!\]", table);
        // These are the totals over all three samples.
        Assert.Contains("读取 3 个（15 页，9 张单据）", table);

        // Lines are trimmed so that carriage returns do not break the comparisons. csv[2] is the
        // second data row, which is no_pagenum.pdf because rows are sorted by name.
        var csv = CliRunner.Run("batch", samples.Dir, "--csv").Output.Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal("file,pages,documents,strategy,confidence,unreliable,duplicates", csv[0]);
        Assert.StartsWith("no_pagenum.pdf,5,5,DocumentNumberChange,", csv[2]);
    }

    [Fact]
    public void Batch_SkipsUnreadableFilesAndReportsDuplicates()
    {
        var dir = CliRunner.TempDir();
        File.WriteAllText(Path.Combine(dir, "broken.pdf"), "not a pdf");
        var (code, output) = CliRunner.Run("batch", dir);
        // A folder whose only PDF is unreadable gives exit code 2.
        Assert.Equal(2, code);

        // 同一张发票合并了两遍（首尾各一次）
        var twice = CliRunner.TempDir();
        foreach (var f in Directory.GetFiles(samples.Singles)) File.Copy(f, Path.Combine(twice, Path.GetFileName(f)));
        // The extra copy is named z.pdf, which sorts after the other singles.
        File.Copy(Path.Combine(samples.Singles, "2026-08-03_INV-2608031.pdf"), Path.Combine(twice, "z.pdf"));
        CliRunner.Run("pack", twice, "-o", Path.Combine(dir, "twice.pdf"));
        (code, output) = CliRunner.Run("batch", dir);
        // With one readable file beside the broken one, the batch succeeds, marks the broken file
        // as skipped, and reports the repeated number with a count of 2.
        Assert.Equal(0, code);
        Assert.Contains("跳过（", output);
        Assert.Contains("INV-2608031×2", output);

        // A directory that does not exist gives exit code 1.
        Assert.Equal(1, CliRunner.Run("batch", Path.Combine(dir, "nope")).Code);
    }

    [Fact]
    public void Pack_MergesAFolder()
    {
        var packed = Path.Combine(CliRunner.TempDir(), "packed.pdf");
        var (code, output) = CliRunner.Run("pack", samples.Singles, "-o", packed);
        Assert.Equal(0, code);
        // Five single-page files merge into five pages, which analyze again finds as five
        // documents.
        Assert.Contains("合并 5 份 → 5 页", output);
        Assert.Contains("5 张单据", CliRunner.Run("analyze", packed).Output);
    }

    [Fact]
    public void Regress_PassesOnSingleInvoices()
    {
        var (code, output) = CliRunner.Run("regress", samples.Singles);
        Assert.Equal(0, code);
        Assert.Contains("项断言全部通过", output);
    }

    [Fact]
    public void Corpus_AllBundlesPass()
    {
        var src = CliRunner.TempDir();
        // Only the first four singles, in name order, feed the corpus command.
        foreach (var f in Directory.GetFiles(samples.Singles).Order().Take(4))
            File.Copy(f, Path.Combine(src, Path.GetFileName(f)));
        var outDir = CliRunner.TempDir();

        var (code, output) = CliRunner.Run("corpus", src, "-o", outDir);
        Assert.Equal(0, code);
        // PASS lines are counted by splitting on the marker; all six bundles must pass.
        Assert.Equal(6, output.Split("  PASS ").Length - 1);
        Assert.True(File.Exists(Path.Combine(outDir, "manifest.csv")));

        // 读不了的文件不进语料，也不再占期望的页：只有 D 组因 5 份轮换把同一张排到相邻两页而 FAIL
        File.WriteAllText(Path.Combine(src, "zz_broken.pdf"), "not a pdf");
        (code, output) = CliRunner.Run("corpus", src, "-o", CliRunner.TempDir());
        Assert.Equal(2, code);
        Assert.Equal(5, output.Split("  PASS ").Length - 1);
    }

    [Fact]
    public void Text_DumpsPageLines()
    {
        // The text command prints each page's lines under a 1-based page heading.
        var (code, output) = CliRunner.Run("text", samples.Pdf("trap_continuous.pdf"));
        Assert.Equal(0, code);
        Assert.Contains("第 4 页", output);
        Assert.Contains("发票号码：24319999", output);

        // 同一行后一个词底边高出 1pt：行内仍按从左到右拼
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        page.AddText("Invoice", 12, new PdfPoint(60, 700), font);
        page.AddText("24310001", 12, new PdfPoint(140, 701), font);
        var path = Path.Combine(CliRunner.TempDir(), "baseline.pdf");
        File.WriteAllBytes(path, builder.Build());
        // The two words must come out left to right, joined by one space.
        Assert.Contains("Invoice 24310001", CliRunner.Run("text", path).Output);
    }

    [Fact]
    public void Keygen_RefusesToReplaceAnExistingKey()
    {
        var keys = Path.Combine(CliRunner.TempDir(), "keys");
        // The first keygen creates the keys; the private key text is kept to prove that the second
        // call leaves it untouched.
        Assert.Equal(0, CliRunner.Run("keygen", keys).Code);
        var privateKey = File.ReadAllText(Path.Combine(keys, "pdfsift-private.xml"));

        // A second keygen into the same folder exits with 2.
        var (code, output) = CliRunner.Run("keygen", keys);
        Assert.Equal(2, code);
        Assert.Contains("私钥已存在", output);
        Assert.Equal(privateKey, File.ReadAllText(Path.Combine(keys, "pdfsift-private.xml")));
    }

    [Fact]
    public void Issue_WritesASignedLicence()
    {
        var dir = CliRunner.TempDir();
        var key = Path.Combine(dir, "private.xml");
        // A fresh 2048-bit RSA key, saved as private-key XML, signs the licence.
        using (var rsa = RSA.Create(2048)) File.WriteAllText(key, rsa.ToXmlString(true));
        var licence = Path.Combine(dir, "lic.txt");

        // The edition is given as Pro with a capital letter and is still accepted as the
        // professional edition.
        var (code, output) = CliRunner.Run("issue", "--key", key, "--name", "测试公司", "--edition", "Pro", "--id", "PS-1", "-o", licence);
        Assert.Equal(0, code);
        Assert.Contains("已签发 专业版  PS-1", output);
        // The file must start with LicenseManager.FileMarker followed by a bare newline.
        Assert.StartsWith(LicenseManager.FileMarker + "\n", File.ReadAllText(licence));

        // An unknown edition makes issue exit with 1.
        Assert.Equal(1, CliRunner.Run("issue", "--key", key, "--name", "x", "--edition", "gold").Code);
    }

    [Fact]
    public void License_RejectsALicenceSignedWithAnotherKey()
    {
        using var rsa = RSA.Create(2048);
        // The licence is well-formed but signed with a throwaway key, so the license command
        // rejects it with exit code 2.
        var (content, _) = LicenseIssuer.Issue(rsa.ToXmlString(true), "PS-1", "测试公司", "", "pro",
            new DateOnly(2026, 1, 1), new DateOnly(2027, 1, 1));
        var path = Path.Combine(CliRunner.TempDir(), "lic.txt");
        File.WriteAllText(path, content);

        var (code, output) = CliRunner.Run("license", path);
        Assert.Equal(2, code);
        Assert.Contains("签名无效", output);
    }
}

/*
 * Checks that LicenseManager.Parse returns null with a specific message for each kind of bad
 * licence text, and that DuplicateFinder counts repeated document numbers.
 */
using PdfSift.Core.Analysis;
using PdfSift.Core.Licensing;
using PdfSift.Core.Models;
using Xunit;

namespace PdfSift.Tests;

public class LicenseManagerTests
{
    [Theory]
    [InlineData("hello", "不是有效的许可文件")]
    [InlineData("PDFSIFT-LICENSE-V1", "不是有效的许可文件")]
    [InlineData("\r\n\r\nPDFSIFT-LICENSE-V1\r\nabc\r\n", "许可文件格式不对")]
    [InlineData("PDFSIFT-LICENSE-V1\na.b.c", "许可文件格式不对")]
    [InlineData("PDFSIFT-LICENSE-V1\n!!.??", "许可文件格式不对")]
    [InlineData("PDFSIFT-LICENSE-V1\neyJJZCI6IjEifQ==.AAAA", "许可签名无效（文件被修改或不是本产品签发）")]
    public void Parse_RejectsMalformedFiles(string content, string error)
    {
        // Each case needs both a null result and the exact message. The cases are a missing
        // marker, a wrong body shape, undecodable parts, and a correctly shaped body whose
        // signature does not verify.
        Assert.Null(LicenseManager.Parse(content, out var actual));
        Assert.Equal(error, actual);
    }
}

public class DuplicateFinderTests
{
    [Fact]
    public void Find_CountsNumbersIgnoringCaseAndBlanks_MostFrequentFirst()
    {
        var segments = new[] { "A", "b", "a", " ", null, "B", "B", "C" }.Select(n => new Segment { DocumentNumber = n });
        // Case differences are ignored, and blank or null numbers are dropped. Only numbers seen
        // more than once appear, most frequent first, each keyed by the first spelling seen.
        Assert.Equal([new("b", 3), new("A", 2)], DuplicateFinder.Find(segments));
    }
}

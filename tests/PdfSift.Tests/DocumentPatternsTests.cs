/*
 * Table-driven checks of the DocumentPatterns text parsers: page-label detection with its limits,
 * document-number extraction, date normalisation and choice of the primary amount.
 */
using PdfSift.Core.Detection;
using Xunit;

namespace PdfSift.Tests;

public class DocumentPatternsTests
{
    [Theory]
    [InlineData("第2页，共3页", 2, 3)]
    [InlineData("第 1 页\n共 2 页", 1, 2)]
    [InlineData("Page 1 of 2", 1, 2)]
    [InlineData("税率 6%   2/3", 2, 3)]
    [InlineData("第4页 共3页", null, null)]   // 当前页超过总页数
    [InlineData("第1页 共1页", null, null)]   // 只有一页不算页码证据
    [InlineData("12/60", null, null)]         // “2/3”写法总页数不超过 50
    [InlineData("2024/1/3", null, null)]      // 日期片段
    public void ExtractPageLabel_AcceptsLabelFormsWithinLimits(string text, int? page, int? count)
        => Assert.Equal((page, count), DocumentPatterns.ExtractPageLabel(text));

    [Fact]
    public void ExtractDocumentNumbers_JoinsNumericCodeAndNumber()
    {
        // A numeric code and number on separate lines yield the joined code-number entry first and
        // then the number alone. An alphanumeric number is not joined.
        Assert.Equal(["1234567890-12345678", "12345678"],
            DocumentPatterns.ExtractDocumentNumbers("发票号码：12345678\n发票代码：1234567890").ToList());
        Assert.Equal(["AB123456"],
            DocumentPatterns.ExtractDocumentNumbers("发票号码：AB123456\n发票代码：1234567890").ToList());
        Assert.Equal(["INV-2024001"], DocumentPatterns.ExtractDocumentNumbers("Invoice No: INV-2024001").ToList());
    }

    [Fact]
    public void ExtractDates_LooseFormOnlyOnDateLines()
    {
        // Comma-separated year, month and day are accepted only on a line labelled as a date, and
        // come back with two-digit month and day.
        Assert.Equal(["2026-09-03"], DocumentPatterns.ExtractDates("开票日期：2026, 9, 3").ToList());
        Assert.Empty(DocumentPatterns.ExtractDates("数量 2026, 9, 3"));
        // 有规范日期时不再放宽
        Assert.Equal(["2026-01-15"], DocumentPatterns.ExtractDates("2026年01月15日\n日期 2026, 9, 3").ToList());
        // An impossible month yields no date.
        Assert.Empty(DocumentPatterns.ExtractDates("2026-13-01"));
    }

    [Fact]
    public void ExtractPrimaryAmount_PrefersStrongLabelsAndTheNearestAmount()
    {
        // A stronger total label wins over a subtotal.
        Assert.Equal(113m, DocumentPatterns.ExtractPrimaryAmount(["小计 ¥100.00", "价税合计 ¥113.00"]));
        // On one line, the amount after the label is taken and the one before it is ignored.
        Assert.Equal(2345.67m, DocumentPatterns.ExtractPrimaryAmount(["¥1,234.56 小计 ¥2,345.67"]));
        // A label alone on its line takes the amount from the next line.
        Assert.Equal(50m, DocumentPatterns.ExtractPrimaryAmount(["价税合计", "¥50.00"]));
        // That next-line amount is taken only when it carries the currency sign.
        Assert.Null(DocumentPatterns.ExtractPrimaryAmount(["价税合计", "50.00"]));
    }
}

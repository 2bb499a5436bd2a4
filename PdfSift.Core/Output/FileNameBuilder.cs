/*
 * Fills a template's placeholders from a segment using invariant-culture numbers. It then replaces
 * control characters and Windows-invalid characters with underscores and trims leftover separators
 * from both ends. When nothing remains, it falls back to the page range.
 */
using System.Globalization;
using System.Text;
using PdfSift.Core.Models;

namespace PdfSift.Core.Output;

/// <summary>
/// 按模板给一段起文件名（不含扩展名）。
/// 占位符：{date} {no} {amount} {pages} {start} {end}（页码从 1 起，与界面一致）。
/// </summary>
public static class FileNameBuilder
{
    // Windows 文件名里不允许的字符
    private const string InvalidChars = "<>:\"/\\|?*";

    public static string Build(Segment segment, string template)
    {
        // The amount is always written with two decimals and a dot, so 1234.5 becomes 1234.50.
        var name = template
            .Replace("{date}", segment.Date ?? "")
            .Replace("{no}", segment.DocumentNumber ?? "")
            .Replace("{amount}", segment.Amount?.ToString("0.00", CultureInfo.InvariantCulture) ?? "")
            .Replace("{pages}", segment.PageCount.ToString(CultureInfo.InvariantCulture))
            .Replace("{start}", (segment.StartPage + 1).ToString(CultureInfo.InvariantCulture))
            .Replace("{end}", (segment.EndPage + 1).ToString(CultureInfo.InvariantCulture));

        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(c < ' ' || InvalidChars.Contains(c) ? '_' : c);

        // 缺值留下的分隔符（如 "_24310001"、"2026-09-12_"）去掉
        var result = sb.ToString().Trim('_', '-', ' ', '.');
        // An empty result, such as template {date}_{no} with neither value, becomes p plus the
        // 1-based range, for example p3-5 for indexes 2 to 4.
        return result.Length > 0 ? result : $"p{segment.StartPage + 1}-{segment.EndPage + 1}";
    }
}

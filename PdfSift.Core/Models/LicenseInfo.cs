/*
 * Licence details with non-null defaults. EditionText maps only the exact value "pro" to the
 * professional label; any other edition, including an empty one, reads as standard.
 */
namespace PdfSift.Core.Models;

/// <summary>验签通过的许可内容。</summary>
public sealed class LicenseInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    /// <summary>"standard" 或 "pro"。</summary>
    public string Edition { get; init; } = string.Empty;
    public DateOnly IssuedAt { get; init; }
    /// <summary>更新期截止日：构建日晚于它的版本不在许可覆盖内。</summary>
    public DateOnly UpdateExpiry { get; init; }

    public string EditionText => Edition == "pro" ? "专业版" : "标准版";
}

/*
 * Plain settable nullable strings for the signed licence fields; any field may be absent.
 */
namespace PdfSift.Core.Licensing;

/// <summary>许可文件里被签名的 JSON 内容；日期为 yyyy-MM-dd 文本。</summary>
internal sealed class LicensePayload
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Edition { get; set; }
    public string? IssuedAt { get; set; }
    public string? UpdateExpiry { get; set; }
}

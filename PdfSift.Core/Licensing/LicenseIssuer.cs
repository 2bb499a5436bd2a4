/*
 * Produces a signed license file. The fields are serialized to UTF-8 JSON with dates as invariant
 * yyyy-MM-dd strings and signed with the RSA private key using SHA-256 and PKCS#1 v1.5 padding.
 * The output is a marker line followed by the base64 JSON, a dot, and the base64 signature. The
 * LicenseInfo returned alongside it carries the same values.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using PdfSift.Core.Models;

namespace PdfSift.Core.Licensing;

/// <summary>
/// 许可签发（私钥侧）。对应 design doc §技术实现 §2。
/// 只给 PdfSift.Licensing / 测试用，主产品不引用。
/// </summary>
public static class LicenseIssuer
{
    /// <returns>签发好的文件文本 + 信息；私钥损坏抛异常</returns>
    public static (string Content, LicenseInfo Info) Issue(
        string privateXml, string id, string name, string email, string edition,
        DateOnly issuedAt, DateOnly updateExpiry)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new LicensePayload
        {
            Id = id, Name = name, Email = email, Edition = edition,
            IssuedAt = issuedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            UpdateExpiry = updateExpiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        }, LicenseJsonContext.Default.LicensePayload);

        using var rsa = RSA.Create();
        rsa.FromXmlString(privateXml);
        // The signature covers exactly the serialized bytes that are base64-encoded below, and the
        // verifier checks those same bytes.
        var sig = rsa.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var content = "PDFSIFT-LICENSE-V1\n" + Convert.ToBase64String(json) + "." + Convert.ToBase64String(sig);
        var info = new LicenseInfo
        {
            Id = id, Name = name, Email = email, Edition = edition,
            IssuedAt = issuedAt, UpdateExpiry = updateExpiry,
        };
        return (content, info);
    }
}

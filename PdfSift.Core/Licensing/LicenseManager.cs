/*
 * Verifies license files and holds the process-wide license state. Parse reads a marker line and
 * then a base64 JSON.signature pair, checks the signature against the built-in RSA public key, and
 * then deserializes and validates the fields. LoadDefault fills Current or LoadError from the
 * default path. Import runs the same Parse on another file before copying it there.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using PdfSift.Core.Models;

namespace PdfSift.Core.Licensing;

/// <summary>
/// 许可验证（验证端）。设计见 docs/商业化计划.md §技术实现 §2、§3。
/// 公钥内置；离线验签；更新窗口按构建日判断。进程级，不参与批量并发。
/// </summary>
public static class LicenseManager
{
    public const string FileMarker = "PDFSIFT-LICENSE-V1";
    public const int FreeMaxFiles = 3;

    // 构建日：发布时写定。
    public static readonly DateOnly BuildDate = new(2026, 10, 21);

    // 公钥内置。私钥只在 PdfSift.Licensing（个人电脑，绝不入库）。
    private const string PublicKeyXml =
        "<RSAKeyValue><Modulus>xnvpQ/AmK3ZjfwUEjOa7QjL0XS9XtV4yBRMys1kt0qLI/q2vn/u+tx75gaGv9dKPozxL9oV/s2CZRCiNH3764tPnqf2Hi9U4sBH9gjpWHloirWW/VpmIATd86ztgXwXi0LI19pUmYkhxi7l6Avv84d1v3mHREFLerglYtRsUNpH1JSEE0rxVOVR9HSYhxC9u+l7GjYfAeD357sLvFI3QMqYcOz0ryEAa+IO+rAs7q7DSWFYDadzlkIcR2W3+qMbRMKKdQvSssxbDAeSbqufyOj2FVvJG/zmfC/vIkQUozgO4EaOGnibFKv7InGL7ivVeWOTVkA+yWiaX3zNIZEDbyQ==</Modulus>" +
        "<Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// Current and LoadError are written only by LoadDefault and Import. BuildNotCovered is true
    /// only when BuildDate is after UpdateExpiry, so a build dated on the expiry day is still
    /// covered.
    /// </summary>
    public static LicenseInfo? Current { get; private set; }
    /// <summary>加载时的错误（文件存在但无效）。null = 解锁、或根本没装许可。</summary>
    public static string? LoadError { get; private set; }
    public static bool IsLicensed => Current != null;
    /// <summary>解锁了，但这版比许可覆盖的晚（更新窗口已过）。</summary>
    public static bool BuildNotCovered => Current != null && BuildDate > Current.UpdateExpiry;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFSift", "license.txt");

    public static void LoadDefault()
    {
        // Both properties are reset first, so a missing file leaves the process unlicensed with no
        // error instead of keeping an earlier state.
        Current = null; LoadError = null;
        var path = DefaultPath;
        if (!File.Exists(path)) return;
        try
        {
            var info = Parse(File.ReadAllText(path), out var err);
            if (info == null) LoadError = err;
            else Current = info;
        }
        catch (Exception ex) { LoadError = $"读取失败：{ex.Message}"; }
    }

    /// <summary>
    /// 导入许可：校验通过才复制到标准路径并生效。
    /// 成功返回许可信息；失败 error 给人话。
    /// </summary>
    public static LicenseInfo? Import(string sourcePath, out string? error)
    {
        error = null;
        try
        {
            var info = Parse(File.ReadAllText(sourcePath), out var err);
            if (info == null) { error = err; return null; }
            Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
            // The copy happens only after Parse has accepted the content, and it replaces any
            // license already stored at the default path.
            File.Copy(sourcePath, DefaultPath, overwrite: true);
            Current = info; LoadError = null;
            return info;
        }
        catch (Exception ex) { error = $"读取失败：{ex.Message}"; return null; }
    }

    /// <summary>解析 + 验签。失败返回 null，error 给人话。</summary>
    public static LicenseInfo? Parse(string content, out string? error)
    {
        error = null;
        // Trimming CR, spaces and tabs and dropping blank lines means CRLF endings and extra empty
        // lines are accepted; only the first two remaining lines are read.
        var lines = content.Split('\n').Select(l => l.Trim('\r', ' ', '\t')).Where(l => l.Length > 0).ToArray();
        if (lines.Length < 2 || lines[0] != FileMarker)
        {
            error = "不是有效的许可文件";
            return null;
        }
        var parts = lines[1].Split('.');
        if (parts.Length != 2)
        {
            error = "许可文件格式不对";
            return null;
        }

        byte[] json, sig;
        try
        {
            json = Convert.FromBase64String(parts[0]);
            sig = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            error = "许可文件格式不对";
            return null;
        }

        using var rsa = RSA.Create();
        try { rsa.FromXmlString(PublicKeyXml); }
        catch (Exception) { error = "内置公钥损坏（发布包问题）"; return null; }
        // The signature is checked over the decoded bytes before they are parsed as JSON, so an
        // edited payload is rejected here.
        if (!rsa.VerifyData(json, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            error = "许可签名无效（文件被修改或不是本产品签发）";
            return null;
        }

        LicensePayload p;
        try
        {
            p = JsonSerializer.Deserialize(json, LicenseJsonContext.Default.LicensePayload)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            error = "许可内容损坏";
            return null;
        }

        DateOnly issued = default, expiry = default;
        // Dates accept any form DateOnly.TryParse reads under the invariant culture, not only
        // yyyy-MM-dd. Edition must be exactly standard or pro, and a missing Email becomes an
        // empty string.
        var bad = string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.Id)
                  || !DateOnly.TryParse(p.IssuedAt, CultureInfo.InvariantCulture, out issued)
                  || !DateOnly.TryParse(p.UpdateExpiry, CultureInfo.InvariantCulture, out expiry)
                  || p.Edition is not ("standard" or "pro");
        if (bad)
        {
            error = "许可内容不完整";
            return null;
        }

        return new LicenseInfo
        {
            Id = p.Id, Name = p.Name, Email = p.Email ?? "", Edition = p.Edition,
            IssuedAt = issued, UpdateExpiry = expiry,
        };
    }
}
